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

    public enum FindReferenceTarget { Element = 0, Mesh = 1, Edge = 2, Curve = 3, Face = 4, All = 5 }

    public partial class ReferenceWithContext
    {
        private readonly Reference _reference;
        public ReferenceWithContext(Reference reference, double proximity) { _reference = reference; Proximity = proximity; }
        public double Proximity { get; }
        public Reference GetReference() => _reference;
    }

    /// <summary>Casts rays at the geometry a 3D view shows.</summary>
    public partial class ReferenceIntersector
    {
        public ReferenceIntersector(ICollection<ElementId> elementIds, FindReferenceTarget targetType, View3D view3d)
        {
            ElementIds = new List<ElementId>(elementIds);
            TargetType = targetType;
            View = view3d ?? throw new ArgumentNullException(nameof(view3d));
        }

        public ICollection<ElementId> ElementIds { get; }
        public FindReferenceTarget TargetType { get; }
        public View3D View { get; }
        public bool FindReferencesInRevitLinks { get; set; } = true;

        public IList<ReferenceWithContext> Find(XYZ origin, XYZ direction) => throw new NotSupportedException("ReferenceIntersector.Find");
    }
}
