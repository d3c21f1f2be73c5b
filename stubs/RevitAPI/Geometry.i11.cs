// Stand-in for the Revit API (Autodesk.Revit.DB faces, solids, references, ray casts), written for FenbeVel from its call sites; not Autodesk's code.
// A PlanarFace is a rectangle of its plane (a UV box) and computes for real; solids, instance
// geometry and ray casts need Revit's geometry kernel and throw.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ViewDetailLevel { Undefined = 0, Coarse = 1, Medium = 2, Fine = 3 }

    public partial class Options
    {
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Undefined;
        public bool ComputeReferences { get; set; }
        public View View { get; set; }
    }

    public partial class GeometryElement : IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> _objects;
        public GeometryElement(IEnumerable<GeometryObject> objects) { _objects = objects.ToList(); }
        public IEnumerator<GeometryObject> GetEnumerator() => _objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class GeometryInstance
    {
        public GeometryElement GetInstanceGeometry() => throw new NotSupportedException("GeometryInstance.GetInstanceGeometry");
    }

    public partial class IntersectionResultArray : IEnumerable<IntersectionResult>
    {
        private readonly List<IntersectionResult> _results = new List<IntersectionResult>();
        public int Size => _results.Count;
        public bool IsEmpty => _results.Count == 0;
        public IntersectionResult this[int index] => _results[index];
        public void Append(IntersectionResult result) => _results.Add(result);
        public IEnumerator<IntersectionResult> GetEnumerator() => _results.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract partial class Face
    {
        /// <summary>The reference to this face on its element; null for a face not held by one.</summary>
        public Reference Reference { get; internal set; }

        /// <summary>The closest point of the face to a point; null when the foot falls outside the face.</summary>
        public virtual IntersectionResult Project(XYZ point) => throw new NotSupportedException("Face.Project on " + GetType().Name);
        public virtual XYZ ComputeNormal(UV point) => throw new NotSupportedException("Face.ComputeNormal on " + GetType().Name);
        public virtual XYZ Evaluate(UV point) => throw new NotSupportedException("Face.Evaluate on " + GetType().Name);
        public virtual bool IsInside(UV point) => throw new NotSupportedException("Face.IsInside on " + GetType().Name);
        public virtual BoundingBoxUV GetBoundingBox() => throw new NotSupportedException("Face.GetBoundingBox on " + GetType().Name);
        public virtual IList<CurveLoop> GetEdgesAsCurveLoops() => throw new NotSupportedException("Face.GetEdgesAsCurveLoops on " + GetType().Name);

        public virtual SetComparisonResult Intersect(Curve curve, out IntersectionResultArray results) =>
            throw new NotSupportedException("Face.Intersect on " + GetType().Name);
    }

    /// <summary>A flat face: the part of the plane through Origin (axes XVector, YVector) inside a UV box.</summary>
    public partial class PlanarFace
    {
        private readonly BoundingBoxUV _box;

        public PlanarFace(XYZ origin, XYZ xVector, XYZ yVector, BoundingBoxUV box)
        {
            Origin = origin; XVector = xVector.Normalize(); YVector = yVector.Normalize(); _box = box;
        }

        public XYZ Origin { get; }
        public XYZ XVector { get; }
        public XYZ YVector { get; }
        public XYZ FaceNormal => XVector.CrossProduct(YVector).Normalize();

        public override XYZ Evaluate(UV point) => Origin + XVector * point.U + YVector * point.V;
        public override XYZ ComputeNormal(UV point) => FaceNormal;
        public override BoundingBoxUV GetBoundingBox() => new BoundingBoxUV(_box.Min.U, _box.Min.V, _box.Max.U, _box.Max.V);

        public override bool IsInside(UV point) =>
            point.U >= _box.Min.U - 1e-9 && point.U <= _box.Max.U + 1e-9 && point.V >= _box.Min.V - 1e-9 && point.V <= _box.Max.V + 1e-9;

        public override IntersectionResult Project(XYZ point)
        {
            XYZ d = point - Origin;
            var uv = new UV(d.DotProduct(XVector), d.DotProduct(YVector));
            if (!IsInside(uv)) return null;
            return new IntersectionResult { XYZPoint = Evaluate(uv), UVPoint = uv, Distance = Math.Abs(d.DotProduct(FaceNormal)) };
        }

        public override SetComparisonResult Intersect(Curve curve, out IntersectionResultArray results)
        {
            results = null;
            if (!(curve is Line line)) throw new NotSupportedException("PlanarFace.Intersect with " + curve?.GetType().Name);
            XYZ n = FaceNormal;
            double along = line.Direction.DotProduct(n);
            if (Math.Abs(along) < 1e-12) return SetComparisonResult.Disjoint;
            XYZ start = line.IsBound ? line.GetEndPoint(0) : line.Origin;
            double t = (Origin - start).DotProduct(n) / along;
            if (line.IsBound && (t < -1e-9 || t > line.Length + 1e-9)) return SetComparisonResult.Disjoint;
            XYZ hit = start + line.Direction * t;
            XYZ d = hit - Origin;
            var uv = new UV(d.DotProduct(XVector), d.DotProduct(YVector));
            if (!IsInside(uv)) return SetComparisonResult.Disjoint;
            results = new IntersectionResultArray();
            results.Append(new IntersectionResult { XYZPoint = hit, UVPoint = uv, Parameter = t });
            return SetComparisonResult.Overlap;
        }

        public override IList<CurveLoop> GetEdgesAsCurveLoops()
        {
            XYZ a = Evaluate(_box.Min), b = Evaluate(new UV(_box.Max.U, _box.Min.V)), c = Evaluate(_box.Max), d = Evaluate(new UV(_box.Min.U, _box.Max.V));
            return new List<CurveLoop> { CurveLoop.Create(new List<Curve> { Line.CreateBound(a, b), Line.CreateBound(b, c), Line.CreateBound(c, d), Line.CreateBound(d, a) }) };
        }
    }

    public partial class FaceArray : IEnumerable<Face>
    {
        private readonly List<Face> _faces = new List<Face>();
        public int Size => _faces.Count;
        public void Append(Face face) => _faces.Add(face);
        public IEnumerator<Face> GetEnumerator() => _faces.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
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
        public double Volume => throw new NotSupportedException("Solid.Volume");
        public FaceArray Faces => throw new NotSupportedException("Solid.Faces");
        public SolidCurveIntersection IntersectWithCurve(Curve curve, SolidCurveIntersectionOptions options) =>
            throw new NotSupportedException("Solid.IntersectWithCurve");
    }

    public partial class Reference
    {
        /// <summary>Index of the referenced object in its element's geometry; -1 for the element itself.</summary>
        internal int GeometryIndex { get; } = -1;

        internal Reference(Element element, int geometryIndex) : this(element) { GeometryIndex = geometryIndex; }

        /// <summary>"uniqueId" for an element, "uniqueId:index:SURFACE" for a face of it.</summary>
        public string ConvertToStableRepresentation(Document document)
        {
            string uniqueId = document.GetElement(ElementId)?.UniqueId
                ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The reference is not in this document.");
            return GeometryIndex < 0 ? uniqueId : uniqueId + ":" + GeometryIndex + ":SURFACE";
        }

        public static Reference ParseFromStableRepresentation(Document document, string representation)
        {
            string[] parts = (representation ?? string.Empty).Split(':');
            Element element = document.GetElement(parts[0])
                ?? throw new Autodesk.Revit.Exceptions.ArgumentException("No element has the unique id in the representation.");
            return parts.Length >= 2 && int.TryParse(parts[1], out int index) ? new Reference(element, index) : new Reference(element);
        }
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
