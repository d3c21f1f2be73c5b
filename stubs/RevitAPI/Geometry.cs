// Stand-in for the Revit API (Autodesk.Revit.DB geometry), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>A point or vector in feet.</summary>
    public partial class XYZ
    {
        public XYZ() { }
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public static XYZ Zero => new XYZ(0, 0, 0);
        public static XYZ BasisX => new XYZ(1, 0, 0);
        public static XYZ BasisY => new XYZ(0, 1, 0);
        public static XYZ BasisZ => new XYZ(0, 0, 1);

        public double this[int index] => index == 0 ? X : index == 1 ? Y : Z;

        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator -(XYZ a) => new XYZ(-a.X, -a.Y, -a.Z);
        public static XYZ operator *(XYZ a, double s) => new XYZ(a.X * s, a.Y * s, a.Z * s);
        public static XYZ operator *(double s, XYZ a) => a * s;
        public static XYZ operator /(XYZ a, double s) => new XYZ(a.X / s, a.Y / s, a.Z / s);

        public XYZ Add(XYZ o) => this + o;
        public XYZ Subtract(XYZ o) => this - o;
        public XYZ Multiply(double s) => this * s;
        public XYZ Divide(double s) => this / s;
        public XYZ Negate() => -this;
        public double DotProduct(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;
        public XYZ CrossProduct(XYZ o) => new XYZ(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
        public double GetLength() => Math.Sqrt(DotProduct(this));
        public double DistanceTo(XYZ o) => (this - o).GetLength();
        public bool IsZeroLength() => GetLength() < 1e-9;
        public bool IsUnitLength() => Math.Abs(GetLength() - 1) < 1e-9;

        public XYZ Normalize()
        {
            double length = GetLength();
            return length < 1e-12 ? Zero : this / length;
        }

        public bool IsAlmostEqualTo(XYZ o) => IsAlmostEqualTo(o, 1e-9);
        public bool IsAlmostEqualTo(XYZ o, double tolerance) => o != null && DistanceTo(o) <= tolerance;

        /// <summary>Angle in [0, π] between this vector and another.</summary>
        public double AngleTo(XYZ o)
        {
            double cos = DotProduct(o) / (GetLength() * o.GetLength());
            return Math.Acos(Math.Max(-1, Math.Min(1, cos)));
        }

        public override string ToString() => $"({X:F9}, {Y:F9}, {Z:F9})";
    }

    public enum SetComparisonResult
    {
        LeftEmpty = 2,
        RightEmpty = 4,
        BothEmpty = 6,
        Subset = 8,
        Superset = 16,
        Overlap = 32,
        Disjoint = 64,
        Equal = 128
    }

    public enum CurveIntersectResultOption { Simple, Detailed }

    /// <summary>What an overlap point marks: a crossing, or an end of a shared stretch.</summary>
    public enum CurveOverlapPointType { Intersection, OverlapStart, OverlapEnd }

    public partial class CurveOverlapPoint
    {
        public CurveOverlapPoint(XYZ point, CurveOverlapPointType type, double firstParameter, double secondParameter)
        {
            Point = point;
            Type = type;
            FirstParameter = firstParameter;
            SecondParameter = secondParameter;
        }

        public XYZ Point { get; }
        public CurveOverlapPointType Type { get; }
        public double FirstParameter { get; }
        public double SecondParameter { get; }
    }

    public partial class CurveIntersectResult : IDisposable
    {
        private readonly List<CurveOverlapPoint> _overlaps;

        public CurveIntersectResult(SetComparisonResult result, List<CurveOverlapPoint> overlaps)
        {
            Result = result;
            _overlaps = overlaps ?? new List<CurveOverlapPoint>();
        }

        public SetComparisonResult Result { get; }
        public IList<CurveOverlapPoint> GetOverlaps() => _overlaps;
        /// <summary>
        /// Does nothing in this stub, whereas in Revit Dispose releases the native object behind
        /// the result.
        /// </summary>
        public void Dispose() { }
    }

    public abstract partial class GeometryObject
    {
        public ElementId GraphicsStyleId { get; set; } = ElementId.InvalidElementId;
    }

    /// <summary>Result of projecting a point on a curve or a face.</summary>
    public partial class IntersectionResult
    {
        public XYZ XYZPoint { get; set; }
        public UV UVPoint { get; set; }
        public double Parameter { get; set; }
        public double Distance { get; set; }
    }

    /// <summary>A curve; raw parameters run over [0, Length] for lines and over angles for arcs.</summary>
    public abstract partial class Curve : GeometryObject
    {
        public const double Tolerance = 1e-9;

        public abstract double Length { get; }
        public virtual bool IsBound => true;
        /// <summary>
        /// Fixed at false for every curve in this stub, unlike Revit, where an arc is a cyclic
        /// curve and reports true here.
        /// </summary>
        public bool IsCyclic => false;
        public double ApproximateLength => Length;
        public abstract XYZ GetEndPoint(int index);
        public abstract double GetEndParameter(int index);

        /// <summary>Point at a normalized (0..1) or raw parameter.</summary>
        public abstract XYZ Evaluate(double parameter, bool normalized);

        /// <summary>Origin = point, BasisX = first derivative, BasisY = second derivative (raw parameter).</summary>
        public abstract Transform ComputeDerivatives(double parameter, bool normalized);

        public double ComputeNormalizedParameter(double rawParameter) =>
            (rawParameter - GetEndParameter(0)) / (GetEndParameter(1) - GetEndParameter(0));

        public double ComputeRawParameter(double normalizedParameter) =>
            GetEndParameter(0) + normalizedParameter * (GetEndParameter(1) - GetEndParameter(0));

        public abstract Curve CreateReversed();
        public abstract Curve CreateTransformed(Transform transform);

        /// <summary>The closest point of the curve to a point.</summary>
        public abstract IntersectionResult Project(XYZ point);

        public double Distance(XYZ point) => Project(point).Distance;

        /// <summary>Points along the curve, ends included.</summary>
        public abstract IList<XYZ> Tessellate();

        public SetComparisonResult Intersect(Curve other) => Intersect(other, CurveIntersectResultOption.Simple).Result;

        /// <summary>
        /// Only a line with a line and a line with an arc are handled here; any other pair, such as
        /// two arcs, throws NotSupportedException, whereas Revit intersects curves of any kind.
        /// </summary>
        public CurveIntersectResult Intersect(Curve other, CurveIntersectResultOption option)
        {
            if (this is Line a && other is Line b) return CurveMath.LineLine(a, b);
            if (this is Line l && other is Arc c) return CurveMath.LineArc(l, c, false);
            if (this is Arc c2 && other is Line l2) return CurveMath.LineArc(l2, c2, true);
            throw new NotSupportedException("Curve.Intersect for " + GetType().Name + " and " + other?.GetType().Name);
        }
    }

    public partial class Line : Curve
    {
        private readonly XYZ _start;
        private readonly XYZ _end;
        private readonly bool _bound;

        private Line(XYZ start, XYZ end, bool bound) { _start = start; _end = end; _bound = bound; }

        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            // This stub rejects only lines shorter than 1e-6 ft, while Revit rejects any line
            // shorter than its short curve tolerance of about 1/32 inch.
            if (endpoint1.DistanceTo(endpoint2) < 1e-6)
                throw new Autodesk.Revit.Exceptions.ArgumentException("Curve length is too small for Revit's tolerance.");
            return new Line(endpoint1, endpoint2, true);
        }

        /// <summary>An infinite line through origin along direction.</summary>
        public static Line CreateUnbound(XYZ origin, XYZ direction) => new Line(origin, origin + direction.Normalize(), false);

        public override bool IsBound => _bound;
        public XYZ Origin => _start;
        public XYZ Direction => (_end - _start).Normalize();
        public override double Length => _bound ? _start.DistanceTo(_end) : double.PositiveInfinity;
        /// <summary>
        /// Any index other than 0 is taken as the second end here, and the same holds for arcs,
        /// where Revit throws for an index that is not 0 or 1.
        /// </summary>
        public override XYZ GetEndPoint(int index)
        {
            if (!_bound) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The line is unbound.");
            return index == 0 ? _start : _end;
        }

        public override double GetEndParameter(int index) => index == 0 ? 0 : Length;

        public override XYZ Evaluate(double parameter, bool normalized)
        {
            double distance = normalized ? parameter * Length : parameter;
            return _start + Direction * distance;
        }

        public override Transform ComputeDerivatives(double parameter, bool normalized)
        {
            var t = Transform.Identity;
            t.Origin = Evaluate(parameter, normalized);
            t.BasisX = normalized ? _end - _start : Direction;
            t.BasisY = XYZ.Zero;
            t.BasisZ = XYZ.Zero;
            return t;
        }

        /// <summary>
        /// Always throws NotSupportedException in this stub, unlike Revit, which bounds an unbound
        /// line between the two given parameters.
        /// </summary>
        public void MakeBound(double startParameter, double endParameter) => throw new NotSupportedException("Line.MakeBound");

        public override Curve CreateReversed() => new Line(_end, _start, _bound);
        public override Curve CreateTransformed(Transform transform) => new Line(transform.OfPoint(_start), transform.OfPoint(_end), _bound);

        public override IntersectionResult Project(XYZ point)
        {
            double t = (point - _start).DotProduct(Direction);
            if (_bound) t = Math.Max(0, Math.Min(Length, t));
            XYZ p = _start + Direction * t;
            return new IntersectionResult { XYZPoint = p, Parameter = t, Distance = p.DistanceTo(point) };
        }

        public override IList<XYZ> Tessellate() => new List<XYZ> { GetEndPoint(0), GetEndPoint(1) };
    }

    public partial class Arc : Curve
    {
        private Arc(XYZ center, double radius, XYZ xAxis, XYZ yAxis, double endAngle)
        {
            Center = center; Radius = radius; XDirection = xAxis; YDirection = yAxis; EndAngle = endAngle;
        }

        public XYZ Center { get; }
        public double Radius { get; }
        public XYZ XDirection { get; }
        public XYZ YDirection { get; }
        public XYZ Normal => XDirection.CrossProduct(YDirection);
        /// <summary>The arc runs from angle 0 (the first end) to EndAngle.</summary>
        public double EndAngle { get; }

        /// <summary>The arc from end0 to end1 that passes through pointOnArc.</summary>
        public static Arc Create(XYZ end0, XYZ end1, XYZ pointOnArc)
        {
            XYZ a = pointOnArc - end0, b = end1 - end0;
            XYZ n = a.CrossProduct(b);
            double n2 = n.DotProduct(n);
            if (n2 < 1e-18)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The three points are collinear.");
            // Circumcentre of the triangle end0, pointOnArc, end1.
            XYZ center = end0 + (b.CrossProduct(n) * a.DotProduct(a) + n.CrossProduct(a) * b.DotProduct(b)) / (2 * n2);
            double radius = center.DistanceTo(end0);
            XYZ x = (end0 - center).Normalize();
            // Orient the plane so that the arc runs counter-clockwise from end0 through pointOnArc.
            XYZ normal = (pointOnArc - end0).CrossProduct(end1 - pointOnArc).Normalize();
            XYZ y = normal.CrossProduct(x);
            var arc = new Arc(center, radius, x, y, 0);
            return new Arc(center, radius, x, y, arc.AngleOf(end1, true));
        }

        public override double Length => Radius * EndAngle;
        public override XYZ GetEndPoint(int index) => Evaluate(index == 0 ? 0 : EndAngle, false);
        public override double GetEndParameter(int index) => index == 0 ? 0 : EndAngle;

        public override XYZ Evaluate(double parameter, bool normalized)
        {
            double angle = normalized ? parameter * EndAngle : parameter;
            return Center + XDirection * (Radius * Math.Cos(angle)) + YDirection * (Radius * Math.Sin(angle));
        }

        public override Transform ComputeDerivatives(double parameter, bool normalized)
        {
            double angle = normalized ? parameter * EndAngle : parameter;
            double scale = normalized ? EndAngle : 1;
            var t = Transform.Identity;
            t.Origin = Evaluate(angle, false);
            t.BasisX = (XDirection * (-Radius * Math.Sin(angle)) + YDirection * (Radius * Math.Cos(angle))) * scale;
            t.BasisY = (XDirection * (-Radius * Math.Cos(angle)) + YDirection * (-Radius * Math.Sin(angle))) * (scale * scale);
            t.BasisZ = Normal;
            return t;
        }

        public override Curve CreateReversed() => Create(GetEndPoint(1), GetEndPoint(0), Evaluate(0.5, true));
        public override Curve CreateTransformed(Transform transform) =>
            Create(transform.OfPoint(GetEndPoint(0)), transform.OfPoint(GetEndPoint(1)), transform.OfPoint(Evaluate(0.5, true)));

        public override IntersectionResult Project(XYZ point)
        {
            XYZ d = point - Center;
            XYZ inPlane = d - Normal * d.DotProduct(Normal);
            double angle = inPlane.IsZeroLength() ? 0 : AngleOf(Center + inPlane);
            if (angle > EndAngle)
                angle = Evaluate(0, false).DistanceTo(point) <= Evaluate(EndAngle, false).DistanceTo(point) ? 0 : EndAngle;
            XYZ p = Evaluate(angle, false);
            return new IntersectionResult { XYZPoint = p, Parameter = angle, Distance = p.DistanceTo(point) };
        }

        public override IList<XYZ> Tessellate()
        {
            int segments = Math.Max(2, (int)Math.Ceiling(EndAngle / (Math.PI / 36)));
            var points = new List<XYZ>();
            for (int i = 0; i <= segments; i++) points.Add(Evaluate(EndAngle * i / segments, false));
            return points;
        }

        /// <summary>Angle of a point in the arc's frame, in [0, 2π).</summary>
        internal double AngleOf(XYZ p, bool fullTurnForZero = false)
        {
            XYZ d = p - Center;
            double angle = Math.Atan2(d.DotProduct(YDirection), d.DotProduct(XDirection));
            if (angle < 0) angle += 2 * Math.PI;
            if (fullTurnForZero && angle < 1e-12) angle = 2 * Math.PI;
            return angle;
        }
    }

    internal static partial class CurveMath
    {
        private const double Tol = 1e-9;

        public static CurveIntersectResult LineLine(Line a, Line b)
        {
            // An unbound line runs along its unit direction from its origin, with no end.
            XYZ p = a.Origin, r = a.IsBound ? a.GetEndPoint(1) - p : a.Direction;
            XYZ q = b.Origin, s = b.IsBound ? b.GetEndPoint(1) - q : b.Direction;
            XYZ rxs = r.CrossProduct(s);
            if (rxs.GetLength() < Tol * r.GetLength() * s.GetLength())
            {
                // Parallel: either apart, or on one line with a shared stretch.
                if ((q - p).CrossProduct(r).GetLength() > Tol * r.GetLength())
                    return Disjoint();
                double rr = r.DotProduct(r);
                double t0 = b.IsBound ? (q - p).DotProduct(r) / rr : double.NegativeInfinity, t1 = b.IsBound ? (q + s - p).DotProduct(r) / rr : double.PositiveInfinity;
                double lo = Math.Max(a.IsBound ? 0 : double.NegativeInfinity, Math.Min(t0, t1)), hi = Math.Min(a.IsBound ? 1 : double.PositiveInfinity, Math.Max(t0, t1));
                if (hi < lo - Tol) return Disjoint();
                if (hi - lo <= Tol)
                    return Single(p + r * lo, lo * r.GetLength(), q.DistanceTo(p + r * lo));
                bool equal = !a.IsBound && !b.IsBound || Math.Abs(lo) < Tol && Math.Abs(hi - 1) < Tol && Math.Abs(Math.Min(t0, t1)) < Tol && Math.Abs(Math.Max(t0, t1) - 1) < Tol;
                if (equal) return new CurveIntersectResult(SetComparisonResult.Equal, null);
                // A shared stretch is reported as Overlap here even when one line lies wholly
                // within the other, where Revit reports Subset or Superset.
                var overlaps = new List<CurveOverlapPoint>
                {
                    new CurveOverlapPoint(p + r * lo, CurveOverlapPointType.OverlapStart, lo * r.GetLength(), (p + r * lo - q).GetLength()),
                    new CurveOverlapPoint(p + r * hi, CurveOverlapPointType.OverlapEnd, hi * r.GetLength(), (p + r * hi - q).GetLength())
                };
                return new CurveIntersectResult(SetComparisonResult.Overlap, overlaps);
            }

            // Closest points of the two infinite lines; they meet when those points coincide.
            XYZ w = p - q;
            double aa = r.DotProduct(r), bb = r.DotProduct(s), cc = s.DotProduct(s), dd = r.DotProduct(w), ee = s.DotProduct(w);
            double den = aa * cc - bb * bb;
            double t = (bb * ee - cc * dd) / den, u = (aa * ee - bb * dd) / den;
            XYZ pa = p + r * t, pb = q + s * u;
            if (pa.DistanceTo(pb) > 1e-6 || a.IsBound && (t < -Tol || t > 1 + Tol) || b.IsBound && (u < -Tol || u > 1 + Tol))
                return Disjoint();
            return Single(pa, t * r.GetLength(), u * s.GetLength());
        }

        public static CurveIntersectResult LineArc(Line line, Arc arc, bool arcFirst)
        {
            XYZ n = arc.Normal;
            XYZ p = line.Origin, d = line.IsBound ? line.GetEndPoint(1) - p : line.Direction;
            var candidates = new List<double>();
            double dn = d.DotProduct(n);
            if (Math.Abs(dn) > Tol * d.GetLength())
            {
                // The line crosses the arc's plane at one point.
                candidates.Add((arc.Center - p).DotProduct(n) / dn);
            }
            else if (Math.Abs((p - arc.Center).DotProduct(n)) <= 1e-6)
            {
                // The line lies in the arc's plane: solve |p + t d - c| = R.
                XYZ f = p - arc.Center;
                double a = d.DotProduct(d), b = 2 * f.DotProduct(d), c = f.DotProduct(f) - arc.Radius * arc.Radius;
                double disc = b * b - 4 * a * c;
                if (disc >= -1e-12)
                {
                    double root = Math.Sqrt(Math.Max(0, disc));
                    candidates.Add((-b - root) / (2 * a));
                    if (root > 1e-12) candidates.Add((-b + root) / (2 * a));
                }
            }

            var overlaps = new List<CurveOverlapPoint>();
            foreach (double t in candidates)
            {
                if (line.IsBound && (t < -Tol || t > 1 + Tol)) continue;
                XYZ point = p + d * t;
                if (Math.Abs(point.DistanceTo(arc.Center) - arc.Radius) > 1e-6) continue;
                double angle = arc.AngleOf(point);
                if (angle > arc.EndAngle + Tol && 2 * Math.PI - angle > Tol) continue;
                double lineParam = t * d.GetLength();
                overlaps.Add(arcFirst
                    ? new CurveOverlapPoint(point, CurveOverlapPointType.Intersection, angle, lineParam)
                    : new CurveOverlapPoint(point, CurveOverlapPointType.Intersection, lineParam, angle));
            }
            return overlaps.Count == 0 ? Disjoint() : new CurveIntersectResult(SetComparisonResult.Overlap, overlaps);
        }

        private static CurveIntersectResult Disjoint() => new CurveIntersectResult(SetComparisonResult.Disjoint, null);

        private static CurveIntersectResult Single(XYZ point, double first, double second) =>
            new CurveIntersectResult(SetComparisonResult.Overlap,
                new List<CurveOverlapPoint> { new CurveOverlapPoint(point, CurveOverlapPointType.Intersection, first, second) });
    }
}
