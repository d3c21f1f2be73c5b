/*
 * Finds elements in two stages: CollectByBoundingBox returns non-type elements whose bounding
 * boxes meet an outline, optionally within a view and an extra filter, and
 * RefineByElementIntersection narrows candidate ids to those intersecting a source element's
 * geometry.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
namespace FenbeVel;
/// <summary>Pure Revit API spatial filter pipeline.
/// No UI, namespace, or ExternalEvent dependencies.</summary>
public static class AQSpatialFilterPipeline
{
    public static IList<ElementId> CollectByBoundingBox(
        Document doc, Outline outline, ElementFilter? baseFilter = null,
        ElementId? viewId = null)
    {
        if (doc is null) throw new System.ArgumentNullException(nameof(doc));
        if (outline is null) return System.Array.Empty<ElementId>();
        // A missing or invalid view id searches the whole document.
        var collector = viewId is null || viewId == ElementId.InvalidElementId
            ? new FilteredElementCollector(doc)
            : new FilteredElementCollector(doc, viewId);
        using (var bboxFilter = new BoundingBoxIntersectsFilter(outline))
        {
            collector.WhereElementIsNotElementType().WherePasses(bboxFilter);
            if (baseFilter is not null) collector.WherePasses(baseFilter);
            // Ids are copied to a list before the filter is disposed.
            return collector.ToElementIds().ToList();
        }
    }
    public static IList<ElementId> RefineByElementIntersection(
        Document doc, Element source, IList<ElementId> candidateIds)
    {
        if (doc is null || source is null || candidateIds is null || candidateIds.Count == 0)
            return System.Array.Empty<ElementId>();
        // Any exception yields an empty list, indistinguishable from no intersections.
        try
        {
            using (var intersectFilter = new ElementIntersectsElementFilter(source))
            {
                var candidateCollector = new FilteredElementCollector(doc, candidateIds);
                candidateCollector.WherePasses(intersectFilter);
                return candidateCollector.ToElementIds().ToList();
            }
        }
        catch
        {
            // Return empty rather than propagating.
            return System.Array.Empty<ElementId>();
        }
    }
}
