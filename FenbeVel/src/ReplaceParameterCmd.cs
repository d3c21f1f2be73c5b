/*
 * Manual-transaction Revit command that, only in a family document, hands
 * RevitWindowBase.ShowSingle a factory for the replace-parameter window bound to a view model of
 * the active document.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FenbeVel.Lib;
using FenbeVel.WPF;

namespace FenbeVel
{
    /// <summary>
    /// Manual mode gives the command no automatic transaction, so any model change must open its
    /// own Transaction.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class ReplaceParameterCmd : AQCommandBase
    {
        protected override Result ExecuteCommand(UIApplication uiapp)
        {
            UIDocument uidoc = uiapp.ActiveUIDocument;

            // Outside the Family Editor, it warns and returns Failed without building any window.
            if (!uidoc.Document.IsFamilyDocument)
            {
                AQMessageBox.ShowWarning("This tool must be run inside a Revit Family Editor document.", "FenbeVel - Tool 17");
                return Result.Failed;
            }

            // The view model and window are built inside this factory, so creating them is left to
            // ShowSingle.
            RevitWindowBase.ShowSingle<ReplaceParameterWindow>(() =>
            {
                ReplaceParameterModel viewModel = new ReplaceParameterModel(uidoc);
                return new ReplaceParameterWindow { DataContext = viewModel };
            });

            return Result.Succeeded;
        }
    }
}
