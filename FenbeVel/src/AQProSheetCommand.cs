using FenbeVel.Lib;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;

namespace FenbeVel
{
    [Transaction(TransactionMode.Manual)]
    public class AQProSheetCommand : AQCommandBase
    {
        protected override Result ExecuteCommand(UIApplication uiapp)
        {
            var uidoc = uiapp.ActiveUIDocument;
            if (uidoc?.Document == null) return Result.Cancelled;

            // The view model takes the window it is bound to, so the window is built first.
            WPF.RevitWindowBase.ShowSingle(() =>
            {
                var win = new AQProSheetWindow();
                win.DataContext = new AQProSheetViewModel(uidoc, win);
                return win;
            });

            return Result.Succeeded;
        }
    }
}
