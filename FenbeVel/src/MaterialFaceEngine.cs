using Autodesk.Revit.DB;

namespace FenbeVel;

/// <summary>
/// Revit Material creation + row projection for the Materials & Face Materials dialog.
/// </summary>
internal static class MaterialFaceEngine
{
    /// <summary>Snapshot of all <see cref="Material"/> elements in the document sorted by name.</summary>
    public static IList<MaterialRow> CollectMaterials(Document doc)
    {
        // Sorting is case-insensitive, matching the name check in GetUniqueName.
        return new FilteredElementCollector(doc)
            .OfClass(typeof(Material))
            .Cast<Material>()
            .OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
            .Select(ToRow)
            .ToList();
    }

    /// <summary>
    /// Creates a new Revit <see cref="Material"/> with a name adjusted by appending
    /// " 2", " 3", etc. if the desired name is already taken.
    /// </summary>
    public static MaterialRow CreateMaterial(Document doc, string baseName)
    {
        string newName = GetUniqueName(doc, baseName);
        ElementId id = Material.Create(doc, newName);
        return ToRow(doc.GetElement(id) as Material);
    }

    /// <summary>
    /// Duplicates an existing Revit <see cref="Material"/> by creating a new Revit
    /// Material and copying the color, transparency, shininess, smoothness and
    /// surface pattern properties from the source. Name clashes are resolved by
    /// appending " 2", " 3", etc. via <see cref="GetUniqueName"/>.
    /// </summary>
    public static MaterialRow DuplicateMaterialWithName(Document doc, Material source, string desiredName)
    {
        string newName = GetUniqueName(doc, desiredName);
        ElementId newId = Material.Create(doc, newName);
        Material newMat = doc.GetElement(newId) as Material;

        // An invalid colour is not copied; the new material keeps the default colour
        // Material.Create gave it.
        if (source.Color.IsValid)
        {
            newMat.Color = source.Color;
        }

        newMat.Transparency = source.Transparency;
        newMat.Shininess = source.Shininess;
        newMat.Smoothness = source.Smoothness;

        // A pattern colour is only copied together with its pattern, so a source with no pattern
        // leaves the new material's defaults untouched.
        if (source.SurfaceForegroundPatternId != ElementId.InvalidElementId)
        {
            newMat.SurfaceForegroundPatternId = source.SurfaceForegroundPatternId;
            if (source.SurfaceForegroundPatternColor.IsValid)
                newMat.SurfaceForegroundPatternColor = source.SurfaceForegroundPatternColor;
        }
        if (source.SurfaceBackgroundPatternId != ElementId.InvalidElementId)
        {
            newMat.SurfaceBackgroundPatternId = source.SurfaceBackgroundPatternId;
            if (source.SurfaceBackgroundPatternColor.IsValid)
                newMat.SurfaceBackgroundPatternColor = source.SurfaceBackgroundPatternColor;
        }

        return ToRow(newMat);
    }

    /// <summary>
    /// Returns a material name that is not already present in the document,
    /// appending " 2", " 3", etc. as needed.
    /// </summary>
    public static string GetUniqueName(Document doc, string baseName)
    {
        // Names are compared case-insensitively, so "Steel" blocks "steel" too; Revit rejects
        // names that differ only by case, so an ordinal comparison here would let Material.Create
        // throw.
        HashSet<string> existing = new(
            new FilteredElementCollector(doc)
                .OfClass(typeof(Material))
                .Cast<Material>()
                .Select(m => m.Name),
            StringComparer.OrdinalIgnoreCase);

        if (!existing.Contains(baseName)) return baseName;

        // Suffixes start at 2, so "Steel" taken gives "Steel 2", then "Steel 3". Suffixed names
        // are checked against the same set, so an existing "Steel 2" is skipped.
        int n = 2;
        while (existing.Contains($"{baseName} {n}")) n++;
        return $"{baseName} {n}";
    }

    /// <summary>Projects a Revit <see cref="Material"/> to a pane row.</summary>
    public static MaterialRow ToRow(Material m)
    {
        // A failed "as Material" cast in CreateMaterial reaches here as null and comes back as a
        // null row.
        if (m == null) return null;

        Autodesk.Revit.DB.Color c = m.Color;
        // A material with no valid colour shows as mid-grey (128, 128, 128), but its RGB text
        // shows "—" rather than those numbers.
        byte r = c.IsValid ? c.Red   : (byte)128;
        byte g = c.IsValid ? c.Green : (byte)128;
        byte b = c.IsValid ? c.Blue  : (byte)128;
        var brush = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(r, g, b));
        // Freezing makes the brush immutable so WPF can share it across threads and skip change
        // tracking for each row.
        brush.Freeze();

        return new MaterialRow
        {
            MaterialId = m.Id,
            Name       = m.Name,
            ShadingRgb = c.IsValid ? $"RGB({r}, {g}, {b})" : "—",
            ColorBrush = brush
        };
    }
}
