/*
 * Manages Revit shared parameters at two levels: the shared parameter text file and a project's
 * parameter bindings. Fixed label tables map UI names to data-type and parameter-group ids. Some
 * helpers edit or search the file's text and bytes directly; others go through the DefinitionFile
 * that Revit opens. EnsureDefinitionWithGuid runs a fixed sequence: validate input, probe write
 * access, open the file, look up the GUID, reject a name clash, convert the file to UTF-16 LE and
 * reopen it, then create the definition. GetProjectParameters turns each element binding into a
 * ProjectParameterInfo row, and BindToProject passes binding work to AQSharedParameterProvisioner.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Application = Autodesk.Revit.ApplicationServices.Application;

namespace FenbeVel
{
    /// <summary>
    /// Helpers for working with Revit Shared Parameter (.txt) definition files.
    /// </summary>
    public static class AQSharedParameterUtils
    {
        /// <summary>
        /// Returns Revit's localized label for the spec. If LabelUtils throws, it strips the
        /// "autodesk.spec.meas:" prefix and cuts at the first '-'. For example,
        /// "autodesk.spec.meas:force-1.0.0" becomes "force". TypeIds in other namespaces keep their
        /// prefix.
        /// </summary>
        public static string GetDataTypeLabel(ExternalDefinition def)
        {
            try
            {
                return LabelUtils.GetLabelForSpec(def.GetDataType());
            }
            catch
            {
                return def.GetDataType().TypeId.Replace("autodesk.spec.meas:", "").Split('-')[0];
            }
        }
        /// <summary>
        /// Returns an empty string, never null, when the definition or its data type is null.
        /// </summary>
        public static string GetDataTypeId(ExternalDefinition def)
        {
            return def?.GetDataType()?.TypeId ?? string.Empty;
        }
        /// <summary>
        /// Removes the version suffix (-1.0.0, -1.4.7, etc.) from a Revit data type TypeId.
        /// Example: autodesk.spec.aec:tag-1.0.0 → autodesk.spec.aec:tag
        /// </summary>
        public static string SpecIdWithoutVersion(string typeId)
        {
            // The pattern only matches at the end of the string: a '-' followed by one or more
            // dot-separated digit groups. So "x-3" becomes "x", while an id with no such suffix
            // comes back unchanged.
            if (string.IsNullOrEmpty(typeId)) return string.Empty;
            // Remove -X.X.X version suffix
            return System.Text.RegularExpressions.Regex.Replace(typeId, @"-\d+(\.\d+)*$", "");
        }
        /// <summary>
        /// Matching is exact and case-sensitive against the labels in CommonDataTypes. A null,
        /// unknown or differently cased label falls to Text.
        /// </summary>
        public static ForgeTypeId DataTypeToForgeTypeId(string dataType)
        {
            switch (dataType)
            {
                case "Text": return SpecTypeId.String.Text;
                case "Number": return SpecTypeId.Number;
                case "Integer": return SpecTypeId.Int.Integer;
                case "Length": return SpecTypeId.Length;
                case "Area": return SpecTypeId.Area;
                case "Volume": return SpecTypeId.Volume;
                case "Yes/No": return SpecTypeId.Boolean.YesNo;
                case "URL": return SpecTypeId.String.Url;
                case "Material": return SpecTypeId.Reference.Material;
                case "Angle": return SpecTypeId.Angle;
                case "Force": return SpecTypeId.Force;
                case "Mass": return SpecTypeId.Mass;
                default: return SpecTypeId.String.Text;
            }
        }
        /// <summary>
        /// Names match CommonGroupNames. "Data" has no case of its own, so it reaches the default
        /// together with null and unknown names.
        /// </summary>
        public static ForgeTypeId GroupNameToGroupTypeId(string groupName)
        {
            // Parameter Grouping (BuiltInParameterGroup / PG_*) — NOT category.
            switch (groupName)
            {
                case "Text": return GroupTypeId.Text;
                case "IdentityData": return GroupTypeId.IdentityData;
                case "Geometry": return GroupTypeId.Geometry;
                case "Constraints": return GroupTypeId.Constraints;
                case "Phasing": return GroupTypeId.Phasing;
                case "Mechanical": return GroupTypeId.Mechanical;
                case "Electrical": return GroupTypeId.Electrical;
                case "Plumbing": return GroupTypeId.Plumbing;
                case "StructuralAnalysis": return GroupTypeId.StructuralAnalysis;
                case "FireProtection": return GroupTypeId.FireProtection;
                case "Materials": return GroupTypeId.Materials;
                case "Graphics": return GroupTypeId.Graphics;
                case "EnergyAnalysis": return GroupTypeId.EnergyAnalysis;
                case "GreenBuilding": return GroupTypeId.GreenBuilding;
                case "RebarSystemLayers": return GroupTypeId.RebarSystemLayers;
                case "General": return GroupTypeId.General;
                default: return GroupTypeId.Data; // "Data" tab BuiltInParameterGroup
            }
        }
        // ── File Operations ──────────────────────────────────────────────────

        public static void DeleteDefinitions(string spFilePath, IEnumerable<Guid> guidsToRemove)
        {
            // A blank path or a missing file makes the call a no-op, with no error.
            if (string.IsNullOrEmpty(spFilePath) || !File.Exists(spFilePath))
                return;

            // Guid.ToString gives the hyphenated form without braces. The set ignores case, so
            // uppercase GUIDs in the file's second column still match.
            var toRemove = new HashSet<string>(
                guidsToRemove.Select(g => g.ToString()),
                StringComparer.OrdinalIgnoreCase);

            // The whole file is loaded as lines and is written back in full when anything is
            // removed.
            var lines = File.ReadAllLines(spFilePath, System.Text.Encoding.UTF8).ToList();
            bool changed = false;
            // Walks backwards so each RemoveAt only shifts lines that have already been visited.
            for (int i = lines.Count - 1; i >= 0; i--)
            {
                var line = lines[i];
                // Only PARAM rows are candidates, and their second tab-separated field is the
                // GUID. Other rows, including group rows, are never removed.
                if (!line.StartsWith("PARAM\t"))
                    continue;

                var parts = line.Split('\t');
                if (parts.Length > 1 && toRemove.Contains(parts[1]))
                {
                    lines.RemoveAt(i);
                    changed = true;
                }
            }

            // An unchanged file is left untouched on disk.
            if (changed)
                File.WriteAllLines(spFilePath, lines, System.Text.Encoding.UTF8);
        }

        // ── Helper: add definition to existing DefinitionFile ────────────────

        public static ExternalDefinition AddDefinitionToGroup(
            DefinitionFile defFile,
            string groupName,
            string paramName,
            string dataTypeLabel)
        {
            // Any exception, from group lookup, group creation or definition creation, becomes
            // null. Callers therefore cannot tell which step failed.
            try
            {
                var group = defFile.Groups.get_Item(groupName);
                if (group == null)
                    group = defFile.Groups.Create(groupName);


                // Only the labels known to DataTypeToForgeTypeId work here. A raw TypeId falls
                // back to Text. No GUID is set on the options.
                var forgeType = DataTypeToForgeTypeId(dataTypeLabel);

                var opts = new ExternalDefinitionCreationOptions(paramName, forgeType);
                return group.Definitions.Create(opts) as ExternalDefinition;
            }
            catch { return null; }
        }

        /// <summary>
        /// True if the file's text contains this GUID (Revit may quote or reformat GUIDs).
        /// </summary>
        public static bool TryFindGuidInSpFile(string spFilePath, Guid guid)
        {
            // Returns false for an empty GUID or a missing file without reading anything.
            if (guid == Guid.Empty || string.IsNullOrWhiteSpace(spFilePath) || !File.Exists(spFilePath))
                return false;

            string guidStr = guid.ToString();
            byte[] raw = File.ReadAllBytes(spFilePath);
            // Searches the raw bytes for the all-lowercase and all-uppercase GUID, as single-byte
            // and as UTF-16 LE text. This covers both encodings without decoding, but a GUID
            // written in mixed case slips past this pass.
            if (ContainsAsciiIgnoreCase(raw, guidStr) || ContainsUtf16LeIgnoreCase(raw, guidStr))
                return true;

            // The fallback pass decodes with the BOM-detected encoding. It compares the second
            // field of each PARAM line, after trimming spaces and braces, ignoring case.
            foreach (var line in File.ReadLines(spFilePath, DetectTextEncoding(spFilePath)))
            {
                if (!line.StartsWith("PARAM\t", StringComparison.Ordinal))
                    continue;
                var parts = line.Split('\t');
                if (parts.Length >= 2)
                {
                    string idPart = parts[1].Trim().Trim('{', '}');
                    if (string.Equals(idPart, guidStr, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Detects the text encoding from the byte-order mark; defaults to UTF-8.
        /// </summary>
        private static Encoding DetectTextEncoding(string path)
        {
            // Reads at most four bytes, but only the first two or three decide the result.
            byte[] preamble = new byte[4];
            using (var fs = File.OpenRead(path))
            {
                int n = fs.Read(preamble, 0, 4);
                // Checks FF FE first, so any file starting with those bytes, including a UTF-32 LE
                // one, is read as UTF-16 LE. A file without a BOM is treated as UTF-8.
                if (n >= 2 && preamble[0] == 0xFF && preamble[1] == 0xFE)
                    return Encoding.Unicode;
                if (n >= 2 && preamble[0] == 0xFE && preamble[1] == 0xFF)
                    return Encoding.BigEndianUnicode;
                if (n >= 3 && preamble[0] == 0xEF && preamble[1] == 0xBB && preamble[2] == 0xBF)
                    return new UTF8Encoding(encoderShouldEmitUTF8Identifier: true);
            }

            return Encoding.UTF8;
        }

        /// <summary>
        /// Returns true only when the file was actually rewritten. EnsureDefinitionWithGuid relies
        /// on that to reopen the DefinitionFile. Files with an FF FE BOM, or that look like
        /// BOM-less UTF-16 LE, are left alone.
        /// </summary>
        private static bool RewriteUtf8SpFileAsUtf16Le(string path)
        {
            byte[] raw = File.ReadAllBytes(path);
            if (raw.Length >= 2 && raw[0] == 0xFF && raw[1] == 0xFE)
                return false;
            if (LooksLikeUtf16Le(raw))
                return false;

            // GetString keeps a leading BOM as U+FEFF. Removing it prevents a second BOM, because
            // WriteAllText with Encoding.Unicode emits its own preamble. A big-endian file is
            // decoded correctly and comes out little-endian.
            string text = DetectTextEncoding(path).GetString(raw);
            if (text.StartsWith("\uFEFF", StringComparison.Ordinal))
                text = text.Substring(1);

            File.WriteAllText(path, text, Encoding.Unicode);
            return true;
        }

        /// <summary>
        /// Mostly-ASCII UTF-16 LE text has a zero high byte at every odd offset. For a 200-byte
        /// sample there are 100 odd offsets, and more than 33 zeros (200/6) counts as UTF-16. An
        /// empty array gives 0 &gt; 0, so false.
        /// </summary>
        private static bool LooksLikeUtf16Le(byte[] raw)
        {
            int n = Math.Min(raw.Length, 200);
            int zeros = 0;
            for (int i = 1; i < n; i += 2)
            {
                if (raw[i] == 0)
                    zeros++;
            }

            return zeros > n / 6;
        }

        private static bool ContainsAsciiIgnoreCase(byte[] raw, string ascii)
        {
            // Case conversion only affects the GUID's hex letters a–f. Each variant is one byte
            // per character.
            byte[] lower = Encoding.ASCII.GetBytes(ascii.ToLowerInvariant());
            byte[] upper = Encoding.ASCII.GetBytes(ascii.ToUpperInvariant());
            return IndexOf(raw, lower) >= 0 || IndexOf(raw, upper) >= 0;
        }

        private static bool ContainsUtf16LeIgnoreCase(byte[] raw, string ascii)
        {
            // Encoding.Unicode.GetBytes emits two bytes per character, low byte first and with no
            // BOM. For example, 'a' becomes 61 00, which matches UTF-16 LE file content.
            byte[] lower = Encoding.Unicode.GetBytes(ascii.ToLowerInvariant());
            byte[] upper = Encoding.Unicode.GetBytes(ascii.ToUpperInvariant());
            return IndexOf(raw, lower) >= 0 || IndexOf(raw, upper) >= 0;
        }

        /// <summary>
        /// A plain byte-by-byte scan that returns the first match offset. It returns -1 for an
        /// empty needle or one longer than the haystack.
        /// </summary>
        private static int IndexOf(byte[] hay, byte[] needle)
        {
            if (needle.Length == 0 || hay.Length < needle.Length)
                return -1;

            for (int i = 0; i <= hay.Length - needle.Length; i++)
            {
                int j = 0;
                while (j < needle.Length && hay[i + j] == needle[j])
                    j++;
                if (j == needle.Length)
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Finds an existing <see cref="ExternalDefinition"/> by GUID in the active Shared Parameter file.
        /// Does not create or modify the file or project.
        /// </summary>
        public static ExternalDefinition FindDefinitionByGuid(Application app, Guid guid)
        {
            // Revit errors while opening the file become null. A null DefinitionFile is handled by
            // the private overload, which also returns null.
            if (app == null || guid == Guid.Empty)
                return null;
            DefinitionFile defFile;
            try
            {
                defFile = app.OpenSharedParameterFile();
            }
            catch
            {
                return null;
            }

            return FindDefinitionByGuid(defFile, guid);
        }

        /// <summary>
        /// Reopens the Shared Parameter file and finds a definition by GUID.
        /// Use after the user edits the file in Revit (e.g. Manage → Shared Parameters → Edit).
        /// </summary>
        public static ExternalDefinition ReloadAndFindByGuid(Application app, Guid guid)
        {
            if (app == null || guid == Guid.Empty)
                return null;

            // Without a configured path there is nothing to reload, so it returns null.
            string path = app.SharedParametersFilename;
            if (string.IsNullOrWhiteSpace(path))
                return null;

            // Setting the same path again makes Revit reload the file from disk.
            app.SharedParametersFilename = path;

            return FindDefinitionByGuid(app, guid);
        }

        /// <summary>
        /// Creates the GUID definition in the active Shared Parameter file when it is missing.
        /// </summary>
        public static EnsureDefinitionResult EnsureDefinitionWithGuid(
            Application app,
            Guid guid,
            string parameterName,
            string dataTypeLabelOrTypeId,
            string groupName)
        {
            // Each precondition failure comes back as a Fail result with a message instead of an
            // exception.
            if (app == null)
                return EnsureDefinitionResult.Fail("Revit application is null.");
            if (guid == Guid.Empty)
                return EnsureDefinitionResult.Fail("GUID is empty.");
            if (string.IsNullOrWhiteSpace(parameterName))
                return EnsureDefinitionResult.Fail("Parameter name is empty.");

            string spPath = app.SharedParametersFilename;
            if (string.IsNullOrWhiteSpace(spPath))
                return EnsureDefinitionResult.Fail("No active Shared Parameter file is set in Revit.");

            if (!File.Exists(spPath))
                return EnsureDefinitionResult.Fail($"Active Shared Parameter file does not exist: {spPath}");

            try
            {
                // Opens and immediately closes the file in read-write mode as a write probe.
                // FileShare.ReadWrite lets the probe succeed while others hold the file. Only
                // access denied stops the operation.
                using (new FileStream(spPath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
                {
                }
            }
            catch (UnauthorizedAccessException)
            {
                return EnsureDefinitionResult.Fail(
                    $"Cannot write to Shared Parameter file (access denied): {spPath}");
            }
            catch
            {
                // Ignore probe failures; OpenSharedParameterFile may still work.
            }

            DefinitionFile defFile;
            try
            {
                defFile = app.OpenSharedParameterFile();
            }
            catch (Exception ex)
            {
                return EnsureDefinitionResult.Fail($"Could not open Shared Parameter file: {ex.Message}");
            }

            if (defFile == null)
                return EnsureDefinitionResult.Fail($"Could not open Shared Parameter file: {spPath}");

            // A GUID that is already present returns success without touching the file, even when
            // its name or data type differs. The message then reports both names.
            var existing = FindDefinitionByGuid(defFile, guid);
            if (existing != null)
            {
                string existingMsg = string.Equals(existing.Name, parameterName, StringComparison.Ordinal)
                    ? $"Shared Parameter '{parameterName}' already exists."
                    : $"GUID already exists as '{existing.Name}' (JSON name '{parameterName}').";
                return EnsureDefinitionResult.Ok(existing, foundExisting: true, created: false, existingMsg);
            }

            // The name is trimmed, and clashes are checked in every group, ignoring case. A
            // same-named definition with another GUID is rejected rather than duplicated.
            string name = parameterName.Trim();
            foreach (DefinitionGroup g in defFile.Groups)
            {
                foreach (Definition d in g.Definitions)
                {
                    if (d is ExternalDefinition ext
                        && string.Equals(ext.Name, name, StringComparison.OrdinalIgnoreCase)
                        && ext.GUID != guid)
                    {
                        return EnsureDefinitionResult.Fail(
                            $"Name '{name}' already exists with a different GUID ({ext.GUID}).");
                    }
                }
            }

            // The file is converted before anything is added, and the DefinitionFile is reopened.
            // Group lookup and creation then work on the rewritten file.
            if (RewriteUtf8SpFileAsUtf16Le(spPath))
            {
                try
                {
                    defFile = app.OpenSharedParameterFile();
                }
                catch (Exception ex)
                {
                    return EnsureDefinitionResult.Fail($"Could not reopen Shared Parameter file after encoding fix: {ex.Message}");
                }

                if (defFile == null)
                    return EnsureDefinitionResult.Fail($"Could not reopen Shared Parameter file: {spPath}");
            }

            // This is a group inside the shared parameter file, not a GroupTypeId. A blank name
            // becomes "Data".
            string group = string.IsNullOrWhiteSpace(groupName) ? "Data" : groupName.Trim();
            DefinitionGroup defGroup;
            try
            {
                defGroup = defFile.Groups.get_Item(group) ?? defFile.Groups.Create(group);
            }
            catch (Exception ex)
            {
                return EnsureDefinitionResult.Fail($"Could not create Shared Parameter group '{group}': {ex.Message}");
            }

            try
            {
                // Setting GUID keeps the caller's identity on the new definition. The data type
                // accepts either a TypeId or a label.
                var opts = new ExternalDefinitionCreationOptions(name, ResolveDataType(dataTypeLabelOrTypeId))
                {
                    GUID = guid
                };
                var createdDef = defGroup.Definitions.Create(opts) as ExternalDefinition;
                if (createdDef == null)
                    return EnsureDefinitionResult.Fail($"Could not create Shared Parameter '{name}'.");

                return EnsureDefinitionResult.Ok(
                    createdDef,
                    foundExisting: false,
                    created: true,
                    $"Created Shared Parameter '{name}' with GUID {guid}.");
            }
            catch (Exception ex)
            {
                return EnsureDefinitionResult.Fail($"Could not create Shared Parameter '{name}': {ex.Message}");
            }
        }

        /// <summary>
        /// Scans every group in order and returns the first external definition with the GUID, or
        /// null.
        /// </summary>
        private static ExternalDefinition FindDefinitionByGuid(DefinitionFile defFile, Guid guid)
        {
            if (defFile == null || guid == Guid.Empty)
                return null;

            foreach (DefinitionGroup defGroup in defFile.Groups)
            {
                foreach (Definition def in defGroup.Definitions)
                {
                    if (def is ExternalDefinition external && external.GUID == guid)
                        return external;
                }
            }

            return null;
        }

        /// <summary>
        /// Strings that look like TypeIds are passed to ForgeTypeId directly, for example
        /// "autodesk.spec.aec:length-2.0.0". Other strings are mapped as labels, so "Length" gives
        /// SpecTypeId.Length. If construction throws, the value falls through to the label map,
        /// which yields Text for anything unknown. A blank value yields Text.
        /// </summary>
        private static ForgeTypeId ResolveDataType(string dataTypeLabelOrTypeId)
        {
            if (!string.IsNullOrWhiteSpace(dataTypeLabelOrTypeId))
            {
                string value = dataTypeLabelOrTypeId.Trim();

                if (value.StartsWith("autodesk.spec", StringComparison.OrdinalIgnoreCase) || value.Contains(':'))
                {
                    try { return new ForgeTypeId(value); }
                    catch { }
                }

                return DataTypeToForgeTypeId(value);
            }

            return SpecTypeId.String.Text;
        }

        // ── Project Parameter Inspection ─────────────────────────────────────

        public static List<ProjectParameterInfo> GetProjectParameters(Document doc)
        {
            // A failure outside the loop returns the rows collected so far. A failure on one
            // binding skips only that row.
            var result = new List<ProjectParameterInfo>();
            try
            {
                // Build a lookup from name → GUID via SharedParameterElement so we can recover
                // GUIDs for shared parameters that aren't accessible in the Shared Parameter File.
                var speByName = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
                // Grouping by name, ignoring case, keeps the first GUID when several
                // SharedParameterElements share a name. The resulting pairs are then copied into
                // speByName.
                foreach (var spe in new FilteredElementCollector(doc)
                    .OfClass(typeof(SharedParameterElement))
                    .Cast<SharedParameterElement>()
                    .GroupBy(spe => spe.Name, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.Select(x => x.GuidValue).FirstOrDefault(),
                                  StringComparer.OrdinalIgnoreCase))
                {
                    speByName[spe.Key] = spe.Value;
                }

                // The iterator's Key is the Definition and Current is its Binding. Bindings that
                // are not ElementBinding are skipped.
                var it = doc.ParameterBindings.ForwardIterator();
                it.Reset();
                while (it.MoveNext())
                {
                    try
                    {
                        var def = it.Key;
                        if (def == null) continue;

                        var elemBinding = it.Current as ElementBinding;
                        if (elemBinding == null) continue;

                        var catNames = new List<string>();
                        foreach (Category cat in elemBinding.Categories)
                            catNames.Add(cat.Name);

                        // "Unknown" and "Data" are fallbacks for when LabelUtils throws for this
                        // definition.
                        string dataType = "Unknown";
                        try { dataType = LabelUtils.GetLabelForSpec(def.GetDataType()); }
                        catch { }

                        // Parameter Grouping (BuiltInParameterGroup) — distinct from category.
                        string parameterGroup = "Data";
                        try { parameterGroup = LabelUtils.GetLabelForGroup(def.GetGroupTypeId()); }
                        catch { }

                        // Resolve GUID: prefer ExternalDefinition; fallback to SharedParameterElement lookup.
                        Guid guid = Guid.Empty;
                        // A name with no matching SharedParameterElement keeps Guid.Empty. A GUID
                        // from the name lookup can belong to a different parameter with the same
                        // name in another case.
                        var extDef = def as ExternalDefinition;
                        if (extDef != null)
                            guid = extDef.GUID;
                        else if (speByName.TryGetValue(def.Name, out var lookupGuid))
                            guid = lookupGuid;

                        // ExternalDef is null whenever the binding's definition is not an
                        // ExternalDefinition. Scope is instance for InstanceBinding and type
                        // otherwise.
                        result.Add(new ProjectParameterInfo
                        {
                            Name = def.Name,
                            Guid = guid,
                            DataType = dataType,
                            ParameterGroup = parameterGroup,
                            IsInstance = elemBinding is InstanceBinding,
                            Categories = catNames,
                            Definition = def,
                            ExternalDef = def as ExternalDefinition,
                            Binding = elemBinding
                        });
                    }
                    catch { }
                }
            }
            catch (Exception)
            {

            }
            return result;
        }

        /// <summary>
        /// Returns the provisioner's Success flag. Failure messages and exceptions are logged
        /// silently rather than thrown, so callers only see false.
        /// </summary>
        public static bool BindToProject(
            Document doc,
            ExternalDefinition extDef,
            IEnumerable<BuiltInCategory> categories,
            bool isInstance,
            ForgeTypeId groupTypeId = null)
        {
            try
            {
                var result = AQSharedParameterProvisioner.EnsureProjectBinding(
                    doc,
                    extDef,
                    categories,
                    isInstance,
                    groupTypeId);
                if (!result.Success)
                    AQLogger.ErrorSilent($"AQSharedParameterUtils.BindToProject: {result.Message}", null);
                return result.Success;
            }
            catch (Exception ex)
            {
                AQLogger.ErrorSilent($"AQSharedParameterUtils.BindToProject failed.", ex);
                return false;
            }
        }

        /// <summary>
        /// Returns BindingMap.Remove's result. Any exception is also reported as false.
        /// </summary>
        public static bool RemoveFromProject(Document doc, Definition def)
        {
            try
            {
                return doc.ParameterBindings.Remove(def);
            }
            catch { return false; }
        }

        // ── Common data type names for UI ────────────────────────────────────

        /// <summary>
        /// Common Parameter Grouping options (PG_* / BuiltInParameterGroup), not category.
        /// </summary>
        public static readonly IReadOnlyList<string> CommonGroupNames = new[]
        {
            "Data", "Text", "IdentityData", "Geometry", "Constraints",
            "Phasing", "Mechanical", "Electrical", "Plumbing", "General",
            "StructuralAnalysis", "FireProtection", "Materials", "Graphics",
            "EnergyAnalysis", "GreenBuilding", "RebarSystemLayers"
        };

        /// <summary>
        /// Lists exactly the labels that DataTypeToForgeTypeId maps explicitly, so a UI built on
        /// this list never hits the Text fallback by accident.
        /// </summary>
        public static readonly IReadOnlyList<string> CommonDataTypes = new[]
        {
            "Text", "Number", "Integer", "Length", "Area", "Volume",
            "Yes/No", "URL", "Material", "Angle", "Force", "Mass"
        };
    }

    /// <summary>
    /// One row per element binding found by GetProjectParameters. It holds display strings plus the
    /// live Revit definition and binding objects for later removal or rebinding.
    /// </summary>
    public class ProjectParameterInfo
    {
        public string Name { get; set; }
        public Guid Guid { get; set; }
        public string DataType { get; set; }
        /// <summary>Parameter Grouping (BuiltInParameterGroup / PG_*), e.g. Data, IdentityData.</summary>
        public string ParameterGroup { get; set; }
        public bool IsInstance { get; set; }
        /// <summary>
        /// Derived from IsInstance, so every non-instance binding shows as "Type".
        /// </summary>
        public string ScopeLabel => IsInstance ? "Instance" : "Type";
        public List<string> Categories { get; set; } = new();
        /// <summary>
        /// Joins category names with ", ", for example "Walls, Doors". An empty list gives an empty
        /// string.
        /// </summary>
        public string CategoriesJoined => string.Join(", ", Categories);
        public Definition Definition { get; set; }
        public ExternalDefinition ExternalDef { get; set; }
        public ElementBinding Binding { get; set; }
    }

    /// <summary>
    /// Ok results carry the definition and say whether it was found or created. Fail results carry
    /// only a message, leaving Definition null and both flags false.
    /// </summary>
    public class EnsureDefinitionResult
    {
        public bool Success { get; set; }
        public bool FoundExisting { get; set; }
        public bool Created { get; set; }
        public ExternalDefinition Definition { get; set; }
        public string Message { get; set; }

        public static EnsureDefinitionResult Ok(
            ExternalDefinition definition,
            bool foundExisting,
            bool created,
            string message)
        {
            return new EnsureDefinitionResult
            {
                Success = true,
                FoundExisting = foundExisting,
                Created = created,
                Definition = definition,
                Message = message
            };
        }

        public static EnsureDefinitionResult Fail(string message)
        {
            return new EnsureDefinitionResult { Success = false, Message = message };
        }
    }
}
