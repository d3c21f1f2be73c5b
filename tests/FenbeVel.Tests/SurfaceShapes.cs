/*
 * Builds test solids and elements. Slab makes a closed solid with planar faces from a top outline
 * with holes, while Rect and Loop make point rectangles and closed line loops. Give attaches
 * geometry, InTransaction wraps setup in a transaction, and Comments reaches the Comments
 * parameter.
 */
using Autodesk.Revit.DB;

namespace FenbeVel.Tests;

/// <summary>Solids for the surface-tool tests: slabs bounded by planar faces.</summary>
internal static class SurfaceShapes
{
    /// <summary>
    /// A slab under a top face: outer loop counter-clockwise in plan, holes clockwise, each top
    /// vertex with its own Z; the bottom lies thickness below.
    /// </summary>
    public static Solid Slab(IList<XYZ> outer, double thickness, params IList<XYZ>[] holes)
    {
        var loops = new List<IList<XYZ>> { outer };
        loops.AddRange(holes);
        // Bottom points are the top points shifted down by the thickness, so the bottom follows a
        // sloped top.
        var down = new XYZ(0, 0, -thickness);
        var faces = new List<Face>
        {
            new PlanarFace(loops.Select(l => Loop(l)).ToList()),
            new PlanarFace(loops.Select(l => Loop(l.Select(p => p + down).Reverse().ToList())).ToList()),
        };
        foreach (IList<XYZ> l in loops)
            for (int i = 0; i < l.Count; i++)
            {
                // The modulo closes each loop by joining the last vertex to the first.
                XYZ a = l[i], b = l[(i + 1) % l.Count];
                // One side quad per edge, rising from bottom a and b to top b and a.
                faces.Add(new PlanarFace(new[] { Loop(new[] { a + down, b + down, b, a }) }));
            }
        return new Solid(faces);
    }

    /// <summary>
    /// For x0 &lt; x1 and y0 &lt; y1, the corners run counter-clockwise in plan.
    /// </summary>
    public static IList<XYZ> Rect(double x0, double y0, double x1, double y1, double z) =>
        new[] { new XYZ(x0, y0, z), new XYZ(x1, y0, z), new XYZ(x1, y1, z), new XYZ(x0, y1, z) };

    public static CurveLoop Loop(IList<XYZ> points)
    {
        var loop = new CurveLoop();
        for (int i = 0; i < points.Count; i++) loop.Append(Line.CreateBound(points[i], points[(i + 1) % points.Count]));
        return loop;
    }

    public static T Give<T>(T element, Solid solid) where T : Element
    {
        element.SetGeometry(new GeometryElement(new GeometryObject[] { solid }));
        return element;
    }

    public static void InTransaction(Document doc, Action action)
    {
        using var t = new Transaction(doc, "setup");
        t.Start();
        // If the action throws, Commit is skipped and the using statement disposes the
        // transaction.
        action();
        t.Commit();
    }

    /// <summary>
    /// Returns the existing Comments parameter, or adds one as a string when the element has none.
    /// </summary>
    public static Parameter Comments(Element e) =>
        e.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)
        ?? e.AddParameter(new InternalDefinition { Name = "Comments", BuiltInParameter = BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS }, StorageType.String);
}
