namespace FenbeVel;

/// <summary>
/// Pure geometry (no Revit API): given a crop boundary and a split line,
/// derive the line's per-side crop overhangs, apply a change, and map
/// between feet and mm.
/// </summary>
public static class AQCropFrameMath
{
    public const double MmPerFoot = 304.8; // 1 Revit view foot

    public enum LineKind { Horizontal, Vertical }

    public struct CropRect   { public double MinX, MinY, MaxX, MaxY; }
    public struct Line2      { public double X0, Y0, X1, Y1; }

    private const double ParallelTolerance = 1e-12;

    /// <summary>Is this split line (mostly) horizontal or vertical in view space?</summary>
    public static LineKind Kind(Line2 line)
    {
        // Ties go to horizontal, so a 45-degree line or a zero-length line counts as horizontal.
        return Math.Abs(line.X1 - line.X0) >= Math.Abs(line.Y1 - line.Y0)
            ? LineKind.Horizontal
            : LineKind.Vertical;
    }

    /// <summary>
    /// Per-side overhang of a line against the crop boundary: how far its
    /// span sticks past each crop edge. The overhang is not clamped.
    /// Horizontal lines report Left=MinX-lineMinX, Right=lineMaxX-MaxX (Top/Bottom
    /// 0); vertical lines report Bottom=MinY-lineMinY, Top=lineMaxY-MaxY (Left/Right 0).
    /// Returns false if the crop is degenerate.
    /// </summary>
    public static bool TryOverhangs(CropRect crop, Line2 line, out double left, out double right,
                                     out double top, out double bottom)
    {
        left = right = top = bottom = 0.0;
        // A crop with zero or negative width or height has no usable edges, and all four outputs
        // stay 0.
        if (crop.MaxX - crop.MinX <= ParallelTolerance || crop.MaxY - crop.MinY <= ParallelTolerance)
            return false;

        if (Kind(line) == LineKind.Vertical)
        {
            double yMin = Math.Min(line.Y0, line.Y1);
            double yMax = Math.Max(line.Y0, line.Y1);
            // A positive value means the line runs past the crop edge and a negative value means
            // it stops short. For example, crop MinY 0 and a line starting at Y -2 gives bottom 2.
            bottom = crop.MinY - yMin;
            top = yMax - crop.MaxY;
            return true;
        }

        double xMin = Math.Min(line.X0, line.X1);
        double xMax = Math.Max(line.X0, line.X1);
        // The span is taken from the min and max of the endpoints, so the line's direction does
        // not affect the result.
        left = crop.MinX - xMin;
        right = xMax - crop.MaxX;
        return true;
    }

    /// <summary>
    /// The split line re-derived from its per-side overhangs against crop.
    /// The parallel axis gets crop bounds + overhang on each side and the
    /// other coordinate follows the line; start/end direction is kept.
    /// Returns false when the line is parallel to the axis it is solved
    /// along or the resulting span collapses.
    /// </summary>
    public static bool TryApply(CropRect crop, Line2 line, double left, double right,
                                 double top, double bottom, out Line2 result)
    {
        result = line;
        // The line must be classified the same way TryOverhangs classified it, so that each
        // overhang pair is fed back onto the axis it came from.
        if (Kind(line) == LineKind.Vertical)
        {
            // This inverts TryOverhangs: bottom = MinY - yMin, so yMin = MinY - bottom.
            double yMin = crop.MinY - bottom;
            double yMax = crop.MaxY + top;
            if (!TryXAtY(line, yMin, out double xAtMin)) return false;
            if (!TryXAtY(line, yMax, out double xAtMax)) return false;
            // The endpoints are swapped back when needed, so a line drawn from top to bottom keeps
            // that order.
            if (line.Y0 <= line.Y1)
            {
                result.X0 = xAtMin; result.Y0 = yMin;
                result.X1 = xAtMax; result.Y1 = yMax;
            }
            else
            {
                result.X0 = xAtMax; result.Y0 = yMax;
                result.X1 = xAtMin; result.Y1 = yMin;
            }
            // Overhangs that cancel the crop span (for example top = -(MaxY - MinY) with bottom 0)
            // collapse the line and are rejected.
            return Math.Abs(result.Y1 - result.Y0) > ParallelTolerance;
        }

        double xMin2 = crop.MinX - left;
        double xMax2 = crop.MaxX + right;
        if (!TryYAtX(line, xMin2, out double yAtMin)) return false;
        if (!TryYAtX(line, xMax2, out double yAtMax)) return false;
        if (line.X0 <= line.X1)
        {
            result.X0 = xMin2; result.Y0 = yAtMin;
            result.X1 = xMax2; result.Y1 = yAtMax;
        }
        else
        {
            result.X0 = xMax2; result.Y0 = yAtMax;
            result.X1 = xMin2; result.Y1 = yAtMin;
        }
        return Math.Abs(result.X1 - result.X0) > ParallelTolerance;
    }

    public static double Median(IList<double> values)
    {
        // A null or empty list gives 0 rather than throwing.
        if (values == null || values.Count == 0) return 0;
        // The values are sorted in a copy, so the caller's list is never reordered.
        var sorted = new List<double>(values);
        sorted.Sort();
        int mid = sorted.Count / 2;
        // With an even count the two middle values are averaged: {1, 2, 3, 10} gives 2.5.
        return sorted.Count % 2 == 1 ? sorted[mid] : 0.5 * (sorted[mid - 1] + sorted[mid]);
    }

    /// <summary>
    /// View and model conversions use the same factor of 304.8 mm per foot; 2 ft gives 609.6 mm.
    /// </summary>
    public static double ViewFeetToPaperMm(double viewFeet) => viewFeet * MmPerFoot;
    public static double PaperMmToViewFeet(double paperMm) => paperMm / MmPerFoot;

    public static double ModelFeetToMm(double feet) => feet * MmPerFoot;
    public static double MmToModelFeet(double mm) => mm / MmPerFoot;

    /// <summary>
    /// Sheet location per axis: the reference value where the align flag
    /// is set, otherwise the target value.
    /// </summary>
    public static void ApplySheetAxes(double refX, double refY, double tgtX, double tgtY,
                                       bool alignX, bool alignY,
                                       out double newX, out double newY)
    {
        newX = alignX ? refX : tgtX;
        newY = alignY ? refY : tgtY;
    }

    /// <summary>
    /// Location as an offset from the frame's minimum corner.
    /// </summary>
    public static void ToFrameOffset(double x, double y, double frameMinX, double frameMinY,
                                      out double offsetX, out double offsetY)
    {
        offsetX = x - frameMinX;
        offsetY = y - frameMinY;
    }

    private static bool TryXAtY(Line2 line, double y, out double x)
    {
        x = 0.0;
        double dy = line.Y1 - line.Y0;
        // A line with no vertical extent has no single x for a given y, so the caller's TryApply
        // fails.
        if (Math.Abs(dy) < ParallelTolerance) return false;
        double t = (y - line.Y0) / dy;
        x = line.X0 + t * (line.X1 - line.X0);
        return true;
    }

    private static bool TryYAtX(Line2 line, double x, out double y)
    {
        y = 0.0;
        double dx = line.X1 - line.X0;
        if (Math.Abs(dx) < ParallelTolerance) return false;
        double t = (x - line.X0) / dx;
        y = line.Y0 + t * (line.Y1 - line.Y0);
        return true;
    }
}
