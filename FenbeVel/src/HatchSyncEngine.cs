/*
 * Links filled regions in legend views to view filters on floors, walls and ceilings, then copies
 * each region's fill patterns, colors and line weight into that filter's graphic overrides in
 * every view that uses the filter. The link is a text parameter on the region that holds the
 * filter's UniqueId, or an older filter name, and ResolveLinkedFilter turns it back into a filter.
 * SyncAll and SyncSingle then apply the style through ApplyLegendStyleToOverride. Other members
 * build and name type-based filters, fill in missing Type Mark values, create source filled-region
 * types, build table rows for the UI, and add, remove, rename or delete filters. Every method that
 * writes to the document must run inside an open Revit transaction, because none of them opens
 * one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;

namespace FenbeVel
{
    /// <summary>
    /// Holds no state of its own, so every call reads the document fresh. The only shared data is
    /// the read-only category ids and the color palette.
    /// </summary>
    public static class HatchSyncEngine
    {
        /// <summary>
        /// Counts returned by the link, clear and value-writing methods. Success, Skipped and Error
        /// together equal the number of input items each of those methods walked.
        /// </summary>
        public record SetupResult(int Success, int Skipped, int Error)
        {
            public string Summary => $"Linked {Success}, skipped {Skipped}, error {Error}.";
        }

        /// <summary>
        /// Per-region counts from SyncAll. A region counts as Success only when its style reached
        /// at least one view.
        /// </summary>
        public record SyncResult(int Success, int Skipped, int Error)
        {
            public string Summary => $"Synced {Success}, skipped {Skipped}, error {Error}.";
        }

        /// <summary>
        /// Per-row counts from CreateTypeMarkFilters. A row that hit an exception counts as Error
        /// and is not also counted as skipped.
        /// </summary>
        public record TypeFilterCreateResult(int Created, int Skipped, int Error)
        {
            public string Summary => $"Created {Created}, skipped {Skipped}, error {Error}.";
        }

        /// <summary>
        /// Says which override slot a filter's categories map to. Walls map to Cut; floors and
        /// ceilings map to Surface; a mix of walls with floors or ceilings is Mixed. Only Surface
        /// and Cut are written by the sync methods.
        /// </summary>
        public enum HatchTargetSlot
        {
            Unsupported,
            Surface,
            Cut,
            Mixed
        }

        /// <summary>
        /// Fill style read from a filled region's type, carrying foreground and background
        /// separately so the override slots can receive each one.
        /// </summary>
        public class HatchOverrideFillStyle
        {
            public Color ForegroundColor { get; set; }
            public string ForegroundPatternName { get; set; }
            public Color BackgroundColor { get; set; }
            public string BackgroundPatternName { get; set; }
            /// <summary>
            /// Angles of the foreground pattern's grid lines, joined with ';' in invariant culture,
            /// or null for solid or missing patterns.
            /// </summary>
            public string ForegroundPatternAngles { get; set; }
            /// <summary>
            /// Null means no boundary line weight should be applied; a non-positive Revit value is
            /// also turned into null.
            /// </summary>
            public int? LineWeight { get; set; }

            /// <summary>
            /// One shared instance, returned whenever no filled region type can be found. Its
            /// colors are null, so IsValidColor rejects them and no color is written from it.
            /// </summary>
            public static HatchOverrideFillStyle Empty { get; } = new HatchOverrideFillStyle();
            /// <summary>
            /// Prefers the foreground color and falls back to the background when the foreground is
            /// null or not valid, for display in the rows.
            /// </summary>
            public Color DisplayColor => IsValidColor(ForegroundColor) ? ForegroundColor : BackgroundColor;
            /// <summary>
            /// Same foreground-first rule for the pattern id. A null or invalid foreground id
            /// yields the background id, which may itself be invalid.
            /// </summary>
            public ElementId DisplayPatternId => ForegroundPatternId != null && ForegroundPatternId != ElementId.InvalidElementId
                ? ForegroundPatternId
                : BackgroundPatternId;
            /// <summary>
            /// Falls back to the background name when the foreground name is null, empty or
            /// whitespace; the result may still be null.
            /// </summary>
            public string DisplayPatternName => string.IsNullOrWhiteSpace(ForegroundPatternName)
                ? BackgroundPatternName
                : ForegroundPatternName;
            /// <summary>
            /// Defaults to InvalidElementId rather than null, so the display getters and override
            /// setters get a usable "no pattern" id.
            /// </summary>
            public ElementId ForegroundPatternId { get; set; } = ElementId.InvalidElementId;
            public ElementId BackgroundPatternId { get; set; } = ElementId.InvalidElementId;
        }

        /// <summary>
        /// Default name of the text parameter on filled regions that stores the linked filter
        /// reference, used by EnsureLinkParameter, SetupLinks and ClearLinks.
        /// </summary>
        public const string DefaultParamName = "AQ_HatchSync_Ref";
        /// <summary>
        /// Shared parameter group passed to the provisioner when the link parameter is created.
        /// </summary>
        public const string DefaultParamGroupName = "00.AQ_TOOLS_PARA";

        /// <summary>
        /// The three categories this engine supports. ElementId equality compares the id values, so
        /// these instances can be compared against ids read from filters and types.
        /// </summary>
        private static readonly ElementId FloorCategoryId = new ElementId(BuiltInCategory.OST_Floors);
        private static readonly ElementId WallCategoryId = new ElementId(BuiltInCategory.OST_Walls);
        private static readonly ElementId CeilingCategoryId = new ElementId(BuiltInCategory.OST_Ceilings);

        /// <summary>
        /// Colors for generated source region types, chosen by a stable hash in PickRalLikeColor.
        /// C# has no octal literals, so a leading zero such as 052 is read as decimal fifty-two.
        /// The array holds 72 entries.
        /// </summary>
        private static readonly Color[] RalPalette = new Color[]
        {
            new Color(194, 176, 120),
            new Color(198, 166, 100),
            new Color(229, 190, 001),
            new Color(205, 164, 052),
            new Color(138, 102, 066),
            new Color(227, 217, 198),
            new Color(221, 196, 154),
            new Color(230, 210, 181),
            new Color(245, 208, 051),
            new Color(248, 243, 053),
            new Color(158, 143, 122),
            new Color(246, 182, 000),
            new Color(186, 143, 076),
            new Color(239, 169, 074),
            new Color(237, 118, 014),
            new Color(201, 060, 032),
            new Color(255, 117, 020),
            new Color(244, 070, 017),
            new Color(247, 094, 037),
            new Color(216, 075, 032),
            new Color(175, 043, 030),
            new Color(165, 032, 025),
            new Color(198, 132, 109),
            new Color(216, 136, 128),
            new Color(234, 170, 172),
            new Color(179, 036, 040),
            new Color(213, 048, 050),
            new Color(129, 097, 131),
            new Color(222, 076, 138),
            new Color(108, 070, 117),
            new Color(145, 070, 117),
            new Color(164, 125, 144),
            new Color(049, 079, 111),
            new Color(062, 095, 138),
            new Color(059, 131, 189),
            new Color(096, 111, 140),
            new Color(034, 113, 179),
            new Color(047, 085, 151),
            new Color(063, 136, 143),
            new Color(073, 103, 141),
            new Color(093, 155, 155),
            new Color(051, 120, 084),
            new Color(053, 104, 045),
            new Color(088, 114, 070),
            new Color(068, 124, 060),
            new Color(076, 145, 065),
            new Color(185, 206, 172),
            new Color(137, 164, 115),
            new Color(132, 186, 175),
            new Color(073, 126, 118),
            new Color(122, 172, 172),
            new Color(120, 133, 139),
            new Color(138, 149, 151),
            new Color(150, 153, 146),
            new Color(104, 108, 094),
            new Color(139, 140, 122),
            new Color(184, 183, 153),
            new Color(215, 215, 215),
            new Color(175, 177, 169),
            new Color(157, 161, 170),
            new Color(202, 196, 176),
            new Color(130, 108, 052),
            new Color(149, 095, 032),
            new Color(115, 066, 034),
            new Color(164, 087, 041),
            new Color(121, 080, 056),
            new Color(117, 088, 071),
            new Color(233, 224, 210),
            new Color(215, 215, 203),
            new Color(236, 236, 231),
            new Color(241, 240, 234),
            new Color(200, 203, 196)
        };

        /// <summary>
        /// Keeps only filters whose categories all lie among floors, walls and ceilings, in name
        /// order.
        /// </summary>
        public static List<ParameterFilterElement> CollectFilters(Document doc)
        {
            return CollectAllFilters(doc)
                .Where(IsSupportedFilter)
                .ToList();
        }

        /// <summary>
        /// Set of every filter name, matched case-insensitively. CreateTypeMarkFilters uses it to
        /// skip names that already exist, since Revit filter names must be unique.
        /// </summary>
        public static HashSet<string> CollectAllFilterNames(Document doc)
        {
            return new HashSet<string>(
                CollectAllFilters(doc).Select(f => f.Name),
                StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Every ParameterFilterElement in the document, sorted by name. Several callers turn this
        /// into a name dictionary or scan it for a case-insensitive name match.
        /// </summary>
        private static List<ParameterFilterElement> CollectAllFilters(Document doc)
        {
            return new FilteredElementCollector(doc)
                .OfClass(typeof(ParameterFilterElement))
                .Cast<ParameterFilterElement>()
                .OrderBy(f => f.Name)
                .ToList();
        }

        /// <summary>
        /// With a view, returns regions only when that view is a legend; any other view type gives
        /// an empty list. Without a view, collects every filled region in the document and keeps
        /// those whose owner view is a legend, so detail regions in plan or drafting views are
        /// never synced.
        /// </summary>
        public static List<FilledRegion> CollectFillRegions(Document doc, View view = null)
        {
            if (view != null && view.ViewType != ViewType.Legend)
                return new List<FilledRegion>();

            var collector = view != null
                ? new FilteredElementCollector(doc, view.Id)
                : new FilteredElementCollector(doc);

            return collector
                .OfClass(typeof(FilledRegion))
                .Cast<FilledRegion>()
                .Where(r => view != null || IsLegendViewRegion(doc, r))
                .ToList();
        }

        /// <summary>
        /// Element types of the three supported model categories, sorted by category name, then
        /// family name, then type name. BuildExistingRuleValueMap reads this to find values that
        /// are already taken.
        /// </summary>
        public static List<ElementType> CollectFilterableTypes(Document doc)
        {
            return new FilteredElementCollector(doc)
                .WhereElementIsElementType()
                .OfType<ElementType>()
                .Where(t => t.Category != null
                            && t.Category.CategoryType == CategoryType.Model
                            && IsSupportedCategoryId(t.Category.Id))
                .OrderBy(t => t.Category.Name)
                .ThenBy(t => t.FamilyName)
                .ThenBy(t => t.Name)
                .ToList();
        }

        /// <summary>
        /// Matches only the floor, wall and ceiling category ids; any other id, including
        /// InvalidElementId, returns false.
        /// </summary>
        public static bool IsSupportedCategoryId(ElementId categoryId)
        {
            return categoryId == FloorCategoryId
                || categoryId == WallCategoryId
                || categoryId == CeilingCategoryId;
        }

        /// <summary>
        /// A filter with no categories counts as unsupported, because All would otherwise be true
        /// on an empty set.
        /// </summary>
        public static bool IsSupportedFilter(ParameterFilterElement filter)
        {
            if (filter == null) return false;
            var cats = filter.GetCategories();
            return cats.Count > 0 && cats.All(IsSupportedCategoryId);
        }

        /// <summary>
        /// Rejects a filter if any single category is outside the supported three. For example
        /// {Walls, Doors} is Unsupported, while {Walls, Floors} is Mixed.
        /// </summary>
        public static HatchTargetSlot GetTargetSlot(ParameterFilterElement filter)
        {
            if (filter == null) return HatchTargetSlot.Unsupported;

            var cats = filter.GetCategories();
            if (cats.Count == 0 || cats.Any(c => !IsSupportedCategoryId(c)))
                return HatchTargetSlot.Unsupported;

            bool hasWalls = cats.Contains(WallCategoryId);
            bool hasHorizontal = cats.Contains(FloorCategoryId) || cats.Contains(CeilingCategoryId);

            if (hasWalls && hasHorizontal) return HatchTargetSlot.Mixed;
            if (hasWalls) return HatchTargetSlot.Cut;
            if (hasHorizontal) return HatchTargetSlot.Surface;
            return HatchTargetSlot.Unsupported;
        }

        /// <summary>
        /// Null-safe: a null type, a missing Type Mark parameter or an unset value all give null.
        /// </summary>
        public static string GetTypeMark(ElementType type)
        {
            return type?.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK)?.AsString();
        }

        /// <summary>
        /// Uses the type name when the rule value is blank or equals the type name ignoring case,
        /// and otherwise the rule value. Example: prefix "F_", "Floors", rule "FL01", type "Generic
        /// 150" gives "F_Floors_FL01"; rule "" gives "F_Floors_Generic 150". Spaces stay, but
        /// SanitizeFilterName collapses doubled spaces.
        /// </summary>
        public static string BuildTypeFilterName(string prefix, string categoryName, string ruleValue, string typeName)
        {
            if (string.IsNullOrWhiteSpace(ruleValue))
                return SanitizeFilterName($"{prefix}{categoryName}_{typeName}");

            if (string.Equals(ruleValue, typeName, StringComparison.OrdinalIgnoreCase))
                return SanitizeFilterName($"{prefix}{categoryName}_{typeName}");

            return SanitizeFilterName($"{prefix}{categoryName}_{ruleValue}");
        }

        /// <summary>
        /// Creates one single-category string-rule filter for each row, optionally adds it to
        /// targetView, and writes a Status on every row. A failure on one row is logged and
        /// counted, and the loop carries on with the next row.
        /// </summary>
        public static TypeFilterCreateResult CreateTypeMarkFilters(
            Document doc,
            IEnumerable<HatchTypeFilterRow> rows,
            string ruleParameter,
            string ruleOperator,
            View targetView = null)
        {
            int created = 0, skipped = 0, error = 0;
            // Filled before the loop and extended after each creation, so two rows with the same
            // name in one batch create one filter and mark the second row as "Filter Exists".
            var existingNames = CollectAllFilterNames(doc);

            // A null row sequence is treated as empty, which returns all-zero counts.
            foreach (var row in rows ?? Enumerable.Empty<HatchTypeFilterRow>())
            {
                try
                {
                    // Rows with no rule value or no filter name are skipped as "Missing Value"; a
                    // null row is counted but cannot take a status.
                    if (row == null || !row.HasRuleValue || string.IsNullOrWhiteSpace(row.FilterName))
                    {
                        skipped++;
                        if (row != null) row.Status = "Missing Value";
                        continue;
                    }

                    if (existingNames.Contains(row.FilterName))
                    {
                        skipped++;
                        row.Status = "Filter Exists";
                        continue;
                    }

                    var cats = new List<ElementId> { row.CategoryId };
                    // The rule reads either the type name or the Type Mark built-in parameter,
                    // based on ruleParameter.
                    var rule = CreateStringRule(
                        new ParameterValueProvider(new ElementId(GetRuleBuiltInParameter(ruleParameter))),
                        ruleOperator,
                        row.RuleValue
                    );

                    // There is no separate "not equal" rule here. CreateStringRule falls back to
                    // an equals rule for this operator, and the inverted ElementParameterFilter
                    // flips it so that elements not equal to the value match.
                    bool inverted = string.Equals(ruleOperator, "does not equal", StringComparison.OrdinalIgnoreCase);
                    var epf = new ElementParameterFilter(rule, inverted);
                    var pfe = ParameterFilterElement.Create(doc, row.FilterName, cats, epf);

                    // Adds the filter to the view only if the view does not already have it. A
                    // failed AddFilter is ignored, and the row still counts as Created because the
                    // filter now exists in the document.
                    if (targetView != null && pfe != null && !targetView.GetFilters().Contains(pfe.Id))
                    {
                        try { targetView.AddFilter(pfe.Id); } catch { }
                    }

                    existingNames.Add(row.FilterName);
                    row.Status = "Created";
                    created++;
                }
                catch (Exception ex)
                {
                    // Any exception from rule building or ParameterFilterElement.Create lands
                    // here, for example an invalid name or an unsupported parameter for the
                    // category.
                    error++;
                    if (row != null) row.Status = "Error";
                    AQLogger.ErrorSilent($"HatchSync.CreateTypeMarkFilters: lỗi tạo filter '{row?.FilterName}'", ex);
                }
                finally
                {
                    // Runs for every row, including skipped and failed ones, so RefreshComputed
                    // always sees the final Status.
                    row?.RefreshComputed();
                }
            }

            return new TypeFilterCreateResult(created, skipped, error);
        }

        /// <summary>
        /// Writes an auto-numbered Type Mark into types whose Type Mark is blank, then updates the
        /// row's mark, rule value and filter name to match. Only the "Type Mark" rule parameter is
        /// handled; for anything else every row is reported as skipped and nothing is written.
        /// </summary>
        public static SetupResult WriteMissingRuleValues(
            Document doc,
            IEnumerable<HatchTypeFilterRow> rows,
            string ruleParameter,
            string valuePrefix)
        {
            if (!string.Equals(ruleParameter, "Type Mark", StringComparison.OrdinalIgnoreCase))
                return new SetupResult(0, rows?.Count() ?? 0, 0);

            int updated = 0, skipped = 0, error = 0;
            // Built once and shared across the loop. GenerateRuleValue adds each new value to it,
            // so two blank types in the same category in one run get different numbers.
            var usedByCategory = BuildExistingRuleValueMap(doc, ruleParameter);

            foreach (var row in rows ?? Enumerable.Empty<HatchTypeFilterRow>())
            {
                try
                {
                    if (row == null)
                    {
                        skipped++;
                        continue;
                    }

                    // Rows that already carry a rule value are left alone and keep their Status.
                    if (row.HasRuleValue)
                    {
                        skipped++;
                        continue;
                    }

                    var type = doc.GetElement(row.TypeId) as ElementType;
                    var param = type?.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK);
                    // Covers a deleted type, a type without a Type Mark, and a read-only or
                    // non-text parameter; such rows are marked "Cannot Write Value".
                    if (param == null || param.IsReadOnly || param.StorageType != StorageType.String)
                    {
                        skipped++;
                        row.Status = "Cannot Write Value";
                        continue;
                    }

                    var existing = param.AsString();
                    // The document value may be filled even though the row thinks it is blank, for
                    // example after an edit elsewhere. The existing mark is kept and no status is
                    // set.
                    if (!string.IsNullOrWhiteSpace(existing))
                    {
                        skipped++;
                        continue;
                    }

                    string generated = GenerateRuleValue(
                        valuePrefix,
                        row.CategoryName,
                        row.TypeName,
                        row.CategoryId,
                        usedByCategory);
                    param.Set(generated);
                    row.TypeMark = generated;
                    row.RuleValue = generated;
                    // Rebuilt with an empty prefix, so the row's filter name becomes
                    // "Category_Value" with no prefix in front.
                    row.FilterName = BuildTypeFilterName(string.Empty, row.CategoryName, generated, row.TypeName);
                    row.Status = "Value Written";
                    updated++;
                }
                catch (Exception ex)
                {
                    error++;
                    if (row != null) row.Status = "Error";
                    AQLogger.ErrorSilent($"HatchSync.WriteMissingRuleValues: lỗi type {row?.TypeId?.Value}", ex);
                }
                finally
                {
                    row?.RefreshComputed();
                }
            }

            return new SetupResult(updated, skipped, error);
        }

        /// <summary>
        /// Pushes each row's TypeMark back to its type when it differs from the stored value. Blank
        /// marks are skipped, so this method cannot clear a Type Mark.
        /// </summary>
        public static SetupResult WriteEditedTypeMarks(
            Document doc,
            IEnumerable<HatchTypeFilterRow> rows)
        {
            int updated = 0, skipped = 0, error = 0;

            foreach (var row in rows ?? Enumerable.Empty<HatchTypeFilterRow>())
            {
                try
                {
                    if (row == null || string.IsNullOrWhiteSpace(row.TypeMark))
                    {
                        skipped++;
                        continue;
                    }

                    var type = doc.GetElement(row.TypeId) as ElementType;
                    var param = type?.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK);
                    if (param == null || param.IsReadOnly || param.StorageType != StorageType.String)
                    {
                        skipped++;
                        continue;
                    }

                    // A null stored value is compared as empty, so setting a first mark on an
                    // unset type counts as a change.
                    var existing = param.AsString() ?? string.Empty;
                    // Ordinal comparison, so a change that only alters letter case is still
                    // written.
                    if (string.Equals(existing, row.TypeMark, StringComparison.Ordinal))
                    {
                        skipped++;
                        continue;
                    }

                    param.Set(row.TypeMark);
                    updated++;
                }
                catch (Exception ex)
                {
                    error++;
                    if (row != null) row.Status = "Error";
                    AQLogger.ErrorSilent($"HatchSync.WriteEditedTypeMarks: lỗi type {row?.TypeId?.Value}", ex);
                }
                finally
                {
                    row?.RefreshComputed();
                }
            }

            return new SetupResult(updated, skipped, error);
        }

        /// <summary>
        /// "Type Name" (any case) selects the type-name parameter; every other value, including
        /// null, selects Type Mark.
        /// </summary>
        public static BuiltInParameter GetRuleBuiltInParameter(string ruleParameter)
        {
            return string.Equals(ruleParameter, "Type Name", StringComparison.OrdinalIgnoreCase)
                ? BuiltInParameter.ALL_MODEL_TYPE_NAME
                : BuiltInParameter.ALL_MODEL_TYPE_MARK;
        }

        /// <summary>
        /// Mirrors GetRuleBuiltInParameter: it returns the value that a filter built with the same
        /// ruleParameter would compare against.
        /// </summary>
        public static string GetRuleValue(ElementType type, string ruleParameter)
        {
            if (type == null) return null;
            if (string.Equals(ruleParameter, "Type Name", StringComparison.OrdinalIgnoreCase))
                return type.Name;
            return GetTypeMark(type);
        }

        /// <summary>
        /// Like BuildTypeFilterName without a rule value, but it also turns spaces into
        /// underscores. Example: "", "Floors", "Generic 150" gives "Floors_Generic_150".
        /// </summary>
        public static string BuildGeneratedRuleValue(string prefix, string categoryName, string typeName)
        {
            return SanitizeFilterName($"{prefix}{categoryName}_{typeName}").Replace(" ", "_");
        }

        /// <summary>
        /// Maps category id value to the set of rule values already used by types in that category,
        /// matched case-insensitively, so generated values avoid clashes within a category. Blank
        /// values are not recorded.
        /// </summary>
        private static Dictionary<long, HashSet<string>> BuildExistingRuleValueMap(Document doc, string ruleParameter)
        {
            var map = new Dictionary<long, HashSet<string>>();
            var types = CollectFilterableTypes(doc);
            foreach (var type in types)
            {
                string value = GetRuleValue(type, ruleParameter);
                if (string.IsNullOrWhiteSpace(value)) continue;
                if (type.Category == null) continue;

                long categoryId = type.Category.Id.Value;
                if (!map.TryGetValue(categoryId, out var set))
                {
                    set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    map[categoryId] = set;
                }

                set.Add(value);
            }

            return map;
        }

        /// <summary>
        /// Picks the lowest free two-digit serial after the prefix. Example: prefix "FL" with
        /// {"FL01","fl02"} used tries FL01 and FL02 (both taken, since the set ignores case), then
        /// returns FL03. Past 99 the D2 format simply widens, giving FL100.
        /// </summary>
        private static string GenerateRuleValue(
            string prefix,
            string categoryName,
            string typeName,
            ElementId categoryId,
            Dictionary<long, HashSet<string>> usedByCategory)
        {
            // A null category id is keyed as -1, so such rows still share one numbering pool.
            long key = categoryId?.Value ?? -1;
            if (!usedByCategory.TryGetValue(key, out var used))
            {
                used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                usedByCategory[key] = used;
            }

            int serial = 1;
            string candidate;
            do
            {
                candidate = $"{prefix}{serial:D2}";
                serial++;
            } while (used.Contains(candidate));

            // Recorded at once so the next call in the same run cannot return the same value.
            used.Add(candidate);
            return candidate;
        }

        /// <summary>
        /// Maps "contains" and "begins with" (any case) to their string evaluators; every other
        /// operator, including "equals" and "does not equal", becomes an equals rule.
        /// </summary>
        private static FilterRule CreateStringRule(ParameterValueProvider provider, string ruleOperator, string value)
        {
            if (string.Equals(ruleOperator, "contains", StringComparison.OrdinalIgnoreCase))
                return new FilterStringRule(provider, new FilterStringContains(), value);

            if (string.Equals(ruleOperator, "begins with", StringComparison.OrdinalIgnoreCase))
                return new FilterStringRule(provider, new FilterStringBeginsWith(), value);

            return new FilterStringRule(provider, new FilterStringEquals(), value);
        }

        /// <summary>
        /// Makes a name usable for a filter. It trims, replaces path and control characters with
        /// '_', collapses repeated spaces and caps length at 180. Example: "  Floor:A  B " becomes
        /// "Floor_A B". Blank input returns "AQ_Filter", so the result is never blank.
        /// </summary>
        private static string SanitizeFilterName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "AQ_Filter";

            char[] invalid = { '<', '>', ':', '"', '/', '\\', '|', '?', '*', '\r', '\n', '\t' };
            string clean = value.Trim();
            foreach (char c in invalid)
                clean = clean.Replace(c, '_');

            // Repeats until no double space is left, since one Replace pass turns four spaces into
            // two.
            while (clean.Contains("  "))
                clean = clean.Replace("  ", " ");

            // A second Trim after cutting removes a trailing space that the cut may leave.
            return clean.Length <= 180 ? clean : clean.Substring(0, 180).Trim();
        }

        /// <summary>
        /// Reads the style from the region's FilledRegionType, not from the region itself, so every
        /// region sharing a type gives the same style. A null doc, null region or non-region type
        /// returns the shared Empty style.
        /// </summary>
        public static HatchOverrideFillStyle ExtractLegendStyle(Document doc, FilledRegion region)
        {
            if (!(doc?.GetElement(region?.GetTypeId() ?? ElementId.InvalidElementId) is FilledRegionType type))
                return HatchOverrideFillStyle.Empty;

            var style = new HatchOverrideFillStyle
            {
                ForegroundPatternId = type.ForegroundPatternId,
                ForegroundColor = type.ForegroundPatternColor,
                BackgroundPatternId = type.BackgroundPatternId,
                BackgroundColor = type.BackgroundPatternColor,
                LineWeight = GetFilledRegionLineWeight(type)
            };

            style.ForegroundPatternName = GetPatternName(doc, style.ForegroundPatternId);
            style.BackgroundPatternName = GetPatternName(doc, style.BackgroundPatternId);
            // Angles are taken only for the foreground pattern; the background angles are never
            // read.
            style.ForegroundPatternAngles = GetPatternAngles(doc, style.ForegroundPatternId);
            return style;
        }

        /// <summary>
        /// Returns null for a missing id, a non-pattern element or a solid fill, since a solid fill
        /// has no grid lines.
        /// </summary>
        private static string GetPatternAngles(Document doc, ElementId patternId)
        {
            if (doc == null || patternId == null || patternId == ElementId.InvalidElementId)
                return null;

            var pattern = (doc.GetElement(patternId) as FillPatternElement)?.GetFillPattern();
            if (pattern == null || pattern.IsSolidFill)
                return null;

            try
            {
                // Any exception while reading the grids gives null rather than failing the whole
                // style extraction.
                return string.Join(";", pattern.GetFillGrids().Select(g => g.Angle.ToString(CultureInfo.InvariantCulture)));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads the boundary line weight parameter as an integer; a missing, non-integer or
        /// non-positive value gives null.
        /// </summary>
        private static int? GetFilledRegionLineWeight(FilledRegionType regionType)
        {
            var param = regionType?.get_Parameter(BuiltInParameter.FILL_REGION_BOUNDARY_LINE_WEIGHT);
            if (param == null || param.StorageType != StorageType.Integer)
                return null;

            int value = param.AsInteger();
            return value <= 0 ? null : value;
        }

        /// <summary>
        /// Applies the style to this filter's overrides in each given view and returns how many
        /// views were set without an exception. It starts from the view's current overrides, so
        /// only the slots the flags pick are changed. A failure in one view is logged, and that
        /// view is left out of the count.
        /// </summary>
        private static int ApplyLegendStyleToFilterInViews(
            Document doc,
            ParameterFilterElement filter,
            HatchOverrideFillStyle style,
            HatchTargetSlot target,
            bool syncColor,
            bool syncPattern,
            bool syncLine,
            IList<View> views,
            int? overrideLineWeight = null)
        {
            if (doc == null || filter == null || style == null || views == null)
                return 0;

            int changed = 0;
            foreach (var view in views)
            {
                try
                {
                    // Starting from existing overrides keeps settings this engine does not manage,
                    // such as transparency or the other slot.
                    var ogs = view.GetFilterOverrides(filter.Id) ?? new OverrideGraphicSettings();
                    ApplyLegendStyleToOverride(ogs, style, target, syncColor, syncPattern, syncLine, overrideLineWeight);

                    // The override is written back and counted even when the slot is Mixed or
                    // Unsupported; callers only pass Surface or Cut.
                    view.SetFilterOverrides(filter.Id, ogs);
                    changed++;
                }
                catch (Exception ex)
                {
                    AQLogger.ErrorSilent($"HatchSync.ApplyLegendStyleToFilterInViews: failed view '{view?.Name}' filter '{filter.Name}'", ex);
                }
            }

            return changed;
        }

        /// <summary>
        /// Builds, in a single pass, a map from filter id to the non-template views that have that
        /// filter. This saves the sync and row builders from scanning every view for each filter.
        /// Filters that reach a view only through its template are not listed under it.
        /// </summary>
        public static Dictionary<ElementId, List<View>> BuildFilterViewsMap(Document doc)
        {
            var map = new Dictionary<ElementId, List<View>>();
            var views = new FilteredElementCollector(doc)
                .OfClass(typeof(View))
                .Cast<View>()
                .Where(v => !v.IsTemplate);

            foreach (var view in views)
            {
                ICollection<ElementId> filterIds;
                // Views whose GetFilters throws, for example view types that do not support
                // filters, are skipped.
                try { filterIds = view.GetFilters(); }
                catch { continue; }

                foreach (var filterId in filterIds)
                {
                    if (!map.TryGetValue(filterId, out var list))
                    {
                        list = new List<View>();
                        map[filterId] = list;
                    }
                    list.Add(view);
                }
            }

            return map;
        }

        /// <summary>
        /// Returns a new empty list for filters with no views, so callers can read Count and
        /// iterate without a null check.
        /// </summary>
        private static List<View> GetViewsUsingFilter(Dictionary<ElementId, List<View>> filterViewsMap, ElementId filterId)
        {
            return filterViewsMap.TryGetValue(filterId, out var list) ? list : new List<View>();
        }

        /// <summary>
        /// Writes the style into one OverrideGraphicSettings for the Surface or the Cut slot; any
        /// other slot leaves it untouched. Patterns are always written when syncPattern is set,
        /// which clears a slot whose style id is invalid. Colors are written only when valid, so an
        /// invalid color leaves the earlier override color in place.
        /// </summary>
        private static void ApplyLegendStyleToOverride(
            OverrideGraphicSettings ogs,
            HatchOverrideFillStyle style,
            HatchTargetSlot target,
            bool syncColor,
            bool syncPattern,
            bool syncLine,
            int? overrideLineWeight)
        {
            // The line color prefers the background color, falling back to the foreground, which
            // is the reverse of DisplayColor.
            Color lineColor = IsValidColor(style.BackgroundColor) ? style.BackgroundColor : style.ForegroundColor;
            // A positive overrideLineWeight wins over the region's own boundary weight; 0, a
            // negative value or null falls back to the style's weight, which may be null.
            int? lineWeight = overrideLineWeight.HasValue && overrideLineWeight.Value > 0
                ? overrideLineWeight
                : style.LineWeight;

            if (target == HatchTargetSlot.Surface)
            {
                if (syncPattern)
                {
                    // The ?? only covers a null id; an invalid id is passed through and clears the
                    // surface pattern.
                    ogs.SetSurfaceForegroundPatternId(style.ForegroundPatternId ?? ElementId.InvalidElementId);
                    ogs.SetSurfaceBackgroundPatternId(style.BackgroundPatternId ?? ElementId.InvalidElementId);
                }

                if (syncColor)
                {
                    if (IsValidColor(style.ForegroundColor))
                        ogs.SetSurfaceForegroundPatternColor(style.ForegroundColor);
                    if (IsValidColor(style.BackgroundColor))
                        ogs.SetSurfaceBackgroundPatternColor(style.BackgroundColor);
                }

                // For Surface, line settings go to projection lines.
                if (syncLine)
                {
                    if (IsValidColor(lineColor))
                        ogs.SetProjectionLineColor(lineColor);
                    if (lineWeight.HasValue)
                        ogs.SetProjectionLineWeight(lineWeight.Value);
                }
            }
            else if (target == HatchTargetSlot.Cut)
            {
                if (syncPattern)
                {
                    ogs.SetCutForegroundPatternId(style.ForegroundPatternId ?? ElementId.InvalidElementId);
                    ogs.SetCutBackgroundPatternId(style.BackgroundPatternId ?? ElementId.InvalidElementId);
                }

                if (syncColor)
                {
                    if (IsValidColor(style.ForegroundColor))
                        ogs.SetCutForegroundPatternColor(style.ForegroundColor);
                    if (IsValidColor(style.BackgroundColor))
                        ogs.SetCutBackgroundPatternColor(style.BackgroundColor);
                }

                // For Cut, line settings go to cut lines instead of projection lines.
                if (syncLine)
                {
                    if (IsValidColor(lineColor))
                        ogs.SetCutLineColor(lineColor);
                    if (lineWeight.HasValue)
                        ogs.SetCutLineWeight(lineWeight.Value);
                }
            }
        }

        /// <summary>
        /// Null for a missing or invalid id, or when the id is not a fill pattern element.
        /// </summary>
        private static string GetPatternName(Document doc, ElementId patternId)
        {
            if (doc == null || patternId == null || patternId == ElementId.InvalidElementId)
                return null;

            return (doc.GetElement(patternId) as FillPatternElement)?.Name;
        }

        /// <summary>
        /// A Revit Color may exist yet be uninitialized; IsValid separates that from a real color.
        /// </summary>
        private static bool IsValidColor(Color color)
        {
            return color != null && color.IsValid;
        }

        /// <summary>
        /// The stored reference, or null when the parameter is missing, is not text, or is blank.
        /// An empty string written by ClearLinks therefore reads as "no link".
        /// </summary>
        public static string GetLinkedFilterRef(FilledRegion region, string paramName)
        {
            var param = region.LookupParameter(paramName);
            if (param == null || param.StorageType != StorageType.String) return null;
            var val = param.AsString();
            return string.IsNullOrWhiteSpace(val) ? null : val;
        }

        /// <summary>
        /// Tries the reference as a UniqueId first, then as a filter name through the optional
        /// dictionary, then by a case-insensitive scan of all filters. This way both UniqueId links
        /// and older name links resolve.
        /// </summary>
        public static ParameterFilterElement ResolveLinkedFilter(
            Document doc,
            string linkedFilterRef,
            IDictionary<string, ParameterFilterElement> filterByName = null)
        {
            if (doc == null || string.IsNullOrWhiteSpace(linkedFilterRef))
                return null;

            try
            {
                // GetElement with a string looks up by UniqueId; a string that is not a valid
                // UniqueId may throw, which is swallowed so that name lookup can still run.
                if (doc.GetElement(linkedFilterRef) is ParameterFilterElement byElementId)
                    return byElementId;
            }
            catch
            {
            }

            if (filterByName != null && filterByName.TryGetValue(linkedFilterRef, out var byName))
                return byName;

            // Fallback scan when no dictionary was given or the dictionary missed; it visits every
            // filter on each call.
            return CollectAllFilters(doc)
                .FirstOrDefault(f => string.Equals(f.Name, linkedFilterRef, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Shows the filter name, adds " (legacy)" when the match was made by name rather than
        /// UniqueId, and prefixes "(Not Found) " when nothing resolves.
        /// </summary>
        public static string FormatLinkedFilterDisplay(
            Document doc,
            string linkedFilterRef,
            IDictionary<string, ParameterFilterElement> filterByName = null)
        {
            if (string.IsNullOrWhiteSpace(linkedFilterRef))
                return null;

            var filter = ResolveLinkedFilter(doc, linkedFilterRef, filterByName);
            if (filter != null)
                return filter.UniqueId == linkedFilterRef
                    ? filter.Name
                    : filter.Name + " (legacy)";

            return "(Not Found) " + linkedFilterRef;
        }

        /// <summary>
        /// Compact link description for the rows: "(empty)", "Broken: ", "UniqueId: " with a
        /// shortened id, or "Legacy name: " with the full name.
        /// </summary>
        public static string FormatLinkDisplay(
            Document doc,
            string linkedFilterRef,
            IDictionary<string, ParameterFilterElement> filterByName = null)
        {
            if (string.IsNullOrWhiteSpace(linkedFilterRef))
                return "(empty)";

            var filter = ResolveLinkedFilter(doc, linkedFilterRef, filterByName);
            if (filter == null)
                return "Broken: " + ShortenRef(linkedFilterRef);

            return filter.UniqueId == linkedFilterRef
                ? "UniqueId: " + ShortenRef(linkedFilterRef)
                : "Legacy name: " + linkedFilterRef;
        }

        /// <summary>
        /// Keeps the first 8 and last 6 characters. A 45-character UniqueId becomes a 17-character
        /// string; values of 16 characters or fewer are returned unchanged.
        /// </summary>
        private static string ShortenRef(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length <= 16)
                return value;

            return value.Substring(0, 8) + "..." + value.Substring(value.Length - 6);
        }

        /// <summary>
        /// Writes the same filter UniqueId into the link parameter of every given region. Ids that
        /// are not filled regions are skipped silently, and regions missing the parameter are
        /// skipped with a log entry. The caller must pass the UniqueId, because SyncAll treats a
        /// name as a legacy link.
        /// </summary>
        public static SetupResult SetupLinks(
            Document doc,
            string filterUniqueId,
            IList<ElementId> fillRegionIds,
            string paramName = DefaultParamName)
        {
            int success = 0, skipped = 0, error = 0;

            // fillRegionIds must not be null; there is no null guard here, unlike the row-based
            // methods.
            foreach (var frId in fillRegionIds)
            {
                try
                {
                    if (!(doc.GetElement(frId) is FilledRegion fr)) { skipped++; continue; }

                    var param = fr.LookupParameter(paramName);
                    if (param == null || param.IsReadOnly)
                    {
                        skipped++;
                        AQLogger.ErrorSilent($"HatchSync.SetupLinks: SP '{paramName}' không tìm thấy hoặc readonly trên FillRegion {frId.Value}.", null);
                        continue;
                    }

                    param.Set(filterUniqueId);
                    success++;
                }
                catch (Exception ex)
                {
                    error++;
                    AQLogger.ErrorSilent($"HatchSync.SetupLinks: lỗi region {frId.Value}", ex);
                }
            }

            return new SetupResult(success, skipped, error);
        }

        /// <summary>
        /// Makes sure the link parameter is defined and bound as text on the Detail Components
        /// category, in the Data group. SetupLinks can only find it through LookupParameter if that
        /// binding reaches the region's category.
        /// </summary>
        public static AQSharedParameterProvisionResult EnsureLinkParameter(
            Document doc,
            string paramName = DefaultParamName)
        {
            return AQSharedParameterProvisioner.EnsureDefinitionAndBinding(
                doc,
                DefaultParamGroupName,
                paramName,
                new[] { BuiltInCategory.OST_DetailComponents },
                SpecTypeId.String.Text,
                true,
                GroupTypeId.Data,
                "FenbeVel internal link from Filled Region to View Filter UniqueId.",
                true,
                true);
        }

        /// <summary>
        /// Unlinks regions by writing an empty string rather than removing the parameter;
        /// GetLinkedFilterRef then returns null for them.
        /// </summary>
        public static SetupResult ClearLinks(
            Document doc,
            IList<ElementId> fillRegionIds,
            string paramName = DefaultParamName)
        {
            int success = 0, skipped = 0, error = 0;

            foreach (var frId in fillRegionIds)
            {
                try
                {
                    if (!(doc.GetElement(frId) is FilledRegion fr)) { skipped++; continue; }

                    var param = fr.LookupParameter(paramName);
                    if (param == null || param.IsReadOnly) { skipped++; continue; }

                    param.Set(string.Empty);
                    success++;
                }
                catch (Exception ex)
                {
                    error++;
                    AQLogger.ErrorSilent($"HatchSync.ClearLinks: lỗi region {frId.Value}", ex);
                }
            }

            return new SetupResult(success, skipped, error);
        }

        /// <summary>
        /// Pushes each legend region's style into its linked filter's overrides in every view using
        /// that filter. The first pass resolves links and counts the regions per filter; the second
        /// pass applies them. When several regions link to the same filter, all of them are
        /// skipped, so no single source is picked. Progress is reported as (done, total).
        /// </summary>
        public static SyncResult SyncAll(
            Document doc,
            View scopeView,
            View overrideSourceView,
            string paramName,
            bool syncColor,
            bool syncPattern,
            bool syncLineColor,
            int? overrideLineWeight = null,
            Action<int, int> progressCallback = null)
        {
            // ToDictionary throws if two filter names differ only in case; that exception is not
            // caught here.
            var filterByName = CollectAllFilters(doc).ToDictionary(f => f.Name, f => f, StringComparer.OrdinalIgnoreCase);
            var filterViewsMap = BuildFilterViewsMap(doc);
            var frList = CollectFillRegions(doc, scopeView);

            // Keyed by the resolved filter's UniqueId, so a UniqueId link and a legacy name link
            // to the same filter count as two sources.
            var filterRefCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var resolvedFilters = new Dictionary<ElementId, ParameterFilterElement>();
            foreach (var fr in frList)
            {
                string filterRef = GetLinkedFilterRef(fr, paramName);
                if (filterRef == null)
                    continue;

                var filter = ResolveLinkedFilter(doc, filterRef, filterByName);
                if (filter == null)
                    continue;

                // Keyed by region id so the second pass reuses the resolution instead of repeating
                // the lookups.
                resolvedFilters[fr.Id] = filter;
                filterRefCounts.TryGetValue(filter.UniqueId, out int count);
                filterRefCounts[filter.UniqueId] = count + 1;
            }

            int total = frList.Count;
            int done = 0, success = 0, skipped = 0, error = 0;

            foreach (var fr in frList)
            {
                done++;
                // Reports every 25 regions and once at the end. With 60 regions the callback sees
                // (25,60), (50,60) and (60,60); with none it is never called.
                if (done % 25 == 0 || done == total)
                    progressCallback?.Invoke(done, total);

                try
                {
                    string filterRef = GetLinkedFilterRef(fr, paramName);
                    // Read again here so that unlinked regions count as skipped in this pass
                    // without a log entry.
                    if (filterRef == null)
                    {
                        skipped++;
                        continue;
                    }

                    // A linked region missing from resolvedFilters had a reference that did not
                    // resolve, so it is logged as a broken link.
                    if (!resolvedFilters.TryGetValue(fr.Id, out var foundFilter))
                    {
                        skipped++;
                        AQLogger.ErrorSilent($"HatchSync: BrokenLink — không tìm thấy Filter ref '{filterRef}' cho FillRegion {fr.Id.Value}.", null);
                        continue;
                    }

                    if (filterRefCounts.TryGetValue(foundFilter.UniqueId, out int refCount) && refCount > 1)
                    {
                        skipped++;
                        AQLogger.ErrorSilent($"HatchSync: DuplicateSource — Filter '{foundFilter.Name}' có {refCount} source regions, skip FillRegion {fr.Id.Value}.", null);
                        continue;
                    }

                    var slot = GetTargetSlot(foundFilter);
                    // Mixed and Unsupported filters are skipped without a log entry, because one
                    // style cannot pick between the cut and surface slots.
                    if (slot != HatchTargetSlot.Surface && slot != HatchTargetSlot.Cut)
                    {
                        skipped++;
                        continue;
                    }

                    var style = ExtractLegendStyle(doc, fr);
                    int updatedViews = ApplyLegendStyleToFilterInViews(doc, foundFilter, style, slot, syncColor, syncPattern, syncLineColor, GetViewsUsingFilter(filterViewsMap, foundFilter.Id), overrideLineWeight);
                    // A filter that no view uses, or whose every view failed, leaves this region
                    // skipped.
                    if (updatedViews == 0)
                    {
                        skipped++;
                        continue;
                    }
                    success++;
                }
                catch (Exception ex)
                {
                    error++;
                    AQLogger.ErrorSilent($"HatchSync.SyncAll: lỗi region {fr.Id.Value}", ex);
                }
            }

            return new SyncResult(success, skipped, error);
        }

        /// <summary>
        /// Syncs one region into one given filter's views without checking the region's link
        /// parameter or whether other regions share the filter. Passing a prebuilt filterViewsMap
        /// avoids a full view scan on each call. Returns false on any missing element, unsupported
        /// slot, error or zero updated views.
        /// </summary>
        public static bool SyncSingle(
            Document doc,
            View view,
            ElementId filterElementId,
            ElementId fillRegionId,
            bool syncColor,
            bool syncPattern,
            bool syncLineColor,
            int? overrideLineWeight = null,
            Dictionary<ElementId, List<View>> filterViewsMap = null)
        {
            try
            {
                var fr = doc.GetElement(fillRegionId) as FilledRegion;
                var filter = doc.GetElement(filterElementId) as ParameterFilterElement;
                if (fr == null || filter == null) return false;

                var slot = GetTargetSlot(filter);
                if (slot != HatchTargetSlot.Surface && slot != HatchTargetSlot.Cut) return false;

                var style = ExtractLegendStyle(doc, fr);
                filterViewsMap ??= BuildFilterViewsMap(doc);
                return ApplyLegendStyleToFilterInViews(doc, filter, style, slot, syncColor, syncPattern, syncLineColor, GetViewsUsingFilter(filterViewsMap, filter.Id), overrideLineWeight) > 0;
            }
            catch (Exception ex)
            {
                AQLogger.ErrorSilent("HatchSync.SyncSingle: lỗi", ex);
                return false;
            }
        }

        /// <summary>
        /// Builds "AQ HatchSync Source - " plus the filter name with invalid characters replaced by
        /// '_', trimmed, and cut to 80 characters. A null name becomes "Filter".
        /// FormatFillRegionName strips the same prefix again.
        /// </summary>
        public static string BuildSourceFilledRegionTypeName(string filterName)
        {
            char[] invalid = { '<', '>', ':', '"', '/', '\\', '|', '?', '*', '\r', '\n', '\t' };
            string safeFilterName = (filterName ?? "Filter");
            foreach (char c in invalid)
                safeFilterName = safeFilterName.Replace(c, '_');
            safeFilterName = safeFilterName.Trim();
            if (safeFilterName.Length > 80)
                safeFilterName = safeFilterName.Substring(0, 80).Trim();
            return $"AQ HatchSync Source - {safeFilterName}";
        }

        /// <summary>
        /// Returns the existing type with the generated name (matched ignoring case); otherwise it
        /// duplicates an existing filled region type and gives it a default style. It returns null
        /// when the document has no filled region type or the duplicate is not one.
        /// </summary>
        public static FilledRegionType GetOrCreateSourceFilledRegionType(Document doc, string filterName)
        {
            string typeName = BuildSourceFilledRegionTypeName(filterName);

            var existing = new FilteredElementCollector(doc)
                .OfClass(typeof(FilledRegionType))
                .Cast<FilledRegionType>()
                .FirstOrDefault(t => string.Equals(t.Name, typeName, StringComparison.OrdinalIgnoreCase));

            if (existing != null)
                return existing;

            // The copy is taken from the first type the collector returns, so the starting line
            // style depends on collector order; the patterns and color are reset below.
            var source = new FilteredElementCollector(doc)
                .OfClass(typeof(FilledRegionType))
                .Cast<FilledRegionType>()
                .FirstOrDefault();

            if (source == null)
                return null;

            var duplicated = source.Duplicate(typeName) as FilledRegionType;
            if (duplicated == null)
                return null;

            SetDefaultSourceFilledRegionStyle(doc, duplicated, filterName);
            return duplicated;
        }

        /// <summary>
        /// Clears the foreground pattern and sets a solid background in a color picked from the
        /// name; when no solid pattern exists it clears the background too. Each assignment is
        /// tried on its own, so one failure still leaves the rest applied.
        /// </summary>
        private static void SetDefaultSourceFilledRegionStyle(Document doc, FilledRegionType regionType, string seedText)
        {
            if (doc == null || regionType == null)
                return;

            try
            {
                regionType.ForegroundPatternId = ElementId.InvalidElementId;
            }
            catch
            {
                // Keep Revit default if the property is unavailable or read-only.
            }

            // Takes the first fill pattern whose pattern reports a solid fill, whether it is a
            // drafting or a model pattern.
            var solidPattern = new FilteredElementCollector(doc)
                .OfClass(typeof(FillPatternElement))
                .Cast<FillPatternElement>()
                .FirstOrDefault(p => p.GetFillPattern()?.IsSolidFill == true);

            if (solidPattern != null)
            {
                try
                {
                    regionType.BackgroundPatternId = solidPattern.Id;
                }
                catch
                {
                    // Keep the source type duplicate usable even if pattern assignment fails.
                }
                try
                {
                    // The color is only set with a solid background; in the else branch the type
                    // keeps the color of the duplicated type.
                    regionType.BackgroundPatternColor = PickRalLikeColor(seedText);
                }
                catch
                {
                }
            }
            else
            {
                try
                {
                    regionType.BackgroundPatternId = ElementId.InvalidElementId;
                }
                catch
                {
                    // Keep Revit default duplicate style.
                }
            }
        }

        /// <summary>
        /// Hashes the seed with hash*31 + char starting from 17, in unchecked arithmetic so
        /// overflow wraps instead of throwing. Example: "A" gives 17*31+65 = 592, and 592 % 72 =
        /// 16. A null seed hashes as 17.
        /// </summary>
        private static Color PickRalLikeColor(string seedText)
        {
            // Stable color by filter name keeps each generated type consistent between sessions.
            int hash = 17;
            string seed = seedText ?? string.Empty;
            for (int i = 0; i < seed.Length; i++)
                unchecked { hash = (hash * 31) + seed[i]; }

            // Math.Abs throws on int.MinValue, so that one value is mapped to 0 first; every other
            // hash gives an index from 0 to 71.
            int index = Math.Abs(hash == int.MinValue ? 0 : hash) % RalPalette.Length;
            return RalPalette[index];
        }

        /// <summary>
        /// Builds one display row for every legend region within scope, with a status: "No Link",
        /// "Linked + Applied", "No Views", "Mixed Categories", "Unsupported" or "Broken Link".
        /// Style fields are filled for unlinked and resolved rows; broken rows carry only the
        /// reference and status.
        /// </summary>
        public static List<HatchSyncRow> BuildSyncRows(Document doc, View scopeView, View overrideSourceView, string paramName)
        {
            var rows = new List<HatchSyncRow>();
            var filterByName = CollectAllFilters(doc).ToDictionary(f => f.Name, f => f, StringComparer.OrdinalIgnoreCase);
            var filterViewsMap = BuildFilterViewsMap(doc);
            var frList = CollectFillRegions(doc, scopeView);

            foreach (var fr in frList)
            {
                var filterRef = GetLinkedFilterRef(fr, paramName);

                var row = new HatchSyncRow
                {
                    FillRegionId = fr.Id,
                    FillRegionName = FormatFillRegionName(doc, fr),
                    LinkedFilterRef = filterRef,
                    LinkDisplay = FormatLinkDisplay(doc, filterRef)
                };

                // Unlinked regions still show their own fill style so the table can preview them.
                if (filterRef == null)
                {
                    row.FilterId = ElementId.InvalidElementId;
                    row.FilterName = "(not linked)";
                    row.TargetSlot = "-";
                    row.PatternSource = "Legend";
                    row.Status = "No Link";
                    row.AppliedViewsDisplay = "(none)";
                    var directStyle = ExtractLegendStyle(doc, fr);
                    row.RevitSurfaceColor = directStyle.DisplayColor;
                    row.RevitBackgroundColor = directStyle.BackgroundColor;
                    row.PatternName = directStyle.DisplayPatternName ?? "(none)";
                    row.ForegroundPatternName = directStyle.ForegroundPatternName ?? "(none)";
                    row.BackgroundPatternName = directStyle.BackgroundPatternName ?? "(none)";
                    row.ForegroundPatternAngles = directStyle.ForegroundPatternAngles;
                    rows.Add(row);
                    continue;
                }

                var foundFilter = ResolveLinkedFilter(doc, filterRef, filterByName);

                if (foundFilter != null)
                {
                    row.FilterId = foundFilter.Id;
                    row.FilterUniqueId = foundFilter.UniqueId;
                    row.FilterName = foundFilter.Name;

                    row.Status = "Linked + Applied";

                    var targetSlot = GetTargetSlot(foundFilter);
                    row.TargetSlot = targetSlot.ToString();
                    // Overwrites the default status from the slot: Surface and Cut count as
                    // applied, while Mixed and anything else are flagged.
                    row.Status = targetSlot == HatchTargetSlot.Surface || targetSlot == HatchTargetSlot.Cut
                        ? "Linked + Applied"
                        : targetSlot == HatchTargetSlot.Mixed
                            ? "Mixed Categories"
                            : "Unsupported";

                    var style = ExtractLegendStyle(doc, fr);
                    row.RevitSurfaceColor = style.DisplayColor;
                    row.RevitBackgroundColor = style.BackgroundColor;
                    row.PatternId = style.DisplayPatternId;
                    row.PatternName = style.DisplayPatternName ?? "(none)";
                    row.PatternSource = "Legend";
                    row.ForegroundPatternName = style.ForegroundPatternName ?? "(none)";
                    row.BackgroundPatternName = style.BackgroundPatternName ?? "(none)";
                    row.ForegroundPatternAngles = style.ForegroundPatternAngles;

                    var appliedViews = GetViewsUsingFilter(filterViewsMap, foundFilter.Id);
                    row.AppliedViewIds = appliedViews.Select(v => v.Id).ToList();
                    row.AppliedViewCount = appliedViews.Count;
                    // Lists at most three view names and then a count of the rest. Five views A to
                    // E display as "A, B, C +2".
                    row.AppliedViewsDisplay = appliedViews.Count == 0
                        ? "(none)"
                        : string.Join(", ", appliedViews.Select(v => v.Name).Take(3))
                          + (appliedViews.Count > 3 ? $" +{appliedViews.Count - 3}" : string.Empty);

                    // Only a syncable filter is downgraded to "No Views"; Mixed and Unsupported
                    // keep their status even with no views.
                    if (row.Status == "Linked + Applied" && appliedViews.Count == 0)
                        row.Status = "No Views";

                    rows.Add(row);
                }
                else
                {
                    row.FilterId = ElementId.InvalidElementId;
                    row.FilterName = "(Not Found) " + filterRef;
                    row.Status = "Broken Link";
                    rows.Add(row);
                }
            }

            return rows;
        }

        /// <summary>
        /// Shows the region's type name without either generated prefix; a missing type shows
        /// "Region". The current prefix is checked first because the old one is not a prefix of it.
        /// </summary>
        public static string FormatFillRegionName(Document doc, FilledRegion region)
        {
            var typeName = (doc.GetElement(region.GetTypeId()) as FilledRegionType)?.Name ?? "Region";
            const string generatedPrefix = "AQ HatchSync Source - ";
            const string legacyPrefix = "AQ HatchSync - ";
            if (typeName.StartsWith(generatedPrefix, StringComparison.OrdinalIgnoreCase))
                return typeName.Substring(generatedPrefix.Length);
            if (typeName.StartsWith(legacyPrefix, StringComparison.OrdinalIgnoreCase))
                return typeName.Substring(legacyPrefix.Length);
            return typeName;
        }

        /// <summary>
        /// One row for each filter (by default only supported ones), with category names, floor,
        /// wall and ceiling flags, and whether activeView has the filter. A null activeView marks
        /// every filter "Not Applied".
        /// </summary>
        public static List<FilterManageRow> GetManageFilters(Document doc, View activeView, bool supportedOnly = true)
        {
            var rows = new List<FilterManageRow>();
            var filters = new FilteredElementCollector(doc)
                .OfClass(typeof(ParameterFilterElement))
                .Cast<ParameterFilterElement>()
                .Where(f => !supportedOnly || IsSupportedFilter(f))
                .OrderBy(f => f.Name)
                .ToList();

            var appliedIds = activeView != null
                ? activeView.GetFilters().ToHashSet()
                : new HashSet<ElementId>();

            foreach (var f in filters)
            {
                var cats = f.GetCategories();
                // Categories whose names cannot be resolved are dropped from the display rather
                // than shown blank.
                var catNames = cats
                    .Select(cid => Category.GetCategory(doc, cid)?.Name)
                    .Where(n => !string.IsNullOrEmpty(n))
                    .ToList();
                string catDisplay = string.Join(", ", catNames);

                bool hasFloors = cats.Contains(FloorCategoryId);
                bool hasWalls  = cats.Contains(WallCategoryId);
                bool hasCeilings = cats.Contains(CeilingCategoryId);

                bool isApplied = appliedIds.Contains(f.Id);

                rows.Add(new FilterManageRow
                {
                    FilterId = f.Id,
                    FilterUniqueId = f.UniqueId,
                    FilterName = f.Name,
                    TargetCategoriesDisplay = catDisplay,
                    HasFloors = hasFloors,
                    HasWalls  = hasWalls,
                    HasCeilings = hasCeilings,
                    Status = isApplied ? "Applied" : "Not Applied",
                    IsSelected = false
                });
            }

            return rows;
        }

        /// <summary>
        /// Creates a single-category string-rule filter from UI input and throws
        /// InvalidOperationException for a blank rule value or a name taken ignoring case. The
        /// category comes from GetManualFilterCategoryId.
        /// </summary>
        public static ParameterFilterElement CreateManualFilter(
            Document doc,
            string filterName,
            string categoryName,
            string ruleParameter,
            string ruleOperator,
            string ruleValue)
        {
            if (doc == null)
                throw new ArgumentNullException(nameof(doc));

            // Sanitizing runs before the duplicate check, so "A:B" is checked and created as
            // "A_B".
            string cleanName = SanitizeFilterName(filterName);
            if (string.IsNullOrWhiteSpace(cleanName))
                throw new InvalidOperationException("Filter name is required.");

            if (string.IsNullOrWhiteSpace(ruleValue))
                throw new InvalidOperationException("Rule value is required.");

            if (CollectAllFilters(doc).Any(f => string.Equals(f.Name, cleanName, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException($"Filter '{cleanName}' already exists.");

            var categoryId = GetManualFilterCategoryId(categoryName);

            var cats = new List<ElementId> { categoryId };
            var rule = CreateStringRule(
                new ParameterValueProvider(new ElementId(GetRuleBuiltInParameter(ruleParameter))),
                ruleOperator,
                ruleValue
            );

            bool inverted = string.Equals(ruleOperator, "does not equal", StringComparison.OrdinalIgnoreCase);
            var epf = new ElementParameterFilter(rule, inverted);
            return ParameterFilterElement.Create(doc, cleanName, cats, epf);
        }

        /// <summary>
        /// Copies the source filter's categories and element filter under a new sanitized name; it
        /// throws if the source is missing or the name is already taken.
        /// </summary>
        public static ParameterFilterElement DuplicateFilter(
            Document doc,
            ElementId sourceFilterId,
            string newName)
        {
            if (doc == null)
                throw new ArgumentNullException(nameof(doc));

            var source = doc.GetElement(sourceFilterId) as ParameterFilterElement
                ?? throw new InvalidOperationException("Source filter not found.");

            string cleanName = SanitizeFilterName(newName);
            if (string.IsNullOrWhiteSpace(cleanName))
                throw new InvalidOperationException("Filter name is required.");

            if (CollectAllFilters(doc).Any(f => string.Equals(f.Name, cleanName, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException($"Filter '{cleanName}' already exists.");

            return ParameterFilterElement.Create(
                doc,
                cleanName,
                source.GetCategories(),
                source.GetElementFilter());
        }

        /// <summary>
        /// Renames in place. The duplicate check ignores the filter itself, so a rename that only
        /// changes letter case is allowed.
        /// </summary>
        public static void RenameFilter(Document doc, ElementId filterId, string newName)
        {
            if (doc == null)
                throw new ArgumentNullException(nameof(doc));

            var filter = doc.GetElement(filterId) as ParameterFilterElement
                ?? throw new InvalidOperationException("Filter not found.");

            string cleanName = SanitizeFilterName(newName);
            if (string.IsNullOrWhiteSpace(cleanName))
                throw new InvalidOperationException("Filter name is required.");

            if (CollectAllFilters(doc).Any(f => f.Id != filter.Id && string.Equals(f.Name, cleanName, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException($"Filter '{cleanName}' already exists.");

            filter.Name = cleanName;
        }

        /// <summary>
        /// Exact, case-sensitive match: "Walls" and "Ceilings" map to their categories, and every
        /// other value, including null or "walls", yields Floors.
        /// </summary>
        private static ElementId GetManualFilterCategoryId(string categoryName)
        {
            switch (categoryName)
            {
                case "Walls": return WallCategoryId;
                case "Ceilings": return CeilingCategoryId;
                default: return FloorCategoryId;
            }
        }

        /// <summary>
        /// Returns how many filters were newly added. Filters already on the view, or whose
        /// AddFilter throws, are not counted. GetFilters is re-read on every pass, so a repeated id
        /// in the list is added once. A null view returns 0.
        /// </summary>
        public static int AddFiltersToView(Document doc, View view, List<ElementId> filterIds)
        {
            int count = 0;
            if (view == null) return 0;
            foreach (var fid in filterIds)
            {
                if (!view.GetFilters().Contains(fid))
                {
                    try { view.AddFilter(fid); count++; } catch { }
                }
            }
            return count;
        }

        /// <summary>
        /// Returns how many filters were actually removed; ids not on the view, or whose
        /// RemoveFilter throws, are skipped silently.
        /// </summary>
        public static int RemoveFiltersFromView(Document doc, View view, List<ElementId> filterIds)
        {
            int count = 0;
            if (view == null) return 0;
            foreach (var fid in filterIds)
            {
                if (view.GetFilters().Contains(fid))
                {
                    try { view.RemoveFilter(fid); count++; } catch { }
                }
            }
            return count;
        }

        /// <summary>
        /// Counts each id whose Delete call did not throw; failures are swallowed and the remaining
        /// ids are still tried.
        /// </summary>
        public static int DeleteFiltersFromDocument(Document doc, List<ElementId> filterIds)
        {
            int count = 0;
            foreach (var fid in filterIds)
            {
                try { doc.Delete(fid); count++; } catch { }
            }
            return count;
        }

        /// <summary>
        /// True only when the region's owner view is a legend; a region whose owner view cannot be
        /// found returns false.
        /// </summary>
        private static bool IsLegendViewRegion(Document doc, FilledRegion region)
        {
            if (doc?.GetElement(region.OwnerViewId) is View view)
                return view.ViewType == ViewType.Legend;
            return false;
        }
    
    }
}
