/*
 * Registers a manual-transaction Revit command that opens the auto-structure window. It binds the
 * window to an AutoStructureViewModel, which receives both the active UI document and the window
 * itself.
 */
using FenbeVel.Lib;
using FenbeVel.WPF;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Windows;

namespace FenbeVel
{
    /// <summary>
    /// Lệnh tạo cấu kiện tự động
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class AutoStructureCommand : AQCommandBase
    {
        #region Hàm Override
        // ------------------------------------------------------------------
        protected override Result ExecuteCommand(UIApplication uiapp)
        {
            UIDocument uidoc = uiapp.ActiveUIDocument;
            // The window is built inside a factory passed to ShowSingle rather than up front. The
            // command returns Succeeded once that call returns, whatever the user later does in
            // the window.
            RevitWindowBase.ShowSingle<AutoStructureWindow>(() =>
            {
                AutoStructureWindow window = new AutoStructureWindow();
                window.DataContext = new AutoStructureViewModel(uidoc, window);
                return window;
            });
            return Result.Succeeded;
        }
        #endregion
    }
}
