// Stand-in for the Revit API (Autodesk.Revit.DB faces, solids, references, ray casts), written for FenbeVel from its call sites; not Autodesk's code.
// A PlanarFace can be a rectangle of its plane (a UV box); a line crossing a solid of planar faces
// is found the way ray casts are (ReferenceIntersector.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class PlanarFace
    {
        /// <summary>The part of the plane through origin (axes xVector, yVector) inside a UV box.</summary>
        public PlanarFace(XYZ origin, XYZ xVector, XYZ yVector, BoundingBoxUV box)
            : this(new List<CurveLoop> { Rectangle(origin, xVector.Normalize(), yVector.Normalize(), box) }) { }
    }

    public partial class SolidCurveIntersectionOptions { }

    public partial class SolidCurveIntersection
    {
        internal readonly List<Curve> Segments = new List<Curve>();
        public int SegmentCount => Segments.Count;
        public Curve GetCurveSegment(int index) => Segments[index];
    }

    public partial class Solid
    {
        /// <summary>The stretches of a bound line inside the solid, between the planar faces it crosses.</summary>
        public SolidCurveIntersection IntersectWithCurve(Curve curve, SolidCurveIntersectionOptions options)
        {
            if (!(curve is Line line) || !line.IsBound || _faces.Any(f => !(f is PlanarFace)))
                throw new NotSupportedException("Solid.IntersectWithCurve of a curve or curved face needs Revit's geometry kernel.");
            // Where the line's unbound extension crosses each face; an edge shared by two faces counts once.
            var ts = new List<double>();
            foreach (PlanarFace f in _faces)
                if (f.Intersect(Line.CreateUnbound(line.Origin, line.Direction), out IntersectionResultArray r) == SetComparisonResult.Overlap
                    && ts.All(t => Math.Abs(t - r[0].Parameter) > 1e-9)) ts.Add(r[0].Parameter);
            // Inside at the start when an odd number of faces lie behind it; each crossing flips it.
            bool inside = ts.Count(t => t <= 1e-9) % 2 == 1;
            double from = 0;
            var result = new SolidCurveIntersection();
            foreach (double t in ts.Where(t => t > 1e-9 && t < line.Length).OrderBy(t => t).Append(line.Length))
            {
                if (inside && t - from > 1e-6) result.Segments.Add(Line.CreateBound(line.Evaluate(from, false), line.Evaluate(t, false)));
                inside = !inside;
                from = t;
            }
            return result;
        }
    }

    /// <summary>Casts rays at the geometry a 3D view shows.</summary>
    public partial class ReferenceIntersector
    {
        /// <summary>Casts rays through the elements given.</summary>
        public ReferenceIntersector(ICollection<ElementId> elementIds, FindReferenceTarget targetType, View3D view3d)
            : this(new IdFilter(elementIds), targetType, view3d) { }

        private sealed class IdFilter : ElementFilter
        {
            private readonly HashSet<ElementId> _ids;
            public IdFilter(ICollection<ElementId> ids) { _ids = new HashSet<ElementId>(ids); }
            public override bool PassesFilter(Element element) => _ids.Contains(element.Id);
        }
    }
}
