// Stand-in for the Revit API (Autodesk.Revit.DB faces, edges, solids, geometry options), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Options : IDisposable
    {
        public void Dispose() { }
    }

    public partial class PlanarFace
    {
        /// <summary>A rectangle: point(u, v) = origin + u·xVector + v·yVector over the UV box (feet).</summary>
        public PlanarFace(Element owner, XYZ origin, XYZ xVector, XYZ yVector, BoundingBoxUV box) : this(new List<CurveLoop> { Rectangle(origin, xVector.Normalize(), yVector.Normalize(), box) })
        {
            Owner = owner;
        }

        private static CurveLoop Rectangle(XYZ o, XYZ x, XYZ y, BoundingBoxUV box)
        {
            XYZ P(double u, double v) => o + x * u + y * v;
            XYZ a = P(box.Min.U, box.Min.V), b = P(box.Max.U, box.Min.V), c = P(box.Max.U, box.Max.V), d = P(box.Min.U, box.Max.V);
            return CurveLoop.Create(new List<Curve> { Line.CreateBound(a, b), Line.CreateBound(b, c), Line.CreateBound(c, d), Line.CreateBound(d, a) });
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
        public Edge(Element owner, Curve curve) : this(curve) { Owner = owner; }
    }

    /// <summary>Solids exist only in Revit's geometry kernel.</summary>
    public partial class Solid
    {
        public double SurfaceArea => throw new NotSupportedException("Solid.SurfaceArea (Revit's geometry kernel)");
        public XYZ ComputeCentroid() => throw new NotSupportedException("Solid.ComputeCentroid (Revit's geometry kernel)");
    }

    public partial class GeometryElement : IEnumerable<GeometryObject>, IDisposable
    {
        private readonly List<GeometryObject> _items = new List<GeometryObject>();
        public void Dispose() { }
    }

    public partial class GeometryInstance : IDisposable
    {
        public void Dispose() { }
    }

    /// <summary>A shape of generic geometry, tagged by the application that made it.</summary>
    public partial class DirectShape
    {
        private List<GeometryObject> _shape = new List<GeometryObject>();

        public static DirectShape CreateElement(Document document, ElementId categoryId)
        {
            document.RequireTransaction();
            var shape = document.Add(new DirectShape { Category = Category.GetCategory(document, categoryId) });
            document.ApplyBindings(shape);
            return shape;
        }

        public string ApplicationId { get; set; } = string.Empty;
        public string ApplicationDataId { get; set; } = string.Empty;
        public void SetShape(IList<GeometryObject> shape) { Document?.RequireTransaction(); _shape = new List<GeometryObject>(shape); }
    }
}
