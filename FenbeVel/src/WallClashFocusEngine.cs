/*
 * Selects a wall-and-linked-element clash pair and frames it in a view. FocusClash first checks
 * that the clash item still matches the open document and both elements by unique id. It then
 * gathers the eight bounding-box corners of the linked element (in host coordinates) and, unless
 * linkOnly, of the wall, and pads their extent by one unit per axis. Optionally it sets that box
 * as an active section box, creating an isometric 3D view when needed, then selects the pair and
 * zooms the open viewport to the box's projection.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Linq;

namespace FenbeVel;

public static class WallClashFocusEngine
{
    /// <summary>
    /// Focuses both the wall and the linked element.
    /// </summary>
    public static void FocusClash(UIDocument uidoc, WallClashItem item, bool createSectionBox)
        => FocusClash(uidoc, item, createSectionBox, false);

    public static void FocusClash(UIDocument uidoc, WallClashItem item, bool createSectionBox, bool linkOnly)
    {
        Document doc = uidoc.Document;
        if(!AObveTix.IsAllowed("WallProfileCut") || item.DocumentCreationGuid != doc.CreationGUID.ToString())
            throw new InvalidOperationException("Sai document hoặc không có quyền; Detect lại.");

        Element wall = doc.GetElement(item.WallId);
        RevitLinkInstance? link = doc.GetElement(item.LinkInstanceId) as RevitLinkInstance;
        Document? ldoc = link?.GetLinkDocument();
        Element? existing = ldoc?.GetElement(item.LinkElementId);
        // An id that now resolves to nothing, or to an element with another unique id, fails this
        // check.
        if(wall?.UniqueId != item.WallUniqueId || link?.UniqueId != item.LinkInstanceUniqueId || existing?.UniqueId != item.LinkUniqueId)
            throw new InvalidOperationException("Tường hoặc cấu kiện link đã thay đổi; Detect lại.");

        // Link corners go through the link's total transform so they land in host coordinates; the
        // wall is already in host coordinates, so it uses identity.
        List<XYZ> points = [.. Corners(existing!.get_BoundingBox(null), link!.GetTotalTransform())];
        if(!linkOnly) points.AddRange(Corners(wall!.get_BoundingBox(null), Transform.Identity));
        XYZ min = new(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z));
        XYZ max = new(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z));
        // Example: an extent of (0,0,0)-(10,2,3) becomes (-1,-1,-1)-(11,3,4).
        XYZ pad = new(1, 1, 1);
        min -= pad;
        max += pad;

        View view = uidoc.ActiveView;
        if(createSectionBox)
        {
            using(Transaction tx = new(doc, "AQ Wall Cut - Clash section box"))
            {
                tx.Start();
                // Non-3D, perspective or template views are replaced by a new isometric view;
                // First throws if no three-dimensional view family type exists.
                if(view is not View3D view3D || view3D.IsPerspective || view3D.IsTemplate)
                {
                    ViewFamilyType type = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                        .First(t => t.ViewFamily == ViewFamily.ThreeDimensional);
                    view3D = View3D.CreateIsometric(doc, type.Id);
                }
                view3D.SetSectionBox(new BoundingBoxXYZ { Min = min, Max = max });
                view3D.IsSectionBoxActive = true;
                if(tx.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Không tạo được section box.");
                view = view3D;
            }
            uidoc.ActiveView = view;
        }

        // The wall reference is inserted ahead of the link reference, so the wall comes first when
        // both are selected.
        List<Reference> references = [new Reference(existing).CreateLinkReference(link!)];
        if(!linkOnly) references.Insert(0, new Reference(wall!));
        uidoc.Selection.SetReferences(references);
        // Zooming needs an open UIView showing the view, either the new section-box view or the
        // unchanged active view.
        UIView? ui = uidoc.GetOpenUIViews().FirstOrDefault(v => v.ViewId == view.Id);
        if(ui == null) throw new InvalidOperationException("Không có viewport đang mở.");
        // Each padded corner is projected onto the view's right and up axes, and the extremes give
        // the zoom rectangle. Example: right (1,0,0), up (0,0,1) and box (-1,-1,-1)-(11,3,4) give
        // (-1,0,-1) and (11,0,4).
        XYZ right = view.RightDirection, up = view.UpDirection;
        List<XYZ> local = [.. Corners(new BoundingBoxXYZ { Min = min, Max = max }, Transform.Identity)];
        XYZ localMin = right * local.Min(p => p.DotProduct(right)) + up * local.Min(p => p.DotProduct(up));
        XYZ localMax = right * local.Max(p => p.DotProduct(right)) + up * local.Max(p => p.DotProduct(up));
        ui.ZoomAndCenterRectangle(localMin, localMax);
    }

    /// <summary>
    /// Yields eight corners by taking min or max on each axis, applying the box's own transform and
    /// then the given one; a null box throws.
    /// </summary>
    private static IEnumerable<XYZ> Corners(BoundingBoxXYZ? box, Transform transform)
    {
        if(box is null) throw new InvalidOperationException("Không đọc được bounding box của cặp clash.");
        for(int x = 0; x < 2; x++)
            for(int y = 0; y < 2; y++)
                for(int z = 0; z < 2; z++)
                    yield return transform.OfPoint(box.Transform.OfPoint(new XYZ(x == 0 ? box.Min.X : box.Max.X,
                        y == 0 ? box.Min.Y : box.Max.Y, z == 0 ? box.Min.Z : box.Max.Z)));
    }
}
