using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using FenbeVel.Lib;
using FenbeVel.WPF;

namespace FenbeVel
{
    /// <summary>
    /// Pick curve/border/region elements that are splines (Hermite/NURBS),
    /// and rebuild them as a chain of Lines + Arcs within a tolerance.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class SplineToArcCommand : AQCommandBase
    {
        /// <summary>
        /// The window is created through ShowSingle, and the command returns Succeeded right away.
        /// The conversion runs later from the view model.
        /// </summary>
        protected override Result ExecuteCommand(UIApplication uiapp)
        {
            var uidoc = uiapp.ActiveUIDocument;

            RevitWindowBase.ShowSingle(() =>
            {
                var window = new SplineToArcWindow();
                var vm = new SplineToArcViewModel(uidoc, window);
                window.DataContext = vm;
                return window;
            });

            return Result.Succeeded;
        }
    }
}
