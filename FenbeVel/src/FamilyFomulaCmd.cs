/*
 * Revit command run in manual transaction mode. It shows a warning and cancels outside the Family
 * Editor. Otherwise it passes ShowSingle a factory that builds a FamilyFomulaWindow bound to a
 * model for the active document.
 */
namespace FenbeVel;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using FenbeVel.Lib;
using FenbeVel.WPF;

[Transaction(TransactionMode.Manual)]
public class FamilyFomulaCmd : AQCommandBase
{
    protected override Result ExecuteCommand(UIApplication uiapp)
    {
        var uidoc = uiapp.ActiveUIDocument;

        if (!uidoc.Document.IsFamilyDocument)
        {
            AQMessageBox.ShowWarning(
                "This tool must be run inside a Revit Family Editor document.",
                "FenbeVel - Tool 16");
            return Result.Cancelled;
        }

        RevitWindowBase.ShowSingle<FamilyFomulaWindow>(() =>
        {
            var vm = new FamilyFomulaModel(uidoc);
            return new FamilyFomulaWindow { DataContext = vm };
        });

        return Result.Succeeded;
    }
}
