/*
 * Copies grid and level datum extents from a reference view to other views so their ends sit the
 * same way relative to each view's crop box. Grids have two methods: a per-grid snapshot holds the
 * offsets of each end from where the grid line enters and leaves the crop box, plus bubble
 * visibility, and is replayed on the same grid ids in a target view; a side frame holds median
 * overhangs in millimetres per crop side and is applied to every visible grid of a view. Levels
 * store no geometry and are handed to the API's level propagation. Capture must read the reference
 * before Apply writes the target. Errors for each element are logged and counted, and the warn
 * callback fires when nothing synced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace FenbeVel
{
    // Snapshot/apply of grid datum ends relative to the view crop box, plus a
    // per-side frame of grid overhangs measured in the crop box plane.
    public static class ViewportSyncGridExtents
    {
        /// <summary>
        /// Overhangs are in millimetres; each count is how many grid lines fed that side pair's
        /// median.
        /// </summary>
        public struct SideFrameMm
        {
            public double Left, Right, Top, Bottom;
            public int HorizontalCount, VerticalCount;     // lines per side-plane (robust counts)
            public bool HorizontalDisagree, VerticalDisagree; // spread > ~1mm => mixed population
        }
        /// <summary>
        /// Direction components smaller than this count as parallel to a crop axis in ClipAxis.
        /// </summary>
        private const double ParallelTolerance = 1e-12;
        /// <summary>
        /// Smallest span in feet accepted for a crop range, a rebuilt line, or the distance between
        /// new endpoints.
        /// </summary>
        private const double MinParamSpan = 1e-6;

        /// <summary>
        /// Captures and applies in one step; ids are looked up in the target view's document, so
        /// both views must share a document.
        /// </summary>
        public static void Apply(Autodesk.Revit.DB.View referenceView, Autodesk.Revit.DB.View targetView, Action<string> warn)
        {
            Apply(Capture(referenceView), targetView, warn);
        }

        public static List<Snapshot> Capture(Autodesk.Revit.DB.View referenceView)
        {
            var result = new List<Snapshot>();
            if (referenceView == null) return result;
            // Takes every grid in the document, not only the ones shown; TryCaptureOne drops grids
            // with no usable line or crop range.
            var grids = new FilteredElementCollector(referenceView.Document).OfClass(typeof(Autodesk.Revit.DB.Grid)).Cast<Autodesk.Revit.DB.Grid>().ToList();
            foreach (var grid in grids)
            {
                try { if (TryCaptureOne(grid, referenceView, out var snap)) result.Add(snap); }
                catch (Exception ex) { AQLogger.ErrorSilent("ViewportSync.GridExtents.Capture", ex); }
            }
            AQLogger.Info($"ViewportSync.GridExtents: captured {result.Count} of {grids.Count} grids.");
            return result;
        }

        public static void Apply(IList<Snapshot> snapshots, Autodesk.Revit.DB.View targetView, Action<string> warn)
        {
            // Empty snapshots trigger a warning, but a null target with snapshots returns
            // silently.
            if (snapshots == null || snapshots.Count == 0 || targetView == null)
            {
                if (snapshots == null || snapshots.Count == 0) warn?.Invoke("đường grid (không thấy grid trên view chuẩn)");
                return;
            }
            var doc = targetView.Document;
            int ok = 0, fail = 0;
            foreach (var snap in snapshots)
            {
                try
                {
                    // A grid id missing from the target document is skipped and counted as neither
                    // success nor failure.
                    if (!(doc.GetElement(snap.GridId) is Autodesk.Revit.DB.Grid grid)) continue;
                    if (SyncFromSnapshot(grid, snap, targetView)) ok++; else fail++;
                }
                catch (Exception ex) { fail++; AQLogger.ErrorSilent("ViewportSync.GridExtents", ex); }
            }
            AQLogger.Info($"ViewportSync.GridExtents: synced {ok}, failed {fail}, snapshots {snapshots.Count}.");
            // Also fires when every snapshot was skipped, since ok stays zero.
            if (ok == 0) warn?.Invoke("đường grid");
        }

        // Median overhang of the grid lines per crop side, measured in the
        // crop box plane. Horizontal lines contribute left/right, the others
        // top/bottom; each population is counted separately.
        public static SideFrameMm CaptureFrame(Autodesk.Revit.DB.View view)
        {
            var f = new SideFrameMm();
            if (view?.CropBox == null) return f;
            var crop = view.CropBox;
            // Crop Min/Max are in the crop box's own frame, so grid endpoints are moved into that
            // frame with the inverse transform before comparing.
            var ccm = new AQCropFrameMath.CropRect { MinX = crop.Min.X, MinY = crop.Min.Y, MaxX = crop.Max.X, MaxY = crop.Max.Y };
            var invCrop = crop.Transform.Inverse;
            var hs = new List<double>(); var ht = new List<double>();
            var vs = new List<double>(); var vb = new List<double>();
            double oS = 0, oE = 0, v0 = 0, v1 = 0;
            foreach (var grid in new FilteredElementCollector(view.Document).OfClass(typeof(Autodesk.Revit.DB.Grid)).Cast<Autodesk.Revit.DB.Grid>())
            {
                try
                {
                    if (!TryGetViewLine(grid, view, out var line)) continue;
                    var s = invCrop.OfPoint(line.GetEndPoint(0));
                    var e = invCrop.OfPoint(line.GetEndPoint(1));
                    var l2 = new AQCropFrameMath.Line2 { X0 = s.X, Y0 = s.Y, X1 = e.X, Y1 = e.Y };
                    // Grids whose overhangs cannot be computed are left out of the counts and the
                    // medians.
                    if (!AQCropFrameMath.TryOverhangs(ccm, l2, out oS, out oE, out v0, out v1)) continue;
                    if (AQCropFrameMath.Kind(l2) == AQCropFrameMath.LineKind.Horizontal) { hs.Add(oS); ht.Add(oE); }
                    else { vs.Add(v0); vb.Add(v1); }
                }
                catch (Exception ex) { AQLogger.ErrorSilent("ViewportSync.GridFrame.Capture", ex); }
            }
            f.VerticalCount = vs.Count;
            f.HorizontalCount = hs.Count;
            // Medians are taken in model feet and only then converted to millimetres.
            f.Top = AQCropFrameMath.ModelFeetToMm(AQCropFrameMath.Median(vs));
            f.Bottom = AQCropFrameMath.ModelFeetToMm(AQCropFrameMath.Median(vb));
            // Left and Right come from the horizontal lines' start and end overhangs, so a
            // crop side with no such grid gets whatever Median returns for an empty list.
            f.Left = AQCropFrameMath.ModelFeetToMm(AQCropFrameMath.Median(hs));
            f.Right = AQCropFrameMath.ModelFeetToMm(AQCropFrameMath.Median(ht));
            f.VerticalDisagree = DisagreeFeet(vs);
            // Either end of the horizontal population disagreeing marks the whole horizontal
            // side pair as mixed; top uses only the start list.
            f.HorizontalDisagree = DisagreeFeet(hs) || DisagreeFeet(ht);
            return f;
        }

        // Sets every visible grid's view-specific line so its ends sit at the
        // given per-side overhangs of this view's crop frame. Each end keeps
        // its own stored Z.
        public static void ApplyFrame(Autodesk.Revit.DB.View view, SideFrameMm frame, Action<string> warn)
        {
            if (view?.CropBox == null)
            {
                warn?.Invoke("đường grid");
                return;
            }
            var crop = view.CropBox;
            var ccm = new AQCropFrameMath.CropRect { MinX = crop.Min.X, MinY = crop.Min.Y, MaxX = crop.Max.X, MaxY = crop.Max.Y };
            var invCrop = crop.Transform.Inverse;
            // The frame is stored in millimetres but applied in model feet.
            double tL = AQCropFrameMath.MmToModelFeet(frame.Left), tR = AQCropFrameMath.MmToModelFeet(frame.Right);
            double tT = AQCropFrameMath.MmToModelFeet(frame.Top), tB = AQCropFrameMath.MmToModelFeet(frame.Bottom);
            int ok = 0, fail = 0;
            var r2 = default(AQCropFrameMath.Line2);
            foreach (var grid in new FilteredElementCollector(view.Document).OfClass(typeof(Autodesk.Revit.DB.Grid)).Cast<Autodesk.Revit.DB.Grid>())
            {
                try
                {
                    // Grids that cannot show in this view are skipped and not counted as failures.
                    if (!grid.CanBeVisibleInView(view)) continue;
                    if (!TryGetViewLine(grid, view, out var line)) continue;
                    var s = invCrop.OfPoint(line.GetEndPoint(0));
                    var e = invCrop.OfPoint(line.GetEndPoint(1));
                    var l2 = new AQCropFrameMath.Line2 { X0 = s.X, Y0 = s.Y, X1 = e.X, Y1 = e.Y };
                    if (!AQCropFrameMath.TryApply(ccm, l2, tL, tR, tT, tB, out r2)) { fail++; continue; }
                    // Both ends are switched to view-specific extents before SetCurveInView, so
                    // the new line changes this view only.
                    grid.SetDatumExtentType(DatumEnds.End0, view, DatumExtentType.ViewSpecific);
                    grid.SetDatumExtentType(DatumEnds.End1, view, DatumExtentType.ViewSpecific);
                    // The rebuilt ends get their Z values swapped when the source line runs from
                    // higher to lower Y (horizontal kind) or X (other kinds).
                    double z0 = s.Z, z1 = e.Z;
                    if (AQCropFrameMath.Kind(l2) == AQCropFrameMath.LineKind.Horizontal)
                    {
                        if (l2.Y0 > l2.Y1) { z0 = e.Z; z1 = s.Z; }
                    }
                    else
                    {
                        if (l2.X0 > l2.X1) { z0 = e.Z; z1 = s.Z; }
                    }
                    // The computed 2D ends are in crop coordinates and go back to model space
                    // through the crop transform.
                    var pStart = crop.Transform.OfPoint(new XYZ(r2.X0, r2.Y0, z0));
                    var pEnd = crop.Transform.OfPoint(new XYZ(r2.X1, r2.Y1, z1));
                    if (pStart.DistanceTo(pEnd) < MinParamSpan) { fail++; continue; } // collapsed => not visible/degenerate
                    grid.SetCurveInView(DatumExtentType.ViewSpecific, view,
                        Line.CreateBound(pStart, pEnd));
                    ok++;
                }
                catch (Exception ex) { fail++; AQLogger.ErrorSilent("ViewportSync.GridFrame.Apply", ex); }
            }
            AQLogger.Info($"ViewportSync.GridFrame: synced {ok}, failed {fail}.");
            if (ok == 0) warn?.Invoke("đường grid");
        }

        /// <summary>
        /// True when any value is more than 1 mm from the median; e.g. 0.10, 0.10, 0.11 ft has
        /// median 0.10, and 0.01 &gt; 0.00328 marks the list mixed. Lists with fewer than two
        /// values never disagree.
        /// </summary>
        private static bool DisagreeFeet(List<double> values)
        {
            if (values == null || values.Count <= 1) return false;
            double m = AQCropFrameMath.Median(values);
            foreach (double v in values) if (Math.Abs(v - m) > 0.0032808398950131233) return true; // 1 mm in feet
            return false;
        }

        /// <summary>
        /// Parameterizes the grid line from End0. Example: a line of length 100 that the crop box
        /// clips to 10..80 gives OffLow = 0 − 10 = −10 and OffHigh = 100 − 80 = 20, so each end's
        /// reach beyond the crop is stored independent of the line's length.
        /// </summary>
        private static bool TryCaptureOne(Autodesk.Revit.DB.Grid grid, Autodesk.Revit.DB.View referenceView, out Snapshot snap)
        {
            snap = null;
            if (!TryGetViewLine(grid, referenceView, out var line)) return false;
            var origin = line.GetEndPoint(0);
            var direction = line.Direction;
            double pEnd0 = 0; // End0 is the line origin
            double pEnd1 = Project(line.GetEndPoint(1), origin, direction);
            if (!TryCropParamRange(referenceView, origin, direction, out double tMin, out double tMax)) return false;
            double low = Math.Min(pEnd0, pEnd1), high = Math.Max(pEnd0, pEnd1);
            snap = new Snapshot
            {
                GridId = grid.Id,
                OffLow = low - tMin,
                OffHigh = high - tMax,
                BubbleEnd0 = IsBubbleOn(grid, DatumEnds.End0, referenceView),
                BubbleEnd1 = IsBubbleOn(grid, DatumEnds.End1, referenceView),
            };
            return true;
        }

        /// <summary>
        /// Rebuilds the line in the target from that view's own crop range plus the stored offsets,
        /// then copies bubble visibility. Returns false if the grid cannot show or the range or new
        /// span is too small.
        /// </summary>
        private static bool SyncFromSnapshot(Autodesk.Revit.DB.Grid grid, Snapshot snap, Autodesk.Revit.DB.View targetView)
        {
            if (!grid.CanBeVisibleInView(targetView)) return false;
            grid.SetDatumExtentType(DatumEnds.End0, targetView, DatumExtentType.ViewSpecific);
            grid.SetDatumExtentType(DatumEnds.End1, targetView, DatumExtentType.ViewSpecific);

            if (!TryGetViewLine(grid, targetView, out var line)) return false;
            var origin = line.GetEndPoint(0);
            var direction = line.Direction;
            double pOrigin = 0;
            double pCurrentEnd1 = Project(line.GetEndPoint(1), origin, direction);
            if (!TryCropParamRange(targetView, origin, direction, out double tMin, out double tMax)) return false;

            double pNewLow = tMin + snap.OffLow;
            double pNewHigh = tMax + snap.OffHigh;
            double newStart, newEnd;
            // Keeps End0 on the low side when the current line runs forward along its direction,
            // so bubble flags stay on the same physical ends.
            if (pOrigin <= pCurrentEnd1) { newStart = pNewLow; newEnd = pNewHigh; }
            else { newStart = pNewHigh; newEnd = pNewLow; }
            if (Math.Abs(newEnd - newStart) < MinParamSpan) return false;

            var newLine = Line.CreateBound(origin + direction * newStart, origin + direction * newEnd);
            grid.SetCurveInView(DatumExtentType.ViewSpecific, targetView, newLine);
            SetBubble(grid, DatumEnds.End0, targetView, snap.BubbleEnd0);
            SetBubble(grid, DatumEnds.End1, targetView, snap.BubbleEnd1);
            return true;
        }

        /// <summary>
        /// Prefers the view-specific curve and, if the view has none, falls back to model extents
        /// for grids that can show. Only the first curve is used, and only if it is a straight
        /// Line; any API exception yields false.
        /// </summary>
        private static bool TryGetViewLine(Autodesk.Revit.DB.Grid grid, Autodesk.Revit.DB.View view, out Autodesk.Revit.DB.Line line)
        {
            line = null;
            try
            {
                var curves = grid.GetCurvesInView(DatumExtentType.ViewSpecific, view);
                if (curves == null || curves.Count == 0)
                {
                    if (!grid.CanBeVisibleInView(view)) return false;
                    curves = grid.GetCurvesInView(DatumExtentType.Model, view);
                }
                if (curves == null || curves.Count == 0) return false;
                if (!(curves[0] is Autodesk.Revit.DB.Line l)) return false;
                line = l;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// A bubble counts as on only if the end has one and it is visible in the view; errors read
        /// as off.
        /// </summary>
        private static bool IsBubbleOn(Autodesk.Revit.DB.Grid grid, DatumEnds end, Autodesk.Revit.DB.View view)
        {
            try { return grid.HasBubbleInView(end, view) && grid.IsBubbleVisibleInView(end, view); }
            catch { return false; }
        }

        /// <summary>
        /// Ends without a bubble are left alone, so a stored flag for a missing bubble has no
        /// effect.
        /// </summary>
        private static void SetBubble(Autodesk.Revit.DB.Grid grid, DatumEnds end, Autodesk.Revit.DB.View view, bool visible)
        {
            try
            {
                if (!grid.HasBubbleInView(end, view)) return;
                if (visible) grid.ShowBubbleInView(end, view);
                else grid.HideBubbleInView(end, view);
            }
            catch (Exception ex) { AQLogger.ErrorSilent("ViewportSync.GridBubble", ex); }
        }

        /// <summary>
        /// Scalar projection onto direction; it equals distance along the line only when direction
        /// has unit length.
        /// </summary>
        private static double Project(Autodesk.Revit.DB.XYZ point, Autodesk.Revit.DB.XYZ origin, Autodesk.Revit.DB.XYZ direction)
        {
            return (point - origin).DotProduct(direction);
        }

        /// <summary>
        /// Clips the infinite grid line to the crop rectangle in crop space, using only X and Y,
        /// and maps the entry and exit points back onto the line's parameter. Fails with no crop
        /// box, with no crossing, or with a range of MinParamSpan or less.
        /// </summary>
        private static bool TryCropParamRange(Autodesk.Revit.DB.View view, Autodesk.Revit.DB.XYZ origin, Autodesk.Revit.DB.XYZ direction, out double tMin, out double tMax)
        {
            tMin = tMax = 0;
            var cropBox = view.CropBox;
            if (cropBox == null) return false;
            var inverse = cropBox.Transform.Inverse;
            var originLocal = inverse.OfPoint(origin);
            var directionLocal = inverse.OfVector(direction);
            if (!TryClipInfiniteLineToRect(originLocal.X, originLocal.Y, directionLocal.X, directionLocal.Y,
                    cropBox.Min.X, cropBox.Max.X, cropBox.Min.Y, cropBox.Max.Y,
                    out double sEnter, out double sExit)) return false;
            // The crossing points are converted back to model space so their parameters are
            // measured on the same line as the grid endpoints.
            var p1Local = cropBox.Transform.OfPoint(originLocal + sEnter * directionLocal);
            var p2Local = cropBox.Transform.OfPoint(originLocal + sExit * directionLocal);
            double a = Project(p1Local, origin, direction);
            double b = Project(p2Local, origin, direction);
            if (a <= b) { tMin = a; tMax = b; }
            else { tMin = b; tMax = a; }
            return (tMax - tMin) > MinParamSpan;
        }

        /// <summary>
        /// Slab clipping: start with an unbounded interval and narrow it by each axis. Example:
        /// point (0,5), direction (1,0), rect x 2..8, y 0..10 gives X range [2,8]; Y is parallel
        /// with 5 inside 0..10, so the result is [2,8].
        /// </summary>
        internal static bool TryClipInfiniteLineToRect(double px, double py, double dx, double dy, double minX, double maxX, double minY, double maxY, out double sEnter, out double sExit)
        {
            sEnter = double.NegativeInfinity;
            sExit = double.PositiveInfinity;
            if (!ClipAxis(px, dx, minX, maxX, ref sEnter, ref sExit)) return false;
            if (!ClipAxis(py, dy, minY, maxY, ref sEnter, ref sExit)) return false;
            return sEnter <= sExit;
        }

        private static bool ClipAxis(double position, double direction, double min, double max, ref double sEnter, ref double sExit)
        {
            // A line parallel to this axis never crosses its bounds; it passes only if it lies
            // between them.
            if (Math.Abs(direction) < ParallelTolerance) return position >= min && position <= max;
            double s0 = (min - position) / direction;
            double s1 = (max - position) / direction;
            // A negative direction reverses the crossing order, so the pair is sorted before
            // narrowing.
            if (s0 > s1) { double swap = s1; s1 = s0; s0 = swap; }
            if (s0 > sEnter) sEnter = s0;
            if (s1 < sExit) sExit = s1;
            return sEnter <= sExit;
        }

        /// <summary>
        /// Offsets are in feet along the grid line, relative to the crop entry (OffLow) and exit
        /// (OffHigh); a negative OffLow or a positive OffHigh means the end reaches past the crop.
        /// </summary>
        public sealed class Snapshot
        {
            public Autodesk.Revit.DB.ElementId GridId;
            public double OffLow;
            public double OffHigh;
            public bool BubbleEnd0;
            public bool BubbleEnd1;
        }
    }

    /// <summary>
    /// Records which levels have 2D extents in a reference view and copies them with the API's
    /// level propagation instead of measuring geometry.
    /// </summary>
    public static class ViewportSyncLevelExtents
    {
        /// <summary>
        /// Only levels that can show and have view-specific curves in the reference view are
        /// recorded.
        /// </summary>
        public static List<Snapshot> Capture(Autodesk.Revit.DB.View referenceView)
        {
            var result = new List<Snapshot>();
            if (referenceView == null) return result;
            var levels = new FilteredElementCollector(referenceView.Document).OfClass(typeof(Autodesk.Revit.DB.Level)).Cast<Autodesk.Revit.DB.Level>().ToList();
            foreach (var level in levels)
            {
                try
                {
                    if (!level.CanBeVisibleInView(referenceView)) continue;
                    var line = level.GetCurvesInView(DatumExtentType.ViewSpecific, referenceView);
                    if (line == null || line.Count == 0) continue;
                    result.Add(new Snapshot { LevelId = level.Id, SourceViewId = referenceView.Id });
                }
                catch (Exception ex) { AQLogger.ErrorSilent("ViewportSync.LevelExtents.Capture", ex); }
            }
            return result;
        }

        /// <summary>
        /// Each level is propagated from its source view to the target alone; an empty snapshot
        /// list or a null target warns and does nothing.
        /// </summary>
        public static void Apply(IList<Snapshot> snapshots, Autodesk.Revit.DB.View targetView, Action<string> warn)
        {
            if (snapshots == null || snapshots.Count == 0 || targetView == null)
            {
                warn?.Invoke("đường level (view chuẩn không có level 2D)");
                return;
            }
            int ok = 0, mismatch = 0;
            foreach (var snap in snapshots)
            {
                try
                {
                    if (!(targetView.Document.GetElement(snap.LevelId) is Autodesk.Revit.DB.Level level)) continue;
                    if (!(targetView.Document.GetElement(snap.SourceViewId) is Autodesk.Revit.DB.View sourceView)) continue;
                    var propagationViews = level.GetPropagationViews(sourceView);
                    // Targets not offered as propagation views for this source count as
                    // mismatches, which picks the warning shown when nothing synced.
                    if (propagationViews == null || !propagationViews.Contains(targetView.Id)) { mismatch++; continue; }
                    level.PropagateToViews(sourceView, new HashSet<ElementId> { targetView.Id });
                    ok++;
                }
                catch (Exception ex) { AQLogger.ErrorSilent("ViewportSync.LevelExtents.Apply", ex); }
            }
            if (ok == 0) warn?.Invoke(mismatch > 0 ? "đường level (view đích không song song/không tương thích)" : "đường level");
        }

        /// <summary>
        /// Holds ids only; the source view is looked up again in the target's document at apply
        /// time.
        /// </summary>
        public sealed class Snapshot
        {
            public Autodesk.Revit.DB.ElementId LevelId;
            public Autodesk.Revit.DB.ElementId SourceViewId;
        }
    }
}
