// Stand-in for the Revit API (Autodesk.Revit.DB faces, edges, solids, geometry options), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ViewDetailLevel { Undefined = 0, Coarse = 1, Medium = 2, Fine = 3 }

    public partial class Options : IDisposable
    {
        public ViewDetailLevel DetailLevel { get; set; }
        public bool ComputeReferences { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
        public View View { get; set; }
        public void Dispose() { }
    }

    public abstract partial class Face
    {
        public Reference Reference { get; internal set; }
        public virtual BoundingBoxUV GetBoundingBox() => throw new NotSupportedException("Face.GetBoundingBox (Revit's geometry kernel)");
        public virtual XYZ Evaluate(UV params_) => throw new NotSupportedException("Face.Evaluate (Revit's geometry kernel)");
        public virtual IntersectionResult Project(XYZ point) => throw new NotSupportedException("Face.Project (Revit's geometry kernel)");
        public virtual bool IsInside(UV point) => throw new NotSupportedException("Face.IsInside (Revit's geometry kernel)");
        public virtual IList<CurveLoop> GetEdgesAsCurveLoops() => throw new NotSupportedException("Face.GetEdgesAsCurveLoops (Revit's geometry kernel)");
        public virtual double Area => throw new NotSupportedException("Face.Area (Revit's geometry kernel)");
    }

    /// <summary>
    /// A rectangular planar face: point(u, v) = Origin + u·XVector + v·YVector over the UV box
    /// (feet). A test builds it with the element it belongs to.
    /// </summary>
    public partial class PlanarFace
    {
        private readonly BoundingBoxUV _box;

        public PlanarFace(Element owner, XYZ origin, XYZ xVector, XYZ yVector, BoundingBoxUV box)
        {
            Origin = origin; XVector = xVector.Normalize(); YVector = yVector.Normalize(); _box = box;
            Reference = new Reference(owner, this);
        }

        public XYZ Origin { get; }
        public XYZ XVector { get; }
        public XYZ YVector { get; }
        public XYZ FaceNormal => XVector.CrossProduct(YVector).Normalize();

        public override BoundingBoxUV GetBoundingBox() => new BoundingBoxUV(_box.Min.U, _box.Min.V, _box.Max.U, _box.Max.V);
        public override XYZ Evaluate(UV params_) => Origin + XVector * params_.U + YVector * params_.V;
        public override bool IsInside(UV point) =>
            point.U >= _box.Min.U && point.U <= _box.Max.U && point.V >= _box.Min.V && point.V <= _box.Max.V;

        /// <summary>The nearest point of the face; null when the foot of the point lies outside it.</summary>
        public override IntersectionResult Project(XYZ point)
        {
            XYZ d = point - Origin;
            var uv = new UV(d.DotProduct(XVector), d.DotProduct(YVector));
            if (!IsInside(uv)) return null;
            XYZ on = Evaluate(uv);
            return new IntersectionResult { UVPoint = uv, XYZPoint = on, Distance = on.DistanceTo(point) };
        }

        public override double Area => (_box.Max.U - _box.Min.U) * (_box.Max.V - _box.Min.V);

        public override IList<CurveLoop> GetEdgesAsCurveLoops()
        {
            XYZ a = Evaluate(_box.Min), b = Evaluate(new UV(_box.Max.U, _box.Min.V)), c = Evaluate(_box.Max), d = Evaluate(new UV(_box.Min.U, _box.Max.V));
            return new List<CurveLoop> { CurveLoop.Create(new List<Curve> { Line.CreateBound(a, b), Line.CreateBound(b, c), Line.CreateBound(c, d), Line.CreateBound(d, a) }) };
        }
    }

    public partial class CylindricalFace
    {
        public XYZ Axis => throw new NotSupportedException("CylindricalFace.Axis (Revit's geometry kernel)");
        public XYZ Origin => throw new NotSupportedException("CylindricalFace.Origin (Revit's geometry kernel)");
        public XYZ get_Radius(int index) => throw new NotSupportedException("CylindricalFace.get_Radius (Revit's geometry kernel)");
    }

    /// <summary>An edge along a curve (a test builds it with the element it belongs to).</summary>
    public partial class Edge
    {
        private readonly Curve _curve;

        public Edge(Element owner, Curve curve)
        {
            _curve = curve;
            Reference = new Reference(owner, this);
        }

        public Reference Reference { get; }
        public Curve AsCurve() => _curve;
        public double ApproximateLength => _curve.Length;
    }

    /// <summary>Solids beyond straight-edged extrusions (Solids.i12.cs) exist only in Revit's geometry kernel.</summary>
    public partial class Solid
    {
        public XYZ ComputeCentroid() => throw new NotSupportedException("Solid.ComputeCentroid (Revit's geometry kernel)");
    }

    public partial class FaceArray : IEnumerable
    {
        private readonly List<Face> _items = new List<Face>();
        public int Size => _items.Count;
        public Face get_Item(int index) => _items[index];
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public partial class EdgeArray : IEnumerable
    {
        private readonly List<Edge> _items = new List<Edge>();
        public int Size => _items.Count;
        public Edge get_Item(int index) => _items[index];
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public partial class GeometryElement : IEnumerable<GeometryObject>, IDisposable
    {
        private readonly List<GeometryObject> _items = new List<GeometryObject>();
        public IEnumerator<GeometryObject> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }

    public partial class GeometryInstance : IDisposable
    {
        public GeometryElement GetInstanceGeometry() => _geometry ?? throw new NotSupportedException("GeometryInstance.GetInstanceGeometry (Revit's geometry kernel)");
        public GeometryElement GetSymbolGeometry() => throw new NotSupportedException("GeometryInstance.GetSymbolGeometry (Revit's geometry kernel)");
        public Transform Transform => throw new NotSupportedException("GeometryInstance.Transform (Revit's geometry kernel)");
        public void Dispose() { }
    }

    public partial class SolidOptions
    {
        public SolidOptions(ElementId materialId, ElementId graphicsStyleId) { MaterialId = materialId; GraphicsStyleId = graphicsStyleId; }
        public ElementId MaterialId { get; set; }
        public ElementId GraphicsStyleId { get; set; }
    }

    /// <summary>Solid creation is the geometry kernel's work, except straight-edged extrusions (Solids.i12.cs).</summary>
    public static partial class GeometryCreationUtilities
    {
        public static Solid CreateSweptGeometry(CurveLoop sweepPath, int pathAttachmentCrvIdx, double pathAttachmentParam, IList<CurveLoop> profileLoops, SolidOptions solidOptions) =>
            throw new NotSupportedException("GeometryCreationUtilities.CreateSweptGeometry (Revit's geometry kernel)");
    }

    public partial class DirectShape
    {
        private List<GeometryObject> _shape = new List<GeometryObject>();

        public static DirectShape CreateElement(Document document, ElementId categoryId)
        {
            document.RequireTransaction();
            return document.Add(new DirectShape { Category = Category.GetCategory(document, categoryId) });
        }

        public string ApplicationId { get; set; } = string.Empty;
        public string ApplicationDataId { get; set; } = string.Empty;
        public void SetShape(IList<GeometryObject> shape) { Document?.RequireTransaction(); _shape = new List<GeometryObject>(shape); }
    }
}
