using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace FenbeVel
{
    /// <summary>
    /// Spline → line/arc converter using greedy fitting on a sampled polyline.
    /// </summary>
    public static class SplineToArcEngine
    {
        public class Result
        {
            /// <summary>
            /// Counts only the splines that produced at least one new element.
            /// </summary>
            public int    SplineCount;   // số spline đã convert
            public int    SegmentCount;  // số arc/line tạo ra
            public int    SkippedCount;  // số phần tử được chọn không phải spline / không convert được
            public string Message;
            /// <summary>
            /// True when at least one spline was converted, even if others were skipped.
            /// </summary>
            public bool   Success => SplineCount > 0;
        }

        /// <summary>Check xem element có geometry là HermiteSpline / NurbSpline hay không.</summary>
        public static bool IsSpline(Element elem)
        {
            // Non-curve elements and null both give false, so callers may pass the result of
            // GetElement unchecked.
            if (!(elem is CurveElement ce)) return false;
            var curve = ce.GeometryCurve;
            return curve is HermiteSpline || curve is NurbSpline;
        }

        /// <summary>
        /// Convert all splines in <paramref name="ids"/> (must be CurveElement) to a chain of lines + arcs.
        /// Stays close to sampled polyline within <paramref name="tolFeet"/> tolerance.
        /// </summary>
        public static Result Execute(Document doc,
                                     IList<ElementId> ids,
                                     double tolFeet,
                                     bool keepOriginal)
        {
            var result = new Result();
            if (ids == null || ids.Count == 0)
            {
                result.Message = "Chưa chọn spline nào.";
                return result;
            }
            // The tolerance is raised to the short-curve limit; a tighter fit would produce
            // segments that are too short to create.
            double shortTol = doc.Application.ShortCurveTolerance;
            if (tolFeet < shortTol) tolFeet = shortTol;

            // One transaction covers every element, so a throw inside the loop rolls back all
            // conversions and deletions together.
            using (var t = new Transaction(doc, "Spline To Arc"))
            {
                t.Start();
                foreach (var id in ids)
                {
                    var elem = doc.GetElement(id);
                    if (!IsSpline(elem))
                    {
                        result.SkippedCount++;
                        continue;
                    }

                    var ce = elem as CurveElement;
                    // An empty list means fewer than two distinct samples or a degenerate start;
                    // the element counts as skipped and is left as it is.
                    var segs = ApproximateWithArcs(ce.GeometryCurve, tolFeet, shortTol);
                    if (segs.Count == 0)
                    {
                        result.SkippedCount++;
                        continue;
                    }

                    int additions = RebuildCurveElement(doc, ce, segs);
                    if (additions == 0)
                    {
                        result.SkippedCount++;
                        continue;
                    }

                    result.SplineCount++;
                    result.SegmentCount += additions;

                    // The spline is deleted only after its replacements exist, so a failed rebuild
                    // never loses the original.
                    if (!keepOriginal)
                        doc.Delete(id);
                }
                t.Commit();
            }

            result.Message = result.SplineCount == 0
                ? "Không có spline hợp lệ để chuyển."
                : $"Đã chuyển {result.SplineCount} spline → {result.SegmentCount} arc/line" +
                  (keepOriginal ? " (giữ spline gốc)." : " (đã xoá spline gốc).") +
                  (result.SkippedCount > 0 ? $" Bỏ qua {result.SkippedCount} phần tử không phải spline." : "");
            return result;
        }

        // ─── arc fitting ───────────────────────────────────────────────────

        /// <summary>
        /// Approximate <paramref name="curve"/> with a chain of Lines and Arcs.
        /// Greedy: try arc first; if too many sample points deviate, fall back to line.
        /// </summary>
        public static List<Curve> ApproximateWithArcs(Curve curve, double tolFeet, double shortTol)
        {
            var segments = new List<Curve>();
            // Greedy walk: from sample i, the segment is extended while the fit still holds, and
            // the next segment starts at the end index. Consecutive segments therefore share
            // endpoints.
            var pts = SamplePoints(curve, tolFeet, shortTol);
            if (pts.Count < 2) return segments;

            int last = pts.Count - 1; // index of last sample point

            int i = 0;
            while (i < last)
            {
                Curve best = null;
                int lastBestIdx = -1;

                // Try the longest possible arc starting at i
                for (int j = i + 1; j <= last; j++)
                {
                    // The scan stops at the first failure, so the longest run that fits is found
                    // before it, not the globally longest one.
                    if (!TryFitSegment(pts, i, j, tolFeet, shortTol, out var seg))
                        break;

                    best = seg;
                    lastBestIdx = j;
                }

                // If even minimal segment fails, force line segment from i to the next distinct point
                if (best == null)
                {
                    // Fallback: the walk skips samples closer than shortTol to pts[i]. If even the
                    // last sample is that close, the rest of the curve is dropped.
                    int j = i + 1;
                    while (j < last && pts[i].DistanceTo(pts[j]) < shortTol) j++;

                    if (pts[i].DistanceTo(pts[j]) < shortTol) break;
                    best = Line.CreateBound(pts[i], pts[j]);
                    lastBestIdx = j;
                }

                segments.Add(best);
                i = lastBestIdx;
            }

            return segments;
        }

        /// <summary>
        /// Try to fit points in [a, b] between pts[a] and pts[b] into a line or arc.
        /// Succeeds when every intermediate point deviates less than <paramref name="tolFeet"/> from the candidate curve.
        /// </summary>
        private static bool TryFitSegment(List<XYZ> pts, int a, int b,
                                          double tolFeet, double shortTol,
                                          out Curve seg)
        {
            seg = null;
            var pa = pts[a];
            var pb = pts[b];

            // Chords shorter than shortTol cannot become a Revit curve.
            if (pa.DistanceTo(pb) < shortTol) return false;

            // Try arc first (needs at least one intermediate point and not collinear)
            Curve candidate = null;
            // With only the two endpoints there is no via point to define an arc.
            bool needLine = (b - a) < 2; // <2 intermediate points → use line directly
            if (!needLine)
            {
                // Use mid-point of the sub-range as the arc "via" point
                int mid = (a + b) / 2;
                // The arc passes through the middle sample; all other samples are then checked
                // against it.
                var pm = pts[mid];

                // Require mid-point to sit away from the segment PaPb
                if (DistancePointToSegment(pm, pa, pb) < Math.Max(shortTol, tolFeet * 0.05))
                    needLine = true;

                if (!needLine)
                {
                    try
                    {
                        var viaArc = Arc.Create(pa, pb, pm);
                        candidate = viaArc;
                    }
                    catch
                    {
                        // Arc.Create throws on degenerate input such as collinear points; a line
                        // is tried instead.
                        needLine = true; // bán kính quá nhỏ → fall through to line
                    }
                }
            }

            if (needLine)
                candidate = Line.CreateBound(pa, pb);

            if (candidate == null) return false;

            // Verify every sample in [a, b] lies within tolerance
            for (int k = a; k <= b; k++)
            {
                // Curve.Distance measures to the bounded curve, so points beyond the ends are
                // measured to the endpoints.
                double dev = candidate.Distance(pts[k]);
                if (dev > tolFeet) return false;
            }

            seg = candidate;
            return true;
        }

        /// <summary>Sample the curve at roughly uniform arc-length intervals, plus endpoints.</summary>
        private static List<XYZ> SamplePoints(Curve curve, double tolFeet, double shortTol)
        {
            double len = curve.ApproximateLength;
            // 2 * tol step keeps enough samples for arc fitting but trims spline noise.
            double step = Math.Max(tolFeet * 2.0, len / 1500.0);
            int n = (int)Math.Ceiling(len / Math.Max(step, shortTol));
            if (n < 20) n = 20;
            if (n > 1500) n = 1500;

            var list = new List<XYZ>(n + 1);
            for (int i = 0; i <= n; i++)
            {
                double param = (double)i / n;
                var p = curve.Evaluate(param, normalized: true);
                // Repeated evaluations at the same location are dropped, so no zero-length chord
                // reaches the fitter.
                if (list.Count == 0 || list[list.Count - 1].DistanceTo(p) > 1e-9)
                    list.Add(p);
            }
            return list;
        }

        private static double DistancePointToSegment(XYZ p, XYZ a, XYZ b)
        {
            var ab = b - a;
            double magSq = ab.DotProduct(ab);
            // A zero-length segment degrades to the distance from the point to a.
            if (magSq < 1e-18) return p.DistanceTo(a);
            double t = (p - a).DotProduct(ab) / magSq;
            // t is clamped to [0,1], so this measures to the segment, not to the infinite line.
            t = Math.Max(0, Math.Min(1, t));
            var proj = a + ab.Multiply(t);
            return p.DistanceTo(proj);
        }

        // ─── element rebuild ───────────────────────────────────────────────

        /// <summary>
        /// Create new DetailCurve / ModelCurve elements from the segments, copying the line style.
        /// Returns the number of new elements created.
        /// </summary>
        private static int RebuildCurveElement(Document doc,
                                               CurveElement original,
                                               List<Curve> segments)
        {
            var style = original.LineStyle as GraphicsStyle;

            int addedCount = 0;
            if (original is DetailCurve)
            {
                // If the owner view cannot be read, the curves are placed in the active view.
                var view = doc.GetElement(original.OwnerViewId) as View ?? doc.ActiveView;
                foreach (var seg in segments)
                {
                    var dc = doc.Create.NewDetailCurve(view, seg);
                    if (style != null) dc.LineStyle = style;
                    addedCount++;
                }
            }
            else if (original is ModelCurve)
            {
                var sketchPlane = (original as ModelCurve).SketchPlane;
                foreach (var seg in segments)
                {
                    ModelCurve mc;
                    try { mc = doc.Create.NewModelCurve(seg, sketchPlane); }
                    catch
                    {
                        // Fallback: use the arc's own plane if the original sketch plane does not contain the curve
                        var fallback = SketchPlaneForCurve(doc, seg) ?? sketchPlane;
                        // A second failure here is not caught and propagates, which aborts the
                        // whole transaction.
                        mc = doc.Create.NewModelCurve(seg, fallback);
                    }
                    if (style != null) mc.LineStyle = style;
                    addedCount++;
                }
            }
            return addedCount;
        }

        private static SketchPlane SketchPlaneForCurve(Document doc, Curve seg)
        {
            // Create a sketch plane on the arc's own plane; null for other curves.
            if (seg is Arc arc)
            {
                // Each fallback creates a new SketchPlane element for the arc.
                var plane = Plane.CreateByNormalAndOrigin(arc.Normal, arc.Center);
                return SketchPlane.Create(doc, plane);
            }
            return null;
        }
    }
}
