/*
 * Revit command that opens the single viewport-sync window, with a view model built on the active
 * UI document, and then reports success.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using FenbeVel.Lib;
using FenbeVel.WPF;

namespace FenbeVel
{
    [Transaction(TransactionMode.Manual)]
    public class ViewportSyncCommand : AQCommandBase
    {
        protected override Result ExecuteCommand(UIApplication uiapp)
        {
            UIDocument uidoc = uiapp.ActiveUIDocument;
            RevitWindowBase.ShowSingle(() => new ViewportSyncWindow(new ViewportSyncViewModel(uidoc)));
            return Result.Succeeded;
        }
    }
}
