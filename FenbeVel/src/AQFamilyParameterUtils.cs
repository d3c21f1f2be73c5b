using Autodesk.Revit.DB;

namespace FenbeVel;

/// <summary>
/// Utility class for FamilyManager and FamilyParameter operations.
/// </summary>
public static class AQFamilyParameterUtils
{
    /// <summary>
    /// Gets the current value string for a family parameter on a specific FamilyType via <paramref name="t"/>.
    /// Uses <c>t.AsValueString(fp)</c> first and falls back to raw per-StorageType reads.
    /// </summary>
    public static string GetFamilyParamValueString(FamilyType t, FamilyParameter fp)
    {
        // A null type or parameter yields an empty string rather than throwing, so callers can
        // display the result directly.
        if (fp == null || t == null)
            return string.Empty;

        var valueString = string.Empty;
        try
        {
            // The formatted value is preferred because it carries display units; any exception
            // here is swallowed and the storage-type reads below take over.
            valueString = t.AsValueString(fp) ?? string.Empty;
        }
        catch
        {
            // Fall through to storage-specific reads.
        }

        switch (fp.StorageType)
        {
            case StorageType.Double:
                // Doubles fall back to the raw number only when no formatted text came back,
                // written with the invariant culture so the decimal separator does not depend on
                // the user's locale.
                if (string.IsNullOrEmpty(valueString))
                {
                    try
                    {
                        double? val = t.AsDouble(fp);
                        if (val.HasValue)
                            valueString = val.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    }
                    catch { }
                }
                break;

            // Like the double case, element ids fall back to the raw id only when no formatted
            // text came back.
            case StorageType.ElementId:
                try
                {
                    var id = t.AsElementId(fp);
                    if (string.IsNullOrEmpty(valueString))
                        valueString = id?.ToString() ?? string.Empty;
                }
                catch { }
                break;

            // Integers and strings overwrite the formatted text when their read succeeds, so the
            // formatted value survives only for doubles, element ids and any other storage type.
            case StorageType.Integer:
                try
                {
                    int? val = t.AsInteger(fp);
                    if (val.HasValue)
                        valueString = val.Value.ToString();
                }
                catch { }
                break;

            case StorageType.String:
                try
                {
                    valueString = t.AsString(fp) ?? string.Empty;
                }
                catch { }
                break;
        }

        return valueString;
    }

    /// <summary>
    /// Gets all family parameters from a FamilyManager as a list.
    /// </summary>
    /// <param name="familyManager">The family manager</param>
    /// <returns>List of all family parameters, or empty list if familyManager is null</returns>
    public static IList<FamilyParameter> GetAllFamilyParameters(FamilyManager familyManager)
    {
        if (familyManager == null)
            return new List<FamilyParameter>();

        // Returns the manager's own list rather than a copy; only the null case builds a new one.
        return familyManager.GetParameters();
    }

    /// <summary>
    /// Checks if a family parameter has a formula.
    /// </summary>
    /// <param name="fp">The family parameter</param>
    /// <returns>True if the parameter has a non-empty formula, false otherwise</returns>
    public static bool HasFormula(FamilyParameter fp)
    {
        if (fp == null)
            return false;

        try
        {
            // Reading the formula can throw for some parameters, and that case is reported as
            // having no formula.
            return !string.IsNullOrEmpty(fp.Formula);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Gets the data type (ForgeTypeId) of a family parameter.
    /// </summary>
    /// <param name="fp">The family parameter</param>
    /// <returns>The ForgeTypeId representing the data type, or null if unavailable</returns>
    public static ForgeTypeId? GetParameterDataType(FamilyParameter fp)
    {
        if (fp?.Definition == null)
            return null;

        try
        {
            return fp.Definition.GetDataType();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Checks if a family parameter is an instance parameter (vs type parameter).
    /// </summary>
    /// <param name="fp">The family parameter</param>
    /// <returns>True if the parameter is an instance parameter, false otherwise</returns>
    public static bool IsInstance(FamilyParameter fp)
    {
        if (fp == null)
            return false;

        return fp.IsInstance;
    }

    /// <summary>
    /// Checks if a family parameter is a shared parameter.
    /// </summary>
    /// <param name="fp">The family parameter</param>
    /// <returns>True if the parameter is a shared parameter, false otherwise</returns>
    public static bool IsShared(FamilyParameter fp)
    {
        if (fp == null)
            return false;

        return fp.IsShared;
    }
}
