using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace FenbeVel
{
    /// <summary>
    /// The one place this project isolates Revit API behaviour that changed
    /// between versions. Curve.Intersect returns a CurveIntersectResult, and the
    /// intersection points are read from its overlaps. The result is disposed
    /// once the points have been copied out.
    /// </summary>
    public static class AQRevitCompat
    {
        public static string CompiledForRevit
        {
            get { return "2027"; }
        }

        public static List<XYZ> IntersectPoints(Curve a, Curve b)
        {
            var points = new List<XYZ>();
            using (CurveIntersectResult result = a.Intersect(b, CurveIntersectResultOption.Detailed))
            {
                // Disjoint and other non-overlap results return an empty list rather than
                // throwing.
                if (result.Result != SetComparisonResult.Overlap)
                    return points;

                // A touching or partial-overlap case may report the shared stretch
                // rather than a single point, so only intersection points are
                // taken here.
                foreach (CurveOverlapPoint overlap in result.GetOverlaps())
                {
                    if (overlap.Type != CurveOverlapPointType.Intersection) continue;
                    XYZ p = overlap.Point;
                    // Points are copied out while the result is alive, before the using block
                    // disposes it.
                    if (p != null) points.Add(p);
                }
            }
            return points;
        }

        public static void TrySetPaneTitle(DockablePane pane, string title)
        {
            pane?.SetTitle(title);
        }
    }
}
