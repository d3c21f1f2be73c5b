/*
 * Unhides, in the active view, every Revit link instance that is hidden there. Link instances are
 * collected from the document and kept only if hidden in the active view. They are then unhidden
 * in a single transaction.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FenbeVel.Lib;
using FenbeVel.WPF;
using System.Linq;

namespace FenbeVel
{
    [Transaction(TransactionMode.Manual)]
    public class UnHiddenAllRevitLinkCmd : AQCommandBase
    {
        protected override Result ExecuteCommand(UIApplication uiapp)
        {
            UIDocument uidoc = uiapp.ActiveUIDocument;
            Document doc = uidoc.Document;
            View activeView = doc.ActiveView;

            var linkIds = new FilteredElementCollector(doc)
                .OfClass(typeof(RevitLinkInstance))
                .ToElementIds()
                .Where(id =>
                {
                    Element link = doc.GetElement(id);
                    return link != null && link.IsHidden(activeView);
                })
                .ToList();

            // When no link is hidden, the command returns Succeeded without starting a
            // transaction.
            if (linkIds.Count == 0)
            {
                return Result.Succeeded;
            }

            using (Transaction t = new Transaction(doc, "FenbeVel: UnHidden All Rvt Link"))
            {
                t.Start();
                // Only the ids that are hidden in this view are passed.
                activeView.UnhideElements(linkIds);
                t.Commit();
            }

            return Result.Succeeded;
        }
    }
}
