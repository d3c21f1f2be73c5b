/*
 * Hides, in the active view, every Revit link instance in the document that is currently shown
 * there and can be hidden, all in one transaction.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.Attributes;
using FenbeVel;
using System.Linq;
using Autodesk.Revit.UI.Selection;
using FenbeVel.Lib;
using FenbeVel.WPF;

namespace FenbeVel
{
    [Transaction(TransactionMode.Manual)]
    public class HiddenAllRevitLinkCmd : AQCommandBase
    {
        protected override Result ExecuteCommand(UIApplication uiapp)
        {
            UIDocument uidoc = uiapp.ActiveUIDocument;
            Document doc = uidoc.Document;
            View view = doc.ActiveView;

            // Lấy tất cả các liên kết Revit trong dự án
            var collector = new FilteredElementCollector(doc)
                .OfClass(typeof(RevitLinkInstance));

            // Null elements, links already hidden and links the view cannot hide are dropped
            // before the list is passed to HideElements.
            var linkIds = collector.ToElementIds()
                .Where(id =>
                {
                    var e = doc.GetElement(id);
                    return e != null && !e.IsHidden(view) && e.CanBeHidden(view); // Chỉ lấy các cái chưa bị ẩn
                })
                .ToList();

            // When nothing qualifies, the command succeeds without opening a transaction.
            if (linkIds.Count == 0)
            {
                return Result.Succeeded;
            }

            using (Transaction tx = new Transaction(doc, "FenbeVel: Hidden All Rvt Link"))
            {
                tx.Start();

                // Ẩn tất cả các liên kết
                view.HideElements(linkIds);

                tx.Commit();
            }

            return Result.Succeeded;
        }
    }
}
