/*
 * Opens the wall part tools window only when a project document is active. A missing document or a
 * family document gets a warning and returns Cancelled.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using FenbeVel.Lib;
using FenbeVel.WPF;

namespace FenbeVel
{
    [Transaction(TransactionMode.Manual)]
    public class WallPartToolsCommand : AQCommandBase
    {
        protected override Result ExecuteCommand(UIApplication uiapp)
        {
            if (uiapp.ActiveUIDocument == null || uiapp.ActiveUIDocument.Document.IsFamilyDocument)
            {
                AQMessageBox.ShowWarning("Mở project Revit để sử dụng Wall Part Tools.", null);
                return Result.Cancelled;
            }
            // The factory pairs each new window with a view model that receives both the
            // UIApplication and that window.
            RevitWindowBase.ShowSingle<WallPartToolsWindow>(() =>
            {
                var window = new WallPartToolsWindow();
                window.DataContext = new WallPartToolsViewModel(uiapp, window);
                return window;
            });
            return Result.Succeeded;
        }
    }
}
