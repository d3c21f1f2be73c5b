/*
 * Revit command with manual transactions that opens the legend sync window, bound to a
 * LegendSyncModel for the active document, and returns Succeeded once the show call returns.
 */
using FenbeVel.Lib;
using FenbeVel.WPF;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;

namespace FenbeVel
{
    [Transaction(TransactionMode.Manual)]
    public class LegendSyncCmd : AQCommandBase
    {
        protected override Result ExecuteCommand(UIApplication uiapp)
        {
            // The lambda captures this variable, so the model gets the document that was active
            // when the command ran.
            UIDocument uidoc = uiapp.ActiveUIDocument;
            RevitWindowBase.ShowSingle<LegendSyncWindow>(() =>
            {
                LegendSyncModel model = new LegendSyncModel(uidoc);
                return new LegendSyncWindow { DataContext = model };
            });
            return Result.Succeeded;
        }
    }
}
