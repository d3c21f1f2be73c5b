using System;

namespace FenbeVel
{
    /// <summary>
    /// Pure geometry for AQ_RevDim: decides how far to slide a dimension across
    /// the footprint of its neighbourhood.
    ///
    /// The reference set is:
    ///   - the extents of every dimension, including the selected ones; and
    ///   - every dependent element hooked to the dimension. Dependents can lie
    ///     outside the dimension's own extents - cropped-off text is the common
    ///     case - so without them the footprint is wrong.
    ///
    /// Each reference box is projected onto the axis perpendicular to the
    /// dimension. An origin at or beyond one edge of that interval is mirrored
    /// past the other edge; an origin inside it is reflected through its centre.
    /// A move shorter than <see cref="MinMoveFeet"/> is not made. Clipping a
    /// crossing string off stays the explicit job of AQ_TrimDim, not a hidden
    /// side effect.
    /// </summary>
    public static class AQReverseDimPlanner
    {
        /// <summary>Smallest move worth making, in feet (1 mm).</summary>
        public const double MinMoveFeet = 1.0 / 304.8;

        public struct Vec3
        {
            public readonly double X;
            public readonly double Y;
            public readonly double Z;

            public Vec3(double x, double y, double z)
            {
                X = x;
                Y = y;
                Z = z;
            }

            public static Vec3 Zero { get { return new Vec3(0, 0, 0); } }
        }

        public struct Box3
        {
            public readonly Vec3 Min;
            public readonly Vec3 Max;

            public Box3(Vec3 min, Vec3 max)
            {
                Min = min;
                Max = max;
            }
        }

        public static double Length(Vec3 v)
        {
            return Math.Sqrt(v.X * v.X + v.Y * v.Y + v.Z * v.Z);
        }

        /// <param name="origin">Selected dimension's origin.</param>
        /// <param name="dimDirection">Direction of the dimension line.</param>
        /// <param name="viewNormal">View direction; the perpendicular is
        /// cross(viewNormal, dimDirection), normalised.</param>
        /// <param name="refBoxes">
        /// Extents of every dimension including the selected ones, plus one box per
        /// dependent element.
        /// </param>
        /// <returns>
        /// Translation to move the dimension, or <see cref="Vec3.Zero"/> when the
        /// input is degenerate or the move would be shorter than
        /// <see cref="MinMoveFeet"/>.
        /// </returns>
        public static Vec3 ComputeMove(Vec3 origin, Vec3 dimDirection, Vec3 viewNormal, Box3[] refBoxes)
        {
            if (refBoxes == null || refBoxes.Length == 0) return Vec3.Zero;

            Vec3 d = Normalize(dimDirection);
            Vec3 n = Normalize(viewNormal);
            // A zero direction or normal normalises to Zero and stops here, before the cross
            // product.
            if (Length(d) < 1e-12 || Length(n) < 1e-12) return Vec3.Zero;

            // Degenerate (dim parallel to view): there is no perpendicular, so
            // nothing is moved.
            Vec3 perp = Cross(n, d);
            if (Length(perp) < 1e-9) return Vec3.Zero;
            perp = Normalize(perp);

            // Footprint in plan: least / greatest projection over every reference.
            // Per-corner projection is complete - the footprint is the hull of
            // corners and the projection of a convex hull is an interval on its
            // own extreme corners.
            double lo = double.PositiveInfinity;
            double hi = double.NegativeInfinity;
            for (int i = 0; i < refBoxes.Length; i++)
                Accumulate(refBoxes[i], perp, ref lo, ref hi);
            // Infinity means no corner was fed; a NaN in a box can also leave lo infinite.
            if (double.IsInfinity(lo) || hi < lo) return Vec3.Zero;

            double pOrigin = Dot(origin, perp);
            double target;

            // The MinMoveFeet tolerance treats an origin within 1 mm of an edge as on that edge,
            // so it mirrors outside instead of reflecting in place.
            if (pOrigin >= hi - MinMoveFeet)
            {
                // Origin at or beyond the far edge: the mirror sits past lo.
                target = lo - (pOrigin - hi);
            }
            else if (pOrigin <= lo + MinMoveFeet)
            {
                // Example: lo 0, hi 10, origin -3 gives target 13.
                target = hi + (lo - pOrigin);
            }
            else
            {
                // Origin strictly inside the footprint: reflect through its centre.
                target = lo + hi - pOrigin;
            }

            Vec3 move = Scale(perp, target - pOrigin);
            if (Length(move) < MinMoveFeet) return Vec3.Zero;

            return move;
        }

        private static void Accumulate(Box3 b, Vec3 perp, ref double lo, ref double hi)
        {
            double x0 = b.Min.X, x1 = b.Max.X;
            double y0 = b.Min.Y, y1 = b.Max.Y;
            double z0 = b.Min.Z, z1 = b.Max.Z;

            Feed(x0, y0, z0, perp, ref lo, ref hi);
            Feed(x0, y0, z1, perp, ref lo, ref hi);
            Feed(x0, y1, z0, perp, ref lo, ref hi);
            Feed(x0, y1, z1, perp, ref lo, ref hi);
            Feed(x1, y0, z0, perp, ref lo, ref hi);
            Feed(x1, y0, z1, perp, ref lo, ref hi);
            Feed(x1, y1, z0, perp, ref lo, ref hi);
            Feed(x1, y1, z1, perp, ref lo, ref hi);
        }

        private static void Feed(double x, double y, double z, Vec3 perp, ref double lo, ref double hi)
        {
            double p = x * perp.X + y * perp.Y + z * perp.Z;
            if (p < lo) lo = p;
            if (p > hi) hi = p;
        }

        private static double Dot(Vec3 a, Vec3 b)
        {
            return a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        }

        private static Vec3 Cross(Vec3 a, Vec3 b)
        {
            return new Vec3(
                a.Y * b.Z - a.Z * b.Y,
                a.Z * b.X - a.X * b.Z,
                a.X * b.Y - a.Y * b.X);
        }

        private static Vec3 Scale(Vec3 v, double s)
        {
            return new Vec3(v.X * s, v.Y * s, v.Z * s);
        }

        private static Vec3 Normalize(Vec3 v)
        {
            double len = Length(v);
            // Returns Zero rather than dividing by a near-zero length, which callers test for.
            if (len < 1e-18) return Vec3.Zero;
            return Scale(v, 1.0 / len);
        }
    }
}
