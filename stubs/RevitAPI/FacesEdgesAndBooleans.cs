// Stand-in for the Revit API (Autodesk.Revit.DB geometry), written for FenbeVel from its call sites; not Autodesk's code.
// Solids here are what a model or a test gives an element: planar faces bounded by curve loops. Building
// solids (loft, sweep, curved extrusions) and booleans are the geometry kernel's work and throw; straight-edged
// extrusions are built in ExtrusionsAndBoxes.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ViewDetailLevel { Undefined = 0, Coarse = 1, Medium = 2, Fine = 3 }

    public enum BooleanOperationsType { Union = 0, Difference = 1, Intersect = 2 }

    /// <summary>What an element's geometry is read with.</summary>
    public partial class Options
    {
        public bool ComputeReferences { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
        public View View { get; set; }
    }

    public partial class SolidOptions
    {
        public SolidOptions(ElementId materialId, ElementId graphicsStyleId) { MaterialId = materialId; GraphicsStyleId = graphicsStyleId; }
        public ElementId MaterialId { get; set; }
        public ElementId GraphicsStyleId { get; set; }
    }

    public static partial class GeometryCreationUtilities
    {
        /// <summary>
        /// CreateLoftGeometry always throws in this stub, unlike Revit, which builds a lofted solid
        /// through the profile loops.
        /// </summary>
        public static Solid CreateLoftGeometry(IList<CurveLoop> profileLoops, SolidOptions options) =>
            throw new NotSupportedException("GeometryCreationUtilities.CreateLoftGeometry needs Revit's geometry kernel.");
        /// <summary>
        /// Both CreateSweptGeometry overloads always throw in this stub, unlike Revit, which sweeps
        /// the profile loops along the path into a solid.
        /// </summary>
        public static Solid CreateSweptGeometry(CurveLoop sweepPath, int pathAttachmentCrvIdx, double pathAttachmentParam, IList<CurveLoop> profileLoops) =>
            throw new NotSupportedException("GeometryCreationUtilities.CreateSweptGeometry needs Revit's geometry kernel.");
        public static Solid CreateSweptGeometry(CurveLoop sweepPath, int pathAttachmentCrvIdx, double pathAttachmentParam, IList<CurveLoop> profileLoops, SolidOptions options) =>
            throw new NotSupportedException("GeometryCreationUtilities.CreateSweptGeometry needs Revit's geometry kernel.");
    }

    /// <summary>Solid booleans are the geometry kernel's work.</summary>
    public static partial class BooleanOperationsUtils
    {
        /// <summary>
        /// Every operation type throws in this stub, unlike Revit, which returns the union,
        /// difference or intersection of the two solids.
        /// </summary>
        public static Solid ExecuteBooleanOperation(Solid solid0, Solid solid1, BooleanOperationsType booleanType) =>
            throw new NotSupportedException("BooleanOperationsUtils.ExecuteBooleanOperation needs Revit's geometry kernel.");
    }

    public static partial class SolidUtils
    {
        /// <summary>A moved copy of a solid of planar faces.</summary>
        public static Solid CreateTransformed(Solid solid, Transform transform) =>
            new Solid(solid.Faces.Select(f => f is PlanarFace pf
                ? (Face)new PlanarFace(pf.GetEdgesAsCurveLoops().Select(l => CurveLoop.CreateViaTransform(l, transform)).ToList())
                : throw new NotSupportedException("SolidUtils.CreateTransformed of a curved face needs Revit's geometry kernel.")));
    }

    public partial class IntersectionResultArray : IEnumerable<IntersectionResult>
    {
        private readonly List<IntersectionResult> _items = new List<IntersectionResult>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public void Append(IntersectionResult item) => _items.Add(item);
        public IntersectionResult this[int index] => _items[index];
        public IEnumerator<IntersectionResult> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class CurveArray : IEnumerable<Curve>
    {
        private readonly List<Curve> _items = new List<Curve>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public void Append(Curve curve) => _items.Add(curve);
        public Curve get_Item(int index) => _items[index];
        public IEnumerator<Curve> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class EdgeArray : IEnumerable<Edge>
    {
        private readonly List<Edge> _items = new List<Edge>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public void Append(Edge edge) => _items.Add(edge);
        public Edge get_Item(int index) => _items[index];
        public IEnumerator<Edge> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class EdgeArrayArray : IEnumerable<EdgeArray>
    {
        private readonly List<EdgeArray> _items = new List<EdgeArray>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public void Append(EdgeArray loop) => _items.Add(loop);
        public EdgeArray get_Item(int index) => _items[index];
        public IEnumerator<EdgeArray> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class FaceArray : IEnumerable<Face>
    {
        private readonly List<Face> _items = new List<Face>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public void Append(Face face) => _items.Add(face);
        public Face get_Item(int index) => _items[index];
        public IEnumerator<Face> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class ModelCurveArray : IEnumerable<ModelCurve>
    {
        private readonly List<ModelCurve> _items = new List<ModelCurve>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public void Append(ModelCurve curve) => _items.Add(curve);
        public ModelCurve get_Item(int index) => _items[index];
        public IEnumerator<ModelCurve> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class ModelCurveArrArray : IEnumerable<ModelCurveArray>
    {
        private readonly List<ModelCurveArray> _items = new List<ModelCurveArray>();
        public int Size => _items.Count;
        public void Append(ModelCurveArray curves) => _items.Add(curves);
        public IEnumerator<ModelCurveArray> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract partial class Curve
    {
        public Curve Clone() => CreateTransformed(Transform.Identity);
    }

    /// <summary>An edge of a solid: its curve and the one or two faces it bounds.</summary>
    public partial class Edge
    {
        private readonly Curve _curve;
        internal readonly List<Face> Faces = new List<Face>();

        public Edge(Curve curve) { _curve = curve; }

        internal Element Owner { get; set; }
        public Curve AsCurve() => _curve;
        /// <summary>The curve runs along the first face's loop, so it is reversed for the second face.</summary>
        public Curve AsCurveFollowingFace(Face face) => Faces.IndexOf(face) > 0 ? _curve.CreateReversed() : _curve;
        public double ApproximateLength => _curve.Length;
        public Face GetFace(int index) => index < Faces.Count ? Faces[index] : null;
        public Reference Reference => Owner == null ? null : new Reference(Owner) { GeometryObject = this };
        public IList<XYZ> Tessellate() => _curve.Tessellate();
    }

    /// <summary>A face; only planar faces are modelled, other kinds need the geometry kernel.</summary>
    public abstract partial class Face
    {
        internal Element Owner { get; set; }
        public Reference Reference => Owner == null ? null : new Reference(Owner) { GeometryObject = this };
        /// <summary>
        /// These members throw in this stub for any face that is not a PlanarFace, unlike Revit,
        /// whose curved faces (cylindrical, conical, ruled and others) answer them.
        /// </summary>
        public virtual double Area => throw Kernel("Area");
        public virtual EdgeArrayArray EdgeLoops => throw Kernel("EdgeLoops");
        /// <summary>
        /// A face never has regions in this stub, unlike Revit, where a face split into regions
        /// reports them here.
        /// </summary>
        public virtual bool HasRegions => false;
        public virtual IList<Face> GetRegions() => new List<Face>();
        public virtual XYZ Evaluate(UV params_) => throw Kernel("Evaluate");
        public virtual IntersectionResult Project(XYZ point) => throw Kernel("Project");
        public virtual bool IsInside(UV point) => throw Kernel("IsInside");
        public virtual BoundingBoxUV GetBoundingBox() => throw Kernel("GetBoundingBox");
        public virtual XYZ ComputeNormal(UV point) => throw Kernel("ComputeNormal");
        public virtual Transform ComputeDerivatives(UV point) => throw Kernel("ComputeDerivatives");
        public virtual IList<CurveLoop> GetEdgesAsCurveLoops() => throw Kernel("GetEdgesAsCurveLoops");
        public virtual SetComparisonResult Intersect(Curve curve, out IntersectionResultArray results) => throw Kernel("Intersect");

        private NotSupportedException Kernel(string member) =>
            new NotSupportedException(GetType().Name + "." + member + " needs Revit's geometry kernel.");
    }

    /// <summary>
    /// A flat face bounded by curve loops (the first is the outer one). Its normal follows the outer
    /// loop counter-clockwise; UV are lengths along XVector and YVector from Origin.
    /// </summary>
    public partial class PlanarFace : Face
    {
        private readonly List<CurveLoop> _loops;
        private EdgeArrayArray _edgeLoops;

        public PlanarFace(IList<CurveLoop> loops)
        {
            if (loops == null || loops.Count == 0 || loops[0].NumberOfCurves() == 0)
                throw new Autodesk.Revit.Exceptions.ArgumentException("A planar face needs a boundary loop.");
            _loops = loops.ToList();
            List<XYZ> outer = Polygon(_loops[0]);
            // Newell's method gives the normal of the outer loop's winding.
            FaceNormal = CurveLoop.NewellNormal(outer).Normalize();
            Origin = _loops[0].First().GetEndPoint(0);
            XYZ x = _loops[0].First().GetEndPoint(1) - Origin;
            XVector = (x - FaceNormal * x.DotProduct(FaceNormal)).Normalize();
            YVector = FaceNormal.CrossProduct(XVector);
        }

        public XYZ Origin { get; }
        public XYZ FaceNormal { get; }
        public XYZ XVector { get; }
        public XYZ YVector { get; }

        internal void SetEdges(EdgeArrayArray edgeLoops) => _edgeLoops = edgeLoops;

        public override EdgeArrayArray EdgeLoops
        {
            get
            {
                if (_edgeLoops == null)
                {
                    _edgeLoops = new EdgeArrayArray();
                    foreach (CurveLoop loop in _loops)
                    {
                        var edges = new EdgeArray();
                        foreach (Curve c in loop)
                        {
                            var e = new Edge(c) { Owner = Owner };
                            e.Faces.Add(this);
                            edges.Append(e);
                        }
                        _edgeLoops.Append(edges);
                    }
                }
                return _edgeLoops;
            }
        }

        public override IList<CurveLoop> GetEdgesAsCurveLoops() => _loops.Select(CurveLoop.CreateViaCopy).ToList();

        public override double Area => Math.Abs(_loops.Sum(l => SignedArea(Polygon(l).Select(ToUV).ToList())));

        public override XYZ Evaluate(UV params_) => Origin + XVector * params_.U + YVector * params_.V;
        public override XYZ ComputeNormal(UV point) => FaceNormal;

        public override Transform ComputeDerivatives(UV point)
        {
            var t = Transform.Identity;
            t.Origin = Evaluate(point);
            t.BasisX = XVector;
            t.BasisY = YVector;
            t.BasisZ = FaceNormal;
            return t;
        }

        public override BoundingBoxUV GetBoundingBox()
        {
            List<UV> uv = _loops.SelectMany(Polygon).Select(ToUV).ToList();
            return new BoundingBoxUV(uv.Min(p => p.U), uv.Min(p => p.V), uv.Max(p => p.U), uv.Max(p => p.V));
        }

        /// <summary>Inside the outer loop and outside every other loop; the boundary counts as inside.</summary>
        public override bool IsInside(UV point)
        {
            for (int i = 0; i < _loops.Count; i++)
            {
                List<UV> poly = Polygon(_loops[i]).Select(ToUV).ToList();
                if (DistanceToBoundary(poly, point) <= 1e-9) return true;
                bool inside = Contains(poly, point);
                if (i == 0 ? !inside : inside) return false;
            }
            return true;
        }

        /// <summary>The foot of the point on the plane when it falls inside the face; null otherwise, as in Revit.</summary>
        public override IntersectionResult Project(XYZ point)
        {
            UV uv = ToUV(point);
            if (!IsInside(uv)) return null;
            XYZ onFace = Evaluate(uv);
            return new IntersectionResult { XYZPoint = onFace, UVPoint = uv, Distance = onFace.DistanceTo(point) };
        }

        /// <summary>Where a line crosses the face (a line lying in the plane is not handled).</summary>
        public override SetComparisonResult Intersect(Curve curve, out IntersectionResultArray results)
        {
            results = null;
            // Any curve other than a Line throws in this stub, unlike Revit, which also intersects
            // arcs and other curves with a face.
            if (!(curve is Line line))
                throw new NotSupportedException("PlanarFace.Intersect with a " + curve?.GetType().Name + " needs Revit's geometry kernel.");
            XYZ p0 = line.IsBound ? line.GetEndPoint(0) : line.Origin;
            XYZ d = line.Direction;
            double dn = d.DotProduct(FaceNormal);
            if (Math.Abs(dn) < 1e-12) return SetComparisonResult.Disjoint;
            double t = (Origin - p0).DotProduct(FaceNormal) / dn;
            if (line.IsBound && (t < -1e-9 || t > line.Length + 1e-9)) return SetComparisonResult.Disjoint;
            XYZ hit = p0 + d * t;
            UV uv = ToUV(hit);
            if (!IsInside(uv)) return SetComparisonResult.Disjoint;
            results = new IntersectionResultArray();
            results.Append(new IntersectionResult { XYZPoint = hit, UVPoint = uv, Parameter = t, Distance = 0 });
            return SetComparisonResult.Overlap;
        }

        internal UV ToUV(XYZ p) { XYZ d = p - Origin; return new UV(d.DotProduct(XVector), d.DotProduct(YVector)); }

        internal static List<XYZ> Polygon(CurveLoop loop)
        {
            var pts = new List<XYZ>();
            foreach (Curve c in loop)
            {
                IList<XYZ> t = c.Tessellate();
                for (int i = 0; i < t.Count - 1; i++) pts.Add(t[i]);
            }
            return pts;
        }

        internal static double SignedArea(IList<UV> poly)
        {
            double a = 0;
            for (int i = 0; i < poly.Count; i++) a += poly[i].CrossProduct(poly[(i + 1) % poly.Count]);
            return a / 2;
        }

        private static bool Contains(IList<UV> poly, UV p)
        {
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                if ((poly[i].V > p.V) != (poly[j].V > p.V) &&
                    p.U < (poly[j].U - poly[i].U) * (p.V - poly[i].V) / (poly[j].V - poly[i].V) + poly[i].U)
                    inside = !inside;
            }
            return inside;
        }

        private static double DistanceToBoundary(IList<UV> poly, UV p)
        {
            double best = double.MaxValue;
            for (int i = 0; i < poly.Count; i++)
            {
                UV a = poly[i], b = poly[(i + 1) % poly.Count], ab = b - a;
                double len2 = ab.DotProduct(ab);
                double t = len2 < 1e-18 ? 0 : Math.Max(0, Math.Min(1, (p - a).DotProduct(ab) / len2));
                best = Math.Min(best, (a + ab * t).DistanceTo(p));
            }
            return best;
        }
    }

    /// <summary>A closed body made of faces; faces sharing an edge's end points share the edge.</summary>
    public partial class Solid
    {
        private readonly FaceArray _faces = new FaceArray();
        private readonly EdgeArray _edges = new EdgeArray();

        public Solid(IEnumerable<Face> faces)
        {
            foreach (Face f in faces)
            {
                _faces.Append(f);
                if (!(f is PlanarFace pf)) continue;
                var loops = new EdgeArrayArray();
                foreach (CurveLoop loop in pf.GetEdgesAsCurveLoops())
                {
                    var edges = new EdgeArray();
                    foreach (Curve c in loop)
                    {
                        Edge e = _edges.FirstOrDefault(x => SameEnds(x.AsCurve(), c));
                        if (e == null) { e = new Edge(c); _edges.Append(e); }
                        e.Faces.Add(f);
                        edges.Append(e);
                    }
                    loops.Append(edges);
                }
                pf.SetEdges(loops);
            }
        }

        public FaceArray Faces => _faces;
        public EdgeArray Edges => _edges;

        /// <summary>Volume from the divergence theorem over the planar faces (normals pointing out).</summary>
        public double Volume => _faces.Sum(f => f is PlanarFace pf
            ? pf.Area * pf.Origin.DotProduct(pf.FaceNormal) / 3
            : throw new NotSupportedException("Solid.Volume of a curved face needs Revit's geometry kernel."));

        internal void SetOwner(Element owner)
        {
            foreach (Face f in _faces) f.Owner = owner;
            foreach (Edge e in _edges) e.Owner = owner;
        }

        internal IEnumerable<XYZ> Points() => _edges.SelectMany(e => e.Tessellate());

        private static bool SameEnds(Curve a, Curve b) =>
            (a.GetEndPoint(0).IsAlmostEqualTo(b.GetEndPoint(0), 1e-9) && a.GetEndPoint(1).IsAlmostEqualTo(b.GetEndPoint(1), 1e-9)) ||
            (a.GetEndPoint(0).IsAlmostEqualTo(b.GetEndPoint(1), 1e-9) && a.GetEndPoint(1).IsAlmostEqualTo(b.GetEndPoint(0), 1e-9));
    }

    public partial class Mesh
    {
        public Mesh(IList<XYZ> vertices) { Vertices = vertices; }
        public IList<XYZ> Vertices { get; }
    }

    /// <summary>The geometry of an element, as the model gave it.</summary>
    public partial class GeometryElement : IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> _objects;
        public GeometryElement(IEnumerable<GeometryObject> objects) { _objects = objects.ToList(); }
        public IEnumerator<GeometryObject> GetEnumerator() => _objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A family's geometry placed with a transform.</summary>
    public partial class GeometryInstance
    {
        private readonly GeometryElement _symbolGeometry;
        public GeometryInstance(GeometryElement symbolGeometry, Transform transform) { _symbolGeometry = symbolGeometry; Transform = transform; }
        public Transform Transform { get; }
        public GeometryElement GetSymbolGeometry() => _symbolGeometry;
        /// <summary>
        /// Only solids are moved by Transform in this stub; curves, meshes and other objects come
        /// back in symbol coordinates, unlike Revit, which transforms every object of the instance
        /// geometry.
        /// </summary>
        public GeometryElement GetInstanceGeometry() =>
            new GeometryElement(_symbolGeometry.Select(o => o is Solid s ? SolidUtils.CreateTransformed(s, Transform) : o));
    }
}
