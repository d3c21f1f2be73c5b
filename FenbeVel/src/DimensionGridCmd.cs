/*
 * Revit external command that runs with manual transactions, builds the grid-dimensioning view
 * model for the active document, passes a factory for its window to RevitWindowBase.ShowSingle and
 * then returns Succeeded.
 */
using FenbeVel.Lib;
using FenbeVel.WPF;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Windows;
using System.Windows.Controls;

namespace FenbeVel
{
    [Transaction(TransactionMode.Manual)]
    public class DimensionGridCmd : AQCommandBase
    {
        protected override Result ExecuteCommand(UIApplication uiapp)
        {
            var uidoc = uiapp.ActiveUIDocument;

            var vm = new DimensionGridModel(uidoc);
            RevitWindowBase.ShowSingle(() => new DimensionGridWindow(vm));

            return Result.Succeeded;
        }
    }
}
