/*
 * Locates the void family .rfa files on disk, reports which are absent, loads the present ones
 * into a Revit document, and lists the void types already loaded. GetAssetFolder resolves and
 * creates the folder on every call. GetExpectedFamilyPaths joins that folder with the two default
 * file names, and both the missing-file check and the loader work from that list. Loading skips
 * absent files and any family whose name is already in the document, and each load runs in its own
 * transaction. Loaded symbols are picked out by the shared name prefix.
 */
using Autodesk.Revit.DB;

namespace FenbeVel;

public static class VoidToolsFamilyAssetManager
{
    public const string FamilyPrefix = "AQ_Void_";
    public const string RectangleFamilyName = "AQ_Void_Rectangle";
    public const string RoundFamilyName = "AQ_Void_Round";
    public const string RectangleFileName = RectangleFamilyName + ".rfa";
    public const string RoundFileName = RoundFamilyName + ".rfa";

    /// <summary>
    /// Array order fixes the load order: rectangle first, then round.
    /// </summary>
    private static readonly string[] DefaultFamilyFiles = [RectangleFileName, RoundFileName];

    /// <summary>
    /// If reading the configured folder or creating it throws, a fixed folder under roaming
    /// application data is created and used instead; an exception there propagates to the caller.
    /// </summary>
    public static string GetAssetFolder()
    {
        try
        {
            var target = DCQConstraint.Instance.FamilyFolder;
            Directory.CreateDirectory(target);
            return target;
        }
        catch
        {
            var legacy = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Autodesk", "Revit", "Addins", "2027", "FenbeVel", "Contents", "Resources", "Family");
            Directory.CreateDirectory(legacy);
            return legacy;
        }
    }

    public static IReadOnlyList<string> GetExpectedFamilyPaths()
    {
        // GetAssetFolder runs once per file name, so the folder lookup and creation happen twice
        // per call.
        return DefaultFamilyFiles
            .Select(name => Path.Combine(GetAssetFolder(), name))
            .ToList();
    }

    public static IReadOnlyList<string> GetMissingDefaultFamilies()
    {
        return GetExpectedFamilyPaths().Where(path => !File.Exists(path)).ToList();
    }

    /// <summary>
    /// Counts only newly loaded families. A missing file, or a family name (file name without
    /// extension) already in the document ignoring case, is skipped and not counted.
    /// </summary>
    public static int LoadDefaultFamilies(Document doc)
    {
        if (doc is null)
            throw new ArgumentNullException(nameof(doc));

        var loaded = 0;
        foreach (var path in GetExpectedFamilyPaths())
        {
            if (!File.Exists(path))
                continue;

            var familyName = Path.GetFileNameWithoutExtension(path);
            if (IsFamilyLoaded(doc, familyName))
                continue;

            // Stays false unless LoadFamily reports success, so a failed load adds nothing to the
            // count.
            var ok = false;
            AQTransactionUtils.RunSuppressWarnings(
                doc,
                "FenbeVel - Load " + familyName,
                () => ok = doc.LoadFamily(path));

            if (ok)
                loaded++;
        }
        return loaded;
    }

    public static List<FamilySymbol> GetLoadedVoidSymbols(Document doc)
    {
        // A null document gives an empty list here, while LoadDefaultFamilies throws.
        if (doc is null)
            return [];

        return new FilteredElementCollector(doc)
            .OfClass(typeof(FamilySymbol))
            .Cast<FamilySymbol>()
            .Where(s => s.FamilyName.StartsWith(FamilyPrefix, StringComparison.OrdinalIgnoreCase))
            .OrderBy(s => s.FamilyName)
            .ThenBy(s => s.Name)
            .ToList();
    }

    /// <summary>
    /// Case-insensitive substring test: "AQ_Void_Round" or any name containing "circle" gives
    /// "Round"; null, "AQ_Void_Rectangle" or any other name gives "Rectangle".
    /// </summary>
    public static string InferShape(string? familyName)
    {
        if (familyName?.IndexOf("Round", StringComparison.OrdinalIgnoreCase) >= 0)
            return "Round";
        if (familyName?.IndexOf("Circle", StringComparison.OrdinalIgnoreCase) >= 0)
            return "Round";
        return "Rectangle";
    }

    /// <summary>
    /// Name match ignores case, so "aq_void_round" counts as loaded.
    /// </summary>
    private static bool IsFamilyLoaded(Document doc, string familyName)
    {
        return new FilteredElementCollector(doc)
            .OfClass(typeof(Family))
            .Cast<Family>()
            .Any(f => f.Name.Equals(familyName, StringComparison.OrdinalIgnoreCase));
    }
}
