/*
 * Builds a terrain height field from crest features and applies it either to a newly created
 * toposolid or to the shape points of an existing Floor or Toposolid. Execute validates the
 * request, then PrepareFeatures rounds corners and writes each feature's padded XY box into the
 * peak objects, which HasInfluence and EvaluatePeakWeight read later, so it must run before any
 * evaluation. Each sampled XY point goes through EvaluateDelta, which turns per-feature weights
 * from CrestDistance and Falloff into a fill or cut height. Grid, crest and foot points are then
 * deduplicated and capped at MaxShapePoints. Edit mode and the SculptClick brush move existing
 * vertices through a SlabOffsetCalibration and add only new points that lie away from existing
 * vertices.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;

namespace FenbeVel
{
    /// <summary>
    /// Terrain Form — engine trung tâm: gom feature cao độ (peak -> ridge) thành một lưới điểm trên
    /// mặt nền (mặt trên toposolid/floor).
    /// Khi mọi feature theo Top Plane: delta(x,y) = tổng weight ⋅ H; còn lại: delta là chênh lệch
    /// có trị tuyệt đối lớn nhất giữa mặt hiện có và (datum + H), nội suy theo weight.
    /// weight = 1 trên đỉnh (Point/Line) hoặc trong polygon (Loop), fall-off về 0 đến giới hạn
    /// ngang chân (Slope Width / auto boundary / chân loop).
    /// Hai chế độ: tạo toposolid mới, hoặc sculpt trực tiếp trên Floor/Toposolid có sẵn (add-point) —
    /// feature-region ràng buộc theo sketch footprint của target để mọi vertex mới hợp lệ.
    /// </summary>
    public static class TerrainFormEngine
    {
        /// <summary>
        /// Join tolerance for curve endpoints when chaining loops: measured in XY in
        /// TryChainCurvesToLoopXY and in 3D in TryBuildBoundaryLoop.
        /// </summary>
        private static readonly double ChainToleranceFeet = DCQUnitUtils.MmToFeet(2);
        /// <summary>
        /// Shared XY tolerance: DistinctPoints buckets points by it, FindVertexNear accepts a
        /// vertex within it, and it is the lower bound of the coverage radius and of any top or
        /// foot radius that gets extra ring points.
        /// </summary>
        private static readonly double PointToleranceFeet = DCQUnitUtils.MmToFeet(2);
        /// <summary>Lưới trong đệm boundary của hình dạng: không rải điểm colinear với cạnh boundary.</summary>
        private static readonly double BoundaryMarginFeet = DCQUnitUtils.MmToFeet(50);
        /// <summary>Điểm lưới có giá trị < 1 mm bị drop.</summary>
        private static readonly double MinFieldValueFeet = DCQUnitUtils.MmToFeet(1);
        /// <summary>
        /// Largest Z difference allowed between the two endpoints of a user-picked boundary curve
        /// before TryBuildBoundaryLoop rejects it as not horizontal.
        /// </summary>
        private static readonly double FlatCurveToleranceFeet = DCQUnitUtils.MmToFeet(5);
        /// <summary>
        /// Upper limit on shape points after deduplication; Execute and ExecuteEdit stop with an
        /// error above it, before any transaction is opened.
        /// </summary>
        private const int MaxShapePoints = 20000;

        /// <summary>
        /// Chênh cao đắp (+) / gọt (−) tại (x,y) từ tập feature, lọc theo chế độ Fill/Cut.
        /// </summary>
        public static double EvaluateDelta(double x, double y, double surfaceZ, TerrainFormRequest request,
            List<List<UV>> boundaryLoops)
        {
            // Weights depend on the Bound* fields of each peak, so PrepareFeatures must already
            // have run on request.Peaks; with no features the result is 0 whatever surfaceZ is.
            var peaks = request.Peaks;
            if (peaks == null || peaks.Count == 0)
            {
                return 0.0;
            }
            // The additive Top Plane path is taken only when every feature uses Top Plane and the
            // blend mode is Sum. A single FromLevel feature switches the whole evaluation
            // to the max-magnitude rule below.
            bool allTopPlane = request.BlendMode == TerrainBlendMode.Sum
                && peaks.All(p => p.HeightReference == TerrainHeightReference.TopPlane);
            // In the max-magnitude path delta starts at 0, so a feature wins only if its change is
            // strictly larger in absolute value than all earlier ones; on a tie the earlier
            // feature is kept.
            double delta = 0.0;
            foreach (var peak in peaks)
            {
                double weight = EvaluatePeakWeight(x, y, peak, boundaryLoops);
                if (weight <= 0.0)
                {
                    continue;
                }
                if (allTopPlane)
                {
                    // Top Plane: cộng dồn weight × H của từng feature.
                    delta += weight * peak.HeightFeet;
                    continue;
                }
                // Blends from the current surface toward the feature's absolute target datum + H.
                // Example: surfaceZ 10, datum 8, H 5, weight 0.5 gives target 10 + 0.5·(13 − 10) =
                // 11.5, so peakDelta = 1.5.
                double target = surfaceZ + weight
                    * (peak.DatumElevationFeet + peak.HeightFeet - surfaceZ);
                double peakDelta = target - surfaceZ;
                // Only the largest absolute change survives, so a cut of −2 beats a fill of +1.5,
                // and overlapping features never add up in this path.
                if (Math.Abs(peakDelta) > Math.Abs(delta))
                {
                    delta = peakDelta;
                }
            }
            // Fill/Cut filtering acts on the combined delta, not on each feature, so under
            // FillOnly a point whose winning change is a cut returns 0 even if another feature
            // would have filled it.
            if (request.AdjustMode == TerrainAdjustMode.FillOnly && delta < 0)
            {
                return 0.0;
            }
            if (request.AdjustMode == TerrainAdjustMode.CutOnly && delta > 0)
            {
                return 0.0;
            }
            return delta;
        }

        /// <summary>
        /// Turns a point's distance from a feature's crest into a 0..1 weight: 1 on the crest, 0
        /// outside the feature box or past the foot, and a Falloff value in between.
        /// </summary>
        private static double EvaluatePeakWeight(double x, double y, TerrainPeak peak, List<List<UV>> boundaryLoops)
        {
            // This box test rejects far points before any distance work; the box from
            // ComputeFeatureBounds has to enclose the whole foot, or points inside the foot near
            // its edge would drop to 0.
            if (x < peak.BoundMinX || x > peak.BoundMaxX || y < peak.BoundMinY || y > peak.BoundMaxY)
            {
                return 0.0;
            }

            double crestDistance = CrestDistance(x, y, peak);
            // Zero or negative distance means within the top radius, or inside a Loop crest, which
            // gives full weight.
            if (crestDistance <= 0.0)
            {
                return 1.0;
            }
            double t;
            switch (peak.FootKind)
            {
                case TerrainFootKind.Width:
                    if (peak.SlopeWidthFeet <= 0.0)
                    {
                        return 0.0;
                    }
                    // Width foot: t is the distance beyond the top radius over Slope Width; e.g. 3
                    // ft beyond the radius with a 10 ft width gives t = 0.3.
                    t = crestDistance / peak.SlopeWidthFeet;
                    break;
                case TerrainFootKind.AutoBoundary:
                    // AutoBoundary needs boundary loops; a point outside them, or any point when
                    // none are given, has no weight.
                    if (boundaryLoops == null || !InsideLoops(x, y, boundaryLoops))
                    {
                        return 0.0;
                    }
                    // t = d / (d + distance to boundary) makes the weight reach 0 exactly on the
                    // boundary edge whatever the distance to the crest; e.g. 6 ft from the crest
                    // and 2 ft from the boundary gives t = 0.75.
                    t = crestDistance / (crestDistance + DistanceToLoops(x, y, boundaryLoops));
                    break;
                default: // Loop: chân ngay trên/ngoài polygon
                    // Loop foot: same ratio against the foot polygon, and points outside the foot
                    // loops get weight 0.
                    if (peak.FootLoops == null || !InsideLoops(x, y, peak.FootLoops))
                    {
                        return 0.0;
                    }
                    t = crestDistance / (crestDistance + DistanceToLoops(x, y, peak.FootLoops));
                    break;
            }
            // The ratio forms reach t = 1 only for a point lying on a loop edge; larger values
            // come from the Width case beyond the slope width or from the double.MaxValue crest
            // distance.
            if (t >= 1.0)
            {
                return 0.0;
            }
            return Falloff(t, peak.Profile);
        }

        /// <summary>
        /// Khoảng cách có-dấu đến tập đỉnh: âm hoặc 0 = trong vùng đỉnh (weight 1).
        /// Đỉnh Point/Lines đo theo khoảng cách đến điểm/tuyến trừ bán kính đỉnh;
        /// đỉnh Loop là polygon nên bên trong polygon luôn thuộc đỉnh.
        /// </summary>
        private static double CrestDistance(double x, double y, TerrainPeak peak)
        {
            // A Lines or Loop crest with no polylines returns double.MaxValue, which drives t to 1
            // or above in every foot case, so such a feature adds nothing.
            switch (peak.CrestKind)
            {
                case TerrainCrestKind.Point:
                    {
                        double dx = x - peak.X;
                        double dy = y - peak.Y;
                        // Point crest: distance to the centre minus the top radius; e.g. 7 ft from
                        // the centre with a 2 ft radius gives 5.
                        return Math.Sqrt(dx * dx + dy * dy) - peak.TopRadiusFeet;
                    }
                case TerrainCrestKind.Lines:
                    if (peak.CrestPolylines == null || peak.CrestPolylines.Count == 0)
                    {
                        return double.MaxValue;
                    }
                    // Lines crest: nearest distance to any open polyline segment, minus the top
                    // radius, so the full-weight zone is a band of that half-width along the
                    // ridge.
                    return DistanceToPolylines(x, y, peak.CrestPolylines) - peak.TopRadiusFeet;
                default: // Loop
                    if (peak.CrestPolylines == null || peak.CrestPolylines.Count == 0)
                    {
                        return double.MaxValue;
                    }
                    if (InsideLoops(x, y, peak.CrestPolylines))
                    {
                        // Any point inside a Loop crest returns −1, a fixed negative value whose
                        // only role is to signal full weight.
                        return -1.0;
                    }
                    // Outside a Loop crest the distance is to the nearest edge of any crest loop,
                    // minus the top radius.
                    return DistanceToLoops(x, y, peak.CrestPolylines) - peak.TopRadiusFeet;
            }
        }

        /// <summary>
        /// Maps t in 0..1 to a weight; every profile gives 1 at t = 0 and 0 at t = 1, so foot and
        /// crest match across profiles.
        /// </summary>
        private static double Falloff(double t, PeakFalloffProfile profile)
        {
            switch (profile)
            {
                case PeakFalloffProfile.Gaussian:
                    {
                        // e^(-4.5 t^2), chuẩn hóa để bằng 0 tại chân (t = 1).
                        double atEdge = Math.Exp(-4.5);
                        // At t = 0.5: e^(−1.125) ≈ 0.325, minus e^(−4.5) ≈ 0.011, divided by 0.989
                        // gives about 0.317.
                        return (Math.Exp(-4.5 * t * t) - atEdge) / (1.0 - atEdge);
                    }
                case PeakFalloffProfile.Linear:
                    // Linear gives 0.5 at t = 0.5 and has a slope break at both crest and foot.
                    return 1.0 - t;
                default: // Cosine mặc định: đỉnh phẳng - chân phẳng
                    // Cosine gives 0.5 at t = 0.5 with zero slope at both ends, so crest and foot
                    // join without a kink.
                    return 0.5 * (1.0 + Math.Cos(Math.PI * t));
            }
        }

        /// <summary>
        /// Only a box test against each feature's padded extent; it needs bounds from
        /// PrepareFeatures and says nothing about the actual weight, which may still be 0.
        /// </summary>
        public static bool HasInfluence(double x, double y, IReadOnlyList<TerrainPeak> peaks)
        {
            foreach (var peak in peaks)
            {
                if (x >= peak.BoundMinX && x <= peak.BoundMaxX && y >= peak.BoundMinY && y <= peak.BoundMaxY)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Rounds the field boundary and the Loop feet when their corner softening is positive,
        /// then stores bounds on each peak; the peaks are changed in place (FootLoops and Bound*).
        /// </summary>
        private static List<List<UV>> PrepareFeatures(TerrainFormRequest request, List<List<UV>> boundaryLoops)
        {
            // Without request-level corner softening the original boundary list itself is
            // returned.
            List<List<UV>> field = boundaryLoops;
            if (request.CornerSoftFeet > 0 && boundaryLoops != null)
            {
                field = boundaryLoops.Select(l => RoundPolygonCorners(l, request.CornerSoftFeet)).ToList();
            }
            foreach (var peak in request.Peaks)
            {
                if (peak.CornerSoftFeet > 0 && peak.FootKind == TerrainFootKind.Loop && peak.FootLoops != null)
                {
                    // Replacing FootLoops here means weight, bounds and foot-pin sampling all use
                    // the rounded polygon from now on.
                    peak.FootLoops = peak.FootLoops.Select(l => RoundPolygonCorners(l, peak.CornerSoftFeet)).ToList();
                }
                // Bounds are computed against the possibly rounded field loops, so AutoBoundary
                // features span the same boundary their weights measure against.
                ComputeFeatureBounds(peak, field);
            }
            return field;
        }

        /// <summary>
        /// Axis-aligned box of the crest, widened to the whole boundary for AutoBoundary or to the
        /// foot loops for Loop, then padded on every side by the top radius, plus Slope Width for
        /// Width feet.
        /// </summary>
        private static void ComputeFeatureBounds(TerrainPeak peak, List<List<UV>> boundaryLoops)
        {
            double xMin;
            double xMax;
            double yMin;
            double yMax;
            if (peak.CrestKind == TerrainCrestKind.Point || peak.CrestPolylines == null
                || peak.CrestPolylines.Count == 0)
            {
                // Point crests, and Lines/Loop crests with no polylines, use the single point (X,
                // Y) as their crest extent.
                xMin = xMax = peak.X;
                yMin = yMax = peak.Y;
            }
            else
            {
                var allPts = peak.CrestPolylines.SelectMany(l => l).ToList();
                xMin = allPts.Min(p => p.U);
                xMax = allPts.Max(p => p.U);
                yMin = allPts.Min(p => p.V);
                yMax = allPts.Max(p => p.V);
            }

            double pad = peak.TopRadiusFeet;
            switch (peak.FootKind)
            {
                case TerrainFootKind.Width:
                    // Example: crest spanning x = 0..10, top radius 1, slope width 4 gives
                    // BoundMinX −5 and BoundMaxX 15.
                    pad += peak.SlopeWidthFeet;
                    break;
                case TerrainFootKind.AutoBoundary:
                    // Nới rộng để bao trùm toàn bộ boundary.
                    if (boundaryLoops != null && boundaryLoops.Count > 0)
                    {
                        var bpts = boundaryLoops.SelectMany(l => l).ToList();
                        xMin = Math.Min(xMin, bpts.Min(p => p.U));
                        xMax = Math.Max(xMax, bpts.Max(p => p.U));
                        yMin = Math.Min(yMin, bpts.Min(p => p.V));
                        yMax = Math.Max(yMax, bpts.Max(p => p.V));
                    }
                    break;
                default: // Loop
                    if (peak.FootLoops != null && peak.FootLoops.Count > 0)
                    {
                        var lpts = peak.FootLoops.SelectMany(l => l).ToList();
                        xMin = Math.Min(xMin, lpts.Min(p => p.U));
                        xMax = Math.Max(xMax, lpts.Max(p => p.U));
                        yMin = Math.Min(yMin, lpts.Min(p => p.V));
                        yMax = Math.Max(yMax, lpts.Max(p => p.V));
                    }
                    break;
            }
            peak.BoundMinX = xMin - pad;
            peak.BoundMaxX = xMax + pad;
            peak.BoundMinY = yMin - pad;
            peak.BoundMaxY = yMax + pad;
        }

        /// <summary>
        /// Bo góc polygon: tại mỗi đỉnh, thay đỉnh bằng hai điểm cách đỉnh một khoảng radius
        /// (tối đa nửa cạnh ngắn hơn) và một điểm giữa trung điểm dây cung và đỉnh.
        /// </summary>
        private static List<UV> RoundPolygonCorners(List<UV> polygon, double radius)
        {
            // Each usable vertex becomes three points, so an n-gon grows to up to 3n points; r is
            // capped at half the shorter adjoining edge so cut points from neighbouring corners
            // never pass the edge midpoint.
            int n = polygon.Count;
            if (n < 3 || radius <= 0)
            {
                return polygon;
            }
            var output = new List<UV>(n * 3);
            for (int i = 0; i < n; i++)
            {
                UV prev = polygon[(i - 1 + n) % n];
                UV cur = polygon[i];
                UV next = polygon[(i + 1) % n];
                double lenPrev = Distance(cur, prev);
                double lenNext = Distance(cur, next);
                double r = Math.Min(radius, Math.Min(lenPrev, lenNext) * 0.5);
                // Corners with a zero-length adjoining edge or a tiny r keep the original vertex
                // unchanged.
                if (r < 1e-9 || lenPrev < 1e-9 || lenNext < 1e-9)
                {
                    output.Add(cur);
                    continue;
                }
                var fromPrev = new UV(cur.U + (prev.U - cur.U) / lenPrev * r, cur.V + (prev.V - cur.V) / lenPrev * r);
                var fromNext = new UV(cur.U + (next.U - cur.U) / lenNext * r, cur.V + (next.V - cur.V) / lenNext * r);
                var chord = new UV((fromPrev.U + fromNext.U) * 0.5, (fromPrev.V + fromNext.V) * 0.5);
                // inner lies halfway from the chord midpoint toward the vertex; e.g. corner (0,0)
                // with prev (0,10), next (10,0) and r = 2 gives fromPrev (0,2), fromNext (2,0),
                // chord (1,1) and inner (0.5,0.5).
                var inner = new UV(chord.U + (cur.U - chord.U) * 0.5, chord.V + (cur.V - chord.V) * 0.5);
                output.Add(fromPrev);
                output.Add(inner);
                output.Add(fromNext);
            }
            return output;
        }

        /// <summary>Tessellate curves (trục XY) thành 1 hoặc nhiều polyline.</summary>
        public static List<List<UV>> TessellateCurvesXY(IEnumerable<Curve> curves)
        {
            // Each non-null curve becomes its own polyline of tessellation points with Z dropped;
            // curves are not joined, so touching curves stay separate polylines and a curve giving
            // fewer than 2 points is left out.
            var result = new List<List<UV>>();
            foreach (Curve curve in curves)
            {
                if (curve == null)
                {
                    continue;
                }
                var pts = curve.Tessellate().Select(p => new UV(p.X, p.Y)).ToList();
                if (pts.Count >= 2)
                {
                    result.Add(pts);
                }
            }
            return result;
        }

        /// <summary>Ghép các curve thành một vòng polygon (chấp nhận cả curve bị đảo chiều).</summary>
        public static bool TryChainCurvesToLoopXY(IList<Curve> curves, out List<UV> polygon, out string error)
        {
            polygon = null;
            error = null;
            if (curves == null || curves.Count == 0)
            {
                error = "Chưa có curve nào.";
                return false;
            }

            // Null entries are dropped, and chaining starts from the first remaining curve,
            // keeping its direction.
            var remaining = curves.Where(c => c != null).ToList();
            var chained = new List<Curve> { remaining[0] };
            remaining.RemoveAt(0);

            // Greedy chain: each pass takes the first remaining curve whose start or end lies
            // within ChainToleranceFeet of the current tail, reversing it when its end matched;
            // list order decides which curve wins when several touch the tail.
            while (remaining.Count > 0)
            {
                XYZ tail = chained[chained.Count - 1].GetEndPoint(1);
                int found = -1;
                bool reversed = false;
                for (int i = 0; i < remaining.Count; i++)
                {
                    if (HorizontalDistance(remaining[i].GetEndPoint(0), tail) <= ChainToleranceFeet)
                    {
                        found = i;
                        break;
                    }
                    if (HorizontalDistance(remaining[i].GetEndPoint(1), tail) <= ChainToleranceFeet)
                    {
                        found = i;
                        reversed = true;
                        break;
                    }
                }
                if (found < 0)
                {
                    error = "Các curve không nối đầu-cuối thành chuỗi liên tục.";
                    return false;
                }
                Curve next = remaining[found];
                remaining.RemoveAt(found);
                chained.Add(reversed ? next.CreateReversed() : next);
            }

            // After every curve is used, the chain's last end must return to the first curve's
            // start, or no polygon is produced.
            if (HorizontalDistance(chained[chained.Count - 1].GetEndPoint(1), chained[0].GetEndPoint(0))
                > ChainToleranceFeet)
            {
                error = "Chuỗi curve không khép kín.";
                return false;
            }

            var pts = new List<UV>();
            foreach (Curve curve in chained)
            {
                IList<XYZ> tess = curve.Tessellate();
                // The last tessellation point of each curve is skipped because it equals the next
                // curve's first point; closure is implied, so the polygon never repeats its first
                // vertex.
                for (int i = 0; i < tess.Count - 1; i++)
                {
                    pts.Add(new UV(tess[i].X, tess[i].Y));
                }
            }
            // Fewer than 3 points cannot enclose area; e.g. a closed loop of two straight segments
            // gives just 2 points.
            if (pts.Count < 3)
            {
                error = "Loop suy biến.";
                return false;
            }
            polygon = pts;
            return true;
        }

        private static double HorizontalDistance(XYZ a, XYZ b)
        {
            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>Thực thi request: tạo mới toposolid hoặc sculpt trực tiếp lên Floor/Toposolid có sẵn.</summary>
        public static TerrainFormResult Execute(Document doc, TerrainFormRequest request)
        {
            if (doc == null)
            {
                throw new ArgumentNullException(nameof(doc));
            }
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            // Elapsed is set on every return path; validation failure, boundary failure, the point
            // limit and preview all return before any transaction is opened.
            var sw = Stopwatch.StartNew();
            var result = new TerrainFormResult();
            result.PeakCount = request.Peaks?.Count ?? 0;

            // ValidateRequest also checks the level and type for create mode or the target class
            // for edit mode, and the casts further on rely on that.
            if (!ValidateRequest(doc, request, result))
            {
                result.Elapsed = sw.Elapsed;
                return result;
            }

            if (request.OutputMode == TerrainOutputMode.EditExisting)
            {
                ExecuteEdit(doc, request, result);
                result.Elapsed = sw.Elapsed;
                return result;
            }

            // The direct cast relies on ValidateRequest having confirmed that LevelId is a Level
            // in CreateNew mode.
            var level = (Level)doc.GetElement(request.LevelId);
            // Create mode has no existing surface, so this level elevation serves as both the
            // surface height for sampling and the boundary height.
            double baseElevation = level.ProjectElevation;
            // Feature theo Top Plane lấy datum = cao độ level đang chọn; feature From Level giữ Ref Level của dòng.
            foreach (var peak in request.Peaks)
            {
                // Writes the datum into the shared peak objects read later by EvaluateDelta;
                // FromLevel features keep whatever DatumElevationFeet the caller set.
                if (peak.HeightReference == TerrainHeightReference.TopPlane)
                {
                    peak.DatumElevationFeet = baseElevation;
                }
            }

            // Boundary: user chọn curve trong model, hoặc tự sinh từ extent của các feature.
            CurveLoop loop;
            if (request.BoundaryCurveIds != null && request.BoundaryCurveIds.Count > 0)
            {
                // Picked curves are moved to the level elevation and chained into one closed loop;
                // any failure has already added an error and a message.
                if (!TryBuildBoundaryLoop(doc, request.BoundaryCurveIds, baseElevation, result, out loop))
                {
                    result.Elapsed = sw.Elapsed;
                    return result;
                }
                result.Messages.Add("Boundary: theo curves user chọn.");
            }
            else
            {
                // Without picked curves the boundary is a rectangle around every feature, padded
                // so each foot fits inside.
                loop = BuildAutoBoundaryLoop(request.Peaks, baseElevation);
                result.Messages.Add("Boundary: tự sinh (chữ nhật bao các feature).");
            }

            // Polygon footprint (XY): lưới rải trong đây.
            List<UV> polygon = TessellateLoopXY(loop);
            if (polygon.Count < 3)
            {
                result.ErrorCount++;
                result.Messages.Add("Boundary quá ngắn/suy biến, không tạo được polygon.");
                result.Elapsed = sw.Elapsed;
                return result;
            }

            // Must run before sampling: it writes the feature bounds that HasInfluence and
            // EvaluatePeakWeight use, and the returned loops, possibly corner-rounded, are what
            // AutoBoundary weights measure against.
            List<List<UV>> fieldLoops = PrepareFeatures(request, new List<List<UV>> { polygon });

            List<XYZ> shapePoints = SampleShapePoints(polygon, fieldLoops, request, baseElevation, result);
            result.GridPointCount = shapePoints.Count;
            // The limit is checked after deduplication, so duplicate positions do not count
            // against it.
            if (shapePoints.Count > MaxShapePoints)
            {
                result.ErrorCount++;
                result.Messages.Add($"Số điểm ({shapePoints.Count}) vượt giới hạn {MaxShapePoints}. Hãy tăng Grid Spacing hoặc thu vùng ảnh hưởng.");
                result.Elapsed = sw.Elapsed;
                return result;
            }

            // Preview reports counts, volumes and messages without opening a transaction.
            if (request.PreviewOnly)
            {
                result.Success = result.ErrorCount == 0;
                result.Messages.Add("PREVIEW — chưa tạo gì trong model.");
                AppendCreateSummary(request, result, level, baseElevation);
                result.Elapsed = sw.Elapsed;
                return result;
            }

            using (AQLogger.BeginScope("TerrainForm.CreateToposolid"))
            {
                AQTransactionUtils.RunSuppressWarnings(doc, "Terrain Form - Create Toposolid", () =>
                {
                    // Creation, enabling the shape editor and adding points all run inside the
                    // same transaction lambda, with a regeneration after creation and after
                    // enabling.
                    var created = Toposolid.Create(doc, new List<CurveLoop> { loop }, request.ToposolidTypeId, request.LevelId);
                    result.CreatedElementIdValue = created.Id.Value;
                    doc.Regenerate();

                    if (shapePoints.Count > 0)
                    {
                        SlabShapeEditor editor = created.GetSlabShapeEditor();
                        if (!editor.IsEnabled)
                        {
                            editor.Enable();
                            doc.Regenerate();
                        }
                        // Because the created element is a Toposolid, AddPointsAutoBase passes the
                        // points with absolute Z, so productBase does not shift them.
                        double productBase = GetBaseElevation(doc, created);
                        result.AddedPointCount += AddPointsAutoBase(doc, editor, created, shapePoints,
                            productBase, result);
                    }
                });
            }

            // Success also needs a created id, so a run where Toposolid.Create never completed
            // leaves it false.
            result.Success = result.ErrorCount == 0 && result.CreatedElementIdValue != 0;
            AppendCreateSummary(request, result, level, baseElevation);
            result.Elapsed = sw.Elapsed;
            return result;
        }

        private static void AppendCreateSummary(TerrainFormRequest request, TerrainFormResult result, Level level, double baseElevation)
        {
            // Summary lines are appended after the messages already added during the run, such as
            // the boundary source and grid size.
            result.Messages.Add($"Level: {level.Name} (elev {DCQUnitUtils.FeetToMm(baseElevation):0} mm)");
            result.Messages.Add($"Blend mode: {request.BlendMode}");
            result.Messages.Add(DescribeHeightReference(request));
            result.Messages.Add($"Features: {result.PeakCount}");
            result.Messages.Add($"Shape points generated: {result.GridPointCount}");
            result.Messages.Add($"Shape points added: {result.AddedPointCount}");
            result.Messages.Add($"Shape points skipped: {result.SkippedPointCount}");
            result.Messages.Add($"Khối lượng ước tính (theo lưới): đắp {DCQUnitUtils.CubicFeetToCubicMeter(result.FillVolumeCubicFeet):0.0} m³ — gọt {DCQUnitUtils.CubicFeetToCubicMeter(result.CutVolumeCubicFeet):0.0} m³");
        }

        private static void ExecuteEdit(Document doc, TerrainFormRequest request, TerrainFormResult result)
        {
            // Sculpts an existing element in two passes: it moves the vertices the slab editor
            // already has, then adds grid, crest and foot points not near any of them; all surface
            // heights come from ray hits on the target's own solids.
            Element target = doc.GetElement(request.TargetId);
            List<Solid> solids = GetSolids(target);
            if (solids.Count == 0)
            {
                result.ErrorCount++;
                result.Messages.Add("Không lấy được solid geometry của target.");
                return;
            }
            // New points must lie inside these footprint loops, away from their edges by the
            // margin, so every added vertex falls within the target's outline.
            List<List<UV>> footprintLoops = GetSketchLoopsXY(doc, target);
            if (footprintLoops.Count == 0)
            {
                result.ErrorCount++;
                result.Messages.Add("Không lấy được sketch boundary của target.");
                return;
            }
            BoundingBoxXYZ bbox = target.get_BoundingBox(null);
            // The vertical ray spans the target's bounding box plus 1 ft each way so it passes
            // fully through the solid.
            double rayBottom = bbox.Min.Z - 1.0;
            double rayTop = bbox.Max.Z + 1.0;
            double margin = BoundaryMarginFeet;

            // Base is the level elevation plus the element's height-above-level offset; TopPlane
            // features take it as their datum.
            double baseElevation = GetBaseElevation(doc, target);
            // Bounds depend only on crest and foot geometry, so computing them before the datum
            // loop gives the same result.
            List<List<UV>> fieldLoops = PrepareFeatures(request, footprintLoops);
            foreach (var peak in request.Peaks)
            {
                if (peak.HeightReference == TerrainHeightReference.TopPlane)
                {
                    peak.DatumElevationFeet = baseElevation;
                }
            }
            // The grid covers the union of feature bounds rather than the whole target, so
            // sampling cost follows the features' reach.
            double gridXMin = request.Peaks.Min(p => p.BoundMinX);
            double gridXMax = request.Peaks.Max(p => p.BoundMaxX);
            double gridYMin = request.Peaks.Min(p => p.BoundMinY);
            double gridYMax = request.Peaks.Max(p => p.BoundMaxY);
            double spacing = request.GridSpacingFeet;

            var newPoints = new List<XYZ>();
            // Each grid point stands for one spacing × spacing cell in the volume estimate.
            double cellArea = spacing * spacing;

            // Filter chain per point: feature box, inside footprint with margin, then a ray hit;
            // only then is the delta computed from the actual surface height.
            void EvaluatePoint(double x, double y, bool countVolume = false)
            {
                if (!HasInfluence(x, y, request.Peaks))
                {
                    return;
                }
                if (!IsInsideLoopsWithMargin(new UV(x, y), footprintLoops, margin))
                {
                    return;
                }
                if (!TryGetTopZ(solids, x, y, rayBottom, rayTop, out double surfaceZ))
                {
                    return;
                }
                double delta = EvaluateDelta(x, y, surfaceZ, request, fieldLoops);
                // Volume is added before the 1 mm cutoff, so small deltas still count toward the
                // estimate.
                if (countVolume)
                {
                    if (delta > 0)
                    {
                        result.FillVolumeCubicFeet += delta * cellArea;
                    }
                    else
                    {
                        result.CutVolumeCubicFeet += (-delta) * cellArea;
                    }
                }
                if (Math.Abs(delta) < MinFieldValueFeet)
                {
                    return;
                }
                newPoints.Add(new XYZ(x, y, surfaceZ + delta));
            }

            // The grid starts half a spacing inside the bounds and stops before the upper bound;
            // e.g. bounds 0..10 with spacing 4 samples x = 2 and 6.
            for (double x = gridXMin + spacing * 0.5; x < gridXMax; x += spacing)
            {
                for (double y = gridYMin + spacing * 0.5; y < gridYMax; y += spacing)
                {
                    EvaluatePoint(x, y, countVolume: true);
                }
            }
            // Điểm nắn đỉnh/chân bổ sung (grid không rải đúng lên đường ridge/loop):
            foreach (var peak in request.Peaks)
            {
                // Crest detail points fall exactly on ridge lines and crest rings that the regular
                // grid may miss; they are evaluated without volume so each cell is counted once.
                foreach ((double cx, double cy) in CrestDetailPoints(peak, spacing))
                {
                    EvaluatePoint(cx, cy);
                }
                // AutoBoundary feet end at the target outline itself, so no foot points are
                // generated for them.
                if (peak.FootKind == TerrainFootKind.AutoBoundary)
                {
                    continue;
                }
                // Foot points are checked for footprint margin and a ray hit but not against
                // HasInfluence, and are kept only when their delta reaches 1 mm.
                foreach ((double fx, double fy) in FootPinPoints(peak, spacing))
                {
                    UV fp = new UV(fx, fy);
                    if (!IsInsideLoopsWithMargin(fp, footprintLoops, margin)
                        || !TryGetTopZ(solids, fx, fy, rayBottom, rayTop, out double fz))
                    {
                        continue;
                    }
                    double fd = EvaluateDelta(fx, fy, fz, request, fieldLoops);
                    if (Math.Abs(fd) >= MinFieldValueFeet)
                    {
                        newPoints.Add(new XYZ(fx, fy, fz + fd));
                    }
                }
            }

            // Deduplication snaps XY to the 2 mm tolerance and keeps the first point per cell, so
            // grid points take precedence over crest and foot points added after them.
            newPoints = DistinctPoints(newPoints, PointToleranceFeet);
            result.GridPointCount = newPoints.Count;
            if (newPoints.Count > MaxShapePoints)
            {
                result.ErrorCount++;
                result.Messages.Add($"Số điểm ({newPoints.Count}) vượt giới hạn {MaxShapePoints}. Hãy tăng Grid Spacing hoặc thu vùng ảnh hưởng.");
                return;
            }

            // Preview returns with counts and volumes but before the editor is touched, so
            // calibration and vertex moves do not happen.
            if (request.PreviewOnly)
            {
                result.Success = result.ErrorCount == 0;
                result.Messages.Add("PREVIEW — chưa sửa gì trong model.");
                AppendEditSummary(request, result, target, baseElevation);
                return;
            }

            using (AQLogger.BeginScope("TerrainForm.EditExisting"))
            {
                AQTransactionUtils.RunSuppressWarnings(doc, "Terrain Form - Sculpt Terrain", () =>
                {
                    // The else branch casts to Toposolid, relying on ValidateRequest having
                    // accepted only Floor or Toposolid targets.
                    SlabShapeEditor editor = target is Floor floor
                        ? floor.GetSlabShapeEditor()
                        : ((Toposolid)target).GetSlabShapeEditor();
                    if (!editor.IsEnabled)
                    {
                        editor.Enable();
                        doc.Regenerate();
                    }
                    // Hiệu chuẩn tham số ModifySubElement ↔ cao độ thật; không được thì dùng cao độ tương đối theo base.
                    var cal = new SlabOffsetCalibration();
                    // Calibration temporarily moves the first vertex and puts it back within this
                    // transaction; if it does not succeed, heights fall back to offsets relative
                    // to baseElevation.
                    CalibrateSlabOffset(doc, editor, cal);
                    bool calOk = cal.Valid;
                    var existingXY = new List<XYZ>();

                    foreach (SlabShapeVertex vertex in editor.SlabShapeVertices)
                    {
                        if (vertex?.Position == null)
                        {
                            continue;
                        }
                        XYZ p = vertex.Position;
                        existingXY.Add(p);
                        // Existing vertices use their own Z as surfaceZ, so the delta is measured
                        // from the current shape rather than from the base.
                        double delta = EvaluateDelta(p.X, p.Y, p.Z, request, fieldLoops);
                        if (Math.Abs(delta) < MinFieldValueFeet)
                        {
                            continue;
                        }
                        // Fallback example: vertex at 105 ft, base 100 ft, delta 2 ft gives
                        // parameter 7 ft; with calibration the parameter is OffsetFor(107).
                        double target_ = calOk ? cal.OffsetFor(p.Z + delta) : (p.Z - baseElevation) + delta;
                        try
                        {
                            editor.ModifySubElement(vertex, target_);
                            result.AdjustedPointCount++;
                        }
                        catch (Exception ex)
                        {
                            AQLogger.ErrorSilent("TerrainForm.EditExisting.ModifySubElement", ex);
                            result.SkippedPointCount++;
                        }
                    }

                    // A new point is dropped when any existing vertex lies within half a grid
                    // spacing, and never less than 2 mm, in XY; e.g. spacing 2 ft gives a 1 ft
                    // radius.
                    double coverage = Math.Max(PointToleranceFeet, spacing * 0.5);
                    double coverageRadiusSq = coverage * coverage;
                    // Chỉ thêm điểm mới không nằm trong vùng phủ của vertex đã có.
                    var source = newPoints.Where(p => existingXY.All(e =>
                    {
                        double dx = e.X - p.X;
                        double dy = e.Y - p.Y;
                        return dx * dx + dy * dy > coverageRadiusSq;
                    })).ToList();
                    // New points carry absolute Z; AddPointsAutoBase subtracts baseElevation only
                    // when the target is not a Toposolid.
                    result.AddedPointCount += AddPointsAutoBase(doc, editor, target, source, baseElevation, result);
                });
            }

            result.CreatedElementIdValue = target.Id.Value;
            result.Success = result.ErrorCount == 0;
            AppendEditSummary(request, result, target, baseElevation);
        }

        private static string DescribeHeightReference(TerrainFormRequest request)
        {
            int total = request.Peaks?.Count ?? 0;
            if (total == 0)
            {
                return "Height reference: không có feature";
            }
            int fromLevel = request.Peaks.Count(p => p.HeightReference == TerrainHeightReference.FromLevel);
            if (fromLevel == total)
            {
                return "Height reference: mọi feature theo Ref Level";
            }
            if (fromLevel == 0)
            {
                return "Height reference: mọi feature theo Top Plane của topo";
            }
            return $"Height reference: {fromLevel} feature theo Ref Level, {total - fromLevel} feature theo Top Plane";
        }

        private static void AppendEditSummary(TerrainFormRequest request, TerrainFormResult result, Element target, double baseElevation)
        {
            // The target class is reported from a runtime type check: Floor when it is one,
            // otherwise Toposolid.
            result.Messages.Add($"Mode: sculpt lên {(target is Floor ? "Floor" : "Toposolid")} {target.Id.Value}");
            result.Messages.Add($"Base cao độ target: {DCQUnitUtils.FeetToMm(baseElevation):0} mm");
            result.Messages.Add(DescribeHeightReference(request));
            result.Messages.Add($"Features: {result.PeakCount}");
            result.Messages.Add($"Điểm mới thêm: {result.AddedPointCount}");
            result.Messages.Add($"Vertex hiện hữu điều chỉnh: {result.AdjustedPointCount}");
            result.Messages.Add($"Điểm bỏ qua: {result.SkippedPointCount}");
            result.Messages.Add($"Khối lượng ước tính (theo lưới): đắp {DCQUnitUtils.CubicFeetToCubicMeter(result.FillVolumeCubicFeet):0.0} m³ — gọt {DCQUnitUtils.CubicFeetToCubicMeter(result.CutVolumeCubicFeet):0.0} m³");
        }

        /// <summary>SlabShapeVertex gần điểm (x,y) nhất (null nếu không có trong bán kính dung sai).</summary>
        private static SlabShapeVertex FindVertexNear(SlabShapeEditor editor, double x, double y)
        {
            // Linear scan for the nearest vertex by squared XY distance; the result is returned
            // only if its squared distance is within the squared PointToleranceFeet.
            SlabShapeVertex best = null;
            double bestDist = double.MaxValue;
            foreach (SlabShapeVertex vertex in editor.SlabShapeVertices)
            {
                if (vertex?.Position == null)
                {
                    continue;
                }
                double dx = vertex.Position.X - x;
                double dy = vertex.Position.Y - y;
                double d = dx * dx + dy * dy;
                if (d < bestDist)
                {
                    bestDist = d;
                    best = vertex;
                }
            }
            return bestDist <= PointToleranceFeet * PointToleranceFeet ? best : null;
        }

        /// <summary>Hiệu chuẩn ModifySubElement↔cao độ thật.</summary>
        public sealed class SlabOffsetCalibration
        {
            /// <summary>
            /// Set only after a successful probe; CalibrateSlabOffset returns at once when it is
            /// true, so one instance can be reused across brush clicks without moving a vertex
            /// again.
            /// </summary>
            public bool Valid;
            /// <summary>
            /// Absolute Z the anchor vertex took when ModifySubElement was called with 0.
            /// </summary>
            public double RefZ;
            /// <summary>
            /// Absolute Z change per unit of parameter; with RefZ 100 and Scale 1, OffsetFor(103.5)
            /// returns 3.5, and with Scale 2 it returns 1.75.
            /// </summary>
            public double Scale = 1.0;

            /// <summary>Tham số ModifySubElement để slab có cao độ thật targetZ.</summary>
            public double OffsetFor(double targetZ) => (targetZ - RefZ) / Scale;
        }

        /// <summary>
        /// Dò y-intercept/đơn vị của ModifySubElement: neo = vertex đầu tiên, đo cao độ ứng với
        /// tham số 0 và 1, rồi khôi phục cao độ gốc của vertex neo. Slab không có vertex thì bỏ qua.
        /// </summary>
        public static void CalibrateSlabOffset(Document doc, SlabShapeEditor editor, SlabOffsetCalibration calibration)
        {
            // A null calibration, or one that is already valid, means no vertex is touched.
            if (calibration == null || calibration.Valid)
            {
                return;
            }
            // The anchor is the first vertex with a position; a slab with none leaves calibration
            // invalid.
            SlabShapeVertex pill = null;
            foreach (SlabShapeVertex vertex in editor.SlabShapeVertices)
            {
                if (vertex?.Position != null)
                {
                    pill = vertex;
                    break;
                }
            }
            if (pill == null)
            {
                return;
            }
            // The anchor's XY is stored because the vertex is looked up again by position after
            // each regeneration.
            double refX = pill.Position.X;
            double refY = pill.Position.Y;
            double savedZ = pill.Position.Z;
            try
            {
                // Two probes: parameter 0 gives RefZ and parameter 1 gives RefZ + Scale; e.g.
                // heights 100 and 101 give Scale 1, and restoring savedZ 104 sends OffsetFor(104)
                // = 4.
                editor.ModifySubElement(pill, 0.0);
                doc.Regenerate();
                // If the anchor cannot be found again after regeneration, calibration stays
                // invalid and the method returns.
                pill = FindVertexNear(editor, refX, refY);
                if (pill == null)
                {
                    return;
                }
                double import0 = pill.Position.Z;
                editor.ModifySubElement(pill, 1.0);
                doc.Regenerate();
                pill = FindVertexNear(editor, refX, refY);
                if (pill == null)
                {
                    return;
                }
                double import1 = pill.Position.Z - import0; // đơn vị = +1 * Scale
                // A zero height change means the parameter did not move the vertex; Valid stays
                // false so a later call probes again.
                if (Math.Abs(import1) < 1e-9)
                {
                    return; // suy biến, thử lại lần sau
                }
                calibration.RefZ = import0;
                calibration.Scale = import1;
                calibration.Valid = true;
                // Khôi phục cao độ gốc của pill.
                editor.ModifySubElement(pill, calibration.OffsetFor(savedZ));
                doc.Regenerate();
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown; calibration keeps whatever values were
                // set before the throw.
                AQLogger.ErrorSilent("TerrainForm.CalibrateSlabOffset", ex);
            }
        }

        /// <summary>
        /// Mẫu rải dọc mép boundary (mỗi spacing một điểm) kèm pháp tuyến đơn vị bên trái cạnh.
        /// Điểm mẫu đầu tiên = đầu đoạn đầu.
        /// </summary>
        private static IEnumerable<(double X, double Y, double Nx, double Ny)> BoundaryEdgeSamples(
            List<List<UV>> loops, double spacing)
        {
            // Each edge of length L yields ceil(L / spacing) evenly spaced points from its first
            // vertex, excluding its end, which the next edge supplies; e.g. a 5 ft edge at 2 ft
            // spacing gives points at 0, 5/3 and 10/3 ft.
            if (loops == null || spacing <= 0)
            {
                yield break;
            }
            foreach (var loop in loops)
            {
                int n = loop.Count;
                if (n < 2)
                {
                    continue;
                }
                for (int i = 0; i < n; i++)
                {
                    UV a = loop[i];
                    UV b = loop[(i + 1) % n];
                    double len = Distance(a, b);
                    if (len < 1e-9)
                    {
                        continue;
                    }
                    // (nx, ny) is the edge direction turned 90° counter-clockwise, the left-hand
                    // normal; whether it points inward depends on the loop's winding, which
                    // TryBoundaryTopZ resolves.
                    double nx = -(b.V - a.V) / len;
                    double ny = (b.U - a.U) / len;
                    int steps = Math.Max(1, (int)Math.Ceiling(len / spacing));
                    for (int j = 0; j < steps; j++)
                    {
                        double tParam = (double)j / steps;
                        yield return (a.U + (b.U - a.U) * tParam, a.V + (b.V - a.V) * tParam, nx, ny);
                    }
                }
            }
        }

        private static bool TryBoundaryTopZ(IReadOnlyList<Solid> solids, List<List<UV>> loops,
            double x, double y, double nx, double ny, double rayBottom, double rayTop, out double z)
        {
            // Tests a point 10 mm along the normal and flips the normal if that point is outside
            // the loops, so the first ray is fired 10 mm inside the footprint beside the edge.
            double orient = DCQUnitUtils.MmToFeet(10);
            double inside = InsideLoops(x + nx * orient, y + ny * orient, loops) ? 1.0 : -1.0;
            if (TryGetTopZ(solids, x + nx * orient * inside, y + ny * orient * inside, rayBottom, rayTop, out z))
            {
                return true;
            }
            // If the offset ray misses, a ray exactly at the edge point is tried.
            return TryGetTopZ(solids, x, y, rayBottom, rayTop, out z);
        }

        public enum SculptMode
        {
            /// <summary>
            /// Selects the height rule in SculptClick's GetNewAbsZ: a relative step, a target
            /// relative to the top plane, or a target relative to a level datum.
            /// </summary>
            Add,
            ToTopPlane,
            ToLevel
        }

        public struct SculptOp
        {
            /// <summary>
            /// AddStepFeet is read only in Add mode, TopPlaneValueFeet only in ToTopPlane, and the
            /// two Level fields only in ToLevel; Profile shapes the falloff in every mode.
            /// </summary>
            public SculptMode Mode;
            public double AddStepFeet;
            public double TopPlaneValueFeet;  // Top Plane mode: +height above topo Top Plane / −depth below
            public double LevelDatumZFeet;    // Level mode: target level datum Z (absolute)
            public double LevelValueFeet;     // Level mode: +height above level / −depth below
            public PeakFalloffProfile Profile;
        }

        /// <summary>
        /// 1 click brush: Add = nâng/hạ mặt hiện có một bước cố định; ToTopPlane = mục tiêu là
        /// Top Plane của topo ± value; ToLevel = mục tiêu là datum level ± value.
        /// Weight = falloff giữa innerRadius..outerRadius.
        /// </summary>
        public static System.ValueTuple<int, int> SculptClick(Document doc, Element target,
            double cx, double cy, double innerRadiusFeet, double outerRadiusFeet, SculptOp op, double spacingFeet,
            SlabOffsetCalibration calibration)
        {
            // Returns (moved existing vertices, added points); both stay 0 when the outer radius
            // is not positive, an Add step is under 1 mm, or the target yields no footprint, solid
            // or bounding box.
            int adjusted = 0, added = 0;
            if (outerRadiusFeet <= 0)
            {
                return (adjusted, added);
            }
            if (op.Mode == SculptMode.Add && Math.Abs(op.AddStepFeet) < MinFieldValueFeet)
            {
                return (adjusted, added);
            }
            // Inner radius không được vượt outer radius.
            if (innerRadiusFeet > outerRadiusFeet)
            {
                // With equal radii the brush gives full weight inside and none outside, with no
                // falloff band and no division by zero.
                innerRadiusFeet = outerRadiusFeet;
            }

            List<List<UV>> footprintLoops = GetSketchLoopsXY(doc, target);
            List<Solid> solids = GetSolids(target);
            BoundingBoxXYZ bbox = target.get_BoundingBox(null);
            if (footprintLoops.Count == 0 || solids.Count == 0 || bbox == null)
            {
                return (adjusted, added);
            }
            double rayBottom = bbox.Min.Z - 1.0;
            double rayTop = bbox.Max.Z + 1.0;
            double baseElevation = GetBaseElevation(doc, target);
            double margin = BoundaryMarginFeet;

            // Maps distance from the brush centre to a weight: 1 up to the inner radius, 0 at or
            // beyond the outer radius, profile falloff between; e.g. inner 2, outer 6, d 4 gives t
            // = 0.5, and Cosine returns 0.5.
            double Falloff(double d)
            {
                if (d <= innerRadiusFeet)
                {
                    return 1.0;
                }
                if (d >= outerRadiusFeet)
                {
                    return 0.0;
                }
                return TerrainFormEngine.Falloff((d - innerRadiusFeet) / (outerRadiusFeet - innerRadiusFeet), op.Profile);
            }

            // All vertex moves and point additions of one click run in a single transaction.
            AQTransactionUtils.RunSuppressWarnings(doc, "Terrain Form - Sculpt Brush", () =>
            {
                Floor asFloor = target as Floor;
                SlabShapeEditor editor = asFloor != null
                    ? asFloor.GetSlabShapeEditor()
                    : ((Toposolid)target).GetSlabShapeEditor();

                if (!editor.IsEnabled)
                {
                    editor.Enable();
                    doc.Regenerate();
                }

                // The calibration is owned by the caller; once valid it carries over to later
                // clicks without probing again.
                CalibrateSlabOffset(doc, editor, calibration);

                bool calOk = calibration != null && calibration.Valid;
                // The top plane is the calibration's RefZ, the absolute height at parameter 0, or
                // the element base elevation when calibration did not succeed.
                double topPlaneZ = calOk ? calibration.RefZ : baseElevation; // fallback nếu không hiệu chuẩn được

                // Cao độ tuyệt đối mới theo chế độ brush.
                double GetNewAbsZ(double curZ, double w, ref double planeZ)
                {
                    switch (op.Mode)
                    {
                        case SculptMode.ToTopPlane:
                            // Top Plane and Level modes blend toward a fixed absolute height.
                            // Weight 1 reaches the plane plus value, and weight 0 keeps the
                            // current surface.
                            return curZ + w * (planeZ + op.TopPlaneValueFeet - curZ);
                        case SculptMode.ToLevel:
                            // ToLevel example: current 10, level datum 8, value 1, weight 0.5
                            // gives 10 + 0.5·(9 − 10) = 9.5.
                            return curZ + w * (op.LevelDatumZFeet + op.LevelValueFeet - curZ);
                        default:
                            // Add mode moves by weight × step; e.g. step 0.5 ft at weight 0.4
                            // moves 0.2 ft.
                            return curZ + w * op.AddStepFeet;
                    }
                }

                // Tham số ModifySubElement cho cao độ tuyệt đối z.
                double GetNewParam(double z, ref double planeZ)
                {
                    if (!calOk)
                    {
                        // Without calibration the parameter is treated as height above the element
                        // base, e.g. absolute 103 with base 100 gives 3.
                        return z - baseElevation;
                    }
                    return calibration.OffsetFor(z);
                }

                var existingXY = new List<XYZ>();
                foreach (SlabShapeVertex vertex in editor.SlabShapeVertices)
                {
                    if (vertex?.Position == null)
                    {
                        continue;
                    }
                    XYZ p = vertex.Position;
                    existingXY.Add(p);
                    double dx = p.X - cx;
                    double dy = p.Y - cy;
                    // Existing vertices take their weight from XY distance to the brush centre
                    // only, whatever their height.
                    double w = Falloff(Math.Sqrt(dx * dx + dy * dy));
                    if (w <= 0)
                    {
                        continue;
                    }

                    double newAbsZ = GetNewAbsZ(p.Z, w, ref topPlaneZ);
                    // Changes under 1 mm are skipped, so vertices at the outer edge of the brush
                    // stay as they are.
                    if (Math.Abs(newAbsZ - p.Z) < MinFieldValueFeet)
                    {
                        continue;
                    }
                    double newParam = GetNewParam(newAbsZ, ref topPlaneZ);

                    try
                    {
                        editor.ModifySubElement(vertex, newParam);
                        adjusted++;
                    }
                    catch (Exception ex)
                    {
                        // A vertex that rejects the change is logged and only lowers the adjusted
                        // count.
                        AQLogger.ErrorSilent("TerrainForm.SculptClick.Modify", ex);
                    }
                }

                // New points are added only for a positive spacing; otherwise the click just moves
                // existing vertices.
                if (spacingFeet > 0)
                {
                    // A lattice or edge point is skipped when an existing vertex lies within half
                    // a spacing, and never less than 2 mm, of it.
                    double coverage = Math.Max(PointToleranceFeet, spacingFeet * 0.5);
                    double coverageRadiusSq = coverage * coverage;
                    // The lattice is anchored on world multiples of spacingFeet, not on the click
                    // point, so nearby clicks share the same lattice; e.g. cx 7.3, radius 2,
                    // spacing 1 starts at x = 5.
                    double xStart = Math.Floor((cx - outerRadiusFeet) / spacingFeet) * spacingFeet;
                    double yStart = Math.Floor((cy - outerRadiusFeet) / spacingFeet) * spacingFeet;
                    var candidates = new List<XYZ>();

                    for (double x = xStart; x <= cx + outerRadiusFeet; x += spacingFeet)
                    {
                        for (double y = yStart; y <= cy + outerRadiusFeet; y += spacingFeet)
                        {
                            double dx = x - cx;
                            double dy = y - cy;
                            double d = Math.Sqrt(dx * dx + dy * dy);
                            double w = Falloff(d);
                            if (w <= 0)
                            {
                                continue;
                            }
                            if (!IsInsideLoopsWithMargin(new UV(x, y), footprintLoops, margin))
                            {
                                continue;
                            }

                            // Coverage is measured against vertex positions read before this
                            // click's edits, so the brush never adds a point on top of an existing
                            // vertex.
                            bool covered = false;
                            foreach (XYZ e in existingXY)
                            {
                                double ex = e.X - x;
                                double ey = e.Y - y;
                                if (ex * ex + ey * ey <= coverageRadiusSq)
                                {
                                    covered = true;
                                    break;
                                }
                            }
                            if (covered)
                            {
                                continue;
                            }

                            double curZ;
                            // Lattice points whose vertical ray misses every solid are dropped.
                            if (!TryGetTopZ(solids, x, y, rayBottom, rayTop, out curZ))
                            {
                                continue;
                            }

                            double newAbsZ = GetNewAbsZ(curZ, w, ref topPlaneZ);
                            if (Math.Abs(newAbsZ - curZ) < MinFieldValueFeet)
                            {
                                continue;
                            }
                            candidates.Add(new XYZ(x, y, newAbsZ));
                        }
                    }

                    // Điểm dọc các cạnh footprint, weight theo khoảng cách đến tâm brush.
                    foreach ((double bx, double by, double nx, double ny) in BoundaryEdgeSamples(footprintLoops, spacingFeet))
                    {
                        double dx = bx - cx;
                        double dy = by - cy;
                        double d = Math.Sqrt(dx * dx + dy * dy);
                        double w = Falloff(d);
                        if (w <= 0)
                        {
                            continue;
                        }
                        bool covered = false;
                        foreach (XYZ e in existingXY)
                        {
                            double ex = e.X - bx;
                            double ey = e.Y - by;
                            if (ex * ex + ey * ey <= coverageRadiusSq)
                            {
                                covered = true;
                                break;
                            }
                        }
                        if (covered)
                        {
                            continue;
                        }
                        // Ray lệch nhẹ theo pháp tuyến vào trong boundary; không trúng thì bắn đúng tại điểm mép.
                        if (!TryBoundaryTopZ(solids, footprintLoops, bx, by, nx, ny, rayBottom, rayTop, out double bz))
                        {
                            continue;
                        }
                        double newAbsZ = GetNewAbsZ(bz, w, ref topPlaneZ);
                        if (Math.Abs(newAbsZ - bz) < MinFieldValueFeet)
                        {
                            continue;
                        }
                        candidates.Add(new XYZ(bx, by, newAbsZ));
                    }
                    // Lattice points come first, so they are kept over edge samples in the same 2
                    // mm cell.
                    candidates = DistinctPoints(candidates, PointToleranceFeet);
                    if (candidates.Count > 0)
                    {
                        // A throwaway result object takes the skip counts, which this method does
                        // not report.
                        added = AddPointsAutoBase(doc, editor, target, candidates, baseElevation, new TerrainFormResult());
                    }
                }
            });

            return (adjusted, added);
        }

        private static IEnumerable<(double X, double Y)> FootPinPoints(TerrainPeak peak, double spacing)
        {
            // Generates points on each feature's outer foot: the foot polygon edges for Loop feet,
            // a circle for Point crests, and offset lines on both sides of each ridge segment for
            // Lines and Loop crests.
            if (peak.FootKind == TerrainFootKind.Loop)
            {
                if (peak.FootLoops == null)
                {
                    yield break;
                }
                foreach (var loop in peak.FootLoops)
                {
                    foreach (var p in SampleClosedPolygon(loop, spacing))
                    {
                        yield return p;
                    }
                }
                yield break;
            }
            // For Point, Lines and Loop crests the radius is top radius plus Slope Width; a radius
            // at or below 2 mm gives no points.
            double r = peak.TopRadiusFeet + peak.SlopeWidthFeet;
            if (r <= PointToleranceFeet)
            {
                yield break;
            }
            if (peak.CrestKind == TerrainCrestKind.Point)
            {
                foreach (var p in CirclePoints(peak.X, peak.Y, r, spacing))
                {
                    yield return p;
                }
                yield break;
            }
            if (peak.CrestPolylines == null)
            {
                yield break;
            }
            bool closed = peak.CrestKind == TerrainCrestKind.Loop;
            foreach (var polyline in peak.CrestPolylines)
            {
                int n = polyline.Count;
                if (n < 2)
                {
                    continue;
                }
                // Closed crests include the wrap-around segment back to the first vertex.
                int segmentCount = closed ? n : n - 1;
                for (int i = 0; i < segmentCount; i++)
                {
                    UV a = polyline[i];
                    UV b = polyline[(i + 1) % n];
                    double len = Distance(a, b);
                    if (len < 1e-9)
                    {
                        continue;
                    }
                    double ux = (b.U - a.U) / len;
                    double uy = (b.V - a.V) / len;
                    double px = -uy, py = ux;
                    int steps = Math.Max(1, (int)Math.Ceiling(len / spacing));
                    // k runs 0..steps inclusive, so the end of one segment and the start of the
                    // next are both emitted; identical positions collapse later in DistinctPoints.
                    for (int k = 0; k <= steps; k++)
                    {
                        double x = a.U + (b.U - a.U) * k / steps;
                        double y = a.V + (b.V - a.V) * k / steps;
                        yield return (x + px * r, y + py * r);
                        yield return (x - px * r, y - py * r);
                    }
                }
                // Open ridges get full circles at both end vertices, closing the foot around the
                // ends.
                if (!closed)
                {
                    foreach (var p in CirclePoints(polyline[0].U, polyline[0].V, r, spacing))
                    {
                        yield return p;
                    }
                    foreach (var p in CirclePoints(polyline[n - 1].U, polyline[n - 1].V, r, spacing))
                    {
                        yield return p;
                    }
                }
            }
        }

        /// <summary>
        /// Điểm rải dọc các cạnh polygon kín — kể cả cạnh NGẮN hơn spacing (tối thiểu 1
        /// điểm tại đầu mỗi cạnh).
        /// </summary>
        private static IEnumerable<(double X, double Y)> SampleClosedPolygon(List<UV> polygon, double spacing)
        {
            // Example: a 5 ft edge at 2 ft spacing yields points at 0, 5/3 and 10/3 ft from its
            // start; a zero-length edge still yields its start point.
            int n = polygon?.Count ?? 0;
            if (n < 3 || spacing <= 0)
            {
                yield break;
            }
            for (int i = 0; i < n; i++)
            {
                UV a = polygon[i];
                UV b = polygon[(i + 1) % n];
                double len = Distance(a, b);
                if (len < 1e-9)
                {
                    yield return (a.U, a.V);
                    continue;
                }
                int steps = Math.Max(1, (int)Math.Ceiling(len / spacing));
                for (int k = 0; k < steps; k++)
                {
                    double t = (double)k / steps; // k=0 trùng đỉnh a; cạnh sau bù đỉnh b
                    yield return (a.U + (b.U - a.U) * t, a.V + (b.V - a.V) * t);
                }
            }
        }

        private static IEnumerable<(double X, double Y)> CirclePoints(double cx, double cy, double r, double spacing)
        {
            // Point count is ceil(circumference / spacing) clamped to 12..64; e.g. r 5 and spacing
            // 2 give ceil(15.7) = 16 points.
            int count = Math.Min(64, Math.Max(12, (int)Math.Ceiling(2 * Math.PI * r / spacing)));
            for (int i = 0; i < count; i++)
            {
                double angle = 2 * Math.PI * i / count;
                yield return (cx + r * Math.Cos(angle), cy + r * Math.Sin(angle));
            }
        }

        /// <summary>Nắn điểm tại đỉnh/đường ridge theo đúng hình dạng đỉnh (đỉnh Loop được tô kín ở evaluate nên lưới grid phủ là đủ).</summary>
        private static IEnumerable<(double X, double Y)> CrestDetailPoints(TerrainPeak peak, double spacing)
        {
            // Point crests emit the centre and, when the top radius exceeds 2 mm, a ring on that
            // radius with 8..64 points from the same circumference rule.
            if (peak.CrestKind == TerrainCrestKind.Point)
            {
                yield return (peak.X, peak.Y);
                if (peak.TopRadiusFeet > PointToleranceFeet)
                {
                    int n = Math.Min(64, Math.Max(8, (int)Math.Ceiling(2 * Math.PI * peak.TopRadiusFeet / spacing)));
                    for (int i = 0; i < n; i++)
                    {
                        double angle = 2 * Math.PI * i / n;
                        yield return (peak.X + peak.TopRadiusFeet * Math.Cos(angle),
                            peak.Y + peak.TopRadiusFeet * Math.Sin(angle));
                    }
                }
                yield break;
            }
            if (peak.CrestPolylines == null)
            {
                yield break;
            }
            // For Lines and Loop crests each sampled ridge position is emitted, plus both offsets
            // at the top radius, where full weight ends.
            bool closed = peak.CrestKind == TerrainCrestKind.Loop;
            double r = peak.TopRadiusFeet;
            foreach (var polyline in peak.CrestPolylines)
            {
                int n = polyline.Count;
                if (n < 2)
                {
                    continue;
                }
                int segmentCount = closed ? n : n - 1;
                for (int i = 0; i < segmentCount; i++)
                {
                    UV a = polyline[i];
                    UV b = polyline[(i + 1) % n];
                    double len = Distance(a, b);
                    if (len < 1e-9)
                    {
                        continue;
                    }
                    double ux = (b.U - a.U) / len;
                    double uy = (b.V - a.V) / len;
                    double px = -uy, py = ux;
                    int steps = Math.Max(1, (int)Math.Ceiling(len / spacing));
                    for (int k = 0; k <= steps; k++)
                    {
                        double x = a.U + (b.U - a.U) * k / steps;
                        double y = a.V + (b.V - a.V) * k / steps;
                        yield return (x, y);
                        if (r > PointToleranceFeet)
                        {
                            yield return (x + px * r, y + py * r);
                            yield return (x - px * r, y - py * r);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rải đều trên polygon footprint theo spacing, bổ sung điểm tại đỉnh/ridge;
        /// cộng dồn khối lượng đắp/gọt theo ô lưới.
        /// </summary>
        private static List<XYZ> SampleShapePoints(List<UV> polygon, List<List<UV>> fieldLoops,
            TerrainFormRequest request, double baseElevation, TerrainFormResult result)
        {
            // Create mode has no existing surface, so every point is evaluated with baseElevation
            // as surfaceZ and stored at base + delta.
            var points = new List<XYZ>();
            double spacing = request.GridSpacingFeet;
            // Giữ điểm cách mép boundary tối thiểu 50 mm (hoặc 5% spacing nếu lớn hơn).
            double margin = Math.Max(BoundaryMarginFeet, spacing * 0.05);

            double cellArea = spacing * spacing;
            double xMin = polygon.Min(p => p.U);
            double xMax = polygon.Max(p => p.U);
            double yMin = polygon.Min(p => p.V);
            double yMax = polygon.Max(p => p.V);

            void TryAdd(double x, double y, bool countVolume)
            {
                // Volume is added before both the 1 mm cutoff and the inside test, so cells of the
                // bounding box outside the polygon also contribute.
                double delta = EvaluateDelta(x, y, baseElevation, request, fieldLoops);
                if (countVolume)
                {
                    if (delta > 0)
                    {
                        result.FillVolumeCubicFeet += delta * cellArea;
                    }
                    else
                    {
                        result.CutVolumeCubicFeet += (-delta) * cellArea;
                    }
                }
                if (Math.Abs(delta) < MinFieldValueFeet)
                {
                    return;
                }
                // The inside test uses the raw footprint polygon with the margin, not the
                // corner-rounded field loops.
                if (!IsInsideWithMargin(new UV(x, y), polygon, margin))
                {
                    return;
                }
                points.Add(new XYZ(x, y, baseElevation + delta));
            }

            // Lưới đều, điểm đầu lệch spacing/2 so với mép bbox.
            for (double x = xMin + spacing * 0.5; x < xMax; x += spacing)
            {
                for (double y = yMin + spacing * 0.5; y < yMax; y += spacing)
                {
                    TryAdd(x, y, countVolume: true);
                }
            }

            // Bổ sung điểm tại đỉnh/đường gốc (để nắn hình dạng ridge/loop chuẩn xác)
            foreach (var peak in request.Peaks)
            {
                // Crest points use countVolume false so they add no cells to the volume estimate.
                foreach ((double cx, double cy) in CrestDetailPoints(peak, spacing))
                {
                    TryAdd(cx, cy, countVolume: false);
                }
            }

            result.Messages.Add($"Grid bbox: {DCQUnitUtils.FeetToMeter(xMax - xMin):0.0} x {DCQUnitUtils.FeetToMeter(yMax - yMin):0.0} m, spacing {DCQUnitUtils.FeetToMm(spacing):0} mm");
            // Deduplication keeps the first point per 2 mm cell, so a grid point wins over a crest
            // point at the same spot.
            return DistinctPoints(points, PointToleranceFeet);
        }

        private static List<XYZ> DistinctPoints(List<XYZ> points, double tolerance)
        {
            // Rounds X and Y divided by the tolerance to integers and keeps the first point per
            // key; Z is ignored, and two points closer than the tolerance can still both stay if
            // they round to neighbouring keys.
            var output = new List<XYZ>();
            var seen = new HashSet<(long, long)>();
            foreach (XYZ p in points)
            {
                var key = ((long)Math.Round(p.X / tolerance), (long)Math.Round(p.Y / tolerance));
                if (seen.Add(key))
                {
                    output.Add(p);
                }
            }
            return output;
        }

        private static bool ValidateRequest(Document doc, TerrainFormRequest request, TerrainFormResult result)
        {
            // Collects every problem as its own message before returning, and adds a single error
            // count however many checks fail.
            bool ok = true;
            if (request.Peaks == null || request.Peaks.Count == 0)
            {
                result.Messages.Add("Chưa có feature nào.");
                ok = false;
            }
            if (request.GridSpacingFeet <= 0)
            {
                result.Messages.Add("Grid spacing phải > 0.");
                ok = false;
            }
            if (request.Peaks != null)
            {
                for (int i = 0; i < request.Peaks.Count; i++)
                {
                    var peak = request.Peaks[i];
                    // Lines and Loop crests need at least one polyline; Point crests use X and Y
                    // only.
                    if (peak.CrestKind != TerrainCrestKind.Point
                        && (peak.CrestPolylines == null || peak.CrestPolylines.Count == 0))
                    {
                        result.Messages.Add($"Feature #{i + 1}: thiếu geometry đỉnh ({peak.CrestKind}).");
                        ok = false;
                    }
                    if (peak.FootKind == TerrainFootKind.Width && peak.SlopeWidthFeet <= 0)
                    {
                        result.Messages.Add($"Feature #{i + 1}: Slope Width phải > 0.");
                        ok = false;
                    }
                    if (peak.FootKind == TerrainFootKind.Loop && (peak.FootLoops == null || peak.FootLoops.Count == 0))
                    {
                        result.Messages.Add($"Feature #{i + 1}: thiếu loop chân.");
                        ok = false;
                    }
                }
            }

            // Create mode needs a valid level and toposolid type; edit mode needs a Floor or
            // Toposolid target.
            if (request.OutputMode == TerrainOutputMode.CreateNew)
            {
                if (!(doc.GetElement(request.LevelId) is Level))
                {
                    result.Messages.Add("Level không hợp lệ.");
                    ok = false;
                }
                if (!(doc.GetElement(request.ToposolidTypeId) is ToposolidType))
                {
                    result.Messages.Add("Toposolid type không hợp lệ.");
                    ok = false;
                }
            }
            else
            {
                Element target = doc.GetElement(request.TargetId);
                if (!(target is Floor) && !(target is Toposolid))
                {
                    result.Messages.Add("Target phải là Floor hoặc Toposolid.");
                    ok = false;
                }
            }

            if (!ok)
            {
                result.ErrorCount++;
            }
            return ok;
        }

        /// <summary>
        /// Boundary chữ nhật bao các feature (đỉnh + bán kính đỉnh + chân), nới thêm 2 m mỗi phía,
        /// đặt tại cao độ z.
        /// </summary>
        private static CurveLoop BuildAutoBoundaryLoop(IReadOnlyList<TerrainPeak> peaks, double z)
        {
            // Chân không theo Slope Width thì lấy tối thiểu 2 m.
            double extraPad = DCQUnitUtils.MmToFeet(2000);
            // Starts from an inverted box that the first feature replaces; an empty feature list
            // would leave it inverted, which ValidateRequest prevents by rejecting empty requests.
            double xMin = double.MaxValue;
            double xMax = double.MinValue;
            double yMin = double.MaxValue;
            double yMax = double.MinValue;
            foreach (var peak in peaks)
            {
                double px0;
                double px1;
                double py0;
                double py1;
                if (peak.CrestKind == TerrainCrestKind.Point || peak.CrestPolylines == null
                    || peak.CrestPolylines.Count == 0)
                {
                    px0 = px1 = peak.X;
                    py0 = py1 = peak.Y;
                }
                else
                {
                    var crestPts = peak.CrestPolylines.SelectMany(l => l).ToList();
                    px0 = crestPts.Min(p => p.U);
                    px1 = crestPts.Max(p => p.U);
                    py0 = crestPts.Min(p => p.V);
                    py1 = crestPts.Max(p => p.V);
                }
                // Width feet pad by top radius + Slope Width; other feet by top radius + the
                // larger of Slope Width and 2 m; e.g. radius 1 ft with AutoBoundary and slope 0
                // pads about 1 + 6.56 ft.
                double pad = peak.TopRadiusFeet
                    + (peak.FootKind == TerrainFootKind.Width ? peak.SlopeWidthFeet
                       : Math.Max(peak.SlopeWidthFeet, extraPad));
                // Loop feet also widen the box to the foot polygon, so a foot wider than the
                // padded crest still fits.
                if (peak.FootKind == TerrainFootKind.Loop && peak.FootLoops != null && peak.FootLoops.Count > 0)
                {
                    var loopPts = peak.FootLoops.SelectMany(l => l).ToList();
                    px0 = Math.Min(px0, loopPts.Min(p => p.U));
                    px1 = Math.Max(px1, loopPts.Max(p => p.U));
                    py0 = Math.Min(py0, loopPts.Min(p => p.V));
                    py1 = Math.Max(py1, loopPts.Max(p => p.V));
                }
                xMin = Math.Min(xMin, px0 - pad);
                xMax = Math.Max(xMax, px1 + pad);
                yMin = Math.Min(yMin, py0 - pad);
                yMax = Math.Max(yMax, py1 + pad);
            }
            // A further 2 m on every side, so non-Width feet end up at least 4 m beyond their
            // crest extent plus top radius.
            xMin -= extraPad; xMax += extraPad; yMin -= extraPad; yMax += extraPad;
            var cornerA = new XYZ(xMin, yMin, z);
            var cornerB = new XYZ(xMax, yMin, z);
            var cornerC = new XYZ(xMax, yMax, z);
            var cornerD = new XYZ(xMin, yMax, z);
            var loop = new CurveLoop();
            // Four lines in order A→B→C→D→A give a closed counter-clockwise rectangle at height z
            // for Toposolid.Create.
            loop.Append(Line.CreateBound(cornerA, cornerB));
            loop.Append(Line.CreateBound(cornerB, cornerC));
            loop.Append(Line.CreateBound(cornerC, cornerD));
            loop.Append(Line.CreateBound(cornerD, cornerA));
            return loop;
        }

        private static bool TryBuildBoundaryLoop(Document doc, IReadOnlyList<ElementId> curveIds, double targetZ,
            TerrainFormResult result, out CurveLoop loop)
        {
            // Stops at the first bad element; every failure path adds an error count and a message
            // and leaves loop null.
            loop = null;
            var parts = new List<Curve>();
            foreach (ElementId id in curveIds)
            {
                CurveElement ce = doc.GetElement(id) as CurveElement;
                if (ce?.GeometryCurve == null)
                {
                    result.ErrorCount++;
                    result.Messages.Add($"Element {id.Value} không phải curve hợp lệ.");
                    return false;
                }
                Curve original = ce.GeometryCurve;
                XYZ a = original.GetEndPoint(0);
                XYZ b = original.GetEndPoint(1);
                // Each curve is moved so its start point sits at targetZ; its end may still differ
                // in Z by up to the 5 mm flat tolerance.
                if (Math.Abs(a.Z - b.Z) > FlatCurveToleranceFeet)
                {
                    result.ErrorCount++;
                    result.Messages.Add($"Curve {id.Value} không nằm ngang — boundary phải là các đường phẳng trên mặt bằng.");
                    return false;
                }
                // Nâng curve lên TargetZ (giữ nguyên hướng X-Y từ model)
                parts.Add(original.CreateTransformed(Transform.CreateTranslation(new XYZ(0, 0, targetZ - a.Z))));
            }

            // Ghép nối đầu-cuối thành vòng kín
            var ordered = new List<Curve> { parts[0] };
            // Same greedy chaining as TryChainCurvesToLoopXY, but on the translated 3D curves so
            // the result can build a CurveLoop.
            parts.RemoveAt(0);
            while (parts.Count > 0)
            {
                XYZ tail = ordered[ordered.Count - 1].GetEndPoint(1);
                int foundIndex = -1;
                bool reversed = false;
                for (int i = 0; i < parts.Count; i++)
                {
                    // Matching uses 3D DistanceTo on the translated parts, so a Z offset of up to
                    // 5 mm at curve ends counts toward the 2 mm join tolerance.
                    if (parts[i].GetEndPoint(0).DistanceTo(tail) <= ChainToleranceFeet)
                    {
                        foundIndex = i;
                        reversed = false;
                        break;
                    }
                    if (parts[i].GetEndPoint(1).DistanceTo(tail) <= ChainToleranceFeet)
                    {
                        foundIndex = i;
                        reversed = true;
                        break;
                    }
                }
                if (foundIndex < 0)
                {
                    result.ErrorCount++;
                    result.Messages.Add("Boundary không liên tục — các curve phải nối đầu-cuối thành 1 vòng kín.");
                    return false;
                }
                Curve next = parts[foundIndex];
                parts.RemoveAt(foundIndex);
                ordered.Add(reversed ? next.CreateReversed() : next);
            }

            Curve last = ordered[ordered.Count - 1];
            // The last curve's end must meet the first curve's start for the loop to close.
            if (last.GetEndPoint(1).DistanceTo(ordered[0].GetEndPoint(0)) > ChainToleranceFeet)
            {
                result.ErrorCount++;
                result.Messages.Add("Boundary không khép kín — điểm cuối không trùng điểm đầu.");
                return false;
            }

            try
            {
                // Any exception while assembling the CurveLoop is logged and reported as a
                // boundary that could not be built.
                var cl = new CurveLoop();
                foreach (Curve curve in ordered)
                {
                    cl.Append(curve);
                }
                loop = cl;
                return true;
            }
            catch (Exception ex)
            {
                AQLogger.ErrorSilent("TerrainForm.TryBuildBoundaryLoop", ex);
                result.ErrorCount++;
                result.Messages.Add("Không tạo được CurveLoop từ boundary: " + ex.Message);
                return false;
            }
        }

        private static List<UV> TessellateLoopXY(CurveLoop loop)
        {
            // Same projection as the chained loop: the last tessellation point of each curve is
            // dropped, so a rectangle of four lines yields just its 4 corners.
            var points = new List<UV>();
            foreach (Curve curve in loop)
            {
                IList<XYZ> tess = curve.Tessellate();
                for (int i = 0; i < tess.Count - 1; i++)
                {
                    points.Add(new UV(tess[i].X, tess[i].Y));
                }
            }
            return points;
        }

        public static double GetBaseElevation(Document doc, Element element)
        {
            // Level project elevation plus the height-above-level parameter; a null level or
            // parameter contributes 0.
            Level level = doc.GetElement(element.LevelId) as Level;
            double levelElevation = level?.ProjectElevation ?? 0.0;
            Parameter offsetParam = element.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM);
            double offset = offsetParam?.AsDouble() ?? 0.0;
            return levelElevation + offset;
        }

        private static List<Solid> GetSolids(Element element)
        {
            var solids = new List<Solid>();
            if (element == null)
            {
                return solids;
            }
            // Fine detail level; solids with volume at or below 1e-9 are ignored, and instance
            // geometry is expanded one level deep.
            Options options = new Options { DetailLevel = ViewDetailLevel.Fine };
            GeometryElement geometry = element.get_Geometry(options);
            if (geometry == null)
            {
                return solids;
            }
            foreach (GeometryObject geo in geometry)
            {
                if (geo is Solid solid && solid.Volume > 1e-9)
                {
                    solids.Add(solid);
                }
                else if (geo is GeometryInstance instance)
                {
                    foreach (GeometryObject geoInstance in instance.GetInstanceGeometry())
                    {
                        if (geoInstance is Solid innerSolid && innerSolid.Volume > 1e-9)
                        {
                            solids.Add(innerSolid);
                        }
                    }
                }
            }
            return solids;
        }

        /// <summary>
        /// Footprint loops (XY) từ các face đáy phẳng (normal hướng xuống) của solid.
        /// </summary>
        private static List<List<UV>> GetLoopsFromBottomFace(Element element)
        {
            // Every planar face whose normal points mostly down (Z < −0.9) contributes all its
            // edge loops, holes included, so parity tests treat holes as outside.
            var loops = new List<List<UV>>();
            foreach (Solid solid in GetSolids(element))
            {
                foreach (Face face in solid.Faces)
                {
                    if (face is PlanarFace planar && planar.FaceNormal.Z < -0.9)
                    {
                        try
                        {
                            foreach (CurveLoop cl in face.GetEdgesAsCurveLoops())
                            {
                                var poly = new List<UV>();
                                foreach (Curve curve in cl)
                                {
                                    IList<XYZ> tess = curve.Tessellate();
                                    for (int i = 0; i < tess.Count - 1; i++)
                                    {
                                        poly.Add(new UV(tess[i].X, tess[i].Y));
                                    }
                                }
                                if (poly.Count >= 3)
                                {
                                    loops.Add(poly);
                                }
                            }
                        }
                        catch (Exception ex) { AQLogger.ErrorSilent("TerrainFormEngine.GetLoopsFromBottomFace", ex); }
                    }
                }
            }
            return loops;
        }

        /// <summary>
        /// Footprint loops (XY) của target theo thứ tự ưu tiên:
        /// 1) face đáy của solid với Toposolid;
        /// 2) sketch phụ thuộc trong document;
        /// 3) fallback face đáy của solid.
        /// </summary>
        private static List<List<UV>> GetSketchLoopsXY(Document doc, Element element)
        {
            // Toposolids prefer their bottom-face loops; other elements, or toposolids with none,
            // try the first dependent Sketch and fall back to bottom faces.
            if (element is Toposolid)
            {
                var bottom = GetLoopsFromBottomFace(element);
                if (bottom.Count > 0)
                {
                    return bottom;
                }
            }
            var loops = new List<List<UV>>();
            // Only the first Sketch found among the dependent elements is used.
            Sketch sketch = element.GetDependentElements(new ElementClassFilter(typeof(Sketch)))
                .Select(id => doc.GetElement(id))
                .OfType<Sketch>()
                .FirstOrDefault();
            if (sketch?.Profile != null)
            {
                foreach (CurveArray loop in sketch.Profile)
                {
                    var pts = new List<UV>();
                    foreach (Curve curve in loop)
                    {
                        IList<XYZ> tess = curve.Tessellate();
                        for (int i = 0; i < tess.Count - 1; i++)
                        {
                            pts.Add(new UV(tess[i].X, tess[i].Y));
                        }
                    }
                    // Sketch loops that tessellate to fewer than 3 points are left out.
                    if (pts.Count >= 3)
                    {
                        loops.Add(pts);
                    }
                }
            }
            if (loops.Count == 0)
            {
                // Fallback: không có Sketch phụ thuộc → dùng face đáy của solid làm viền.
                loops = GetLoopsFromBottomFace(element);
            }
            return loops;
        }

        private static int TryAddPoints(Document doc, SlabShapeEditor editor,
            IReadOnlyList<XYZ> points, TerrainFormResult result)
        {
            // Returns the number of points added: all of them when the batch succeeds, otherwise
            // the count of points that succeed one at a time.
            if (editor == null || points == null || points.Count == 0)
            {
                return 0;
            }

            // Thử add batch trước: ít sub-transaction hơn, nhưng Revit có thể fail cả batch.
            int added;
            {
                // The batch runs in its own sub-transaction, so a failure rolls back before the
                // per-point retry begins.
                using (SubTransaction st = new SubTransaction(doc))
                {
                    try
                    {
                        st.Start();
                        editor.AddPoints(points.ToList());
                        st.Commit();
                        return points.Count;
                    }
                    catch (Exception ex)
                    {
                        st.RollBack();
                        AQLogger.ErrorSilent("TerrainForm.TryAddPoints.Batch", ex);
                        // fall through sub-add từng điểm
                    }
                }
            }

            // Fallback từng điểm: mỗi điểm có SubTransaction riêng để không làm hỏng cả batch.
            added = 0;
            // Each point has its own sub-transaction; a failure is counted in SkippedPointCount
            // and does not undo points already added.
            foreach (XYZ point in points)
            {
                using (SubTransaction st = new SubTransaction(doc))
                {
                    try
                    {
                        st.Start();
                        editor.AddPoint(point);
                        st.Commit();
                        added++;
                    }
                    catch (Exception ex)
                    {
                        st.RollBack();
                        AQLogger.ErrorSilent("TerrainForm.TryAddPoints.Single", ex);
                        result.SkippedPointCount++;
                    }
                }
            }
            return added;
        }

        /// <summary>Cao độ bề mặt trên cùng của các solid tại (x,y); false nếu ray không trúng.</summary>
        private static bool TryGetTopZ(IReadOnlyList<Solid> solids, double x, double y, double zMin, double zMax, out double topZ)
        {
            // Fires a vertical segment through every solid and keeps the highest Z of any
            // intersection segment end; solids whose intersection throws are skipped.
            topZ = double.MinValue;
            bool found = false;
            Line ray = Line.CreateBound(new XYZ(x, y, zMin), new XYZ(x, y, zMax));
            var intersectOptions = new SolidCurveIntersectionOptions();
            foreach (Solid solid in solids)
            {
                SolidCurveIntersection inter;
                try
                {
                    inter = solid.IntersectWithCurve(ray, intersectOptions);
                }
                catch
                {
                    continue;
                }
                if (inter == null)
                {
                    continue;
                }
                for (int i = 0; i < inter.SegmentCount; i++)
                {
                    Curve segment = inter.GetCurveSegment(i);
                    double z = Math.Max(segment.GetEndPoint(0).Z, segment.GetEndPoint(1).Z);
                    if (z > topZ)
                    {
                        topZ = z;
                        found = true;
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Parity over loops: inside an odd number of loops counts as inside, so a point within an
        /// outer loop and one hole counts as outside.
        /// </summary>
        private static bool InsideLoops(double x, double y, List<List<UV>> loops)
        {
            var p = new UV(x, y);
            int crossings = 0;
            foreach (List<UV> loop in loops)
            {
                if (IsInsidePolygon(p, loop))
                {
                    crossings++;
                }
            }
            return crossings % 2 == 1;
        }

        /// <summary>
        /// Nearest distance to any loop edge, including the closing edge; an empty list gives
        /// double.MaxValue.
        /// </summary>
        private static double DistanceToLoops(double x, double y, List<List<UV>> loops)
        {
            var p = new UV(x, y);
            double best = double.MaxValue;
            foreach (List<UV> loop in loops)
            {
                double d = DistanceToPolygonBoundary(p, loop);
                if (d < best)
                {
                    best = d;
                }
            }
            return best;
        }

        /// <summary>
        /// Open polylines only, with no closing segment; a polyline of one point contributes
        /// nothing.
        /// </summary>
        private static double DistanceToPolylines(double x, double y, List<List<UV>> polylines)
        {
            var p = new UV(x, y);
            double best = double.MaxValue;
            foreach (List<UV> polyline in polylines)
            {
                for (int i = 0; i < polyline.Count - 1; i++)
                {
                    double d = DistanceToSegment(p, polyline[i], polyline[i + 1]);
                    if (d < best)
                    {
                        best = d;
                    }
                }
            }
            return best;
        }

        /// <summary>Trong theo parity và cách mọi cạnh loop hơn margin.</summary>
        private static bool IsInsideLoopsWithMargin(UV p, List<List<UV>> loops, double margin)
        {
            // Returns false as soon as the point is within the margin of any loop's edge, hole
            // edges included, before parity is decided.
            int crossings = 0;
            foreach (List<UV> loop in loops)
            {
                if (IsInsidePolygon(p, loop))
                {
                    crossings++;
                }
                if (DistanceToPolygonBoundary(p, loop) <= margin)
                {
                    return false;
                }
            }
            return crossings % 2 == 1;
        }

        private static bool IsInsideWithMargin(UV p, List<UV> polygon, double margin)
        {
            // Single-polygon form of the margin test, used with the create-mode footprint.
            return IsInsidePolygon(p, polygon) && DistanceToPolygonBoundary(p, polygon) > margin;
        }

        /// <summary>Ray-casting điểm-trong-polygon (xét mọi cạnh). Không xử lý điểm đúng trên biên.</summary>
        private static bool IsInsidePolygon(UV p, List<UV> polygon)
        {
            // Even-odd ray cast toward +U; the division never sees pi.V equal to pj.V because the
            // first condition requires the edge to straddle p.V.
            bool inside = false;
            int count = polygon.Count;
            for (int i = 0, j = count - 1; i < count; j = i++)
            {
                UV pi = polygon[i];
                UV pj = polygon[j];
                if (((pi.V > p.V) != (pj.V > p.V))
                    && (p.U < (pj.U - pi.U) * (p.V - pi.V) / (pj.V - pi.V) + pi.U))
                {
                    inside = !inside;
                }
            }
            return inside;
        }

        private static double DistanceToPolygonBoundary(UV p, List<UV> polygon)
        {
            double best = double.MaxValue;
            int count = polygon.Count;
            // j trails i, so the closing edge from the last vertex back to the first is included.
            for (int i = 0, j = count - 1; i < count; j = i++)
            {
                double d = DistanceToSegment(p, polygon[j], polygon[i]);
                if (d < best)
                {
                    best = d;
                }
            }
            return best;
        }

        private static double DistanceToSegment(UV p, UV a, UV b)
        {
            double du = b.U - a.U;
            double dv = b.V - a.V;
            double lenSq = du * du + dv * dv;
            // A degenerate segment is measured as the distance to its single point.
            if (lenSq < 1e-12)
            {
                return Distance(p, a);
            }
            // Projection parameter clamped to 0..1; e.g. a (0,0), b (10,0), p (12,3) clamps t =
            // 1.2 to 1 and gives the distance to (10,0), √13.
            double t = ((p.U - a.U) * du + (p.V - a.V) * dv) / lenSq;
            t = Math.Max(0.0, Math.Min(1.0, t));
            return Distance(p, new UV(a.U + t * du, a.V + t * dv));
        }

        private static double Distance(UV a, UV b)
        {
            double du = a.U - b.U;
            double dv = a.V - b.V;
            return Math.Sqrt(du * du + dv * dv);
        }

        /// <summary>
        /// Thêm điểm cao độ tuyệt đối: Toposolid nhận nguyên giá trị; Floor trừ baseElevation.
        /// </summary>
        private static int AddPointsAutoBase(Document doc, SlabShapeEditor editor, Element target,
            IReadOnlyList<XYZ> absolutePoints, double baseElevation, TerrainFormResult result)
        {
            // Toposolid points go in with absolute Z, all other targets with Z − baseElevation;
            // e.g. a Floor with base 100 ft turns a point at 102.5 ft into 2.5.
            if (editor == null || absolutePoints == null || absolutePoints.Count == 0)
            {
                return 0;
            }
            List<XYZ> easy;
            if (target is Toposolid)
            {
                easy = absolutePoints.ToList();
            }
            else
            {
                easy = absolutePoints.Select(p => new XYZ(p.X, p.Y, p.Z - baseElevation)).ToList();
            }
            return TryAddPoints(doc, editor, easy, result);
        }
    }
}
