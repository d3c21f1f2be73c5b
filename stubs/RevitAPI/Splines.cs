// Stand-in for the Revit API (Autodesk.Revit.DB splines, end references, geometry of elements), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public abstract partial class Curve
    {
        /// <summary>The curve element whose curve this is; null for a free curve.</summary>
        internal Element OwnerElement { get; set; }

        /// <summary>A reference to one end of an element's curve; null for a free curve.</summary>
        public Reference GetEndPointReference(int index)
        {
            if (index != 0 && index != 1) throw new Autodesk.Revit.Exceptions.ArgumentException("The index must be 0 or 1.");
            return OwnerElement == null ? null : new Reference(OwnerElement) { GlobalPoint = GetEndPoint(index) };
        }
    }

    /// <summary>
    /// A cubic Hermite spline through control points, with a tangent at each. Segment i runs over
    /// the raw parameters [i, i+1]; a tangent is the derivative along its segment's parameter.
    /// </summary>
    public partial class HermiteSpline : Curve
    {
        private const int SamplesPerSegment = 64;
        private readonly List<XYZ> _points;
        private readonly List<XYZ> _tangents;

        public HermiteSpline(IList<XYZ> controlPoints, IList<XYZ> tangents)
        {
            if (controlPoints == null || controlPoints.Count < 2 || tangents == null || tangents.Count != controlPoints.Count)
                throw new Autodesk.Revit.Exceptions.ArgumentException("A Hermite spline needs two or more points and one tangent per point.");
            _points = controlPoints.ToList();
            _tangents = tangents.ToList();
        }

        public IList<XYZ> ControlPoints => _points.ToList();
        public IList<XYZ> Tangents => _tangents.ToList();

        private int Segments => _points.Count - 1;

        /// <summary>Measured along 64 chords per segment.</summary>
        public override double Length
        {
            get
            {
                double length = 0;
                int n = Segments * SamplesPerSegment;
                XYZ previous = Evaluate(0, false);
                for (int i = 1; i <= n; i++)
                {
                    XYZ p = Evaluate((double)i / SamplesPerSegment, false);
                    length += p.DistanceTo(previous);
                    previous = p;
                }
                return length;
            }
        }

        public override XYZ GetEndPoint(int index) => index == 0 ? _points[0] : _points[Segments];
        public override double GetEndParameter(int index) => index == 0 ? 0 : Segments;

        public override XYZ Evaluate(double parameter, bool normalized) => Point(parameter, normalized, 0);

        public override Transform ComputeDerivatives(double parameter, bool normalized)
        {
            double scale = normalized ? Segments : 1;
            var t = Transform.Identity;
            t.Origin = Point(parameter, normalized, 0);
            t.BasisX = Point(parameter, normalized, 1) * scale;
            t.BasisY = Point(parameter, normalized, 2) * (scale * scale);
            t.BasisZ = XYZ.Zero;
            return t;
        }

        public override Curve CreateReversed()
        {
            var points = Enumerable.Reverse(_points).ToList();
            var tangents = Enumerable.Reverse(_tangents).Select(v => -v).ToList();
            return new HermiteSpline(points, tangents);
        }

        public override Curve CreateTransformed(Transform transform) =>
            new HermiteSpline(_points.Select(transform.OfPoint).ToList(), _tangents.Select(transform.OfVector).ToList());

        public override IntersectionResult Project(XYZ point) => throw new NotSupportedException("HermiteSpline.Project");

        public override IList<XYZ> Tessellate()
        {
            var points = new List<XYZ>();
            int n = Segments * 8;
            for (int i = 0; i <= n; i++) points.Add(Evaluate((double)i / 8, false));
            return points;
        }

        /// <summary>The point (order 0) or its first or second derivative along the raw parameter.</summary>
        private XYZ Point(double parameter, bool normalized, int order)
        {
            double s = normalized ? parameter * Segments : parameter;
            s = Math.Max(0, Math.Min(Segments, s));
            int i = Math.Min((int)Math.Floor(s), Segments - 1);
            double t = s - i, t2 = t * t, t3 = t2 * t;
            double h00, h10, h01, h11;
            switch (order)
            {
                case 0: h00 = 2 * t3 - 3 * t2 + 1; h10 = t3 - 2 * t2 + t; h01 = -2 * t3 + 3 * t2; h11 = t3 - t2; break;
                case 1: h00 = 6 * t2 - 6 * t; h10 = 3 * t2 - 4 * t + 1; h01 = -6 * t2 + 6 * t; h11 = 3 * t2 - 2 * t; break;
                default: h00 = 12 * t - 6; h10 = 6 * t - 4; h01 = -12 * t + 6; h11 = 6 * t - 2; break;
            }
            XYZ p = _points[i] * h00 + _tangents[i] * h10 + _points[i + 1] * h01 + _tangents[i + 1] * h11;
            return p;
        }
    }

    /// <summary>A NURBS curve; the stand-in makes none.</summary>
    public abstract partial class NurbSpline : Curve { }
}
