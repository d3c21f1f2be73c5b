/*
 * Parameter helpers for Revit elements: string reads keyed on StorageType, writes that convert any
 * object to the storage type and log instead of throwing, copies between parameters, and shared
 * parameter creation. CreateSharedParameter chains the helpers in order. It points the application
 * at the shared parameter file and finds or creates the group, then the definition. Finally it
 * binds the definition as instance or type to the categories that accept bound parameters, inside
 * a SubTransaction, which needs a Transaction already open on the document.
 */
namespace FenbeVel
{
    using Autodesk.Revit.ApplicationServices;
    using Autodesk.Revit.Attributes;
    using Autodesk.Revit.DB;
    using Autodesk.Revit.UI;
    using System;
    using System.Collections.Generic;

    public static class AQParameterUtils
    {
        /// <summary>
        /// With asValueString, non-string parameters return Revit's formatted display text
        /// including units. Otherwise the raw value is returned: doubles in internal units and
        /// invariant culture, ElementIds as their numeric Value.
        /// </summary>
        public static string GetValue(this Parameter p, bool asValueString)
        {
            if (p == null) return string.Empty;

            if (asValueString && p.StorageType != StorageType.String)
                return p.AsValueString() ?? string.Empty;

            switch (p.StorageType)
            {
                case StorageType.None:
                    return p.AsValueString() ?? string.Empty;
                case StorageType.Integer:
                    return p.AsInteger().ToString();
                case StorageType.Double:
                    return p.AsDouble().ToString(System.Globalization.CultureInfo.InvariantCulture);
                case StorageType.String:
                    return p.AsString() ?? string.Empty;
                case StorageType.ElementId:
                    return p.AsElementId().Value.ToString();
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Null parameters, read-only parameters and null values are skipped without any message.
        /// </summary>
        public static void SetValue(this Parameter p, object value)
        {
            if (p == null || p.IsReadOnly || value == null) return;
            SetValueInternal(p, value);
        }

        /// <summary>
        /// defaultValue replaces only a null value; if both are null nothing is written.
        /// </summary>
        public static void SetValue(this Parameter p, object value, object defaultValue)
        {
            if (p == null || p.IsReadOnly) return;
            var v = value ?? defaultValue;
            if (v == null) return;
            SetValueInternal(p, v);
        }

        /// <summary>
        /// Convert.ToInt32 rounds doubles to even (2.5 becomes 2), strings are parsed in the
        /// current culture, and doubles are stored as given, in internal units. Conversion or Set
        /// failures are logged silently, and the parameter keeps its old value.
        /// </summary>
        private static void SetValueInternal(Parameter p, object value)
        {
            try
            {
                switch (p.StorageType)
                {
                    case StorageType.Integer:
                        p.Set(Convert.ToInt32(value));
                        break;
                    case StorageType.Double:
                        p.Set(Convert.ToDouble(value));
                        break;
                    case StorageType.String:
                        p.Set(Convert.ToString(value));
                        break;
                    case StorageType.ElementId:
                        long lv = Convert.ToInt64(value);
                        p.Set(new ElementId(lv));
                        break;
                    case StorageType.None:
                        break;
                }
            }
            catch (Exception ex)
            {
                AQLogger.ErrorSilent($"SetValue failed for parameter '{p.Definition?.Name}': {ex.Message}");
            }
        }

        /// <summary>
        /// Writes "-" when value is null; on numeric parameters that string fails conversion, so
        /// the failure is logged and nothing changes.
        /// </summary>
        public static void SetValueOrEmpty(this Parameter p, object value)
        {
            SetValue(p, value, "-");
        }

        /// <summary>
        /// The list starts with the pseudo-name "ElementId", then instance parameter names, then
        /// type parameter names when requested. Names are not de-duplicated. el must not be null.
        /// </summary>
        public static List<string> GetAllParameter(Element el, bool inclueTypeParameter = true)
        {
            List<string> myParameter = new List<string>();
            myParameter.Add("ElementId");
            foreach (Parameter param in el.Parameters)
            {
                string name = param?.Definition?.Name;
                if (name != null) myParameter.Add(name);
            }
            if (inclueTypeParameter)
            {
                Element elType = el.Document.GetElement(el.GetTypeId());
                if (elType != null)
                {
                    foreach (Parameter param in elType.Parameters)
                    {
                        string name = param?.Definition?.Name;
                        if (name != null) myParameter.Add(name);
                    }
                }
            }
            return myParameter;
        }

        /// <summary>
        /// Only instance parameters are listed, with no leading "ElementId" entry.
        /// </summary>
        public static List<string> GetAllParameterEditable(Element el)
        {
            List<string> myParameter = new List<string>();
            foreach (Parameter param in el.Parameters)
            {
                if (param.IsReadOnly) continue;
                myParameter.Add(param?.Definition?.Name);
            }
            return myParameter;
        }

        /// <summary>
        /// Null or empty input returns null without querying the element; when several parameters
        /// share a name, LookupParameter returns only one of them.
        /// </summary>
        public static Parameter GetParameterByName(Element el, string paramName)
        {
            if (el == null || string.IsNullOrEmpty(paramName)) return null;
            return el.LookupParameter(paramName);
        }

        public static bool HasParameter(Element el, string paramName)
        {
            return GetParameterByName(el, paramName) != null;
        }

        /// <summary>
        /// Returns true only when the target was actually written, so equal values return false and
        /// callers can count changes. Storage types must match exactly, and doubles within 1e-9
        /// count as equal.
        /// </summary>
        public static bool CopyParameter(Parameter source, Parameter target)
        {
            if (source == null || target == null) return false;
            if (target.IsReadOnly) return false;
            if (source.StorageType != target.StorageType) return false;
            try
            {
                switch (source.StorageType)
                {
                    case StorageType.Integer:
                        int iv = source.AsInteger();
                        if (!target.HasValue || target.AsInteger() != iv) { target.Set(iv); return true; }
                        break;
                    case StorageType.Double:
                        double dv = source.AsDouble();
                        if (!target.HasValue || Math.Abs(target.AsDouble() - dv) > 1e-9) { target.Set(dv); return true; }
                        break;
                    case StorageType.String:
                        // A null source string is treated as empty, so a target holding null is
                        // overwritten with an empty string.
                        string sv = source.AsString() ?? string.Empty;
                        if (target.AsString() != sv) { target.Set(sv); return true; }
                        break;
                    case StorageType.ElementId:
                        ElementId eiv = source.AsElementId();
                        if (target.AsElementId() != eiv) { target.Set(eiv); return true; }
                        break;
                }
            }
            catch (Exception ex)
            {
                AQLogger.ErrorSilent($"CopyParameter failed: {ex.Message}");
            }
            return false;
        }

        /// <summary>
        /// Falls back to the raw TypeId when no spec label can be found, for example for a non-spec
        /// ForgeTypeId.
        /// </summary>
        public static string GetDataTypeLabel(ForgeTypeId dataType)
        {
            if (dataType == null) return string.Empty;
            try { return LabelUtils.GetLabelForSpec(dataType); }
            catch { return dataType.TypeId ?? string.Empty; }
        }

        /// <summary>
        /// Needs at least two colons and returns the trimmed second and third fields, ignoring the
        /// first and anything after the third. For example, "A: Width : 300" gives ["Width",
        /// "300"], and "x:y" gives an empty array.
        /// </summary>
        public static string[] SplitStringValue(string s)
        {
            if (string.IsNullOrEmpty(s)) return Array.Empty<string>();
            var parts = s.Split(':');
            if (parts.Length < 3) return Array.Empty<string>();
            string name = parts[1].Trim();
            string value = parts[2].Trim();
            return new[] { name, value };
        }

        #region Shared Parameters with DefinitionFile

        /// <summary>
        /// Logs an error and stops if the file or group cannot be obtained. No transaction is
        /// started here, so the caller must already have one open for the binding step.
        /// </summary>
        public static void CreateSharedParameter(
            Document doc, Application app, string sharedParamsPath, string sharedParamsGroup,
            string nameOfParameter, ForgeTypeId defType, ForgeTypeId displayGroup, string description,
            List<Category> categories, bool isInstanceParameter = true, bool visible = true,
            bool userModifiable = true)
        {
            #region Set Shared Parameters

            DefinitionFile sharedParametersFile = GetSharedParamsFile(app, sharedParamsPath);
            if (sharedParametersFile == null)
            {
                AQLogger.Error("Error getting the shared parameter file.");
                return;
            }

            DefinitionGroup sharedParamsGroup_ = GetOrCreateSharedParamsGroup(sharedParametersFile, sharedParamsGroup);
            if (sharedParamsGroup_ == null)
            {
                AQLogger.Error("Error getting the shared parameter group.");
                return;
            }

            Autodesk.Revit.DB.Definition parameterDefinition = GetOrCreateSharedParamsDefinition(
                sharedParamsGroup_, nameOfParameter, defType, description, visible,
                userModifiable);

            #endregion

            if (isInstanceParameter)
            {
                CreateInstanceBindingParameter(doc, categories, parameterDefinition, displayGroup);
            }
            else
            {
                CreateTypeBindingParameter(doc, categories, parameterDefinition, displayGroup);
            }
        }

        public static DefinitionFile GetSharedParamsFile(Application app, string sharedParamsPath)
        {
            if (string.IsNullOrEmpty(sharedParamsPath))
            {
                AQLogger.Error("No shared params file selected.");
                return null;
            }

            // Changes the session's shared parameter file setting, which stays in effect after
            // this call and is what SharedParamGUID later reads.
            app.SharedParametersFilename = sharedParamsPath;

            try
            {
                return app.OpenSharedParameterFile();
            }
            catch (Exception ex)
            {
                AQLogger.Error("Can't open shared params file.", ex);
                return null;
            }
        }

        /// <summary>
        /// A missing group is created in the file; a failed creation is logged silently and returns
        /// null.
        /// </summary>
        public static DefinitionGroup GetOrCreateSharedParamsGroup(DefinitionFile sharedParametersFile,
            string groupName)
        {
            DefinitionGroup group = sharedParametersFile.Groups[groupName];
            if (group == null)
            {
                try
                {
                    group = sharedParametersFile.Groups.Create(groupName);
                }
                catch (Exception ex)
                {
                    AQLogger.ErrorSilent($"GetOrCreateSharedParamsGroup '{groupName}' failed.", ex);
                    group = null;
                }
            }

            return group;
        }

        /// <summary>
        /// An existing definition is returned unchanged, so description, visibility and editability
        /// apply only when the definition is newly created.
        /// </summary>
        public static Autodesk.Revit.DB.Definition GetOrCreateSharedParamsDefinition(DefinitionGroup defGroup,
            string nameOfParameter, ForgeTypeId defType, string description,
            bool visible = true, bool userModifiable = true)
        {
            Autodesk.Revit.DB.Definition paramDef = defGroup.Definitions[nameOfParameter];
            if (paramDef == null)
            {
                try
                {
                    ExternalDefinitionCreationOptions defOptions =
                        new ExternalDefinitionCreationOptions(nameOfParameter, defType);
                    defOptions.Visible = visible;
                    defOptions.UserModifiable = userModifiable;
                    defOptions.Description = description;
                    paramDef = defGroup.Definitions.Create(defOptions);
                }
                catch (Exception ex)
                {
                    AQLogger.ErrorSilent($"GetOrCreateSharedParamsDefinition '{nameOfParameter}' failed.", ex);
                    paramDef = null;
                }
            }

            return paramDef;
        }

        #endregion

        /// <summary>
        /// Reads whichever shared parameter file is currently set. A missing group, a missing
        /// definition or a non-external definition all yield Guid.Empty, which callers must treat
        /// as not found.
        /// </summary>
        public static Guid SharedParamGUID(Application app, string defGroup, string defName)
        {
            try
            {
                Autodesk.Revit.DB.Definition def =
                    app.OpenSharedParameterFile().Groups[defGroup].Definitions[defName];
                return (def as ExternalDefinition)?.GUID ?? Guid.Empty;
            }
            catch (Exception ex)
            {
                AQLogger.ErrorSilent($"SharedParamGUID '{defGroup}/{defName}' failed.", ex);
                return Guid.Empty;
            }
        }

        public static void CreateInstanceBindingParameter(
            Document doc, List<Category> categories, Autodesk.Revit.DB.Definition paramDef,
            ForgeTypeId displayGroup)
            => CreateBindingParameterInternal(doc, categories, paramDef, displayGroup, isInstance: true);

        public static void CreateTypeBindingParameter(
            Document doc, List<Category> categories, Autodesk.Revit.DB.Definition paramDef,
            ForgeTypeId displayGroup)
            => CreateBindingParameterInternal(doc, categories, paramDef, displayGroup, isInstance: false);

        /// <summary>
        /// Categories that do not allow bound parameters are dropped without notice. A failure
        /// rolls back only this subtransaction and leaves the outer transaction open.
        /// </summary>
        private static void CreateBindingParameterInternal(
            Document doc, List<Category> categories, Autodesk.Revit.DB.Definition paramDef,
            ForgeTypeId displayGroup, bool isInstance)
        {
            var catSet = doc.Application.Create.NewCategorySet();
            foreach (Category cat in categories)
                if (cat.AllowsBoundParameters)
                    catSet.Insert(cat);

            using (var sub = new SubTransaction(doc))
            {
                sub.Start();
                try
                {
                    Binding binding = isInstance
                        ? doc.Application.Create.NewInstanceBinding(catSet)
                        : doc.Application.Create.NewTypeBinding(catSet);
                    // The bool result of Insert is discarded, so the subtransaction commits
                    // whether or not the binding was added.
                    _ = doc.ParameterBindings.Insert(paramDef, binding, displayGroup);
                    sub.Commit();
                }
                catch (Exception ex)
                {
                    AQLogger.Error($"Create{(isInstance ? "Instance" : "Type")}Binding failed.", ex);
                    sub.RollBack();
                }
            }
        }
    }
}
