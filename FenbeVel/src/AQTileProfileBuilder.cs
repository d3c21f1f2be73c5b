using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace FenbeVel
{
    /// <summary>
    /// Builds outline CurveLoop for each tile shape key.
    /// All geometry is centred on origin then translated to cell center + plane axes.
    /// </summary>
    public static class AQTileProfileBuilder
    {
        private const double ProfileGuard = 0.0001;

        private static readonly double Sqrt3 = Math.Sqrt(3);

        /// <summary>
        /// Cache is shared across threads and keyed by shape and sizes rounded to 8 decimals; it is
        /// cleared once it holds more than 4096 entries to bound memory.
        /// </summary>
        private static readonly ConcurrentDictionary<string, XYZ[]> LocalOutlineCache =
            new ConcurrentDictionary<string, XYZ[]>();

        /// <summary>Returns CurveLoop for the given shape centred at cell centre.</summary>
        /// <param name="shapeKey">Tile shape key.</param>
        /// <param name="center">Cell centre in world coordinates (feet).</param>
        /// <param name="axisU">U hosted direction.</param>
        /// <param name="axisV">V hosted direction.</param>
        /// <param name="sizeW">Effective width (cell width minus gap).</param>
        /// <param name="sizeH">Effective height (cell height minus gap).</param>
        /// <param name="gapFeet">Gap in feet.</param>
        public static CurveLoop? Build(
            string shapeKey,
            XYZ center,
            XYZ axisU,
            XYZ axisV,
            double sizeW,
            double sizeH,
            double gapFeet)
        {
            IReadOnlyList<XYZ> worldPoints = GetWorldOutlinePoints(shapeKey, center, axisU, axisV, sizeW, sizeH);
            // Fewer than three points, meaning an unknown-size or too-small shape, returns null
            // rather than an empty loop.
            return worldPoints.Count < 3 ? null : ClosedLoop(worldPoints);
        }

        public static IReadOnlyList<XYZ> GetWorldOutlinePoints(
            string shapeKey,
            XYZ center,
            XYZ axisU,
            XYZ axisV,
            double sizeW,
            double sizeH)
        {
            XYZ[] localPoints = GetLocalOutlinePoints(shapeKey, sizeW, sizeH);
            if (localPoints == null || localPoints.Length == 0) return Array.Empty<XYZ>();

            var worldPoints = new XYZ[localPoints.Length];
            for (int i = 0; i < localPoints.Length; i++)
            {
                XYZ local = localPoints[i];
                // Local X runs along axisU and local Y along axisV, so non-unit axes scale the
                // outline.
                worldPoints[i] = center + axisU * local.X + axisV * local.Y;
            }
            return worldPoints;
        }

        private static XYZ[]? GetLocalOutlinePoints(string shapeKey, double sizeW, double sizeH)
        {
            string cacheKey = $"{shapeKey}|{sizeW:F8}|{sizeH:F8}";
            if (LocalOutlineCache.Count > 4096) LocalOutlineCache.Clear();
            return LocalOutlineCache.GetOrAdd(cacheKey, _ => BuildLocalOutlinePoints(shapeKey, sizeW, sizeH));
        }

        /// <summary>Parses the trailing angle segment from keys like "Rectangle_Chevron_45_22".
        /// Falls back to defaultValue if segment is missing or unparseable.</summary>
        private static double ParseChevronAngle(string shapeKey, double defaultValue)
        {
            string[] parts = shapeKey.Split('_');
            // The angle is the fourth '_' segment; e.g. "Rectangle_Chevron_45_22" gives 22.
            // Parsing uses the current culture.
            if (parts.Length >= 4 && double.TryParse(parts[3], out double v)) return v;
            return defaultValue;
        }

        private static XYZ[]? BuildLocalOutlinePoints(string shapeKey, double sizeW, double sizeH)
        {
            // Rectangle_Chevron_45_Angle / Rectangle_Chevron_M45_Angle take the angle as a
            // trailing key segment, and must be matched before the exact-case switch below.
            if (shapeKey.StartsWith("Rectangle_Chevron_45"))
            {
                double angle = ParseChevronAngle(shapeKey, 45);
                return BuildRectChevronLocal(sizeW, sizeH, angle, is45: true);
            }
            if (shapeKey.StartsWith("Rectangle_Chevron_M45"))
            {
                double angle = ParseChevronAngle(shapeKey, 45);
                return BuildRectChevronLocal(sizeW, sizeH, angle, is45: false);
            }

            switch (shapeKey)
            {
                case "Rectangle":
                    return BuildRectLocal(sizeW, sizeH);
                case "Rectangle_45":
                    return BuildRectRotatedLocal(sizeW, sizeH, 45);
                case "Rectangle_M45":
                    return BuildRectRotatedLocal(sizeW, sizeH, -45);
                case "Circle":
                    // Use diameter = min(sizeW, sizeH) so the circle fits inside the cell.
                    return BuildCircleLocal(Math.Min(sizeW, sizeH) / 2);
                case "Triangle_Up":
                    // Triangles use only sizeW; sizeH is ignored.
                    return BuildTriangleLocal(sizeW, pointUp: true);
                case "Triangle_Down":
                    return BuildTriangleLocal(sizeW, pointUp: false);
                case "Hexagon":
                    // Use diameter = sizeW.
                    return BuildHexagonLocal(sizeW);
                // Unknown keys fall back to a plain rectangle instead of failing.
                default:
                    return BuildRectLocal(sizeW, sizeH);
            }
        }

        private static XYZ[]? BuildRectLocal(double w, double h)
        {
            if (w < ProfileGuard || h < ProfileGuard) return null;
            double hw = w / 2, hh = h / 2;
            return new[]
            {
                new XYZ(-hw, -hh, 0), new XYZ(hw, -hh, 0),
                new XYZ( hw,  hh, 0), new XYZ(-hw, hh, 0)
            };
        }

        private static XYZ[]? BuildRectRotatedLocal(double w, double h, double angleDegrees)
        {
            if (w < ProfileGuard || h < ProfileGuard) return null;
            double hw = w / 2, hh = h / 2;
            double theta = angleDegrees * Math.PI / 180;
            double cos = Math.Cos(theta), sin = Math.Sin(theta);

            XYZ Rot(double x, double y) => new XYZ(
                x * cos - y * sin,
                x * sin + y * cos, 0);

            return new[]
            {
                Rot(-hw, -hh), Rot(hw, -hh), Rot(hw, hh), Rot(-hw, hh)
            };
        }

        // Uniform thickness chevron rendered as a parallelogram.
        //
        // Both variants share:
        //   A = L * cos(theta) / 2           (long axis of the parallelogram)
        //   B = t / (2 * cos(theta))          (short axis, compensates uniform thickness)
        //   shift = (L * cos(theta) / 2) * tan(theta)   (vertical offset for the central axis)
        //
        // Rectangle_Chevron_45_Angle:
        //   (-(A),             -shift - B),   (+(A),               shift - B),
        //   (+(A),              shift + B),   (-(A),              -shift + B)
        //
        // Rectangle_Chevron_M45_Angle:
        //   (-(A),              shift - B),   (+(A),              -shift - B),
        //   (+(A),             -shift + B),   (-(A),              shift + B)
        private static XYZ[]? BuildRectChevronLocal(double length, double thickness, double angleDegrees, bool is45)
        {
            if (length < ProfileGuard || thickness < ProfileGuard) return null;

            double theta = angleDegrees * Math.PI / 180;
            double cos = Math.Cos(theta);
            double tan = Math.Tan(theta);

            double A = length * cos / 2;                      // long-axis half-length
            // Dividing by cos keeps the band's perpendicular thickness equal to t; at 45 degrees,
            // t = 1 gives B of about 0.707. Angles near 90 make cos near zero and B unbounded.
            double B = thickness / (2 * cos);                 // short-axis half-width
            double shift = (length * cos / 2) * tan;          // central axis vertical offset

            if (is45)
            {
                return new[]
                {
                    new XYZ(-A, -shift - B, 0), // first: (-(A), 0-shift-B)
                    new XYZ( A,  shift - B, 0), // second: (+(A), 0+shift-B)
                    new XYZ( A,  shift + B, 0), // third: (+(A), 0+shift+B)
                    new XYZ(-A, -shift + B, 0)  // fourth: (-(A), 0-shift+B)
                };
            }

            return new[]
            {
                new XYZ(-A,  shift - B, 0), // first: (-(A), 0+shift-B)
                new XYZ( A, -shift - B, 0), // second: (+(A), 0-shift-B)
                new XYZ( A, -shift + B, 0), // third: (+(A), 0-shift+B)
                new XYZ(-A,  shift + B, 0)  // fourth: (-(A), 0+shift+B)
            };
        }

        private static XYZ[]? BuildCircleLocal(double r)
        {
            if (r < ProfileGuard) return null;
            // 12 line segments; endpoints sit exactly at circle radius, chord midpoints sag inward.
            var pts = new XYZ[12];
            for (int i = 0; i < 12; i++)
            {
                double angle = i * 2 * Math.PI / 12;
                pts[i] = new XYZ(r * Math.Cos(angle), r * Math.Sin(angle), 0);
            }
            return pts;
        }

        private static XYZ[]? BuildTriangleLocal(double diameter, bool pointUp)
        {
            if (diameter < ProfileGuard) return null;

            // Equilateral triangle centred on its centroid.
            double sideLength = diameter * Sqrt3 / 2;
            double height     = sideLength * Sqrt3 / 2;
            double apex       = 2 * height / 3;             // centroid to apex
            double baseOffset = height / 3;                 // centroid to base

            double halfBase = sideLength / 2;

            return pointUp
                ? new[]
                {
                    new XYZ(0, apex, 0),
                    new XYZ(-halfBase, -baseOffset, 0),
                    new XYZ(halfBase, -baseOffset, 0)
                }
                : new[]
                {
                    new XYZ(0, -apex, 0),
                    new XYZ( halfBase, baseOffset, 0),
                    new XYZ(-halfBase, baseOffset, 0)
                };
        }

        private static XYZ[]? BuildHexagonLocal(double diameter)
        {
            double r = diameter / 2;
            if (r < ProfileGuard) return null;
            var pts = new XYZ[6];
            for (int i = 0; i < 6; i++)
            {
                double angle = i * Math.PI / 3;
                pts[i] = new XYZ(r * Math.Cos(angle), r * Math.Sin(angle), 0);
            }
            return pts;
        }

        private static CurveLoop ClosedLoop(IReadOnlyList<XYZ> pts)
        {
            var loop = new CurveLoop();
            for (int i = 0; i < pts.Count; i++)
            {
                XYZ from = pts[i], to = pts[(i + 1) % pts.Count];
                // Edges no longer than ProfileGuard are skipped, so coincident points do not
                // produce zero-length lines.
                if (from.DistanceTo(to) > ProfileGuard)
                    loop.Append(Line.CreateBound(from, to));
            }
            return loop;
        }
    }
}
