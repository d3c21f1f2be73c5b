/*
 * Revit external command that, when an active document exists, opens the import manager window
 * with a view model built from that document and the window itself.
 */
using FenbeVel.Lib;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;

namespace FenbeVel
{
    [Transaction(TransactionMode.Manual)]
    public class ImportManagerCommand : AQCommandBase
    {
        protected override Result ExecuteCommand(UIApplication uiapp)
        {
            var uidoc = uiapp.ActiveUIDocument;
            // Without an active document there is nothing to inspect, so the command cancels
            // instead of opening the window.
            if (uidoc?.Document == null) return Result.Cancelled;

            WPF.RevitWindowBase.ShowSingle(() =>
            {
                var win = new ImportManagerWindow();
                var vm = new ImportManagerViewModel(uidoc, win);
                win.DataContext = vm;
                return win;
            });

            return Result.Succeeded;
        }
    }
}
