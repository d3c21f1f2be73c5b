using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using FenbeVel.Lib;
using FenbeVel.WPF;

namespace FenbeVel
{
    /// <summary>
    /// Toposolid Button: tạo đồi/gò/dốc từ link boundary +1 đỉnh, xem trước và lặp tham số.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class TerrainFormCommand : AQCommandBase
    {
        protected override Result ExecuteCommand(UIApplication uiapp)
        {
            var uidoc = uiapp.ActiveUIDocument;
            // ShowSingle gets a factory so the window and view model are only built when no
            // instance is already open.
            RevitWindowBase.ShowSingle(() =>
            {
                var window = new TerrainFormWindow();
                window.DataContext = new TerrainFormViewModel(uidoc, window);
                return window;
            });
            // Succeeds right after showing the modeless window; the terrain work happens later
            // through the window.
            return Result.Succeeded;
        }
    }
}
