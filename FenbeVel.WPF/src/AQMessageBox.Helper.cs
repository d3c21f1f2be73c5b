/*
 * Shows info, warning, error, success and yes/no messages in Revit's TaskDialog, and falls back to
 * a WPF MessageBox when creating or showing the TaskDialog throws. Each public method uses the
 * given title, or the fixed caption plus a suffix when the title is null or empty. The one-button
 * kinds all go through TryShowTaskDialog. ShowQuestion builds its own Yes/No dialog with the same
 * fallback.
 */
using Autodesk.Revit.UI;
using System.Windows;

namespace FenbeVel.WPF;

public static class AQMessageBox
{
    private static string Caption => "AQTools";

    /// <summary>Thông tin — TaskDialog, fallback WPF khi không có UIApplication (VD. gọi nhầm từ ExecuteAsync).</summary>
    public static void ShowInfo(string message, string title = null)
    {
        TryShowTaskDialog(string.IsNullOrEmpty(title) ? Caption : title, message, TaskDialogIcon.TaskDialogIconInformation);
    }

    public static void ShowWarning(string message, string title = null)
    {
        TryShowTaskDialog(string.IsNullOrEmpty(title) ? Caption + " — Cảnh báo" : title, message, TaskDialogIcon.TaskDialogIconWarning);
    }

    public static void ShowError(string message, string title = null)
    {
        TryShowTaskDialog(string.IsNullOrEmpty(title) ? Caption + " — Lỗi" : title, message, TaskDialogIcon.TaskDialogIconError);
    }

    public static bool ShowQuestion(string message, string title = null)
    {
        string titleFinal = string.IsNullOrEmpty(title) ? Caption + " — Xác nhận" : title;
        try
        {
            TaskDialog dlg = new TaskDialog(titleFinal)
            {
                MainInstruction = message,
                CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
                DefaultButton = TaskDialogResult.No
            };
            var r = dlg.Show();
            // Only an explicit Yes returns true; No or closing the dialog any other way returns
            // false.
            return r == TaskDialogResult.Yes;
        }
        catch
        {
            // The fallback also defaults to No, so pressing Enter in either dialog declines.
            var r2 = MessageBox.Show(message, titleFinal, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
            return r2 == MessageBoxResult.Yes;
        }
    }

    public static void ShowSuccess(string message, string title = null)
    {
        // The success dialog has no icon; if it falls back, TryShowTaskDialog maps that to the
        // Information image.
        TryShowTaskDialog(string.IsNullOrEmpty(title) ? Caption + " — Thành công" : title, message, TaskDialogIcon.TaskDialogIconNone);
    }

    private static void TryShowTaskDialog(string title, string message, TaskDialogIcon icon)
    {
        try
        {
            new TaskDialog(title)
            {
                MainInstruction = message,
                MainIcon = icon
            }.Show();
        }
        catch
        {
            // Only Warning and Error have their own MessageBox images; Information and None both
            // map to Information.
            MessageBoxImage img = icon == TaskDialogIcon.TaskDialogIconWarning ? MessageBoxImage.Warning
                : icon == TaskDialogIcon.TaskDialogIconError ? MessageBoxImage.Error
                : MessageBoxImage.Information;
            MessageBox.Show(message, title, MessageBoxButton.OK, img);
        }
    }
}
