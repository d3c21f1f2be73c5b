/*
 * Finds walls in a chosen scope and reads one wall parameter as text. It picks the first rule
 * condition that matches that text, then plans to write that condition's door or window target
 * value into each hosted opening. Plan builds the preview rows and a list of planned writes in one
 * pass. BuildPreview returns only the rows; Execute plans again from the current document and
 * applies the writes in one transaction. All values travel as text: ReadText shows them in display
 * units, ValuesEqual compares them, and TryConvert parses them back to the stored type.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;

namespace FenbeVel
{
    /// <summary>
    /// Wall Host Sync: đọc một tham số của tường, so với các điều kiện của rule, rồi ghi giá trị
    /// tương ứng vào tham số của cửa đi / cửa sổ gắn trên tường đó.
    /// </summary>
    public static class WallHostSyncEngine
    {
        /// <summary>
        /// Row and detail statuses are compared only against these three values; in Plan, a row in
        /// neither the ready nor the warning bucket is counted as an error row.
        /// </summary>
        private const string ReadyBucket = AQStatusHelper.Ready;
        private const string WarningBucket = AQStatusHelper.Warning;
        private const string ErrorBucket = AQStatusHelper.Error;

        /// <summary>
        /// The parameters of the category's elements: the selected ones (for doors and windows also
        /// those hosted by selected walls), or every one in the document when none is selected.
        /// Instance and type parameters are listed once per name, sorted by name.
        /// </summary>
        public static IEnumerable<WallHostParameterOption> CollectParameterOptions(Document doc, BuiltInCategory category, bool writableOnly, IList<ElementId> selection)
        {
            var all = new FilteredElementCollector(doc).OfCategory(category).WhereElementIsNotElementType().ToElements();
            // A null selection becomes an empty set, so nothing is picked and every element of the
            // category is sampled.
            var selected = new HashSet<ElementId>(selection ?? new List<ElementId>());
            // A family instance also counts as picked when its host is selected, so selecting a
            // wall brings in the doors or windows it hosts.
            var picked = all.Where(e => selected.Contains(e.Id) || (e is FamilyInstance fi && fi.Host != null && selected.Contains(fi.Host.Id))).ToList();
            var samples = picked.Count > 0 ? picked : all;

            // Keys join the name and the type flag, so an instance parameter and a type parameter
            // with the same name both appear. The first parameter seen for a key decides its
            // storage type and read-only flag.
            var options = new Dictionary<string, WallHostParameterOption>(StringComparer.Ordinal);
            // Each type's parameters are read once, however many sampled instances share that
            // type; an id that doesn't resolve to an ElementType adds nothing.
            var seenTypes = new HashSet<ElementId>();
            foreach (Element element in samples)
            {
                AddOptions(options, element.Parameters, false, writableOnly);
                ElementId typeId = element.GetTypeId();
                if (seenTypes.Add(typeId) && doc.GetElement(typeId) is ElementType type)
                    AddOptions(options, type.Parameters, true, writableOnly);
            }

            // Sorted by name ignoring case; where names tie, the instance entry comes before the
            // type entry because false sorts before true.
            return options.Values
                .OrderBy(o => o.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(o => o.IsTypeParameter)
                .ToList();
        }

        private static void AddOptions(Dictionary<string, WallHostParameterOption> options, IEnumerable<Parameter> parameters, bool isType, bool writableOnly)
        {
            foreach (Parameter p in parameters)
            {
                string name = p.Definition?.Name;
                // Parameters with no name or no storage type can't be read or written as text, so
                // they never become options.
                if (string.IsNullOrWhiteSpace(name) || p.StorageType == StorageType.None) continue;
                // Targets are written from text, which an ElementId parameter cannot take.
                if (writableOnly && (p.IsReadOnly || p.StorageType == StorageType.ElementId)) continue;
                // For example, an instance "Mark" gives the key "Mark|False" and a type "Mark"
                // gives "Mark|True".
                string key = name + "|" + isType;
                if (!options.ContainsKey(key))
                    options[key] = new WallHostParameterOption { Name = name, IsTypeParameter = isType, StorageType = p.StorageType, IsReadOnly = p.IsReadOnly };
            }
        }

        /// <summary>
        /// The same planning that Execute uses, with nothing written, so the preview statuses match
        /// what a run would do on an unchanged model.
        /// </summary>
        public static WallHostSyncPreviewResult BuildPreview(Document doc, WallHostSyncRequest request) => Plan(doc, request).Preview;

        /// <summary>
        /// Writes the target values of every matched wall's ready openings in one transaction. A type
        /// parameter is written once per type; an opening whose type already got another value in
        /// this run is skipped with an error.
        /// </summary>
        public static WallHostSyncExecutionResult Execute(Document doc, WallHostSyncRequest request)
        {
            var watch = Stopwatch.StartNew();
            var result = new WallHostSyncExecutionResult();
            // Planning again rather than reusing a preview means values changed since the preview
            // are read afresh.
            var plan = Plan(doc, request);
            // Keyed by the type element's id value and the parameter name, this holds the value
            // already given to each type parameter in this run.
            var typeValues = new Dictionary<(long, string), string>();

            using (var t = new Transaction(doc, "FenbeVel: Wall Host Sync"))
            {
                t.Start();
                foreach (var write in plan.Writes)
                {
                    bool isDoor = write.Detail.Category == "Door";
                    // Only an unsupported value lands in the error bucket at the opening level; it
                    // is reported as an error, not as a silent skip.
                    if (write.Detail.StatusBucket == ErrorBucket)
                    {
                        Fail(result, write, write.Detail.StatusText);
                        continue;
                    }
                    // Missing or read-only parameters, other warnings and already-synced openings
                    // are counted as skipped without an error.
                    if (write.Parameter == null || write.Detail.StatusBucket != ReadyBucket || write.AlreadySynced)
                    {
                        Skip(result, isDoor);
                        continue;
                    }

                    try
                    {
                        if (write.Option.IsTypeParameter)
                        {
                            // For a type option, the parameter's element is the type, so every
                            // opening of that type shares one key. Example: two doors of one type
                            // on walls matching different conditions. If the first writes "EI60",
                            // a second asking for "EI30" fails, while a second asking for "ei60"
                            // counts as updated without another write.
                            var key = (write.Parameter.Element.Id.Value, write.Option.Name);
                            if (typeValues.TryGetValue(key, out string written))
                            {
                                if (ValuesEqual(written, write.Detail.TargetValue)) Count(result, isDoor);
                                else Fail(result, write, $"type '{write.Detail.TypeName}' already set to '{written}' in this run");
                                continue;
                            }
                            // The first opening of each type claims the value before the write is
                            // attempted.
                            typeValues[key] = write.Detail.TargetValue;
                        }

                        // TrySetText parses the text with the same rules as CanConvert in
                        // planning, then returns the result of Parameter.Set.
                        if (TrySetText(write.Parameter, write.Detail.TargetValue)) Count(result, isDoor);
                        else Fail(result, write, $"'{write.Detail.TargetValue}' does not fit parameter '{write.Option.Name}'");
                    }
                    catch (Exception ex)
                    {
                        // An exception becomes an error for this opening only; the loop goes on
                        // with the remaining writes.
                        Fail(result, write, ex.Message);
                    }
                }
                // Committed even when some writes failed, so the successful writes are kept.
                t.Commit();
            }

            result.Elapsed = watch.Elapsed;
            return result;
        }

        private static void Count(WallHostSyncExecutionResult result, bool isDoor)
        {
            if (isDoor) result.UpdatedDoors++; else result.UpdatedWindows++;
        }

        private static void Skip(WallHostSyncExecutionResult result, bool isDoor)
        {
            if (isDoor) result.SkippedDoors++; else result.SkippedWindows++;
        }

        /// <summary>
        /// A failure is also counted as a skip, so the skip counts include errored openings. The
        /// message reads like "Door 123456: …".
        /// </summary>
        private static void Fail(WallHostSyncExecutionResult result, PlannedWrite write, string message)
        {
            Skip(result, write.Detail.Category == "Door");
            result.ErrorCount++;
            result.Errors.Add($"{write.Detail.Category} {write.Detail.Id.Value}: {message}");
        }

        // ───────────────────────── planning ─────────────────────────

        private sealed class PlannedWrite
        {
            /// <summary>
            /// The opening's preview detail; its Category, status and TargetValue drive what
            /// Execute does.
            /// </summary>
            public HostedSyncDetail Detail;
            public WallHostParameterOption Option;
            /// <summary>
            /// Null when the opening lacks the parameter. For a type option it is the type's
            /// parameter, not the instance's.
            /// </summary>
            public Parameter Parameter;
            /// <summary>
            /// True when the current value already equals the target, so Execute skips the write.
            /// </summary>
            public bool AlreadySynced;
        }

        private sealed class SyncPlan
        {
            public WallHostSyncPreviewResult Preview = new WallHostSyncPreviewResult();
            public List<PlannedWrite> Writes = new List<PlannedWrite>();
        }

        /// <summary>
        /// Builds the preview and the write list together, so both always come from the same
        /// reading of the document.
        /// </summary>
        private static SyncPlan Plan(Document doc, WallHostSyncRequest request)
        {
            var plan = new SyncPlan();
            // With a null rule, an empty rule is used, and every wall then ends as "Wall parameter
            // missing".
            WallHostSyncRule rule = request.Rule ?? new WallHostSyncRule();
            var preview = plan.Preview;
            preview.HasTypeTarget = (rule.DoorParameter?.IsTypeParameter ?? false) || (rule.WindowParameter?.IsTypeParameter ?? false);

            // One pass over all family instances, grouped by host id, so each wall finds its doors
            // and windows with a dictionary lookup. Hosts that aren't collected walls are simply
            // never looked up.
            var hostedByWall = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
                .Where(fi => fi.Host != null && (IsDoor(fi) || IsWindow(fi)))
                .GroupBy(fi => fi.Host.Id)
                .ToDictionary(g => g.Key, g => g.ToList());

            foreach (Wall wall in CollectWalls(doc, request))
            {
                // A wall with no hosted openings gets an empty list and goes on to the "No hosted
                // openings" check.
                hostedByWall.TryGetValue(wall.Id, out List<FamilyInstance> hosted);
                WallHostSyncRow row = PlanWall(doc, wall, hosted ?? new List<FamilyInstance>(), rule, preview.HasTypeTarget, plan.Writes);
                preview.Rows.Add(row);
                preview.TotalWalls++;
                if (row.IsRuleMatched) preview.MatchedWalls++;
                if (row.StatusBucket == ReadyBucket) preview.ReadyRows++;
                else if (row.StatusBucket == WarningBucket) preview.WarningRows++;
                else preview.ErrorRows++;
                // Openings are counted by category even when the rule has no parameter for them.
                preview.HostedDoorCount += row.DoorCount;
                preview.HostedWindowCount += row.WindowCount;
            }
            return plan;
        }

        private static IEnumerable<Wall> CollectWalls(Document doc, WallHostSyncRequest request)
        {
            switch (request.Scope)
            {
                case ScanScope.CurrentView:
                    // With no active view there is nothing to scan, so no rows are produced.
                    return doc.ActiveView == null
                        ? Enumerable.Empty<Wall>()
                        : new FilteredElementCollector(doc, doc.ActiveView.Id).OfClass(typeof(Wall)).Cast<Wall>().ToList();
                case ScanScope.AllDocument:
                    return new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>().ToList();
                default:
                    // Selection scope: ids that aren't walls are dropped, so a selected door does
                    // not bring in its host wall here.
                    return (request.SelectedElementIds ?? new List<ElementId>()).Select(doc.GetElement).OfType<Wall>().ToList();
            }
        }

        private static WallHostSyncRow PlanWall(Document doc, Wall wall, List<FamilyInstance> hosted, WallHostSyncRule rule, bool hasTypeTarget, List<PlannedWrite> writes)
        {
            var doors = hosted.Where(IsDoor).ToList();
            var windows = hosted.Where(IsWindow).ToList();
            // A rule without a wall parameter is treated the same as a wall that lacks it.
            Parameter wallParam = rule.WallParameter == null ? null : FindParameter(doc, wall, rule.WallParameter);
            string actual = wallParam == null ? string.Empty : ReadText(wallParam);
            // Conditions are tried in list order, and only the first match is used.
            WallHostSyncCondition condition = wallParam == null ? null : rule.Conditions.FirstOrDefault(c => Matches(c, actual));

            var row = new WallHostSyncRow
            {
                WallId = wall.Id,
                WallMark = wall.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? string.Empty,
                WallTypeName = doc.GetElement(wall.GetTypeId())?.Name ?? string.Empty,
                WallActualValue = actual,
                DoorTypeNames = TypeNames(doc, doors),
                WindowTypeNames = TypeNames(doc, windows),
                DoorCount = doors.Count,
                WindowCount = windows.Count,
                DoorParameterScope = rule.DoorParameter?.ScopeLabel ?? "-",
                WindowParameterScope = rule.WindowParameter?.ScopeLabel ?? "-",
                HasTypeTarget = hasTypeTarget,
                IsRuleMatched = condition != null
            };

            // Details are planned only for categories the rule targets, so with no door parameter
            // the doors are counted but get no details.
            if (rule.DoorParameter != null)
                foreach (var door in doors) row.Details.Add(PlanOpening(doc, door, "Door", rule.DoorParameter, condition?.DoorTargetValue, condition != null, writes));
            if (rule.WindowParameter != null)
                foreach (var window in windows) row.Details.Add(PlanOpening(doc, window, "Window", rule.WindowParameter, condition?.WindowTargetValue, condition != null, writes));

            // Checked in this order: missing wall parameter, no matching condition, no openings,
            // any detail in error, any detail in warning, then ready.
            WallHostSyncStatusKind kind;
            string detail;
            if (wallParam == null)
            {
                kind = WallHostSyncStatusKind.WallParameterMissing;
                detail = $"Wall has no parameter '{rule.WallParameter?.Name}'.";
            }
            else if (condition == null)
            {
                kind = WallHostSyncStatusKind.RuleNotMatched;
                detail = $"Value '{actual}' matches no condition.";
            }
            else if (doors.Count + windows.Count == 0)
            {
                kind = WallHostSyncStatusKind.NoHostedOpenings;
                detail = "No door or window is hosted in this wall.";
            }
            else if (row.Details.Any(d => d.StatusBucket == ErrorBucket))
            {
                kind = WallHostSyncStatusKind.Error;
                // Distinct merges identical messages, for example several unmarked doors with the
                // same status.
                detail = string.Join("; ", row.Details.Where(d => d.StatusBucket == ErrorBucket).Select(d => $"{d.Category} {d.Mark}: {d.StatusText}").Distinct());
            }
            else if (row.Details.Any(d => d.StatusBucket == WarningBucket))
            {
                kind = WallHostSyncStatusKind.PartialSync;
                detail = string.Join("; ", row.Details.Where(d => d.StatusBucket == WarningBucket).Select(d => $"{d.Category} {d.Mark}: {d.StatusText}").Distinct());
            }
            else
            {
                // "Already synced" needs at least one detail, and every detail must be already
                // synced; a matched wall with openings but no details is Ready.
                kind = row.Details.Count > 0 && row.Details.All(d => d.StatusText == "Already synced") ? WallHostSyncStatusKind.AlreadySynced : WallHostSyncStatusKind.Ready;
                detail = $"Condition '{condition.Operator} {condition.WallExpectedValue}' matched.";
            }

            // RuleNotMatched, NoHostedOpenings and PartialSync fall to the warning bucket.
            row.StatusBucket = kind switch
            {
                WallHostSyncStatusKind.Ready or WallHostSyncStatusKind.AlreadySynced => ReadyBucket,
                WallHostSyncStatusKind.WallParameterMissing or WallHostSyncStatusKind.Error => ErrorBucket,
                _ => WarningBucket
            };
            row.StatusText = StatusText(kind);
            row.StatusGlyph = AQStatusHelper.GlyphFor(row.StatusBucket);
            row.StatusDetail = detail;
            return row;
        }

        private static HostedSyncDetail PlanOpening(Document doc, FamilyInstance opening, string category, WallHostParameterOption option, string target, bool matched, List<PlannedWrite> writes)
        {
            // The parameter is looked up on the instance or on its type, according to the option.
            Parameter p = FindParameter(doc, opening, option);
            var detail = new HostedSyncDetail
            {
                Id = opening.Id,
                Category = category,
                Mark = opening.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? string.Empty,
                TypeName = doc.GetElement(opening.GetTypeId())?.Name ?? string.Empty,
                CurrentValue = p == null ? string.Empty : ReadText(p),
                TargetValue = target ?? string.Empty
            };

            WallHostSyncStatusKind kind;
            bool alreadySynced = false;
            // Statuses are checked in order: rule not matched, missing parameter, read-only, empty
            // target on a non-text parameter, unparseable target, already equal, then ready.
            if (!matched) kind = WallHostSyncStatusKind.RuleNotMatched;
            else if (p == null) kind = category == "Door" ? WallHostSyncStatusKind.DoorParameterMissing : WallHostSyncStatusKind.WindowParameterMissing;
            else if (p.IsReadOnly) kind = WallHostSyncStatusKind.ReadOnly;
            else if (string.IsNullOrEmpty(detail.TargetValue) && p.StorageType != StorageType.String) kind = WallHostSyncStatusKind.UnsupportedType;
            else if (!CanConvert(p, detail.TargetValue)) kind = WallHostSyncStatusKind.UnsupportedType;
            else if (ValuesEqual(detail.CurrentValue, detail.TargetValue)) { kind = WallHostSyncStatusKind.AlreadySynced; alreadySynced = true; }
            else kind = option.IsTypeParameter ? WallHostSyncStatusKind.TypeTarget : WallHostSyncStatusKind.Ready;

            // The missing-parameter, read-only and rule-not-matched statuses fall to the warning
            // bucket; TypeTarget stays ready and only changes the label.
            detail.StatusBucket = kind switch
            {
                WallHostSyncStatusKind.Ready or WallHostSyncStatusKind.TypeTarget or WallHostSyncStatusKind.AlreadySynced => ReadyBucket,
                WallHostSyncStatusKind.UnsupportedType => ErrorBucket,
                _ => WarningBucket
            };
            detail.StatusText = StatusText(kind);

            // Every opening of a matched wall gets an entry, warnings included, so Execute can
            // count its skips and errors.
            if (matched)
                writes.Add(new PlannedWrite { Detail = detail, Option = option, Parameter = p, AlreadySynced = alreadySynced });
            return detail;
        }

        private static string StatusText(WallHostSyncStatusKind kind) => kind switch
        {
            WallHostSyncStatusKind.Ready => "Ready",
            WallHostSyncStatusKind.Updated => "Updated",
            WallHostSyncStatusKind.RuleNotMatched => "Rule not matched",
            WallHostSyncStatusKind.NoHostedOpenings => "No hosted openings",
            WallHostSyncStatusKind.WallParameterMissing => "Wall parameter missing",
            WallHostSyncStatusKind.DoorParameterMissing => "Door parameter missing",
            WallHostSyncStatusKind.WindowParameterMissing => "Window parameter missing",
            WallHostSyncStatusKind.TypeTarget => "Ready (type)",
            WallHostSyncStatusKind.ReadOnly => "Read-only",
            WallHostSyncStatusKind.UnsupportedType => "Unsupported value",
            WallHostSyncStatusKind.PartialSync => "Partial",
            WallHostSyncStatusKind.AlreadySynced => "Already synced",
            _ => "Error"
        };

        // ───────────────────────── values ─────────────────────────

        private static bool IsDoor(Element e) => e.Category?.Id.Value == (long)BuiltInCategory.OST_Doors;
        private static bool IsWindow(Element e) => e.Category?.Id.Value == (long)BuiltInCategory.OST_Windows;

        /// <summary>
        /// Distinct non-empty type names joined with commas, for example "D900, D1200".
        /// </summary>
        private static string TypeNames(Document doc, IEnumerable<FamilyInstance> openings) =>
            string.Join(", ", openings.Select(o => doc.GetElement(o.GetTypeId())?.Name).Where(n => !string.IsNullOrEmpty(n)).Distinct());

        /// <summary>
        /// LookupParameter matches by name, so the name stored in the option is the only link to
        /// the parameter.
        /// </summary>
        private static Parameter FindParameter(Document doc, Element element, WallHostParameterOption option)
        {
            Element owner = option.IsTypeParameter ? doc.GetElement(element.GetTypeId()) : element;
            return owner?.LookupParameter(option.Name);
        }

        /// <summary>The value as the user reads it: numbers in their display unit, invariant culture.</summary>
        internal static string ReadText(Parameter p)
        {
            switch (p.StorageType)
            {
                case StorageType.String: return p.AsString() ?? string.Empty;
                case StorageType.Integer: return p.AsInteger().ToString(CultureInfo.InvariantCulture);
                // Internal units are converted to the parameter's unit, then shown with up to
                // three decimals. For example, 2400 mm is stored as about 7.874 ft and read back
                // as "2400".
                case StorageType.Double: return ToDisplay(p, p.AsDouble()).ToString("0.###", CultureInfo.InvariantCulture);
                // The display string is used when it exists, otherwise the raw id value.
                case StorageType.ElementId: return p.AsValueString() ?? p.AsElementId().Value.ToString(CultureInfo.InvariantCulture);
                default: return string.Empty;
            }
        }

        /// <summary>"=" (the default), "≠" / "!=" and "contains"; an unknown operator is read as "=".</summary>
        internal static bool Matches(WallHostSyncCondition condition, string actual)
        {
            // A null operator means "=". Any text other than the not-equal signs and "contains"
            // falls through to equality.
            string op = (condition.Operator ?? "=").Trim();
            string expected = condition.WallExpectedValue ?? string.Empty;
            if (op == "≠" || op == "!=") return !ValuesEqual(actual, expected);
            if (string.Equals(op, "contains", StringComparison.OrdinalIgnoreCase))
                return (actual ?? string.Empty).IndexOf(expected, StringComparison.OrdinalIgnoreCase) >= 0;
            return ValuesEqual(actual, expected);
        }

        /// <summary>Numbers compare as numbers ("2400" = "2400.0"); other text compares trimmed, ignoring case.</summary>
        internal static bool ValuesEqual(string a, string b)
        {
            a = (a ?? string.Empty).Trim();
            b = (b ?? string.Empty).Trim();
            // Both sides must parse with the invariant culture; "1,5" doesn't, so it falls back to
            // the case-insensitive text comparison. Numbers within 1e-6 of each other count as
            // equal.
            if (double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out double x)
                && double.TryParse(b, NumberStyles.Float, CultureInfo.InvariantCulture, out double y))
                return Math.Abs(x - y) < 1e-6;
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private static bool CanConvert(Parameter p, string text) => TryConvert(p, text, out _);

        /// <summary>
        /// The reverse of ReadText: the text is trimmed and parsed into the parameter's storage
        /// type, and doubles go back from display units to internal units.
        /// </summary>
        private static bool TryConvert(Parameter p, string text, out object value)
        {
            value = null;
            text = (text ?? string.Empty).Trim();
            switch (p.StorageType)
            {
                case StorageType.String:
                    value = text;
                    return true;
                case StorageType.Integer:
                    // An integer parameter rejects "12.0", because only whole-number text parses.
                    if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) return false;
                    value = i;
                    return true;
                case StorageType.Double:
                    if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return false;
                    value = FromDisplay(p, d);
                    return true;
                // ElementId and other storage types never take a value from text.
                default:
                    return false;
            }
        }

        private static bool TrySetText(Parameter p, string text)
        {
            if (!TryConvert(p, text, out object value)) return false;
            // The parsed value's runtime type picks the Set overload, and Set's own success result
            // is returned.
            return value switch
            {
                string s => p.Set(s),
                int i => p.Set(i),
                double d => p.Set(d),
                _ => false
            };
        }

        /// <summary>A parameter without a unit keeps its raw value.</summary>
        private static double ToDisplay(Parameter p, double internalValue)
        {
            // If the unit lookup or conversion throws, the raw internal value is used.
            try { return UnitUtils.ConvertFromInternalUnits(internalValue, p.GetUnitTypeId()); }
            catch { return internalValue; }
        }

        /// <summary>
        /// The mirror of ToDisplay, so a value read by ReadText and written back lands on the same
        /// internal value.
        /// </summary>
        private static double FromDisplay(Parameter p, double displayValue)
        {
            try { return UnitUtils.ConvertToInternalUnits(displayValue, p.GetUnitTypeId()); }
            catch { return displayValue; }
        }
    }
}
