using Autodesk.Revit.DB;

namespace FenbeVel;

/// <summary>
/// Loads the roof-truss families shipped in the asset folder: every "AQ_RoofTruss*.rfa" there
/// that the document does not hold yet.
/// </summary>
public static class RoofTrussFamilyAssetManager
{
    public const string FamilyPrefix = "AQ_RoofTruss";

    /// <summary>
    /// Returns how many families were newly loaded; a missing folder gives 0 and families already
    /// in the document are skipped.
    /// </summary>
    public static int LoadDefaultFamilies(Document doc)
    {
        if (doc is null)
            throw new ArgumentNullException(nameof(doc));

        var folder = DCQConstraint.Instance.FamilyFolder;
        if (!Directory.Exists(folder))
            return 0;

        var loaded = 0;
        foreach (var path in Directory.GetFiles(folder, FamilyPrefix + "*.rfa"))
        {
            var familyName = Path.GetFileNameWithoutExtension(path);
            if (new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>()
                    .Any(f => f.Name.Equals(familyName, StringComparison.OrdinalIgnoreCase)))
                continue;

            // Each family loads in its own transaction (the caller has none open), so one failed
            // load does not undo the others.
            var ok = false;
            AQTransactionUtils.RunSuppressWarnings(doc, "FenbeVel - Load " + familyName, () => ok = doc.LoadFamily(path));
            if (ok)
                loaded++;
        }
        return loaded;
    }
}
