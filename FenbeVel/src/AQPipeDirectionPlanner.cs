using System;
using System.Linq;

namespace FenbeVel
{
    // Pure logic for mapping a 2-D canvas click against a set of plan line
    // segments, and for computing where a selection "ray" falls.  Has no
    // Revit/WPF dependencies so it can be unit-tested independently.
    public static class AQPipeDirectionPlanner
    {
        // Index of the segment closest to the click within tolerance, or -1.
        public static int HitRay(double x, double y, double[][] segments,
                                 double tolerance)
        {
            int best = -1;
            // Starting at the squared tolerance means a segment only wins if it lies strictly
            // inside the tolerance; with none in range the method returns -1.
            double bestD2 = tolerance * tolerance;
            for (int i = 0; i < segments.Length; i++)
            {
                var s = segments[i];
                double x1 = s[0], y1 = s[1], x2 = s[2], y2 = s[3];
                double dx = x2 - x1, dy = y2 - y1;
                double len2 = dx * dx + dy * dy;
                // Zero-length segments have no direction to project onto and would divide by zero.
                if (len2 < 1e-9) continue;
                // Distance from the click to its projection on the segment.
                double t = ((x - x1) * dx + (y - y1) * dy) / len2;
                // Clicks projecting onto the first quarter of a ray are ignored, so a click near a
                // shared origin does not pick an arbitrary ray; up to 15% past the end still
                // counts.
                if (t < 0.25 || t > 1.15) continue;   // skip near the ray origin; small overshoot past its end
                // Past the end the distance is measured to the endpoint itself, e.g. t = 1.1 is
                // treated as 1.0.
                t = Math.Min(1.0, t);
                double px = x - (x1 + t * dx);
                double py = y - (y1 + t * dy);
                double d2 = px * px + py * py;
                // Strict less-than keeps the earlier segment when two are equally close.
                if (d2 < bestD2) { bestD2 = d2; best = i; }
            }
            return best;
        }

        // Endpoint of a ray that starts at originMm and points along
        // direction (auto-normalised) for lengthMm.  Throws if the
        // direction has zero magnitude or lengthMm is not positive.
        public static double[] Endpoint(double[] originMm, double[] direction,
                                        double lengthMm)
        {
            if (originMm == null || direction == null
                || originMm.Length != 3 || direction.Length != 3)
                throw new ArgumentException(
                    "Cần ba tọa độ và ba thành phần hướng.");
            foreach (double v in originMm)
                if (Double.IsNaN(v) || Double.IsInfinity(v))
                    throw new ArgumentException("Tọa độ không hợp lệ.");
            foreach (double v in direction)
                if (Double.IsNaN(v) || Double.IsInfinity(v))
                    throw new ArgumentException("Hướng không hợp lệ.");
            double mag = Math.Sqrt(direction[0] * direction[0]
                                   + direction[1] * direction[1]
                                   + direction[2] * direction[2]);
            // A finite direction can still overflow when squared, giving an infinite magnitude, so
            // that case is rejected along with zero.
            if (mag < 1e-9 || Double.IsInfinity(mag) || Double.IsNaN(lengthMm)
                || Double.IsInfinity(lengthMm) || lengthMm <= 0)
                throw new ArgumentException(
                    "Hướng và chiều dài phải hợp lệ.");
            // Dividing by the magnitude makes the ray exactly lengthMm long whatever the input
            // scale, e.g. direction (0,3,4) with length 10 adds (0,6,8).
            return new[] {
                originMm[0] + direction[0] / mag * lengthMm,
                originMm[1] + direction[1] / mag * lengthMm,
                originMm[2] + direction[2] / mag * lengthMm,
            };
        }
    }
}
