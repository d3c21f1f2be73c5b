using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using FenbeVel.WPF;

namespace FenbeVel
{
    /// <summary>
    /// Earth KMZ: mở cửa sổ xuất 3D View ra KMZ. The command opens no transaction; the view
    /// model reports a view that is not 3D.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class EarthKmzCommand : FenbeVel.Lib.AQCommandBase
    {
        protected override Result ExecuteCommand(UIApplication uiapp)
        {
            UIDocument uidoc = uiapp.ActiveUIDocument;
            if (uidoc == null) return Result.Cancelled;
            RevitWindowBase.ShowSingle(() =>
            {
                var window = new EarthKmzWindow();
                window.DataContext = new EarthKmzViewModel(uidoc, window);
                return window;
            });
            return Result.Succeeded;
        }
    }
}
