/*
 * Revit command that opens the roof tile window: it builds a RoofTileWindow, binds a
 * RoofTileViewModel to it as DataContext, and returns Succeeded as soon as ShowSingle returns.
 */
using FenbeVel.Lib;
using FenbeVel.WPF;

namespace FenbeVel
{
    /// <summary>
    /// 曲板瓦铺设命令
    /// </summary>
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public class RoofTileCommand : AQCommandBase
    {
        #region 重写
        protected override Autodesk.Revit.UI.Result ExecuteCommand(Autodesk.Revit.UI.UIApplication uiapp)
        {
            var uidoc = uiapp.ActiveUIDocument;

            // 使用 ShowSingle 显示唯一窗口
            RevitWindowBase.ShowSingle(() =>
            {
                // Window and view model are created inside the factory lambda, so they are built
                // only if ShowSingle invokes it.
                var window = new RoofTileWindow();
                var viewModel = new RoofTileViewModel(uidoc, window);
                window.DataContext = viewModel;
                return window;
            });

            return Autodesk.Revit.UI.Result.Succeeded;
        }
        #endregion
    }
}
