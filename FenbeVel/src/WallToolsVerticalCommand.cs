/*
 * Revit external command that builds the vertical wall tools window, whose view model gets the
 * active UI document and the window itself.
 */
using FenbeVel.Lib;
using FenbeVel.WPF;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace FenbeVel
{
    /// <summary>
    /// With manual transaction mode, any model edits must open their own transactions.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class WallToolsVerticalCommand : AQCommandBase
    {
        protected override Result ExecuteCommand(UIApplication uiapp)
        {
            var uidoc = uiapp.ActiveUIDocument;
            // The window is created only inside the factory lambda passed to ShowSingle.
            RevitWindowBase.ShowSingle(() =>
            {
                var window = new WallToolsVerticalWindow();
                window.DataContext = new WallToolsVerticalViewModel(uidoc, window);
                return window;
            });
            return Result.Succeeded;
        }
    }
}
