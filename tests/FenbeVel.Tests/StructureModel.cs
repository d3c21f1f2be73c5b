using Autodesk.Revit.DB;

namespace FenbeVel.Tests;

/// <summary>Builds small models for the Structure tab tests; lengths are given in millimetres.</summary>
internal static class StructureModel
{
    public static double Ft(double mm) => mm / 304.8;

    /// <summary>A document with an empty, writable shared parameter file.</summary>
    public static Document NewDocument()
    {
        var doc = new Document();
        string file = Path.Combine(Path.GetTempPath(), "fenbevel-sp-" + Guid.NewGuid().ToString("N") + ".txt");
        File.WriteAllText(file, string.Empty);
        doc.Application.SharedParametersFilename = file;
        return doc;
    }

    /// <summary>An axis-aligned box between two corners (mm).</summary>
    public static Solid Box(double x0, double y0, double z0, double x1, double y1, double z1)
    {
        XYZ a = new(Ft(x0), Ft(y0), Ft(z0)), b = new(Ft(x1), Ft(y0), Ft(z0)), c = new(Ft(x1), Ft(y1), Ft(z0)), d = new(Ft(x0), Ft(y1), Ft(z0));
        var loop = CurveLoop.Create(new List<Curve> { Line.CreateBound(a, b), Line.CreateBound(b, c), Line.CreateBound(c, d), Line.CreateBound(d, a) });
        return GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, XYZ.BasisZ, Ft(z1 - z0));
    }

    /// <summary>Adds an element of a category with the given solids (inside the caller's transaction).</summary>
    public static T Add<T>(Document doc, T element, BuiltInCategory category, params Solid[] solids) where T : Element
    {
        element.Category = Category.GetCategory(doc, category);
        doc.Add(element);
        if (solids.Length > 0) element.SetGeometry(solids);
        return element;
    }

    public static Level Level(Document doc, string name, double elevationMm) =>
        doc.Add(new Level { Name = name, Elevation = Ft(elevationMm) });

    public static double Mm(Parameter p) => Math.Round(p.AsDouble() * 304.8, 3);
}
