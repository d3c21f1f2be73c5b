/*
 * Builds a report on a set of Revit element ids, and it only reads from the document. Each id
 * resolves to an element type, and elements are grouped by that type. Each group yields one row
 * holding the current and proposed name, any Type Mark conflict, any name clash with a sibling
 * type, selected parameter values and the compound-structure layers. Execute first builds three
 * document-wide lookups: types with placed instances, Type Mark owners among those types, and
 * host-type counts per material. It then hands these to AnalyzeType for every group. Naming rules
 * come from the request, or else from the defaults merged with saved settings, and BuildRuleName
 * turns a rule's tokens into a name prefix through ResolveToken.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace FenbeVel
{
    public static class AQPropertiesAnalyzeEngine
    {
        /// <summary>
        /// Checks the inputs, groups the requested ids by type and analyzes each type once. An
        /// early return for a null document, a null request, a GUID mismatch or an empty id list
        /// leaves Success false; only the GUID mismatch also sets Failed to 1.
        /// </summary>
        public static AQPropertiesAnalyzeResult Execute(Document doc, AQPropertiesAnalyzeRequest request)
        {
            // Set before any check so that every early return still reports the ReadOnly outcome.
            var result = new AQPropertiesAnalyzeResult { TransactionOutcome = "ReadOnly" };
            if (doc == null) { result.Errors.Add("Document is null."); result.Summary = "Missing document."; return result; }
            if (request == null) { result.Errors.Add("Request is null."); result.Summary = "Missing request."; return result; }
            // The GUID check runs only when the request supplies one, and it compares
            // case-insensitively with the string form of CreationGUID. A request built against
            // another document is rejected before any lookup work.
            if (!string.IsNullOrWhiteSpace(request.ExpectedDocumentCreationGuid) &&
                !string.Equals(doc.CreationGUID.ToString(), request.ExpectedDocumentCreationGuid, StringComparison.OrdinalIgnoreCase))
            {
                result.Errors.Add("Document GUID mismatch."); result.Summary = "Unexpected document."; result.Failed = 1; return result;
            }

            // A null id list counts as empty, so Requested becomes 0 and the no-targets return
            // follows.
            var ids = request.ElementIds ?? new List<long>();
            result.Requested = ids.Count;
            if (ids.Count == 0) { result.Errors.Add("No element ids."); result.Summary = "No targets."; return result; }

            // The lookups are built once and shared by every row. withInstances must exist before
            // BuildTypeMarkOwners, because that method keeps only placed types.
            var rules = ResolveRules(request.Rules);
            var withInstances = GetTypeIdsWithInstances(doc);
            var markOwners = BuildTypeMarkOwners(doc, withInstances);
            var materialUsers = BuildMaterialUserCounts(doc);
            // Keyed by the type id value. A bucket can hold instances and also the type itself
            // when the type's id was requested directly. Example: ids for wall A, wall B and their
            // wall type T give one bucket of 3, so UniqueTypes is 1.
            var byType = new Dictionary<long, List<Element>>();

            foreach (var id in ids)
            {
                var el = doc.GetElement(new ElementId(id));
                // A missing element is Skipped with a warning. An element whose type id is
                // invalid, or whose type is not an ElementType, is Skipped without a warning.
                if (el == null) { result.Skipped++; result.Warnings.Add($"Missing element {id}."); continue; }
                ElementType type = el as ElementType;
                if (type == null)
                {
                    var typeId = el.GetTypeId();
                    if (typeId == ElementId.InvalidElementId) { result.Skipped++; continue; }
                    type = doc.GetElement(typeId) as ElementType;
                }
                if (type == null) { result.Skipped++; continue; }
                long key = type.Id.Value;
                // The first element seen for a type creates its bucket; later elements of the same
                // type append to it.
                if (!byType.TryGetValue(key, out var bucket)) byType[key] = bucket = new List<Element>();
                bucket.Add(el);
            }

            result.UniqueTypes = byType.Count;
            foreach (var group in byType)
            {
                // Re-fetched from the key, which always came from an ElementType, so the cast
                // succeeds.
                var type = doc.GetElement(new ElementId(group.Key)) as ElementType;
                // The representative is the bucket's first element. If that is the type itself,
                // the first instance in the bucket replaces it, so that category and instance
                // parameters come from a placed element. A bucket holding only the type keeps the
                // type.
                Element representative = group.Value[0];
                if (representative is ElementType && group.Value.Count > 0)
                {
                    var firstInstance = group.Value.FirstOrDefault(e => !(e is ElementType));
                    if (firstInstance != null) representative = firstInstance;
                }
                // InstanceCount is the bucket size, which includes the type when its id was
                // requested.
                var row = AnalyzeType(doc, type, representative, group.Value.Count, rules, withInstances, markOwners, materialUsers);
                result.Types.Add(row);
                if (row.Status == "Failed") result.Failed++; else result.Succeeded++;
                // Row warnings are merged into the result and exact duplicates are dropped, so a
                // shared-material warning raised by several types appears once.
                foreach (var warning in row.Warnings) if (!result.Warnings.Contains(warning)) result.Warnings.Add(warning);
            }

            // Needs no failures and at least one analyzed type; skipped ids affect neither count.
            result.Success = result.Failed == 0 && result.Succeeded > 0;
            result.Summary = $"{result.UniqueTypes} unique type(s); {result.Succeeded} analyzed.";
            return result;
        }

        /// <summary>
        /// Parameters snapshotted for each type, in this order. A name is left out of the row when
        /// ReadParameter finds it on neither the type nor the representative; "Type Name" is always
        /// present.
        /// </summary>
        private static readonly string[] CuratedParameterNames = {
            "Type Name", "Type Mark", "建具 種類", "建具 番号", "Width", "Height",
            "OBRINIX_DW_ClearWidth", "OBRINIX_DW_ClearHeight", "Function", "Default Thickness", "Comments", "Mark"
        };

        /// <summary>
        /// Fills one row for a type, using the representative for category, instance parameters and
        /// naming tokens, and the shared lookups for conflict checks.
        /// </summary>
        private static AQPropertiesTypeAnalyzeResult AnalyzeType(
            Document doc, ElementType type, Element representative, int instanceCount,
            List<AQPropertiesRuleSnapshot> rules,
            HashSet<ElementId> withInstances,
            Dictionary<string, List<ElementId>> markOwners,
            Dictionary<long, int> materialUsers)
        {
            var row = new AQPropertiesTypeAnalyzeResult
            {
                TypeIdValue = type.Id.Value,
                RepresentativeIdValue = representative.Id.Value,
                InstanceCount = instanceCount,
                CategoryName = representative.Category?.Name ?? type.Category?.Name ?? "",
                IsFamilySymbol = type is FamilySymbol,
                CurrentName = type.Name ?? "",
                Status = "Ok",
            };

            // ProspectiveTypeMark starts equal to the current mark, and nothing here proposes a
            // different one.
            var typeMark = type.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK);
            row.CurrentTypeMark = typeMark?.AsString() ?? "";
            row.ProspectiveTypeMark = row.CurrentTypeMark;
            // Flags a duplicate when the trimmed mark is owned by another placed type. The
            // dictionary compares ignoring case, so "D1 " here and "d1" on another placed type
            // conflict. The type's own id is excluded, and unused types never appear in
            // markOwners.
            if (!string.IsNullOrWhiteSpace(row.CurrentTypeMark) &&
                markOwners.TryGetValue(row.CurrentTypeMark.Trim(), out var markOwnerIds) &&
                markOwnerIds.Any(id => id != type.Id))
            {
                row.TypeMarkDuplicated = true;
                row.Warnings.Add($"Type Mark '{row.CurrentTypeMark}' is used by another placed type.");
            }

            // The prefix is built only when a category rule exists and AutoMode is on; otherwise
            // it is "". The suffix still goes to ComposeTypeName, and it is null when no rule
            // matched.
            var rule = FindRule(rules, row.CategoryName);
            row.RuleActive = rule != null && rule.AutoMode;
            var prefix = row.RuleActive ? BuildRuleName(representative, rule, doc) : "";
            row.ProspectiveName = AQPropertiesNaming.ComposeTypeName(prefix, rule?.NameSuffix);
            // The name clash check runs only when the proposed name is non-empty and differs from
            // the current name ignoring case. A type that already carries its proposed name is
            // therefore not reported. The warning says whether the holder is placed, using
            // withInstances.
            if (!string.IsNullOrEmpty(row.ProspectiveName) &&
                !string.Equals(type.Name, row.ProspectiveName, StringComparison.OrdinalIgnoreCase))
            {
                var holder = FindNameHolder(doc, type, row.ProspectiveName);
                if (holder != null)
                {
                    row.NameHolder = holder.Name ?? "";
                    row.NameHolderTypeIdValue = holder.Id.Value;
                    bool inUse = withInstances.Contains(holder.Id);
                    row.Warnings.Add(inUse
                        ? $"Desired name held by placed type '{row.NameHolder}'."
                        : $"Desired name held by unused type '{row.NameHolder}'.");
                }
            }

            // Looked up on the type first, then on the representative; a missing parameter yields
            // "".
            var doorKind = type.LookupParameter("建具 種類") ?? representative.LookupParameter("建具 種類");
            var doorNumber = type.LookupParameter("建具 番号") ?? representative.LookupParameter("建具 番号");
            row.DoorKind = doorKind?.AsString() ?? "";
            row.DoorNumber = doorNumber?.AsString() ?? "";

            foreach (var names in CuratedParameterNames)
            {
                var snapshot = ReadParameter(representative, type, names);
                if (snapshot != null) row.Parameters.Add(snapshot);
            }

            // Adds layers only for host types that have a compound structure.
            ReadLayers(doc, type, materialUsers, row);
            return row;
        }

        /// <summary>
        /// Resolves every token against the element, producing a value list parallel to the tokens
        /// in length and order. The naming helper receives both lists together with the originator,
        /// category code and separator.
        /// </summary>
        internal static string BuildRuleName(Element element, AQPropertiesRuleSnapshot rule, Document doc)
        {
            var tokens = AQPropertiesNaming.SplitTokens(rule.Tokens);
            var valueParts = new List<string>();
            foreach (var token in tokens) valueParts.Add(ResolveToken(element, token, doc));
            return AQPropertiesNaming.BuildRuleName(rule.Originator, rule.CategoryCode, rule.Separator, tokens, valueParts, true);
        }

        /// <summary>
        /// Only the matching uses the lowercased key; the default branch looks up the key as given.
        /// Example: "Type Mark" becomes "type mark" and takes the typemark branch.
        /// </summary>
        private static string ResolveToken(Element element, string key, Document doc)
        {
            var k = (key ?? "").ToLowerInvariant();
            switch (k)
            {
                case "function": return GetFunctionCode(element, doc);
                case "corematerial": case "corematerialcode": return GetCoreMaterialCode(element, doc);
                case "corematerialname": return AQPropertiesNaming.CleanObrinixPrefix(GetCoreMaterial(element, doc)?.Name ?? "");
                // Tries the host compound width first, then a Width parameter, then Default
                // Thickness, all in millimetres. A wall type therefore resolves through its
                // layers, and a door through its Width.
                case "width": case "thickness":
                    string thickness = GetHostThicknessMm(element, doc);
                    if (string.IsNullOrEmpty(thickness)) thickness = GetDimensionValueInMm(element, "Width");
                    if (string.IsNullOrEmpty(thickness)) thickness = GetDimensionValueInMm(element, "Default Thickness");
                    return thickness;
                case "height": return GetDimensionValueInMm(element, "Height");
                // Both values come in display units formatted as "0.##" and are joined with "x".
                // If only one exists the other side stays empty, giving for example "900x"; if
                // neither exists the token is "".
                case "size":
                    string width = GetParameterValueString(element, "Width");
                    string height = GetParameterValueString(element, "Height");
                    if (string.IsNullOrEmpty(width) && string.IsNullOrEmpty(height)) return "";
                    return width + "x" + height;
                case "typemark": case "type mark": return GetParameterValueString(element, "Type Mark");
                default: return AQPropertiesNaming.CleanObrinixPrefix(GetParameterValueString(element, key));
            }
        }

        /// <summary>
        /// Takes the type from the element itself or from its type id. Only an integer Function
        /// parameter is turned into a code; anything else yields "".
        /// </summary>
        private static string GetFunctionCode(Element element, Document doc)
        {
            var type = element as ElementType ?? doc.GetElement(element.GetTypeId()) as ElementType;
            var fn = type?.get_Parameter(BuiltInParameter.FUNCTION_PARAM);
            if (fn == null || fn.StorageType != StorageType.Integer) return "";
            return AQPropertiesNaming.FunctionCodeFromInteger(fn.AsInteger());
        }

        /// <summary>
        /// Prefers the host type behind the element's type id, else the element itself when it is a
        /// host type. The core is the first Structure layer, or else the first layer; no layer or
        /// an invalid material id gives null.
        /// </summary>
        private static Material GetCoreMaterial(Element element, Document doc)
        {
            var type = doc.GetElement(element.GetTypeId()) as HostObjAttributes ?? element as HostObjAttributes;
            var cs = type?.GetCompoundStructure();
            if (cs == null) return null;
            var layers = cs.GetLayers();
            var core = layers.FirstOrDefault(l => l.Function == MaterialFunctionAssignment.Structure);
            if (core == null && layers.Count > 0) core = layers[0];
            if (core == null || core.MaterialId == ElementId.InvalidElementId) return null;
            return doc.GetElement(core.MaterialId) as Material;
        }

        private static string GetCoreMaterialCode(Element element, Document doc)
        {
            var material = GetCoreMaterial(element, doc);
            if (material == null) return "";
            // The material's "Mark" is looked up by name first, then through the built-in mark
            // parameter.
            var mark = material.LookupParameter("Mark") ?? material.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
            return AQPropertiesNaming.ExtractMarkCode(mark?.AsString() ?? "");
        }

        /// <summary>
        /// CompoundStructure.GetWidth is in feet, Revit's internal length unit, and 304.8 converts
        /// it to millimetres rounded to a whole number. Example: 0.65617 ft × 304.8 = 200.0, giving
        /// "200". A non-positive width or an exception returns "", so the caller falls back to
        /// parameters.
        /// </summary>
        private static string GetHostThicknessMm(Element element, Document doc)
        {
            var type = doc.GetElement(element.GetTypeId()) as HostObjAttributes ?? element as HostObjAttributes;
            var cs = type?.GetCompoundStructure();
            if (cs == null) return "";
            try
            {
                double w = cs.GetWidth();
                if (w <= 0) return "";
                return Math.Round(w * 304.8).ToString();
            }
            catch { return ""; }
        }

        /// <summary>
        /// Double parameters are taken as internal feet and converted to whole millimetres; for
        /// example 7 ft gives 2133.6, shown as "2134". Other storage types return the display
        /// string, else the raw string, else "".
        /// </summary>
        private static string GetDimensionValueInMm(Element element, string paramName)
        {
            var p = LookupInstanceOrType(element, paramName);
            if (p == null) return "";
            if (p.StorageType == StorageType.Double)
            {
                try { double v = Math.Round(p.AsDouble() * 304.8); return v.ToString(); }
                catch { double v = Math.Round(p.AsDouble()); return v.ToString(); }
            }
            return p.AsValueString() ?? p.AsString() ?? "";
        }

        /// <summary>
        /// Returns the value as text in the parameter's own display unit. "Type Name" reads the
        /// type's name.
        /// </summary>
        private static string GetParameterValueString(Element el, string paramName)
        {
            if (paramName == "Type Name")
            {
                var t = el as ElementType ?? el.Document.GetElement(el.GetTypeId()) as ElementType;
                return t?.Name ?? "";
            }
            // Function integers 0 to 5 map to words, and any other integer gives "Exterior". When
            // no Function parameter is found, the generic lookup below runs.
            if (paramName.Equals("Function", StringComparison.OrdinalIgnoreCase))
            {
                var t = el as ElementType ?? el.Document.GetElement(el.GetTypeId()) as ElementType;
                var fn = t?.get_Parameter(BuiltInParameter.FUNCTION_PARAM);
                if (fn != null)
                {
                    switch (fn.AsInteger())
                    {
                        case 0: return "Interior"; case 1: return "Exterior"; case 2: return "Foundation";
                        case 3: return "Retaining"; case 4: return "Soffit"; case 5: return "Core-shaft";
                        default: return "Exterior";
                    }
                }
            }
            var p = LookupInstanceOrType(el, paramName);
            if (p == null) return "";
            // Doubles are converted from internal units to the parameter's unit type and formatted
            // with at most two decimals, so 914.4 mm shows as "914.4". If conversion throws, the
            // display string is used, else the raw double.
            if (p.StorageType == StorageType.Double)
            {
                try { double val = UnitUtils.ConvertFromInternalUnits(p.AsDouble(), p.GetUnitTypeId()); return val.ToString("0.##"); }
                catch { return p.AsValueString() ?? p.AsDouble().ToString("0.##"); }
            }
            // A string Type Mark returns its raw text; other parameters prefer the display string.
            if (paramName.Equals("Type Mark", StringComparison.OrdinalIgnoreCase) && p.StorageType == StorageType.String)
                return p.AsString() ?? "";
            return p.AsValueString() ?? p.AsString() ?? "";
        }

        /// <summary>
        /// Looks on the element first, then on its type. For an element with no valid type id the
        /// second lookup yields null.
        /// </summary>
        private static Parameter LookupInstanceOrType(Element el, string paramName)
        {
            var p = el.LookupParameter(paramName);
            if (p != null) return p;
            return el.Document.GetElement(el.GetTypeId())?.LookupParameter(paramName);
        }

        /// <summary>
        /// A type parameter is preferred. isType records where the parameter was found so that the
        /// value is read from that same element. Function and Type Mark fall back to their built-in
        /// parameters when lookup by name finds nothing on either element. Returning null leaves
        /// the name out of the row.
        /// </summary>
        private static AQPropertiesParameterSnapshot ReadParameter(Element representative, ElementType type, string name)
        {
            if (name == "Type Name")
                return new AQPropertiesParameterSnapshot { Name = name, IsTypeParameter = true, StorageType = "String", IsReadOnly = true, Value = type.Name ?? "" };
            var p = type.LookupParameter(name);
            bool isType = p != null;
            if (p == null) p = representative.LookupParameter(name);
            if (p == null && name.Equals("Function", StringComparison.OrdinalIgnoreCase))
            { p = type.get_Parameter(BuiltInParameter.FUNCTION_PARAM); isType = p != null; }
            if (p == null && name.Equals("Type Mark", StringComparison.OrdinalIgnoreCase))
            { p = type.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK); isType = p != null; }
            if (p == null) return null;
            return new AQPropertiesParameterSnapshot
            {
                Name = name, IsTypeParameter = isType, StorageType = p.StorageType.ToString(), IsReadOnly = p.IsReadOnly,
                Value = GetParameterValueString(isType ? type : representative, name),
            };
        }

        /// <summary>
        /// Adds one snapshot per layer in structure order with its index. Layer width is converted
        /// from feet to millimetres and rounded to 3 decimals; for example 0.0656 ft gives 19.995.
        /// </summary>
        private static void ReadLayers(Document doc, ElementType type, Dictionary<long, int> materialUsers, AQPropertiesTypeAnalyzeResult row)
        {
            var cs = (type as HostObjAttributes)?.GetCompoundStructure();
            if (cs == null) return;
            var layers = cs.GetLayers();
            for (int i = 0; i < layers.Count; i++)
            {
                var layer = layers[i];
                long matId = layer.MaterialId.Value;
                string matName = "", matMark = "";
                if (doc.GetElement(layer.MaterialId) is Material mat)
                {
                    matName = mat.Name ?? "";
                    var mark = mat.LookupParameter("Mark") ?? mat.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                    matMark = mark?.AsString() ?? "";
                }
                // The user count stays 0 when the material is absent from the counts, for example
                // an invalid id.
                int users = 0;
                materialUsers.TryGetValue(matId, out users);
                row.Layers.Add(new AQPropertiesLayerSnapshot
                {
                    Index = i, MaterialIdValue = matId, MaterialName = matName, MaterialMark = matMark,
                    ThicknessMm = Math.Round(layer.Width * 304.8, 3), TypesUsingMaterial = users,
                });
                // Warns only when more than one host type uses the material and the material
                // resolved to a name.
                if (users > 1 && !string.IsNullOrEmpty(matName))
                {
                    string warning = $"Shared material '{matName}' (id {matId}) is used by {users} host types.";
                    if (!row.Warnings.Contains(warning)) row.Warnings.Add(warning);
                }
            }
        }

        /// <summary>
        /// Gathers the type id of every non-type element, so any type referenced by at least one
        /// instance counts as placed.
        /// </summary>
        private static HashSet<ElementId> GetTypeIdsWithInstances(Document doc)
        {
            var set = new HashSet<ElementId>();
            foreach (Element ins in new FilteredElementCollector(doc).WhereElementIsNotElementType())
            {
                var tid = ins.GetTypeId();
                if (tid != ElementId.InvalidElementId) set.Add(tid);
            }
            return set;
        }

        /// <summary>
        /// Keys are trimmed, non-empty Type Marks of placed types, compared ignoring case. A key
        /// listing more than one id is what AnalyzeType reports as a duplicate.
        /// </summary>
        private static Dictionary<string, List<ElementId>> BuildTypeMarkOwners(Document doc, HashSet<ElementId> withInstances)
        {
            var dict = new Dictionary<string, List<ElementId>>(StringComparer.OrdinalIgnoreCase);
            foreach (var type in new FilteredElementCollector(doc).OfClass(typeof(ElementType)).Cast<ElementType>())
            {
                if (!withInstances.Contains(type.Id)) continue;
                var mark = type.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK)?.AsString()?.Trim() ?? "";
                if (mark.Length == 0) continue;
                if (!dict.TryGetValue(mark, out var list)) dict[mark] = list = new List<ElementId>();
                list.Add(type.Id);
            }
            return dict;
        }

        /// <summary>
        /// Counts, for each material, the wall, floor, ceiling and roof types whose compound layers
        /// use it, whether or not those types are placed. A material is counted once per type even
        /// when it appears in several layers, and ids of zero or less are skipped. Example: a wall
        /// of brick, insulation, brick adds 1 to brick and 1 to insulation.
        /// </summary>
        private static Dictionary<long, int> BuildMaterialUserCounts(Document doc)
        {
            var counts = new Dictionary<long, int>();
            foreach (var hostClass in new[] { typeof(WallType), typeof(FloorType), typeof(CeilingType), typeof(RoofType) })
            {
                foreach (HostObjAttributes t in new FilteredElementCollector(doc).OfClass(hostClass).Cast<HostObjAttributes>())
                {
                    var cs = t.GetCompoundStructure();
                    if (cs == null) continue;
                    var seen = new HashSet<long>();
                    foreach (var l in cs.GetLayers())
                    {
                        long id = l.MaterialId.Value;
                        if (id <= 0 || !seen.Add(id)) continue;
                        counts.TryGetValue(id, out int c);
                        counts[id] = c + 1;
                    }
                }
            }
            return counts;
        }

        /// <summary>
        /// A family symbol's siblings are all symbols of its family. Any other type's siblings are
        /// all elements of the same runtime class, such as every WallType; both lists include the
        /// type itself.
        /// </summary>
        private static List<ElementType> GetSiblingTypes(Document doc, ElementType type)
        {
            if (type is FamilySymbol fs && fs.Family != null)
                return fs.Family.GetFamilySymbolIds().Select(id => doc.GetElement(id) as ElementType).Where(t => t != null).ToList();
            return new FilteredElementCollector(doc).OfClass(type.GetType()).Cast<ElementType>().ToList();
        }

        /// <summary>
        /// Returns the first sibling other than self whose name matches ignoring case, or null. A
        /// null type or an empty name gives null without searching.
        /// </summary>
        private static ElementType FindNameHolder(Document doc, ElementType self, string name)
        {
            if (self == null || string.IsNullOrEmpty(name)) return null;
            foreach (var t in GetSiblingTypes(doc, self))
                if (t.Id != self.Id && string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)) return t;
            return null;
        }

        /// <summary>
        /// Returns the first rule whose category name matches ignoring case. Blank categories match
        /// nothing on either side.
        /// </summary>
        private static AQPropertiesRuleSnapshot FindRule(List<AQPropertiesRuleSnapshot> rules, string categoryName)
        {
            if (string.IsNullOrWhiteSpace(categoryName)) return null;
            return rules.FirstOrDefault(r => !string.IsNullOrWhiteSpace(r.CategoryName) &&
                r.CategoryName.Equals(categoryName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Rules supplied in the request replace everything when the list is non-empty. Otherwise
        /// each saved rule updates its matching default in place, or is appended as a new rule.
        /// Because the list is changed in place, an exception part way through still returns the
        /// merges already applied, since the catch discards the error.
        /// </summary>
        internal static List<AQPropertiesRuleSnapshot> ResolveRules(List<AQPropertiesRuleSnapshot> requested)
        {
            if (requested != null && requested.Count > 0) return requested;
            var defaults = DefaultRules();
            try
            {
                var settings = AQSettingsManager.Load<AQPropertiesSettings>("AQProperties");
                if (settings?.Rules == null || settings.Rules.Count == 0) return defaults;
                foreach (var savedRule in settings.Rules)
                {
                    // A saved rule with a null category matches no default, so it becomes a new
                    // rule that FindRule will never select.
                    var match = defaults.FirstOrDefault(r => r.CategoryName.Equals(savedRule.CategoryName, StringComparison.OrdinalIgnoreCase));
                    var rule = match ?? new AQPropertiesRuleSnapshot { CategoryName = savedRule.CategoryName };
                    // For a saved Doors or Windows rule whose tokens contain "建具", only AutoMode
                    // is taken and the default tokens and codes remain.
                    if ((savedRule.CategoryName?.Equals("Doors", StringComparison.OrdinalIgnoreCase) == true ||
                         savedRule.CategoryName?.Equals("Windows", StringComparison.OrdinalIgnoreCase) == true) &&
                        (savedRule.Tokens ?? "").Contains("建具") == true)
                    {
                        rule.AutoMode = savedRule.AutoMode;
                        if (match == null) defaults.Add(rule);
                        continue;
                    }
                    rule.AutoMode = savedRule.AutoMode;
                    rule.Originator = savedRule.Originator ?? rule.Originator;
                    rule.CategoryCode = savedRule.CategoryCode ?? rule.CategoryCode;
                    // Non-blank saved values override the defaults, and saved Tokens fall back to
                    // SuffixParameters before the default tokens.
                    rule.Tokens = !string.IsNullOrWhiteSpace(savedRule.Tokens) ? savedRule.Tokens :
                                  (!string.IsNullOrWhiteSpace(savedRule.SuffixParameters) ? savedRule.SuffixParameters : rule.Tokens);
                    rule.Separator = !string.IsNullOrWhiteSpace(savedRule.Separator) ? savedRule.Separator : rule.Separator;
                    if (match == null) defaults.Add(rule);
                }
            }
            catch { }
            return defaults;
        }

        /// <summary>
        /// Returns a new list on every call, so ResolveRules can change it freely. Every default
        /// has AutoMode on, the same originator and the separator "-". Doors and Windows add the
        /// "DW" code and the Size token, the host categories add Width, and the rest use Type Mark
        /// alone.
        /// </summary>
        public static List<AQPropertiesRuleSnapshot> DefaultRules()
        {
            return new List<AQPropertiesRuleSnapshot>
            {
                new AQPropertiesRuleSnapshot { CategoryName = "Walls", AutoMode = true, Originator = "OBRINIX", CategoryCode = "",
                    Tokens = "Type Mark, Function, Width", Separator = "-" },
                new AQPropertiesRuleSnapshot { CategoryName = "Doors", AutoMode = true, Originator = "OBRINIX", CategoryCode = "DW",
                    Tokens = "Type Mark, Size", Separator = "-" },
                new AQPropertiesRuleSnapshot { CategoryName = "Windows", AutoMode = true, Originator = "OBRINIX", CategoryCode = "DW",
                    Tokens = "Type Mark, Size", Separator = "-" },
                new AQPropertiesRuleSnapshot { CategoryName = "Floors", AutoMode = true, Originator = "OBRINIX", CategoryCode = "",
                    Tokens = "Type Mark, Width", Separator = "-" },
                new AQPropertiesRuleSnapshot { CategoryName = "Ceilings", AutoMode = true, Originator = "OBRINIX", CategoryCode = "",
                    Tokens = "Type Mark, Width", Separator = "-" },
                new AQPropertiesRuleSnapshot { CategoryName = "Roofs", AutoMode = true, Originator = "OBRINIX", CategoryCode = "",
                    Tokens = "Type Mark, Width", Separator = "-" },
                new AQPropertiesRuleSnapshot { CategoryName = "Toposolid", AutoMode = true, Originator = "OBRINIX", CategoryCode = "",
                    Tokens = "Type Mark, Width", Separator = "-" },
                new AQPropertiesRuleSnapshot { CategoryName = "Generic Models", AutoMode = true, Originator = "OBRINIX", CategoryCode = "",
                    Tokens = "Type Mark", Separator = "-" },
                new AQPropertiesRuleSnapshot { CategoryName = "Stairs", AutoMode = true, Originator = "OBRINIX", CategoryCode = "",
                    Tokens = "Type Mark", Separator = "-" },
                new AQPropertiesRuleSnapshot { CategoryName = "Railings", AutoMode = true, Originator = "OBRINIX", CategoryCode = "",
                    Tokens = "Type Mark", Separator = "-" },
                new AQPropertiesRuleSnapshot { CategoryName = "Ramps", AutoMode = true, Originator = "OBRINIX", CategoryCode = "",
                    Tokens = "Type Mark", Separator = "-" },
                new AQPropertiesRuleSnapshot { CategoryName = "Furniture", AutoMode = true, Originator = "OBRINIX", CategoryCode = "",
                    Tokens = "Type Mark", Separator = "-" },
                new AQPropertiesRuleSnapshot { CategoryName = "Casework", AutoMode = true, Originator = "OBRINIX", CategoryCode = "",
                    Tokens = "Type Mark", Separator = "-" },
                new AQPropertiesRuleSnapshot { CategoryName = "Plumbing Fixtures", AutoMode = true, Originator = "OBRINIX", CategoryCode = "",
                    Tokens = "Type Mark", Separator = "-" },
                new AQPropertiesRuleSnapshot { CategoryName = "Lighting Fixtures", AutoMode = true, Originator = "OBRINIX", CategoryCode = "",
                    Tokens = "Type Mark", Separator = "-" },
                new AQPropertiesRuleSnapshot { CategoryName = "Mechanical Equipment", AutoMode = true, Originator = "OBRINIX", CategoryCode = "",
                    Tokens = "Type Mark", Separator = "-" },
                new AQPropertiesRuleSnapshot { CategoryName = "Structural Foundations", AutoMode = true, Originator = "OBRINIX", CategoryCode = "",
                    Tokens = "Type Mark", Separator = "-" },
                new AQPropertiesRuleSnapshot { CategoryName = "Structural Columns", AutoMode = true, Originator = "OBRINIX", CategoryCode = "",
                    Tokens = "Type Mark", Separator = "-" },
                new AQPropertiesRuleSnapshot { CategoryName = "Structural Framing", AutoMode = true, Originator = "OBRINIX", CategoryCode = "",
                    Tokens = "Type Mark", Separator = "-" },
            };
        }
    }
}
