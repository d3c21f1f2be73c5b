/*
 * Flips the active view's import-category visibility setting inside one transaction, so running
 * the command twice restores the starting state.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.Attributes;
using FenbeVel;
using FenbeVel.Lib;
using FenbeVel.WPF;

namespace FenbeVel
{
    [Transaction(TransactionMode.Manual)]
    public class ImportLinkVisibilityCmd : AQCommandBase
    {
        protected override Result ExecuteCommand(UIApplication uiapp)
        {
            Document doc = uiapp.ActiveUIDocument.Document;
            View view = doc.ActiveView;

            // The property is a view setting, so writing it needs an open transaction.
            using (Transaction tx = new Transaction(doc, "FenbeVel: Toggle Import Category Visibility"))
            {
                tx.Start();

                // Đảo ngược trạng thái hiện tại của Import/Link Visibility
                view.AreImportCategoriesHidden = !view.AreImportCategoriesHidden;

                tx.Commit();
            }

            return Result.Succeeded;
        }
    }
}
