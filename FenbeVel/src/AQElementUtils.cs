using Autodesk.Revit.DB;

namespace FenbeVel;

/// <summary>
/// Pure Revit-element utilities: category, family, type, id, and parameter
/// helpers.
/// </summary>
public static class AQElementUtils
{
    /// <summary>
    /// Gets the category name of the element.
    /// </summary>
    public static string GetCategoryName(Element element)
    {
        return element?.Category?.Name ?? string.Empty;
    }

    /// <summary>
    /// Gets the family name of the element.
    /// </summary>
    public static string GetFamilyName(Element element)
    {
        // Only family instances report a family name; system elements such as walls return an
        // empty string.
        if (element is FamilyInstance fi)
        {
            return fi.Symbol?.Family?.Name ?? string.Empty;
        }
        return string.Empty;
    }

    /// <summary>
    /// Gets the type name of the element.
    /// </summary>
    public static string GetTypeName(Element element)
    {
        if (element == null)
            return string.Empty;

        try
        {
            var typeId = element.GetTypeId();
            // Any exception while reading the type is turned into an empty name.
            var type = element.Document.GetElement(typeId);
            return type?.Name ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Gets the integer ID value of the element.
    /// </summary>
    public static long GetIdValue(Element element)
    {
        // -1 marks a null element or id; it is never the value of a real element id here.
        return element?.Id?.Value ?? -1;
    }

    /// <summary>
    /// Gets the MARK parameter value of the element.
    /// </summary>
    public static string GetMark(Element element)
    {
        if (element == null)
            return string.Empty;

        var param = element.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
        return param?.AsString() ?? string.Empty;
    }

    /// <summary>
    /// Sets the MARK parameter value of the element.
    /// </summary>
    public static bool SetMark(Element element, string mark)
    {
        if (element == null)
            return false;

        var param = element.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
        if (param == null || param.IsReadOnly)
            return false;

        try
        {
            // The caller must have an open transaction; when Set throws, the error is logged and
            // false is returned.
            param.Set(mark);
            return true;
        }
        catch (Exception ex)
        {
            AQLogger.ErrorSilent($"SetMark failed for element {element.Id.Value}: {ex.Message}", null);
            return false;
        }
    }

    /// <summary>
    /// Gets the MARK of the element, setting it to the default if empty.
    /// </summary>
    public static string GetOrCreateMark(Element element, string defaultMark)
    {
        var mark = GetMark(element);
        if (!string.IsNullOrEmpty(mark))
            return mark;

        // The return value of SetMark is ignored, so the default is returned even when it could
        // not be written, for example when the parameter is read-only.
        SetMark(element, defaultMark);
        return defaultMark;
    }

    /// <summary>
    /// Gets the COMMENTS parameter value of the element.
    /// </summary>
    public static string GetComments(Element element)
    {
        if (element == null)
            return string.Empty;

        var param = element.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
        return param?.AsString() ?? string.Empty;
    }

    /// <summary>
    /// Sets the COMMENTS parameter value of the element.
    /// </summary>
    public static bool SetComments(Element element, string comments)
    {
        if (element == null)
            return false;

        var param = element.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
        if (param == null || param.IsReadOnly)
            return false;

        try
        {
            // Unlike SetMark, a failure here is swallowed without logging.
            param.Set(comments);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Gets the element type (ElementType) of an element.
    /// </summary>
    public static Element? GetElementType(Element element)
    {
        if (element == null)
            return null;

        var typeId = element.GetTypeId();
        // Elements with no type return null rather than looking up an invalid id.
        if (typeId != ElementId.InvalidElementId)
        {
            return element.Document.GetElement(typeId);
        }

        return null;
    }

    /// <summary>
    /// Checks if an element is an instance (not a type).
    /// </summary>
    public static bool IsInstance(Element element)
    {
        return element != null && !(element is ElementType);
    }

    /// <summary>
    /// Gets the workset name of an element. Returns empty string if the
    /// document isn't workshared or the workset can't be read.
    /// </summary>
    public static string GetWorksetName(Element element)
    {
        if (element == null)
            return string.Empty;

        try
        {
            var doc = element.Document;
            if (!doc.IsWorkshared)
                return string.Empty;

            var worksetId = element.WorksetId;
            var ws = doc.GetWorksetTable().GetWorkset(worksetId);
            // The lookup is cast to WorksetPreview, and any other result yields an empty name
            // instead of an exception.
            return (ws as WorksetPreview)?.Name ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }
}
