/*
 * Revit command that opens the Toposolid Pro window, binding a new view model built from the
 * active UI document and that window.
 */
using FenbeVel.Lib;
using Autodesk.Revit.UI;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using FenbeVel.WPF;
using Autodesk.Revit.UI.Selection;

namespace FenbeVel
{
    /// <summary>
    /// Manual mode means Revit opens no transaction for this command, so any model change must
    /// start its own.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class ToposolidProCommand : AQCommandBase
    {
        protected override Result ExecuteCommand(UIApplication uiapp)
        {
            var uidoc = uiapp.ActiveUIDocument;

            RevitWindowBase.ShowSingle(() =>
            {
                var window = new ToposolidProWindow();
                // The view model gets both the active UI document and the window it will be bound
                // to.
                var vm = new ToposolidProViewModel(uidoc, window);
                window.DataContext = vm;
                return window;
            });

            // Reports success as soon as ShowSingle returns, without checking anything done in the
            // window.
            return Result.Succeeded;
        }
    }
}
