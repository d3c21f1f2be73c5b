/*
 * Toggles the Quick Selection dockable pane from a ribbon button. A found pane is hidden if shown,
 * otherwise shown, and the command returns Succeeded. If the lookup throws or gives null, the
 * error is logged, a warning is shown and Cancelled is returned.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using FenbeVel.Lib;
using FenbeVel.WPF;

namespace FenbeVel
{
    // Nút ribbon chỉ bật/tắt bảng Quick Selection.
    [Transaction(TransactionMode.Manual)]
    public class QuickSelectionCmd : AQCommandBase
    {
        protected override Result ExecuteCommand(UIApplication uiapp)
        {
            try
            {
                // Uses the same PaneId that QuickSelectionPaneHost registers at startup.
                DockablePane pane = uiapp.GetDockablePane(QuickSelectionPaneHost.PaneId);
                if (pane != null)
                {
                    if (pane.IsShown()) pane.Hide();
                    else pane.Show();
                    return Result.Succeeded;
                }
            }
            catch (System.Exception ex)
            {
                AQLogger.ErrorSilent("QuickSelectionCmd: pane chua dang ky.", ex);
            }

            // Pane không lên → KHÔNG ghi Succeeded.
            AQMessageBox.ShowWarning("Bảng Quick Selection chưa đăng ký được. Khởi động lại Revit rồi thử lại.", "FenbeVel");
            return Result.Cancelled;
        }
    }
}
