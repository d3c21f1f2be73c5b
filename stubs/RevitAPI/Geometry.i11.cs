// Stand-in for the Revit API (Autodesk.Revit.DB faces, solids, references, ray casts), written for FenbeVel from its call sites; not Autodesk's code.
// A PlanarFace is a rectangle of its plane (a UV box) and computes for real; solids, instance
// geometry and ray casts need Revit's geometry kernel and throw.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Options
    {
    }

    public partial class GeometryElement : IEnumerable<GeometryObject>
    {
    }

    public partial class GeometryInstance
    {
    }

    public partial class PlanarFace
    {
        /// <summary>The part of the plane through origin (axes xVector, yVector) inside a UV box.</summary>
        public PlanarFace(XYZ origin, XYZ xVector, XYZ yVector, BoundingBoxUV box)
            : this(new List<CurveLoop> { Rectangle(origin, xVector.Normalize(), yVector.Normalize(), box) }) { }
    }

    public partial class SolidCurveIntersectionOptions { }

    public partial class SolidCurveIntersection
    {
        private readonly List<Curve> _segments = new List<Curve>();
        public int SegmentCount => _segments.Count;
        public Curve GetCurveSegment(int index) => _segments[index];
    }

    public partial class Solid
    {
        public SolidCurveIntersection IntersectWithCurve(Curve curve, SolidCurveIntersectionOptions options) =>
            throw new NotSupportedException("Solid.IntersectWithCurve");
    }

    public partial class Reference
    {
        /// <summary>Index of the referenced object in its element's geometry; -1 for the element itself.</summary>
        internal int GeometryIndex { get; } = -1;

        internal Reference(Element element, int geometryIndex) : this(element) { GeometryIndex = geometryIndex; }
    }

    public partial class ReferenceWithContext
    {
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
