// Stand-in for the Revit API (Autodesk.Revit.DB solids, faces and edges), written for FenbeVel from its call sites; not Autodesk's code.
// A solid here is a polyhedron of planar faces with straight edges: what an extrusion of straight-edged
// loops gives. Curved faces and boolean operations need Revit's geometry kernel.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ViewDetailLevel { Undefined = 0, Coarse = 1, Medium = 2, Fine = 3 }

    public enum BooleanOperationsType { Union = 0, Difference = 1, Intersect = 2 }

    /// <summary>What get_Geometry should return.</summary>
    public partial class Options : IDisposable
    {
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Undefined;
        public bool ComputeReferences { get; set; }
        public void Dispose() { }
    }

    /// <summary>The geometry objects of an element.</summary>
    public partial class GeometryElement : IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> _objects;

        public GeometryElement(IEnumerable<GeometryObject> objects) { _objects = objects.ToList(); }

        public IEnumerator<GeometryObject> GetEnumerator() => _objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal GeometryElement GetTransformed(Transform transform) =>
            new GeometryElement(_objects.Select(o => GeometryMath.Transformed(o, transform)));
    }

    /// <summary>A family's geometry placed by a transform.</summary>
    public partial class GeometryInstance
    {
        private readonly GeometryElement _symbolGeometry;

        public GeometryInstance(GeometryElement symbolGeometry, Transform transform)
        {
            _symbolGeometry = symbolGeometry;
            Transform = transform;
        }

        public Transform Transform { get; }
        public GeometryElement GetSymbolGeometry() => _symbolGeometry;
        public GeometryElement GetInstanceGeometry() => _symbolGeometry.GetTransformed(Transform);
    }

    public partial class FaceArray : IEnumerable<Face>
    {
        private readonly List<Face> _items;
        internal FaceArray(IEnumerable<Face> items) { _items = items.ToList(); }
        public int Size => _items.Count;
        public IEnumerator<Face> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class EdgeArray : IEnumerable<Edge>
    {
        private readonly List<Edge> _items;
        internal EdgeArray(IEnumerable<Edge> items) { _items = items.ToList(); }
        public IEnumerator<Edge> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A closed polyhedron bounded by planar faces.</summary>
    public partial class Solid
    {
        private readonly List<PlanarFace> _faces;
        private readonly List<Edge> _edges = new List<Edge>();

        internal Solid(IEnumerable<PlanarFace> faces)
        {
            _faces = faces.ToList();
            foreach (PlanarFace f in _faces) f.Solid = this;
            BuildEdges();
        }

        public FaceArray Faces => new FaceArray(_faces);
        public EdgeArray Edges => new EdgeArray(_edges);

        /// <summary>Divergence theorem over the planar faces (outward normals).</summary>
        public double Volume => Math.Abs(_faces.Sum(f => f.Origin.DotProduct(f.FaceNormal) * f.Area) / 3.0);

        public BoundingBoxXYZ GetBoundingBox()
        {
            List<XYZ> points = _faces.SelectMany(f => f.Loops.SelectMany(l => l)).ToList();
            if (points.Count == 0) return new BoundingBoxXYZ();
            return new BoundingBoxXYZ
            {
                Min = new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
                Max = new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)),
            };
        }

        internal IReadOnlyList<PlanarFace> PlanarFaces => _faces;

        internal Solid Transformed(Transform t) => new Solid(_faces.Select(f => f.Transformed(t)));

        /// <summary>An edge for each polygon side, shared by the two faces that hold it.</summary>
        private void BuildEdges()
        {
            var open = new List<(XYZ A, XYZ B, PlanarFace Face)>();
            foreach (PlanarFace face in _faces)
                foreach (List<XYZ> loop in face.Loops)
                    for (int i = 0; i < loop.Count; i++)
                    {
                        XYZ a = loop[i], b = loop[(i + 1) % loop.Count];
                        int match = open.FindIndex(o => o.Face != face &&
                            ((o.A.IsAlmostEqualTo(b, 1e-9) && o.B.IsAlmostEqualTo(a, 1e-9)) || (o.A.IsAlmostEqualTo(a, 1e-9) && o.B.IsAlmostEqualTo(b, 1e-9))));
                        if (match >= 0)
                        {
                            _edges.Add(new Edge(Line.CreateBound(open[match].A, open[match].B), open[match].Face, face));
                            open.RemoveAt(match);
                        }
                        else open.Add((a, b, face));
                    }
            foreach (var o in open) _edges.Add(new Edge(Line.CreateBound(o.A, o.B), o.Face, null));
        }
    }

    public abstract partial class Face
    {
        public virtual double Area => throw new NotSupportedException("Face.Area for " + GetType().Name + " needs Revit's geometry kernel.");
        public virtual Reference Reference => null;
        internal ElementId MaterialElementId { get; set; } = ElementId.InvalidElementId;
        public virtual XYZ Evaluate(UV params_) => throw new NotSupportedException("Face.Evaluate for " + GetType().Name + " needs Revit's geometry kernel.");
        public virtual XYZ ComputeNormal(UV point) => throw new NotSupportedException("Face.ComputeNormal for " + GetType().Name + " needs Revit's geometry kernel.");
        public virtual BoundingBoxUV GetBoundingBox() => throw new NotSupportedException("Face.GetBoundingBox for " + GetType().Name + " needs Revit's geometry kernel.");
        public virtual bool IsInside(UV point) => throw new NotSupportedException("Face.IsInside for " + GetType().Name + " needs Revit's geometry kernel.");
        public virtual IntersectionResult Project(XYZ point) => throw new NotSupportedException("Face.Project for " + GetType().Name + " needs Revit's geometry kernel.");
        public virtual IList<CurveLoop> GetEdgesAsCurveLoops() => throw new NotSupportedException("Face.GetEdgesAsCurveLoops for " + GetType().Name + " needs Revit's geometry kernel.");
    }

    /// <summary>
    /// A flat face: a plane (Origin, XVector, YVector, FaceNormal) and its boundary polygons, the
    /// outer one first, holes after it. UV coordinates are distances along XVector and YVector.
    /// </summary>
    public partial class PlanarFace
    {
        internal PlanarFace(XYZ origin, XYZ xVector, XYZ normal, IEnumerable<List<XYZ>> loops)
        {
            Origin = origin;
            FaceNormal = normal.Normalize();
            XVector = xVector.Normalize();
            YVector = FaceNormal.CrossProduct(XVector).Normalize();
            Loops = loops.Select(l => l.ToList()).ToList();
        }

        public XYZ Origin { get; }
        public XYZ XVector { get; }
        public XYZ YVector { get; }
        public XYZ FaceNormal { get; }

        internal List<List<XYZ>> Loops { get; }
        internal Solid Solid { get; set; }
        /// <summary>The element and index that a reference to this face names; set when an element gets the geometry.</summary>
        internal Element Owner { get; set; }
        internal int Index { get; set; } = -1;

        public override Reference Reference => Owner == null ? null : new Reference(Owner) { GeometryIndex = Index };

        public override double Area
        {
            get
            {
                double outer = Math.Abs(PolygonArea(Loops[0]));
                return outer - Loops.Skip(1).Sum(l => Math.Abs(PolygonArea(l)));
            }
        }

        public override XYZ Evaluate(UV params_) => Origin + XVector * params_.U + YVector * params_.V;
        public override XYZ ComputeNormal(UV point) => FaceNormal;

        public override BoundingBoxUV GetBoundingBox()
        {
            List<UV> outer = Loops[0].Select(ToUV).ToList();
            return new BoundingBoxUV(outer.Min(p => p.U), outer.Min(p => p.V), outer.Max(p => p.U), outer.Max(p => p.V));
        }

        /// <summary>Inside the outer polygon and outside every hole (even-odd rule).</summary>
        public override bool IsInside(UV point)
        {
            bool inside = false;
            foreach (List<XYZ> loop in Loops)
                if (GeometryMath.InPolygon(loop.Select(ToUV).ToList(), point)) inside = !inside;
            return inside;
        }

        /// <summary>The foot of the perpendicular on the plane; null when it falls outside the face.</summary>
        public override IntersectionResult Project(XYZ point)
        {
            UV uv = ToUV(point);
            if (!IsInside(uv)) return null;
            XYZ p = Evaluate(uv);
            return new IntersectionResult { XYZPoint = p, UVPoint = uv, Distance = p.DistanceTo(point) };
        }

        public override IList<CurveLoop> GetEdgesAsCurveLoops() =>
            Loops.Select(l => CurveLoop.Create(l.Select((p, i) => (Curve)Line.CreateBound(p, l[(i + 1) % l.Count])).ToList())).ToList();

        internal UV ToUV(XYZ p) => new UV((p - Origin).DotProduct(XVector), (p - Origin).DotProduct(YVector));

        internal PlanarFace Transformed(Transform t) =>
            new PlanarFace(t.OfPoint(Origin), t.OfVector(XVector), t.OfVector(FaceNormal),
                Loops.Select(l => l.Select(t.OfPoint).ToList())) { MaterialElementId = MaterialElementId };

        /// <summary>Signed area of a polygon seen along this face's normal.</summary>
        private double PolygonArea(List<XYZ> loop)
        {
            XYZ sum = XYZ.Zero;
            for (int i = 0; i < loop.Count; i++) sum += loop[i].CrossProduct(loop[(i + 1) % loop.Count]);
            return sum.DotProduct(FaceNormal) / 2.0;
        }
    }

    /// <summary>A straight edge between two faces of a solid.</summary>
    public partial class Edge
    {
        private readonly Curve _curve;
        private readonly Face _face0, _face1;

        internal Edge(Curve curve, Face face0, Face face1) { _curve = curve; _face0 = face0; _face1 = face1; }

        public Curve AsCurve() => _curve;
        public Face GetFace(int index) => index == 0 ? _face0 : index == 1 ? _face1 : throw new ArgumentOutOfRangeException(nameof(index));
    }

    /// <summary>Material and graphics style given to a created solid.</summary>
    public partial class SolidOptions
    {
        public SolidOptions(ElementId materialId, ElementId graphicsStyleId) { MaterialId = materialId; GraphicsStyleId = graphicsStyleId; }
        public ElementId MaterialId { get; set; }
        public ElementId GraphicsStyleId { get; set; }
    }

    public static partial class GeometryCreationUtilities
    {
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist) =>
            CreateExtrusionGeometry(profileLoops, extrusionDir, extrusionDist, null);

        /// <summary>
        /// A prism: the planar profile (straight edges only; nested loops are holes) swept along
        /// extrusionDir by extrusionDist.
        /// </summary>
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist, SolidOptions options)
        {
            if (profileLoops == null || profileLoops.Count == 0)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The profile has no loops.");
            if (profileLoops.SelectMany(l => l).Any(c => !(c is Line)))
                throw new NotSupportedException("GeometryCreationUtilities.CreateExtrusionGeometry with curved profile edges needs Revit's geometry kernel.");
            if (extrusionDist <= 1e-9)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The extrusion distance must be positive.");

            List<List<XYZ>> loops = profileLoops.Select(l => l.Select(c => c.GetEndPoint(0)).ToList()).ToList();
            XYZ n = GeometryMath.NewellNormal(loops[0]);
            XYZ dir = extrusionDir.Normalize();
            if (n.IsZeroLength() || Math.Abs(n.DotProduct(dir)) < 1e-9)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The profile is not planar, or the extrusion direction lies in its plane.");
            if (n.DotProduct(dir) < 0) n = -n;
            XYZ d = dir * extrusionDist;
            ElementId material = options?.MaterialId ?? ElementId.InvalidElementId;

            // Each loop is a hole when it lies inside an odd number of other loops.
            var faces = new List<PlanarFace>();
            var outer = new List<int>();
            var holeOf = new Dictionary<int, int>();
            for (int i = 0; i < loops.Count; i++)
            {
                var containers = Enumerable.Range(0, loops.Count).Where(j => j != i && GeometryMath.InPlanarLoop(loops[j], loops[i][0], n)).ToList();
                if (containers.Count % 2 == 0) outer.Add(i);
                else holeOf[i] = containers.OrderBy(j => Math.Abs(GeometryMath.SignedArea(loops[j], n))).First();
            }

            foreach (int o in outer)
            {
                var group = new List<List<XYZ>> { loops[o] };
                group.AddRange(holeOf.Where(h => h.Value == o).Select(h => loops[h.Key]));
                XYZ x = loops[o][1] - loops[o][0];
                faces.Add(new PlanarFace(loops[o][0], x, -n, group) { MaterialElementId = material });
                faces.Add(new PlanarFace(loops[o][0] + d, x, n, group.Select(l => l.Select(p => p + d).ToList())) { MaterialElementId = material });
            }

            for (int i = 0; i < loops.Count; i++)
            {
                List<XYZ> loop = loops[i];
                double orientation = Math.Sign(GeometryMath.SignedArea(loop, n));
                bool isHole = holeOf.ContainsKey(i);
                for (int k = 0; k < loop.Count; k++)
                {
                    XYZ a = loop[k], b = loop[(k + 1) % loop.Count];
                    // Left of a counter-clockwise walk is the inside of the loop.
                    XYZ left = n.CrossProduct(b - a) * orientation;
                    XYZ outward = isHole ? left : -left;
                    XYZ m = (b - a).CrossProduct(d).Normalize();
                    if (m.DotProduct(outward) < 0) m = -m;
                    faces.Add(new PlanarFace(a, b - a, m, new[] { new List<XYZ> { a, b, b + d, a + d } }) { MaterialElementId = material });
                }
            }
            return new Solid(faces);
        }
    }

    public static partial class SolidUtils
    {
        public static Solid CreateTransformed(Solid solid, Transform transform) => solid.Transformed(transform);
    }

    public static partial class BooleanOperationsUtils
    {
        public static Solid ExecuteBooleanOperation(Solid solid0, Solid solid1, BooleanOperationsType booleanType) =>
            throw new NotSupportedException("BooleanOperationsUtils.ExecuteBooleanOperation needs Revit's geometry kernel.");
    }

    public static partial class JoinGeometryUtils
    {
        /// <summary>The stand-in has no way to join geometry, so no two elements are ever joined.</summary>
        public static bool AreElementsJoined(Document document, Element firstElement, Element secondElement) => false;
    }

    public partial class Element
    {
        private List<GeometryObject> _geometry;

        /// <summary>Gives the element its geometry (the stand-in's way of modelling a shape).</summary>
        public void SetGeometry(IEnumerable<GeometryObject> objects)
        {
            _geometry = objects?.ToList();
            int index = 0;
            foreach (PlanarFace face in GeometryMath.Solids(_geometry ?? new List<GeometryObject>()).SelectMany(s => s.PlanarFaces))
            {
                face.Owner = this;
                face.Index = index++;
            }
        }

        /// <summary>The geometry given to the element; null for an element that has none.</summary>
        public GeometryElement get_Geometry(Options options) => _geometry == null ? null : new GeometryElement(_geometry);

        /// <summary>The box around the element's solids; null for an element without geometry.</summary>
        internal BoundingBoxXYZ GeometryBox()
        {
            List<Solid> solids = GeometryMath.Solids(_geometry ?? new List<GeometryObject>()).ToList();
            if (solids.Count == 0) return null;
            List<BoundingBoxXYZ> boxes = solids.Select(s => s.GetBoundingBox()).ToList();
            return new BoundingBoxXYZ
            {
                Min = new XYZ(boxes.Min(b => b.Min.X), boxes.Min(b => b.Min.Y), boxes.Min(b => b.Min.Z)),
                Max = new XYZ(boxes.Max(b => b.Max.X), boxes.Max(b => b.Max.Y), boxes.Max(b => b.Max.Z)),
            };
        }

        public GeometryObject GetGeometryObjectFromReference(Reference reference)
        {
            if (reference == null || reference.GeometryIndex < 0) return null;
            return GeometryMath.Solids(_geometry ?? new List<GeometryObject>()).SelectMany(s => s.PlanarFaces)
                .FirstOrDefault(f => f.Index == reference.GeometryIndex);
        }
    }

    public partial class Reference
    {
        /// <summary>Index of the face in the element's geometry; -1 for a reference to the element itself.</summary>
        internal int GeometryIndex { get; set; } = -1;

        /// <summary>"&lt;element UniqueId&gt;" or "&lt;element UniqueId&gt;:&lt;face index&gt;:SURFACE".</summary>
        public string ConvertToStableRepresentation(Document document)
        {
            Element e = document.GetElement(ElementId) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The reference's element is not in the document.");
            return GeometryIndex < 0 ? e.UniqueId : e.UniqueId + ":" + GeometryIndex + ":SURFACE";
        }

        public static Reference ParseFromStableRepresentation(Document document, string representation)
        {
            string[] parts = (representation ?? string.Empty).Split(':');
            Element e = document.GetElement(parts[0]) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("No element has the unique id in the representation.");
            var reference = new Reference(e);
            if (parts.Length == 3 && parts[2] == "SURFACE" && int.TryParse(parts[1], out int index)) reference.GeometryIndex = index;
            else if (parts.Length != 1) throw new Autodesk.Revit.Exceptions.ArgumentException("Not a stable representation: " + representation);
            return reference;
        }
    }

    internal static partial class GeometryMath
    {
        public static IEnumerable<Solid> Solids(IEnumerable<GeometryObject> objects)
        {
            foreach (GeometryObject o in objects)
            {
                if (o is Solid s) yield return s;
                else if (o is GeometryInstance gi)
                    foreach (Solid inner in Solids(gi.GetInstanceGeometry())) yield return inner;
            }
        }

        public static GeometryObject Transformed(GeometryObject o, Transform t) =>
            o is Solid s ? s.Transformed(t)
            : o is GeometryInstance gi ? new GeometryInstance(gi.GetSymbolGeometry(), t.Multiply(gi.Transform))
            : o is Curve c ? c.CreateTransformed(t)
            : throw new NotSupportedException("Transforming a " + o.GetType().Name + " needs Revit's geometry kernel.");

        public static XYZ NewellNormal(List<XYZ> loop)
        {
            XYZ sum = XYZ.Zero;
            for (int i = 0; i < loop.Count; i++) sum += loop[i].CrossProduct(loop[(i + 1) % loop.Count]);
            return sum.Normalize();
        }

        public static double SignedArea(List<XYZ> loop, XYZ normal)
        {
            XYZ sum = XYZ.Zero;
            for (int i = 0; i < loop.Count; i++) sum += loop[i].CrossProduct(loop[(i + 1) % loop.Count]);
            return sum.DotProduct(normal) / 2.0;
        }

        /// <summary>Point-in-polygon (crossing count) for a point in the loop's plane.</summary>
        public static bool InPlanarLoop(List<XYZ> loop, XYZ point, XYZ normal)
        {
            XYZ x = (loop[1] - loop[0]).Normalize(), y = normal.CrossProduct(x);
            UV P(XYZ p) => new UV((p - loop[0]).DotProduct(x), (p - loop[0]).DotProduct(y));
            return InPolygon(loop.Select(P).ToList(), P(point));
        }

        public static bool InPolygon(List<UV> polygon, UV p)
        {
            bool inside = false;
            for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
            {
                UV a = polygon[i], b = polygon[j];
                if ((a.V > p.V) != (b.V > p.V) && p.U < (b.U - a.U) * (p.V - a.V) / (b.V - a.V) + a.U)
                    inside = !inside;
            }
            return inside;
        }
    }
}
