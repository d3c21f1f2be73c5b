// Stand-in for the Revit API (Autodesk.Revit.DB straight-edged extrusions, solid and element boxes), written for FenbeVel from its call sites; not Autodesk's code.
// An extrusion of straight-edged loops is a polyhedron of planar faces; curved profiles need Revit's geometry kernel.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public static partial class GeometryCreationUtilities
    {
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist) =>
            CreateExtrusionGeometry(profileLoops, extrusionDir, extrusionDist, null);

        /// <summary>
        /// A prism: the planar profile (straight edges only; loops inside another loop are holes)
        /// swept along extrusionDir by extrusionDist. Every face's outer loop runs counter-clockwise
        /// about its outward normal, and its holes clockwise.
        /// </summary>
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist, SolidOptions options)
        {
            if (profileLoops == null || profileLoops.Count == 0)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The profile has no loops.");
            if (profileLoops.SelectMany(l => l).Any(c => !(c is Line)))
                throw new NotSupportedException("GeometryCreationUtilities.CreateExtrusionGeometry of curved profile edges needs Revit's geometry kernel.");
            if (extrusionDist <= 1e-9)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The extrusion distance must be positive.");

            List<List<XYZ>> loops = profileLoops.Select(l => l.Select(c => c.GetEndPoint(0)).ToList()).ToList();
            XYZ n = CurveLoop.NewellNormal(loops[0]).Normalize();
            XYZ dir = extrusionDir.Normalize();
            if (n.IsZeroLength() || Math.Abs(n.DotProduct(dir)) < 1e-9)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The profile is not planar, or the extrusion direction lies in its plane.");
            if (n.DotProduct(dir) < 0) n = -n;
            XYZ d = dir * extrusionDist;
            ElementId material = options?.MaterialId ?? ElementId.InvalidElementId;

            // A loop is a hole when it lies inside an odd number of other loops.
            var holeOf = new Dictionary<int, int>();
            var outer = new List<int>();
            for (int i = 0; i < loops.Count; i++)
            {
                var containers = Enumerable.Range(0, loops.Count).Where(j => j != i && ExtrusionMath.InPlanarLoop(loops[j], loops[i][0], n)).ToList();
                if (containers.Count % 2 == 0) outer.Add(i);
                else holeOf[i] = containers.OrderBy(j => Math.Abs(ExtrusionMath.SignedArea(loops[j], n))).First();
            }

            var faces = new List<Face>();
            PlanarFace Face(IEnumerable<List<XYZ>> polygons) =>
                new PlanarFace(polygons.Select(ExtrusionMath.Loop).ToList()) { MaterialElementId = material };

            foreach (int o in outer)
            {
                List<List<XYZ>> group = new[] { o }.Concat(holeOf.Where(h => h.Value == o).Select(h => h.Key)).Select(i => loops[i]).ToList();
                // Bottom faces look along -n, top faces along +n.
                faces.Add(Face(group.Select((l, k) => ExtrusionMath.Wound(l, -n, k == 0))));
                faces.Add(Face(group.Select((l, k) => ExtrusionMath.Wound(l.Select(p => p + d).ToList(), n, k == 0))));
            }

            for (int i = 0; i < loops.Count; i++)
            {
                // Walking a loop counter-clockwise about n, the material lies to the left of an outer
                // loop and to the right of a hole, so the side faces turn outward accordingly.
                List<XYZ> loop = ExtrusionMath.Wound(loops[i], n, !holeOf.ContainsKey(i));
                for (int k = 0; k < loop.Count; k++)
                {
                    XYZ a = loop[k], b = loop[(k + 1) % loop.Count];
                    faces.Add(Face(new[] { new List<XYZ> { a, b, b + d, a + d } }));
                }
            }
            return new Solid(faces);
        }
    }

    public partial class Solid
    {
        /// <summary>The box around a solid of planar faces.</summary>
        public BoundingBoxXYZ GetBoundingBox()
        {
            if (Faces.Any(f => !(f is PlanarFace)))
                throw new NotSupportedException("Solid.GetBoundingBox of a curved face needs Revit's geometry kernel.");
            return ExtrusionMath.Box(Points());
        }
    }

    public partial class Element
    {
        /// <summary>The geometry given with SetGeometry; null for an element that has none.</summary>
        internal GeometryElement Shape => _geometry;

        /// <summary>The box around the solids of a geometry; null when there are none.</summary>
        internal static BoundingBoxXYZ BoxOf(IEnumerable<GeometryObject> geometry) =>
            geometry == null ? null : ExtrusionMath.Box(geometry.OfType<Solid>().SelectMany(s => s.Points()));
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

    internal static class ExtrusionMath
    {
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

        public static CurveLoop Loop(List<XYZ> polygon) =>
            CurveLoop.Create(polygon.Select((p, i) => (Curve)Line.CreateBound(p, polygon[(i + 1) % polygon.Count])).ToList());

        /// <summary>The polygon in the order that runs counter-clockwise (or clockwise) about the normal.</summary>
        public static List<XYZ> Wound(List<XYZ> polygon, XYZ normal, bool counterClockwise)
        {
            bool ccw = SignedArea(polygon, normal) > 0;
            return ccw == counterClockwise ? polygon : Enumerable.Reverse(polygon).ToList();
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
            List<UV> poly = loop.Select(P).ToList();
            UV q = P(point);
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
                if ((poly[i].V > q.V) != (poly[j].V > q.V) && q.U < (poly[j].U - poly[i].U) * (q.V - poly[i].V) / (poly[j].V - poly[i].V) + poly[i].U)
                    inside = !inside;
            return inside;
        }
    }
}
