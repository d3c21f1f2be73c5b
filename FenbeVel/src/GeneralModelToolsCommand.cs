/*
 * Opens the general model tools window from a Revit command. The factory given to
 * RevitWindowBase.ShowSingle creates the window and a view model built from the active UIDocument,
 * and sets that view model as the window's DataContext; the command then returns Succeeded.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using FenbeVel.Lib;
using FenbeVel.WPF;
using System.Windows;

namespace FenbeVel
{
    [Transaction(TransactionMode.Manual)]
    public class GeneralModelToolsCommand : AQCommandBase
    {
        protected override Result ExecuteCommand(UIApplication uiapp)
        {
            UIDocument uidoc = uiapp.ActiveUIDocument;

            RevitWindowBase.ShowSingle(() =>
            {
                GeneralModelToolsWindow win = new GeneralModelToolsWindow();
                var vm = new GeneralModelToolsViewModel(uidoc, win);
                win.DataContext = vm;
                return win;
            }
            );

            return Result.Succeeded;
        }
    }
}
