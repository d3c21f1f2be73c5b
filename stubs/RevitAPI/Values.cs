// Stand-in for the Revit API (Autodesk.Revit.DB value types), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>A 2D point or vector (face or sketch coordinates).</summary>
    public partial class UV
    {
        public UV() { }
        public UV(double u, double v) { U = u; V = v; }

        public double U { get; }
        public double V { get; }
        public static UV Zero => new UV(0, 0);
        public static UV BasisU => new UV(1, 0);
        public static UV BasisV => new UV(0, 1);
        public double this[int index] => index == 0 ? U : V;

        public static UV operator +(UV a, UV b) => new UV(a.U + b.U, a.V + b.V);
        public static UV operator -(UV a, UV b) => new UV(a.U - b.U, a.V - b.V);
        public static UV operator -(UV a) => new UV(-a.U, -a.V);
        public static UV operator *(UV a, double s) => new UV(a.U * s, a.V * s);
        public static UV operator *(double s, UV a) => a * s;
        public static UV operator /(UV a, double s) => new UV(a.U / s, a.V / s);

        public UV Add(UV o) => this + o;
        public UV Subtract(UV o) => this - o;
        public UV Multiply(double s) => this * s;
        public UV Divide(double s) => this / s;
        public UV Negate() => -this;
        public double DotProduct(UV o) => U * o.U + V * o.V;
        /// <summary>The z of the 3D cross product.</summary>
        public double CrossProduct(UV o) => U * o.V - V * o.U;
        public double GetLength() => Math.Sqrt(DotProduct(this));
        public double DistanceTo(UV o) => (this - o).GetLength();
        public UV Normalize() { double l = GetLength(); return l < 1e-12 ? Zero : this / l; }
        public bool IsZeroLength() => GetLength() < 1e-9;
        public bool IsAlmostEqualTo(UV o) => IsAlmostEqualTo(o, 1e-9);
        public bool IsAlmostEqualTo(UV o, double tolerance) => o != null && DistanceTo(o) <= tolerance;
        /// <summary>Counter-clockwise angle from this vector to another, in [0, 2π).</summary>
        public double AngleTo(UV o)
        {
            double a = Math.Atan2(CrossProduct(o), DotProduct(o));
            return a < 0 ? a + 2 * Math.PI : a;
        }
        public override string ToString() => $"({U:F9}, {V:F9})";
    }

    /// <summary>An affine transform: point' = Origin + x·BasisX + y·BasisY + z·BasisZ.</summary>
    public partial class Transform : IDisposable
    {
        public Transform(Transform source)
        {
            Origin = source.Origin; BasisX = source.BasisX; BasisY = source.BasisY; BasisZ = source.BasisZ;
        }

        private Transform() { }

        public static Transform Identity => new Transform { Origin = XYZ.Zero, BasisX = XYZ.BasisX, BasisY = XYZ.BasisY, BasisZ = XYZ.BasisZ };

        public XYZ Origin { get; set; }
        public XYZ BasisX { get; set; }
        public XYZ BasisY { get; set; }
        public XYZ BasisZ { get; set; }
        public double Scale => BasisX.GetLength();
        public double Determinant => BasisX.DotProduct(BasisY.CrossProduct(BasisZ));
        public bool HasReflection => Determinant < 0;
        public bool IsIdentity => IsTranslation && Origin.IsAlmostEqualTo(XYZ.Zero);
        public bool IsTranslation => BasisX.IsAlmostEqualTo(XYZ.BasisX) && BasisY.IsAlmostEqualTo(XYZ.BasisY) && BasisZ.IsAlmostEqualTo(XYZ.BasisZ);
        /// <summary>
        /// This stub checks only that the three bases are mutually perpendicular. Revit's conformal
        /// test also requires the bases to have equal lengths, so a non-uniform scale counts as
        /// conformal here but not in Revit.
        /// </summary>
        public bool IsConformal => Math.Abs(BasisX.DotProduct(BasisY)) < 1e-9 && Math.Abs(BasisY.DotProduct(BasisZ)) < 1e-9 && Math.Abs(BasisX.DotProduct(BasisZ)) < 1e-9;

        public static Transform CreateTranslation(XYZ vector)
        {
            var t = Identity;
            t.Origin = vector;
            return t;
        }

        /// <summary>Rotation by angle (radians, right-handed) about an axis through the origin.</summary>
        public static Transform CreateRotation(XYZ axis, double angle) => CreateRotationAtPoint(axis, angle, XYZ.Zero);

        public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ origin)
        {
            XYZ k = axis.Normalize();
            XYZ Rotate(XYZ v) => v * Math.Cos(angle) + k.CrossProduct(v) * Math.Sin(angle) + k * (k.DotProduct(v) * (1 - Math.Cos(angle)));
            var t = new Transform { BasisX = Rotate(XYZ.BasisX), BasisY = Rotate(XYZ.BasisY), BasisZ = Rotate(XYZ.BasisZ) };
            t.Origin = origin - t.OfVector(origin);
            return t;
        }

        public static Transform CreateReflection(Plane plane)
        {
            XYZ n = plane.Normal.Normalize();
            XYZ Reflect(XYZ v) => v - n * (2 * v.DotProduct(n));
            var t = new Transform { BasisX = Reflect(XYZ.BasisX), BasisY = Reflect(XYZ.BasisY), BasisZ = Reflect(XYZ.BasisZ) };
            t.Origin = plane.Origin - t.OfVector(plane.Origin);
            return t;
        }

        public XYZ OfPoint(XYZ point) => Origin + OfVector(point);
        public XYZ OfVector(XYZ vector) => BasisX * vector.X + BasisY * vector.Y + BasisZ * vector.Z;

        /// <summary>this ∘ right: applies right first.</summary>
        public Transform Multiply(Transform right) =>
            new Transform { Origin = OfPoint(right.Origin), BasisX = OfVector(right.BasisX), BasisY = OfVector(right.BasisY), BasisZ = OfVector(right.BasisZ) };

        public static Transform operator *(Transform left, Transform right) => left.Multiply(right);

        public Transform ScaleBasis(double scale) =>
            new Transform { Origin = Origin, BasisX = BasisX * scale, BasisY = BasisY * scale, BasisZ = BasisZ * scale };

        public Transform ScaleBasisAndOrigin(double scale) =>
            new Transform { Origin = Origin * scale, BasisX = BasisX * scale, BasisY = BasisY * scale, BasisZ = BasisZ * scale };

        public Transform Inverse
        {
            get
            {
                double det = Determinant;
                if (Math.Abs(det) < 1e-15) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transform is not invertible.");
                // Rows of the inverse 3x3 are the cross products of the columns divided by the determinant.
                XYZ r0 = BasisY.CrossProduct(BasisZ) / det, r1 = BasisZ.CrossProduct(BasisX) / det, r2 = BasisX.CrossProduct(BasisY) / det;
                var inv = new Transform { BasisX = new XYZ(r0.X, r1.X, r2.X), BasisY = new XYZ(r0.Y, r1.Y, r2.Y), BasisZ = new XYZ(r0.Z, r1.Z, r2.Z) };
                inv.Origin = -inv.OfVector(Origin);
                return inv;
            }
        }

        public bool AlmostEqual(Transform other) =>
            Origin.IsAlmostEqualTo(other.Origin) && BasisX.IsAlmostEqualTo(other.BasisX) && BasisY.IsAlmostEqualTo(other.BasisY) && BasisZ.IsAlmostEqualTo(other.BasisZ);

        /// <summary>
        /// An empty body, so a transform stays usable after Dispose; in Revit, Dispose releases the
        /// object.
        /// </summary>
        public void Dispose() { }
    }

    public partial class BoundingBoxXYZ
    {
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        public Transform Transform { get; set; } = Transform.Identity;
        public bool Enabled { get; set; } = true;
    }

    public partial class BoundingBoxUV
    {
        public BoundingBoxUV() { }
        public BoundingBoxUV(double minU, double minV, double maxU, double maxV) { Min = new UV(minU, minV); Max = new UV(maxU, maxV); }
        public UV Min { get; set; } = UV.Zero;
        public UV Max { get; set; } = UV.Zero;
    }

    /// <summary>An axis-aligned box given by its two corners.</summary>
    public partial class Outline
    {
        public Outline(XYZ minimumPoint, XYZ maximumPoint) { MinimumPoint = minimumPoint; MaximumPoint = maximumPoint; }

        public XYZ MinimumPoint { get; set; }
        public XYZ MaximumPoint { get; set; }
        public bool IsEmpty => MinimumPoint.X > MaximumPoint.X || MinimumPoint.Y > MaximumPoint.Y || MinimumPoint.Z > MaximumPoint.Z;

        public void AddPoint(XYZ point)
        {
            MinimumPoint = new XYZ(Math.Min(MinimumPoint.X, point.X), Math.Min(MinimumPoint.Y, point.Y), Math.Min(MinimumPoint.Z, point.Z));
            MaximumPoint = new XYZ(Math.Max(MaximumPoint.X, point.X), Math.Max(MaximumPoint.Y, point.Y), Math.Max(MaximumPoint.Z, point.Z));
        }

        public bool Contains(XYZ point, double tolerance) =>
            point.X >= MinimumPoint.X - tolerance && point.X <= MaximumPoint.X + tolerance &&
            point.Y >= MinimumPoint.Y - tolerance && point.Y <= MaximumPoint.Y + tolerance &&
            point.Z >= MinimumPoint.Z - tolerance && point.Z <= MaximumPoint.Z + tolerance;

        public bool Intersects(Outline other, double tolerance) =>
            MinimumPoint.X <= other.MaximumPoint.X + tolerance && other.MinimumPoint.X <= MaximumPoint.X + tolerance &&
            MinimumPoint.Y <= other.MaximumPoint.Y + tolerance && other.MinimumPoint.Y <= MaximumPoint.Y + tolerance &&
            MinimumPoint.Z <= other.MaximumPoint.Z + tolerance && other.MinimumPoint.Z <= MaximumPoint.Z + tolerance;
    }

    public partial class Plane : GeometryObject
    {
        private Plane(XYZ origin, XYZ xVec, XYZ yVec)
        {
            Origin = origin; XVec = xVec.Normalize(); YVec = yVec.Normalize();
        }

        public XYZ Origin { get; }
        public XYZ XVec { get; }
        public XYZ YVec { get; }
        public XYZ Normal => XVec.CrossProduct(YVec).Normalize();

        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin)
        {
            XYZ n = normal.Normalize();
            XYZ helper = Math.Abs(n.Z) < 0.9 ? XYZ.BasisZ : XYZ.BasisX;
            XYZ x = helper.CrossProduct(n).Normalize();
            return new Plane(origin, x, n.CrossProduct(x));
        }

        public static Plane CreateByOriginAndBasis(XYZ origin, XYZ basisX, XYZ basisY) => new Plane(origin, basisX, basisY);

        public static Plane CreateByThreePoints(XYZ point1, XYZ point2, XYZ point3)
        {
            XYZ x = (point2 - point1).Normalize();
            XYZ n = x.CrossProduct(point3 - point1).Normalize();
            if (n.IsZeroLength()) throw new Autodesk.Revit.Exceptions.ArgumentException("The points are collinear.");
            return new Plane(point1, x, n.CrossProduct(x));
        }

        /// <summary>The point's coordinates in the plane and its signed distance from it.</summary>
        public void Project(XYZ point, out UV uv, out double distance)
        {
            XYZ d = point - Origin;
            uv = new UV(d.DotProduct(XVec), d.DotProduct(YVec));
            distance = d.DotProduct(Normal);
        }
    }

    /// <summary>An RGB colour (bytes).</summary>
    public partial class Color
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; IsValid = true; }
        private Color() { }

        public static Color InvalidColorValue => new Color();
        public byte Red { get; set; }
        public byte Green { get; set; }
        public byte Blue { get; set; }
        public bool IsValid { get; }
    }

    /// <summary>A chain of curves, open or closed.</summary>
    public partial class CurveLoop : IEnumerable<Curve>
    {
        private readonly List<Curve> _curves = new List<Curve>();

        public static CurveLoop Create(IList<Curve> curves)
        {
            var loop = new CurveLoop();
            foreach (Curve c in curves) loop.Append(c);
            return loop;
        }

        public static CurveLoop CreateViaTransform(CurveLoop loop, Transform transform) =>
            Create(loop._curves.Select(c => c.CreateTransformed(transform)).ToList());

        public static CurveLoop CreateViaCopy(CurveLoop original) => Create(original._curves);

        /// <summary>Offsets a loop of lines in its plane (positive: to the right of the direction when looking along -normal).</summary>
        public static CurveLoop CreateViaOffset(CurveLoop original, double offsetDist, XYZ normal)
        {
            // Any loop that contains an arc or another non-line curve throws here, whereas Revit
            // also offsets loops with curved segments.
            if (original._curves.Any(c => !(c is Line)))
                throw new NotSupportedException("CurveLoop.CreateViaOffset of curved loops");
            int n = original._curves.Count;
            var shifted = original._curves.Select(c =>
            {
                XYZ d = ((Line)c).Direction;
                XYZ side = d.CrossProduct(normal).Normalize() * offsetDist;
                return (p: c.GetEndPoint(0) + side, d);
            }).ToList();
            var corners = new List<XYZ>();
            for (int i = 0; i < n; i++)
            {
                var prev = shifted[(i - 1 + n) % n];
                var cur = shifted[i];
                // Meet of the previous offset line and this one.
                XYZ w = cur.p - prev.p;
                XYZ cross = prev.d.CrossProduct(cur.d);
                corners.Add(cross.IsZeroLength() ? cur.p : prev.p + prev.d * (w.CrossProduct(cur.d).DotProduct(cross) / cross.DotProduct(cross)));
            }
            bool closed = !original.IsOpen();
            var lines = new List<Curve>();
            for (int i = 0; i < (closed ? n : n - 1); i++) lines.Add(Line.CreateBound(corners[i], corners[(i + 1) % n]));
            return Create(lines);
        }

        public int NumberOfCurves() => _curves.Count;

        public void Append(Curve curve)
        {
            if (_curves.Count > 0 && !_curves[_curves.Count - 1].GetEndPoint(1).IsAlmostEqualTo(curve.GetEndPoint(0), 1e-6))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The curve does not start where the loop ends.");
            _curves.Add(curve);
        }

        public bool IsOpen() => _curves.Count == 0 || !_curves[_curves.Count - 1].GetEndPoint(1).IsAlmostEqualTo(_curves[0].GetEndPoint(0), 1e-6);
        public double GetExactLength() => _curves.Sum(c => c.Length);
        public bool HasPlane() { try { GetPlane(); return true; } catch (Autodesk.Revit.Exceptions.InvalidOperationException) { return false; } }

        public Plane GetPlane()
        {
            List<XYZ> points = _curves.SelectMany(c => c.Tessellate()).ToList();
            XYZ normal = NewellNormal(points);
            if (normal.IsZeroLength()) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The loop is not planar.");
            Plane plane = Plane.CreateByNormalAndOrigin(normal, points[0]);
            foreach (XYZ p in points)
            {
                plane.Project(p, out _, out double d);
                if (Math.Abs(d) > 1e-6) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The loop is not planar.");
            }
            return plane;
        }

        public bool IsCounterclockwise(XYZ normal) =>
            NewellNormal(_curves.SelectMany(c => c.Tessellate()).ToList()).DotProduct(normal) > 0;

        public void Flip()
        {
            var reversed = _curves.Select(c => c.CreateReversed()).Reverse().ToList();
            _curves.Clear();
            _curves.AddRange(reversed);
        }

        public void Transform(Transform transform)
        {
            var moved = _curves.Select(c => c.CreateTransformed(transform)).ToList();
            _curves.Clear();
            _curves.AddRange(moved);
        }

        public IEnumerator<Curve> GetEnumerator() => _curves.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public IEnumerator<Curve> GetCurveLoopIterator() => GetEnumerator();

        /// <summary>Area-weighted normal of a polygon; its length is twice the area.</summary>
        internal static XYZ NewellNormal(IList<XYZ> points)
        {
            double x = 0, y = 0, z = 0;
            for (int i = 0; i < points.Count; i++)
            {
                XYZ a = points[i], b = points[(i + 1) % points.Count];
                x += (a.Y - b.Y) * (a.Z + b.Z);
                y += (a.Z - b.Z) * (a.X + b.X);
                z += (a.X - b.X) * (a.Y + b.Y);
            }
            return new XYZ(x, y, z);
        }
    }
}
