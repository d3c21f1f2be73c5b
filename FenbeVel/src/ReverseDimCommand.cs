using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using FenbeVel.Lib;

namespace FenbeVel
{
    /// <summary>
    /// <c>Reverse Dim</c> — đảo gióng Dimension: trượt đường dim sang phía bên kia footprint của
    /// nó (AQReverseDimPlanner), để witness line lật theo.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class ReverseDimCommand : AQCommandBase
    {
        protected override Result ExecuteCommand(UIApplication uiapp)
        {
            UIDocument uiDoc = uiapp.ActiveUIDocument;
            Document doc = uiDoc.Document;
            View view = doc.ActiveView;

            // Dimension đã chọn sẵn (bỏ Spot Dimension); chưa chọn thì pick. ESC → Cancelled.
            List<Dimension> dims = uiDoc.Selection.GetElementIds()
                .Select(doc.GetElement)
                .OfType<Dimension>()
                .Where(d => d is not SpotDimension)
                .ToList();
            if (dims.Count == 0)
            {
                dims = uiDoc.Selection.PickObjects(
                        ObjectType.Element,
                        new PredicateSelectionFilter(e => e is Dimension && e is not SpotDimension),
                        "Chọn Dimension cần đảo gióng")
                    .Select(r => doc.GetElement(r))
                    .OfType<Dimension>()
                    .ToList();
            }

            // Chỉ dim thẳng.
            dims = dims.Where(d => d.Curve is Line).ToList();
            if (dims.Count == 0)
            {
                return Result.Cancelled;
            }

            // Một footprint chung cho mọi dim đã chọn, để cả chồng dim lật cùng nhau, cộng box của
            // các phần tử phụ thuộc (text bị crop có thể nằm ngoài box của dim).
            var refBoxes = new List<AQReverseDimPlanner.Box3>();
            foreach (Dimension dim in dims)
            {
                AddBox(refBoxes, dim.get_BoundingBox(view));
                foreach (ElementId dependentId in dim.GetDependentElements(null))
                {
                    AddBox(refBoxes, doc.GetElement(dependentId)?.get_BoundingBox(view));
                }
            }
            AQReverseDimPlanner.Box3[] boxes = refBoxes.ToArray();

            int moved = 0;
            using (Transaction tx = new Transaction(doc, "AQ Reverse Dim"))
            {
                tx.Start();
                foreach (Dimension dim in dims)
                {
                    // Mọi điểm trên đường dim cho cùng hình chiếu lên phương vuông góc.
                    Line line = (Line)dim.Curve;
                    AQReverseDimPlanner.Vec3 move = AQReverseDimPlanner.ComputeMove(
                        ToVec(line.Origin), ToVec(line.Direction), ToVec(view.ViewDirection), boxes);
                    if (AQReverseDimPlanner.Length(move) == 0)
                    {
                        continue;
                    }

                    ElementTransformUtils.MoveElement(doc, dim.Id, new XYZ(move.X, move.Y, move.Z));
                    moved++;
                }
                tx.Commit();
            }

            return moved > 0 ? Result.Succeeded : Result.Cancelled;
        }

        private static void AddBox(List<AQReverseDimPlanner.Box3> boxes, BoundingBoxXYZ box)
        {
            if (box != null)
            {
                boxes.Add(new AQReverseDimPlanner.Box3(ToVec(box.Min), ToVec(box.Max)));
            }
        }

        private static AQReverseDimPlanner.Vec3 ToVec(XYZ p) => new AQReverseDimPlanner.Vec3(p.X, p.Y, p.Z);
    }
}
