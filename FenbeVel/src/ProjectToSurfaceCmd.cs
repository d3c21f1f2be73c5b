/*
 * Revit external command, run in manual transaction mode, that opens the project-to-surface window
 * through ShowSingle, passing a factory that builds the window and a view model holding the active
 * UI document and that window.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using FenbeVel.Lib;
using FenbeVel.WPF;
using System.Windows;

namespace FenbeVel
{
    [Transaction(TransactionMode.Manual)]
    public class ProjectToSurfaceCmd : AQCommandBase
    {
        protected override Result ExecuteCommand(UIApplication uiapp)
        {
            UIDocument uidoc = uiapp.ActiveUIDocument;

            RevitWindowBase.ShowSingle<ProjectToSurfaceWindow>(() =>
            {
                var win = new ProjectToSurfaceWindow();
                var vm = new ProjectToSurfaceViewModel(uidoc, win);
                // The view model is built first because its constructor takes the window, and only
                // then is it bound as the window's data source.
                win.DataContext = vm;
                return win;
            });

            return Result.Succeeded;
        }
    }
}
