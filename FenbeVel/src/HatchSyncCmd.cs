/*
 * Revit command that opens the hatch sync window through RevitWindowBase.ShowSingle, binding a new
 * HatchSyncViewModel to it, then reports success to Revit.
 */
using FenbeVel.Lib;
using FenbeVel.WPF;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;

namespace FenbeVel
{
    [Transaction(TransactionMode.Manual)]
    public class HatchSyncCmd : AQCommandBase
    {
        protected override Result ExecuteCommand(UIApplication uiapp)
        {
 

            RevitWindowBase.ShowSingle(() =>
            {
                var window = new HatchSyncWindow();
                // The view model gets both the active UI document and the window it is bound to.
                window.DataContext = new HatchSyncViewModel(uiapp.ActiveUIDocument, window);
                return window;
            });


            return Result.Succeeded;
        }
    }
}
