// Stand-in for the Revit API (Autodesk.Revit.DB solids of straight-edged extrusions, element shapes), written for FenbeVel from its call sites; not Autodesk's code.
// A solid here is a polyhedron of planar faces with straight edges: what an extrusion of straight-edged
// loops gives. Curved profiles and boolean operations need Revit's geometry kernel.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class EdgeArray
    {
        internal EdgeArray(IEnumerable<Edge> items) { _items.AddRange(items); }
    }

    /// <summary>
    /// A closed polyhedron bounded by polygonal faces (an extrusion made here) computes its
    /// measures; a solid of other faces needs Revit's geometry kernel.
    /// </summary>
    public partial class Solid
    {
        private List<Edge> _edges;

        internal IEnumerable<PolygonalFace> PlanarFaces => Faces.OfType<PolygonalFace>();

        public EdgeArray Edges => new EdgeArray(_edges ??= BuildEdges(Polygonal("Solid.Edges")));
        public double SurfaceArea => Polygonal("Solid.SurfaceArea").Sum(f => f.Area);

        /// <summary>Divergence theorem over the planar faces (outward normals).</summary>
        public double Volume => Math.Abs(Polygonal("Solid.Volume").Sum(f => f.Origin.DotProduct(f.FaceNormal) * f.Area) / 3.0);

        public BoundingBoxXYZ GetBoundingBox() => GeometryMath.Box(Polygonal("Solid.GetBoundingBox").SelectMany(f => f.Loops.SelectMany(l => l)));

        internal Solid Transformed(Transform t) => new Solid(Polygonal("SolidUtils.CreateTransformed").Select(f => f.Transformed(t)).ToList());

        private List<PolygonalFace> Polygonal(string member)
        {
            List<Face> faces = Faces.Cast<Face>().ToList();
            if (faces.Any(f => !(f is PolygonalFace)))
                throw new NotSupportedException(member + " (Revit's geometry kernel)");
            return faces.Cast<PolygonalFace>().ToList();
        }

        /// <summary>An edge for each polygon side, shared by the two faces that hold it.</summary>
        private static List<Edge> BuildEdges(List<PolygonalFace> faces)
        {
            var edges = new List<Edge>();
            var open = new List<(XYZ A, XYZ B, Face Face)>();
            foreach (PolygonalFace face in faces)
                foreach (List<XYZ> loop in face.Loops)
                    for (int i = 0; i < loop.Count; i++)
                    {
                        XYZ a = loop[i], b = loop[(i + 1) % loop.Count];
                        int match = open.FindIndex(o => o.Face != face &&
                            ((o.A.IsAlmostEqualTo(b, 1e-9) && o.B.IsAlmostEqualTo(a, 1e-9)) || (o.A.IsAlmostEqualTo(a, 1e-9) && o.B.IsAlmostEqualTo(b, 1e-9))));
                        if (match >= 0)
                        {
                            edges.Add(new Edge(Line.CreateBound(open[match].A, open[match].B), open[match].Face, face));
                            open.RemoveAt(match);
                        }
                        else open.Add((a, b, face));
                    }
            foreach (var o in open) edges.Add(new Edge(Line.CreateBound(o.A, o.B), o.Face, null));
            return edges;
        }
    }

    public abstract partial class Face
    {
        public virtual XYZ ComputeNormal(UV point) => throw new NotSupportedException("Face.ComputeNormal (Revit's geometry kernel)");
    }

    public partial class PlanarFace
    {
        public override XYZ ComputeNormal(UV point) => FaceNormal;

        /// <summary>A plane (X × Y = normal) bounded by the given UV box; no element owns it yet.</summary>
        internal PlanarFace(XYZ origin, XYZ xVector, XYZ normal, BoundingBoxUV box)
        {
            Origin = origin;
            XVector = xVector.Normalize();
            YVector = normal.Normalize().CrossProduct(XVector).Normalize();
            _box = box;
        }
    }

    /// <summary>
    /// A flat face bounded by polygons, the outer one first and holes after it. UV coordinates are
    /// distances along XVector and YVector from Origin.
    /// </summary>
    internal sealed class PolygonalFace : PlanarFace
    {
        public PolygonalFace(XYZ origin, XYZ xVector, XYZ normal, IEnumerable<List<XYZ>> loops)
            : this(origin, xVector, normal, loops.Select(l => l.ToList()).ToList()) { }

        private PolygonalFace(XYZ origin, XYZ xVector, XYZ normal, List<List<XYZ>> loops)
            : base(origin, xVector, normal, UVBox(origin, xVector, normal, loops[0]))
        {
            Loops = loops;
        }

        internal List<List<XYZ>> Loops { get; }

        public override double Area => Math.Abs(SignedArea(Loops[0])) - Loops.Skip(1).Sum(l => Math.Abs(SignedArea(l)));

        /// <summary>Inside the outer polygon and outside every hole (even-odd rule).</summary>
        public override bool IsInside(UV point)
        {
            bool inside = false;
            foreach (List<XYZ> loop in Loops)
                if (GeometryMath.InPolygon(loop.Select(ToUV).ToList(), point)) inside = !inside;
            return inside;
        }

        public override IList<CurveLoop> GetEdgesAsCurveLoops() =>
            Loops.Select(l => CurveLoop.Create(l.Select((p, i) => (Curve)Line.CreateBound(p, l[(i + 1) % l.Count])).ToList())).ToList();

        internal UV ToUV(XYZ p) => new UV((p - Origin).DotProduct(XVector), (p - Origin).DotProduct(YVector));

        internal PolygonalFace Transformed(Transform t) =>
            new PolygonalFace(t.OfPoint(Origin), t.OfVector(XVector), t.OfVector(FaceNormal), Loops.Select(l => l.Select(t.OfPoint).ToList()));

        private double SignedArea(List<XYZ> loop) => GeometryMath.SignedArea(loop, FaceNormal);

        private static BoundingBoxUV UVBox(XYZ origin, XYZ xVector, XYZ normal, List<XYZ> outer)
        {
            XYZ x = xVector.Normalize(), y = normal.Normalize().CrossProduct(x).Normalize();
            var uv = outer.Select(p => new UV((p - origin).DotProduct(x), (p - origin).DotProduct(y))).ToList();
            return new BoundingBoxUV(uv.Min(p => p.U), uv.Min(p => p.V), uv.Max(p => p.U), uv.Max(p => p.V));
        }
    }

    public partial class Edge
    {
        private readonly Face _face0, _face1;

        /// <summary>An edge of a solid, between its two faces.</summary>
        internal Edge(Curve curve, Face face0, Face face1) { _curve = curve; _face0 = face0; _face1 = face1; }

        public Face GetFace(int index) => index == 0 ? _face0 : index == 1 ? _face1 : throw new ArgumentOutOfRangeException(nameof(index));
    }

    public static partial class GeometryCreationUtilities
    {
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist) =>
            CreateExtrusionGeometry(profileLoops, extrusionDir, extrusionDist, null);

        /// <summary>
        /// A prism: the planar profile (straight edges only; nested loops are holes) swept along
        /// extrusionDir by extrusionDist.
        /// </summary>
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist, SolidOptions solidOptions)
        {
            if (profileLoops == null || profileLoops.Count == 0)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The profile has no loops.");
            if (profileLoops.SelectMany(l => l).Any(c => !(c is Line)))
                throw new NotSupportedException("GeometryCreationUtilities.CreateExtrusionGeometry of curved profile edges (Revit's geometry kernel)");
            if (extrusionDist <= 1e-9)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The extrusion distance must be positive.");

            List<List<XYZ>> loops = profileLoops.Select(l => l.Select(c => c.GetEndPoint(0)).ToList()).ToList();
            XYZ n = GeometryMath.NewellNormal(loops[0]);
            XYZ dir = extrusionDir.Normalize();
            if (n.IsZeroLength() || Math.Abs(n.DotProduct(dir)) < 1e-9)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The profile is not planar, or the extrusion direction lies in its plane.");
            if (n.DotProduct(dir) < 0) n = -n;
            XYZ d = dir * extrusionDist;

            // Each loop is a hole when it lies inside an odd number of other loops.
            var faces = new List<PolygonalFace>();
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
                faces.Add(new PolygonalFace(loops[o][0], x, -n, group));
                faces.Add(new PolygonalFace(loops[o][0] + d, x, n, group.Select(l => l.Select(p => p + d).ToList())));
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
                    faces.Add(new PolygonalFace(a, b - a, m, new[] { new List<XYZ> { a, b, b + d, a + d } }));
                }
            }
            return new Solid(faces);
        }
    }

    public static partial class SolidUtils
    {
        public static Solid CreateTransformed(Solid solid, Transform transform) => solid.Transformed(transform);
    }

    public partial class Element
    {
        /// <summary>The geometry given with SetGeometry; null for an element that has none.</summary>
        internal GeometryElement Shape => _geometry;

        /// <summary>The box around the polygonal solids of a geometry; null when there are none.</summary>
        internal static BoundingBoxXYZ BoxOf(IEnumerable<GeometryObject> geometry) =>
            geometry == null ? null : GeometryMath.Box(GeometryMath.Solids(geometry).SelectMany(s => s.PlanarFaces).SelectMany(f => f.Loops.SelectMany(l => l)));
    }

    public partial class FamilyInstance
    {
        /// <summary>The box around the instance's geometry.</summary>
        internal override BoundingBoxXYZ ComputeBoundingBox() => BoxOf(Shape);
    }

    public partial class DirectShape
    {
        /// <summary>The box around the shape's solids.</summary>
        internal override BoundingBoxXYZ ComputeBoundingBox() => BoxOf(_shape);
    }

    internal static partial class GeometryMath
    {
        public static IEnumerable<Solid> Solids(IEnumerable<GeometryObject> objects) => objects.OfType<Solid>();

        public static BoundingBoxXYZ Box(IEnumerable<XYZ> points)
        {
            List<XYZ> p = points.ToList();
            if (p.Count == 0) return null;
            return new BoundingBoxXYZ
            {
                Min = new XYZ(p.Min(q => q.X), p.Min(q => q.Y), p.Min(q => q.Z)),
                Max = new XYZ(p.Max(q => q.X), p.Max(q => q.Y), p.Max(q => q.Z)),
            };
        }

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
