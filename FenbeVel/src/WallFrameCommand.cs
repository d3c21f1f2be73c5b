/*
 * Revit command that opens the wall frame window through ShowSingle. The factory lambda builds the
 * window and binds a view model that gets the active document and the window itself. The command
 * then reports success.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using FenbeVel.WPF;

namespace FenbeVel;

/// <summary>
/// 鲁班墙架生成面板。
/// 该命令只负责启动 WPF 面板。
/// </summary>
[Transaction(TransactionMode.Manual)]
public class WallFrameCommand : FenbeVel.Lib.AQCommandBase
{
    protected override Result ExecuteCommand(UIApplication uiapp)
    {
        RevitWindowBase.ShowSingle(() =>
        {
            var window = new WallFrameWindow();
            window.DataContext = new WallFrameViewModel(uiapp.ActiveUIDocument, window);
            return window;
        });

        return Result.Succeeded;
    }
}
