/*
 * Revit external command that opens its window through RevitWindowBase.ShowSingle. The factory it
 * passes creates the window, builds a view model bound to the active document and that window, and
 * sets the view model as DataContext. The command returns success after the call.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using FenbeVel.Lib;
using FenbeVel.WPF;

namespace FenbeVel
{
    [Transaction(TransactionMode.Manual)]
    public class WaveCurtainPanelCommand : AQCommandBase
    {
        protected override Result ExecuteCommand(UIApplication uiapp)
        {
            var uidoc = uiapp.ActiveUIDocument;

            RevitWindowBase.ShowSingle<WaveCurtainPanelWindow>(() =>
            {
                var win = new WaveCurtainPanelWindow();
                var vm  = new WaveCurtainPanelViewModel(uidoc, win);
                win.DataContext = vm;
                return win;
            });

            return Result.Succeeded;
        }
    }
}
