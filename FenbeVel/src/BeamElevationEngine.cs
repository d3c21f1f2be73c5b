/*
 * Computes each structural framing beam's top and bottom elevation as a level name plus a rounded
 * offset, writes these into four shared parameters, and builds view filters that colour beams by
 * those values. CalculateAndWrite collects beams for a scope, makes sure the parameters exist and
 * are bound, measures each beam's solid geometry, picks a reference level and writes the results
 * in one transaction. ScanUniqueValues and FilterRangeRulesPresentInView read the written values
 * back so the caller can choose rules. CreateFilters and CreateRangeFilters then turn those rules
 * into prefixed ParameterFilterElements applied to a view, and RemoveFiltersFromView detaches them
 * again by the same prefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.Attributes;

namespace FenbeVel
{
    /// <summary>
    /// Engine tính cao trình dầm và tạo filter truyền thống.
    /// </summary>
    public static class BeamElevationEngine
    {
        /// <summary>
        /// The two text parameters hold the reference level name, and the two offset parameters
        /// hold the distance from that level's elevation.
        /// </summary>
        public const string SpTopParamName = "AQB_Beam_TopLevel";
        public const string SpBottomParamName = "AQB_Beam_BottomLevel";
        public const string SpTopOffsetParamName = "AQB_Beam_TopOffset";
        public const string SpBottomOffsetParamName = "AQB_Beam_BottomOffset";
        /// <summary>
        /// Every filter this class creates starts with this prefix, and RemoveFiltersFromView
        /// relies on it to find them again.
        /// </summary>
        public const string FilterPrefix = "AQ_BeamLevel_";
        /// <summary>
        /// Group name passed to the shared parameter provisioner for all four definitions.
        /// </summary>
        private const string SpGroupName = "00.AQ_TOOLS_PARA";

        /// <summary>
        /// Creates or binds one shared parameter for the Structural Framing category and returns
        /// the provisioner's result unchanged.
        /// </summary>
        public static AQSharedParameterProvisionResult EnsureOneParameter(Document doc, string paramName)
        {
            var structuralCategories = new[] { BuiltInCategory.OST_StructuralFraming };
            // Only the two offset parameters are numeric Length values, which range filters need;
            // the level-name parameters are plain text.
            bool isNumber = paramName == SpTopOffsetParamName || paramName == SpBottomOffsetParamName;
            ForgeTypeId spectype = isNumber ? SpecTypeId.Length : SpecTypeId.String.Text;
            // The switch only picks the description text, and its default branch also covers any
            // name other than the three listed.
            return AQSharedParameterProvisioner.EnsureDefinitionAndBinding(doc, SpGroupName, paramName, structuralCategories, spectype, true, GroupTypeId.Data, paramName switch
            {
                SpTopParamName => "FenbeVel: Cao độ đỉnh dầm tính theo Level tham chiếu.",
                SpBottomParamName => "FenbeVel: Cao độ đáy dầm tính theo Level tham chiếu.",
                SpTopOffsetParamName => "FenbeVel: Offset đỉnh dầm (mm, số) - dùng để lọc theo khoảng.",
                _ => "FenbeVel: Offset đáy dầm (mm, số) - dùng để lọc theo khoảng." // SpBottomOffsetParamName
            }, true, false);
        }

        /// <summary>
        /// Provisions all four parameters in order and returns the first failing result; when all
        /// succeed it returns the result for the bottom offset, so the value is never null.
        /// </summary>
        public static AQSharedParameterProvisionResult EnsureElevationParameters(Document doc)
        {
            var paramsToEnsure = new[] { SpTopParamName, SpBottomParamName, SpTopOffsetParamName, SpBottomOffsetParamName };
            AQSharedParameterProvisionResult lastResult = null;

            foreach (var p in paramsToEnsure)
            {
                lastResult = EnsureOneParameter(doc, p);
                if (!lastResult.Success) return lastResult;
            }

            return lastResult;
        }

        /// <summary>
        /// Returns a result carrying counts and a message; an empty scope or a project without
        /// levels returns early with Success still unset and nothing written.
        /// </summary>
        public static BeamElevationResult CalculateAndWrite(UIDocument uidoc, CalculateElevationOptions options, Action<int, int> reportProgress = null)
        {
            var doc = uidoc.Document;
            var result = new BeamElevationResult();

            // Thu thập dầm
            var beams = CollectBeams(uidoc, options.Scope);
            // BeamCount covers every collected beam, including those later counted as errors, so
            // WrittenCount plus ErrorCount equals it when the loop finishes.
            result.BeamCount = beams.Count;
            if (beams.Count == 0)
            {
                result.Message = "Không tìm thấy dầm (Structural Framing) nào trong phạm vi đã chọn.";
                return result;
            }

            // Sắp xếp level dự án
            var sortedLevels = new FilteredElementCollector(doc)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .OrderBy(l => l.ProjectElevation)
                .ToList();
            if (sortedLevels.Count == 0)
            {
                result.Message = "Dự án không có Level nào để làm tham chiếu.";
                return result;
            }

            // Level cụ thể (nếu chế độ SpecificLevel)
            Level targetFixedLevel = null;
            // With SpecificLevel but no level chosen, targetFixedLevel stays null and every beam then
            // fails the refLevel check below.
            if (options.LevelMode == BeamLevelMode.SpecificLevel && options.SelectedLevelId != ElementId.InvalidElementId)
            {
                targetFixedLevel = doc.GetElement(options.SelectedLevelId) as Level;
                if (targetFixedLevel == null)
                {
                    result.Message = "Không tìm thấy Level cụ thể được chọn.";
                    return result;
                }
            }

            // Provisioning runs inside the transaction because it can change the document, and a
            // failure is thrown as an exception instead of being returned as a message.
            AQTransactionUtils.Run(doc, "AQ Beam Elevation - Write Parameter", () =>
            {
                var prov = EnsureElevationParameters(doc);
                if (!prov.Success) throw new InvalidOperationException(prov.Message);

                int count = 0;
                foreach (var beam in beams)
                {
                    count++;
                    // Progress fires only on every tenth beam, so with 25 beams it reports 10 and
                    // 20 and never 25.
                    if (count % 10 == 0) reportProgress?.Invoke(count, beams.Count);

                    try
                    {
                        var pTop = beam.LookupParameter(SpTopParamName);
                        var pBot = beam.LookupParameter(SpBottomParamName);
                        var pTopOffset = beam.LookupParameter(SpTopOffsetParamName);
                        var pBotOffset = beam.LookupParameter(SpBottomOffsetParamName);

                        // A beam is skipped as an error unless all four parameters are present and
                        // writable, so either all four values are written or none are.
                        if (pTop == null || pTop.IsReadOnly || pBot == null || pBot.IsReadOnly ||
                            pTopOffset == null || pTopOffset.IsReadOnly || pBotOffset == null || pBotOffset.IsReadOnly)
                        {
                            result.ErrorCount++;
                            continue;
                        }

                        // Uses true solid geometry first and falls back to the element bounding
                        // box only when no solid was found.
                        var (topZ, bottomZ) = GetSolidTopBottomZ(beam);
                        if (topZ == null || bottomZ == null)
                        {
                            // Fallback: bounding box
                            var bb = beam.get_BoundingBox(null);
                            if (bb == null) { result.ErrorCount++; continue; }
                            topZ = bb.Max.Z;
                            bottomZ = bb.Min.Z;
                        }

                        // Xác định level tham chiếu
                        Level refLevel = null;
                        if (options.LevelMode == BeamLevelMode.SpecificLevel)
                        {
                            refLevel = targetFixedLevel;
                        }
                        else if (options.LevelMode == BeamLevelMode.AssociatedLevel)
                        {
                            refLevel = ResolveAssociatedLevel(doc, beam, sortedLevels, bottomZ.Value);
                        }
                        else if (options.LevelMode == BeamLevelMode.StoryLevelBelow)
                        {
                            // Steps one level down from the associated level; when that level is
                            // the lowest (index 0) or isn't in the sorted list (index -1), the
                            // associated level itself is used.
                            var associated = ResolveAssociatedLevel(doc, beam, sortedLevels, bottomZ.Value);
                            int idx = associated != null ? sortedLevels.FindIndex(l => l.Id == associated.Id) : -1;
                            refLevel = (idx > 0) ? sortedLevels[idx - 1] : associated;
                        }
                        else
                        {
                            // AutoNearestStoryLevel (Level ngay dưới đáy)
                            refLevel = sortedLevels.Where(l => l.ProjectElevation <= bottomZ.Value + 1e-5)
                                .OrderByDescending(l => l.ProjectElevation)
                                .FirstOrDefault() ?? sortedLevels.FirstOrDefault();
                        }

                        if (refLevel == null) { result.ErrorCount++; continue; }

                        double refElev = refLevel.ProjectElevation;

                        // Tính Offset = chênh lệch với ref level (ft)
                        double topOffsetFt = topZ.Value - refElev;
                        // Offsets are in feet and become negative when the beam lies below its
                        // reference level.
                        double bottomOffsetFt = bottomZ.Value - refElev;

                        // Làm tròn mm cho filter dễ khớp 100%
                        double topOffMm = DCQUnitUtils.FeetToMm(topOffsetFt);
                        double botOffMm = DCQUnitUtils.FeetToMm(bottomOffsetFt);
                        
                        // A step of zero or less is treated as 1 mm, which prevents a division by
                        // zero.
                        int roundMm = Math.Max(1, options.RoundStepMm);
                        // Math.Round uses banker's rounding here; for example a raw offset of
                        // 1066.8 mm with a 5 mm step gives 213.36, then 213, then 1065 mm.
                        int topOffMmRounded = (int)(Math.Round(topOffMm / roundMm) * roundMm);
                        int botOffMmRounded = (int)(Math.Round(botOffMm / roundMm) * roundMm);

                        // Both text parameters receive the same level name, because one reference
                        // level is used for top and bottom.
                        pTop.Set(refLevel.Name);
                        pBot.Set(refLevel.Name);
                        // The rounded millimetre value is converted back to feet, since Length
                        // parameters store internal units.
                        pTopOffset.Set(DCQUnitUtils.MmToFeet(topOffMmRounded));
                        pBotOffset.Set(DCQUnitUtils.MmToFeet(botOffMmRounded));
                        
                        result.WrittenCount++;
                    }
                    catch (Exception ex)
                    {
                        // An exception on one beam is logged and counted, and the loop carries on
                        // with the remaining beams.
                        result.ErrorCount++;
                        AQLogger.ErrorSilent("BeamElevation.CalculateAndWrite: Lỗi xử lý dầm", ex);
                    }
                }
            });

            // Success is set only after the transaction call returns, even if some beams were
            // counted as errors.
            result.Success = true;
            result.Message = $"Đã xử lý {result.BeamCount} dầm: ghi thông số {result.WrittenCount}, lỗi {result.ErrorCount}.";
            return result;
        }

        /// <summary>
        /// Prefers the beam's built-in Reference Level parameter and falls back to a geometric
        /// search only when it is missing, empty or doesn't resolve to a Level.
        /// </summary>
        private static Level ResolveAssociatedLevel(Document doc, Element beam, List<Level> sortedLevels, double bottomZ)
        {
            // 1) Tham số built-in "Reference Level" của FamilyInstance
            var pRefLevel = beam.get_Parameter(BuiltInParameter.INSTANCE_SCHEDULE_ONLY_LEVEL_PARAM);
            if (pRefLevel != null && pRefLevel.HasValue)
            {
                var id = pRefLevel.AsElementId();
                if (id != ElementId.InvalidElementId)
                {
                    var lvl = doc.GetElement(id) as Level;
                    if (lvl != null) return lvl;
                }
            }

            // 2) Fallback: level gần nhất dưới hoặc ngang đáy
            return sortedLevels.Where(l => l.ProjectElevation <= bottomZ + 1e-5)
                .OrderByDescending(l => l.ProjectElevation)
                .FirstOrDefault() ?? sortedLevels.FirstOrDefault();
        }

        /// <summary>
        /// Returns the highest and lowest Z over all solids of the beam at Fine detail, or nulls
        /// when there is no geometry or no solid with volume.
        /// </summary>
        private static (double? topZ, double? bottomZ) GetSolidTopBottomZ(Element beam)
        {
            var opt = new Options
            {
                DetailLevel = ViewDetailLevel.Fine,
                ComputeReferences = false
            };
            var geo = beam.get_Geometry(opt);
            if (geo == null) return (null, null);

            double? topZ = null, bottomZ = null;
            foreach (var solid in EnumerateSolids(geo))
            {
                // A solid's bounding box is axis-aligned in its own coordinates, so its eight
                // corners are transformed to find the true world Z range of a sloped or rotated
                // beam.
                var bb = solid.GetBoundingBox();
                // BoundingBox AABB cục bộ + Transform → 8 góc thế giới
                foreach (var xv in new[] { bb.Min.X, bb.Max.X })
                    foreach (var yv in new[] { bb.Min.Y, bb.Max.Y })
                        foreach (var zv in new[] { bb.Min.Z, bb.Max.Z })
                        {
                            var pt = bb.Transform.OfPoint(new XYZ(xv, yv, zv));
                            if (!topZ.HasValue || pt.Z > topZ.Value) topZ = pt.Z;
                            if (!bottomZ.HasValue || pt.Z < bottomZ.Value) bottomZ = pt.Z;
                        }
            }
            return (topZ, bottomZ);
        }

        /// <summary>
        /// Yields solids recursively, also from nested geometry instances, and skips zero-volume
        /// solids, whose bounding boxes would distort the Z range.
        /// </summary>
        private static IEnumerable<Solid> EnumerateSolids(GeometryElement geo)
        {
            foreach (var obj in geo)
            {
                if (obj is Solid s && s.Volume > 1e-9) yield return s;
                else if (obj is GeometryInstance gi)
                    foreach (var inner in EnumerateSolids(gi.GetInstanceGeometry()))
                        yield return inner;
            }
        }

        /// <summary>
        /// Selection filters the picked elements down to beams; ActiveView restricts the collector
        /// to elements visible in that view; any other scope returns every framing instance in the
        /// document.
        /// </summary>
        private static List<Element> CollectBeams(UIDocument uidoc, BeamElevationScope scope)
        {
            var doc = uidoc.Document;
            if (scope == BeamElevationScope.Selection)
            {
                return uidoc.Selection.GetElementIds()
                    .Select(doc.GetElement)
                    .Where(IsBeam)
                    .ToList();
            }
            if (scope == BeamElevationScope.ActiveView)
            {
                // Prefers the active graphical view and otherwise uses the document's active view.
                var view = uidoc.ActiveGraphicalView ?? doc.ActiveView;
                return new FilteredElementCollector(doc, view.Id)
                    .OfCategory(BuiltInCategory.OST_StructuralFraming)
                    .WhereElementIsNotElementType()
                    .ToList();
            }
            return new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_StructuralFraming)
                .WhereElementIsNotElementType()
                .ToList();
        }

        /// <summary>
        /// The null-conditional handles ids that don't resolve to an element, and element types are
        /// excluded.
        /// </summary>
        private static bool IsBeam(Element e)
            => e?.Category != null && e.Category.Id.Value == (long)BuiltInCategory.OST_StructuralFraming && e is not ElementType;

        #region Filters Methods

        /// <summary>
        /// Groups beams by level name plus offset, rounded to whole millimetres, and counts how
        /// many beams share each pair; beams lacking either value are ignored.
        /// </summary>
        public static List<ElevationFilterRuleDef> ScanUniqueValues(UIDocument uidoc, BeamElevationScope scope, string textParamName, string offsetParamName)
        {
            var doc = uidoc.Document;
            var beams = CollectBeams(uidoc, scope);
            var uniqueValues = new Dictionary<string, ElevationFilterRuleDef>();

            foreach (var beam in beams)
            {
                var pText = beam.LookupParameter(textParamName);
                var pOffset = beam.LookupParameter(offsetParamName);
                
                if (pText != null && pText.HasValue && !string.IsNullOrWhiteSpace(pText.AsString()))
                {
                    if (pOffset != null && pOffset.HasValue)
                    {
                        string levelName = pText.AsString();
                        double offMm = Math.Round(DCQUnitUtils.FeetToMm(pOffset.AsDouble()));
                        
                        // A sign is always shown, so the key for 300 mm above "L2" is "L2+300",
                        // zero becomes "L2+0" and 150 mm below becomes "L2-150".
                        string offsetStr = offMm >= 0 ? $"+{offMm}" : $"{offMm}";
                        string compositeKey = $"{levelName}{offsetStr}";

                        if (uniqueValues.TryGetValue(compositeKey, out var existing))
                        {
                            existing.Count++;
                        }
                        else
                        {
                            uniqueValues[compositeKey] = new ElevationFilterRuleDef
                            {
                                Value = compositeKey,
                                LevelName = levelName,
                                OffsetMm = offMm,
                                Count = 1
                            };
                        }
                    }
                }
            }

            // Sorted by level name without regard to case, then by ascending offset.
            return uniqueValues.Values.OrderBy(r => r.LevelName, StringComparer.OrdinalIgnoreCase)
                                      .ThenBy(r => r.OffsetMm)
                                      .ToList();
        }

        /// <summary>
        /// Creates or updates one filter per selected rule, matching both level name and offset,
        /// plus an optional filter for beams without a value, and returns a summary message.
        /// </summary>
        public static string CreateFilters(Document doc, View view, string textParamName, string offsetParamName, IList<ElevationFilterRuleDef> rules, bool includeNoValueFilter)
        {
            if (view == null || !view.AreGraphicsOverridesAllowed()) return "View hiện tại không hỗ trợ Graphic Overrides/Filters.";

            string msg = null;
            AQTransactionUtils.Run(doc, "AQ Beam Elevation - Create Filters", () =>
            {
                // Filter rules need the SharedParameterElement id, so the parameters are resolved
                // inside the transaction, which also provisions them when missing.
                var textParamId = ResolveParamId(doc, textParamName);
                var offsetParamId = ResolveParamId(doc, offsetParamName);

                // The first solid fill pattern found is used; if there is none, only colours are
                // overridden.
                var solidFillId = new FilteredElementCollector(doc)
                    .OfClass(typeof(FillPatternElement))
                    .Cast<FillPatternElement>()
                    .FirstOrDefault(fp => fp.GetFillPattern()?.IsSolidFill ?? false)?.Id ?? ElementId.InvalidElementId;

                var categories = new List<ElementId> { new ElementId(BuiltInCategory.OST_StructuralFraming) };
                // Strips the shared prefix, so the top-level parameter yields filter names such as
                // "AQ_BeamLevel_TopLevel_L2+300".
                string sanitizedParent = textParamName.Replace("AQB_Beam_", "");

                // =======================================================
                // Gom Level & Offset thành 1 Composite Filter
                // =======================================================
                double offsetTolerance = DCQUnitUtils.MmToFeet(0.5);
                int createCount = 0, updateCount = 0;

                foreach (var r in rules)
                {
                    // Unselected rules are skipped and leave any existing filter of the same name
                    // untouched.
                    if (!r.IsSelected) continue;

                    var innerRules = new List<FilterRule>();
                    
                    // Rule 1: Level Name phải giống nhau
                    innerRules.Add(ParameterFilterRuleFactory.CreateEqualsRule(textParamId, r.LevelName));
                    
                    // Rule 2: Offset phải xấp xỉ nhau
                    double offsetFt = DCQUnitUtils.MmToFeet(r.OffsetMm);
                    innerRules.Add(ParameterFilterRuleFactory.CreateEqualsRule(offsetParamId, offsetFt, offsetTolerance));

                    string filterName = FilterPrefix + sanitizedParent + "_" + SanitizeName(r.Value);
                    // Passing several rules to one ElementParameterFilter makes an element pass
                    // only when all of them hold.
                    var innerRule = new ElementParameterFilter(innerRules); // AND logic
                    
                    bool isNew = ApplyFilterToView(doc, view, filterName, categories, innerRule, new Color(r.R, r.G, r.B), solidFillId);
                    if (isNew) createCount++; else updateCount++;
                }

                if (includeNoValueFilter)
                {
                    // Để biết dầm có Offset trống, chúng ta chỉ check Offset. Nếu Offset trống, Text sẽ trống luôn.
                    var innerRules = new List<FilterRule> { ParameterFilterRuleFactory.CreateHasNoValueParameterRule(offsetParamId) };
                    
                    // The no-value filter name depends only on the parameter, so repeated runs
                    // update the same filter.
                    string filterName = FilterPrefix + sanitizedParent + "_NoValue";
                    var innerRule = new ElementParameterFilter(innerRules);
                    
                    bool isNew = ApplyFilterToView(doc, view, filterName, categories, innerRule, new Color(128, 128, 128), solidFillId);
                    if (isNew) createCount++; else updateCount++;
                }
                msg = $"Đã tạo {createCount} filter mới, cập nhật {updateCount} filter trên view '{view.Name}'.";
            });
            return msg;
        }

        /// <summary>
        /// Throws when provisioning fails or the shared parameter element can't be found by the
        /// definition's GUID, which aborts the surrounding filter creation.
        /// </summary>
        private static ElementId ResolveParamId(Document doc, string paramName)
        {
            var result = EnsureOneParameter(doc, paramName);
            if (!result.Success) throw new InvalidOperationException(result.Message);
            var spe = SharedParameterElement.Lookup(doc, result.DefinitionResult.Definition.GUID);
            if (spe == null) throw new InvalidOperationException($"Không tìm thấy shared parameter '{paramName}' trong project.");
            return spe.Id;
        }

        /// <summary>
        /// Builds one filter per range rule on the offset parameter, with an inclusive minimum and
        /// an exclusive maximum; a null rule list is treated as empty.
        /// </summary>
        public static string CreateRangeFilters(Document doc, View view, string offsetParamName, IList<ElevationRangeRuleDef> rules, bool includeNoValueFilter)
        {
            if (view == null || !view.AreGraphicsOverridesAllowed()) return "View hiện tại không hỗ trợ Graphic Overrides/Filters.";

            string msg = null;
            AQTransactionUtils.Run(doc, "AQ Beam Elevation - Create Range Filters", () =>
            {
                var offsetParamId = ResolveParamId(doc, offsetParamName);
                var solidFillId = new FilteredElementCollector(doc)
                    .OfClass(typeof(FillPatternElement))
                    .Cast<FillPatternElement>()
                    .FirstOrDefault(fp => fp.GetFillPattern()?.IsSolidFill ?? false)?.Id ?? ElementId.InvalidElementId;

                var categories = new List<ElementId> { new ElementId(BuiltInCategory.OST_StructuralFraming) };
                string sanitizedParent = offsetParamName.Replace("AQB_Beam_", "");

                int createCount = 0, updateCount = 0;

                foreach (var r in (rules ?? new List<ElevationRangeRuleDef>()))
                {
                    var innerRules = new List<FilterRule>();
                    
                    if (r.MinMm.HasValue)
                    {
                        double minFt = DCQUnitUtils.MmToFeet(r.MinMm.Value);
                        // The 1e-6 ft epsilon is the comparison tolerance for the bounds.
                        innerRules.Add(ParameterFilterRuleFactory.CreateGreaterOrEqualRule(offsetParamId, minFt, 0.000001));
                    }
                    if (r.MaxMm.HasValue)
                    {
                        double maxFt = DCQUnitUtils.MmToFeet(r.MaxMm.Value);
                        innerRules.Add(ParameterFilterRuleFactory.CreateLessRule(offsetParamId, maxFt, 0.000001));
                    }

                    // A rule with neither bound would match everything, so it creates no filter.
                    if (innerRules.Count == 0) continue;

                    // Range filters are named after the rule's Name rather than a value, so
                    // renaming a rule creates a new filter and leaves the old one in place.
                    string filterName = FilterPrefix + sanitizedParent + "_" + SanitizeName(r.Name);
                    var innerRule = new ElementParameterFilter(innerRules);
                    
                    bool isNew = ApplyFilterToView(doc, view, filterName, categories, innerRule, new Color(r.R, r.G, r.B), solidFillId);
                    if (isNew) createCount++; else updateCount++;
                }

                if (includeNoValueFilter)
                {
                    var innerRules = new List<FilterRule> { ParameterFilterRuleFactory.CreateHasNoValueParameterRule(offsetParamId) };
                    
                    string filterName = FilterPrefix + sanitizedParent + "_NoValue";
                    var innerRule = new ElementParameterFilter(innerRules);
                    
                    bool isNew = ApplyFilterToView(doc, view, filterName, categories, innerRule, new Color(128, 128, 128), solidFillId);
                    if (isNew) createCount++; else updateCount++;
                }
                msg = $"Đã tạo {createCount} filter mới, cập nhật {updateCount} filter trên view '{view.Name}'.";
            });
            return msg;
        }

        /// <summary>Check xem có dầm nào đang thiếu giá trị ở View hiện hành không</summary>
        public static bool HasBeamsWithNoValue(UIDocument uidoc, BeamElevationScope scope, string offsetParamName)
        {
            // Returns true as soon as one beam lacks the parameter or its value, and false for an
            // empty scope.
            var beams = CollectBeams(uidoc, scope);
            foreach (var beam in beams)
            {
                var pOffset = beam.LookupParameter(offsetParamName);
                if (pOffset == null || !pOffset.HasValue) return true;
            }
            return false;
        }

        /// <summary>
        /// Reports which range rules at least one beam in the active view falls into, keeping the
        /// input order, and whether any beam has no offset value.
        /// </summary>
        public static (List<ElevationRangeRuleDef> presentRules, bool hasNoValue) FilterRangeRulesPresentInView(UIDocument uidoc, string offsetParamName, IList<ElevationRangeRuleDef> rules)
        {
            var beams = CollectBeams(uidoc, BeamElevationScope.ActiveView);
            bool hasNoValue = false;
            bool[] rulePresence = new bool[rules.Count];

            foreach (var beam in beams)
            {
                var pOffset = beam.LookupParameter(offsetParamName);
                if (pOffset == null || !pOffset.HasValue)
                {
                    hasNoValue = true;
                    continue;
                }

                double valMm = DCQUnitUtils.FeetToMm(pOffset.AsDouble());
                for (int i = 0; i < rules.Count; i++)
                {
                    // Once a rule is found it is no longer tested, which saves work in views with
                    // many beams.
                    if (rulePresence[i]) continue; // Đã tìm thấy rồi

                    var r = rules[i];
                    bool matchMin = !r.MinMm.HasValue || valMm >= r.MinMm.Value - 1e-6;
                    // The mirrors the filter semantics: for a range from 0 to 300 mm, a value of
                    // exactly 300 mm falls into the next range and not this one.
                    bool matchMax = !r.MaxMm.HasValue || valMm < r.MaxMm.Value - 1e-9; // Exclusive max
                    if (matchMin && matchMax)
                    {
                        rulePresence[i] = true;
                    }
                }
            }

            var presentRules = new List<ElevationRangeRuleDef>();
            for (int i = 0; i < rules.Count; i++)
            {
                if (rulePresence[i]) presentRules.Add(rules[i]);
            }

            return (presentRules, hasNoValue);
        }

        /// <summary>
        /// Detaches only filters whose name starts with the prefix, ignoring case; the filter
        /// elements themselves stay in the document.
        /// </summary>
        public static string RemoveFiltersFromView(Document doc, View view)
        {
            if (view == null) return "Không có view hợp lệ.";

            int removed = 0;
            AQTransactionUtils.Run(doc, "AQ Beam Elevation - Remove Filters", () =>
            {
                // Copies the view's filter ids first, so removing filters doesn't change the
                // collection being iterated.
                var currentFilters = view.GetFilters().ToList();
                foreach (var fId in currentFilters)
                {
                    if (doc.GetElement(fId) is ParameterFilterElement pfe && pfe.Name.StartsWith(FilterPrefix, StringComparison.OrdinalIgnoreCase))
                    {
                        view.RemoveFilter(fId);
                        removed++;
                    }
                }
            });
            return $"Đã gỡ {removed} filter khỏi view '{view.Name}'.";
        }

        /// <summary>
        /// Reuses a filter with the same name, ignoring case, anywhere in the document, replacing
        /// its categories and rules, or creates a new one; returns true only when it was created.
        /// </summary>
        private static bool ApplyFilterToView(Document doc, View view, string name, IList<ElementId> categories, ElementFilter elementFilter, Color color, ElementId solidFillId)
        {
            var exist = new FilteredElementCollector(doc).OfClass(typeof(ParameterFilterElement))
                .Cast<ParameterFilterElement>().FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));

            bool isNew = exist == null;
            if (exist == null)
            {
                exist = ParameterFilterElement.Create(doc, name, categories, elementFilter);
            }
            else
            {
                exist.SetCategories(categories);
                exist.SetElementFilter(elementFilter);
            }

            // Adds the filter to the view only if it isn't there yet, then always resets its
            // overrides so colour changes apply on updates too.
            if (!view.GetFilters().Contains(exist.Id))
                view.AddFilter(exist.Id);

            // A fresh OverrideGraphicSettings replaces every earlier override of this filter in
            // the view, not just the colours.
            var ogs = new OverrideGraphicSettings();
            if (solidFillId != ElementId.InvalidElementId)
            {
                ogs.SetSurfaceForegroundPatternId(solidFillId);
                ogs.SetCutForegroundPatternId(solidFillId);
            }
            ogs.SetSurfaceForegroundPatternColor(color);
            ogs.SetCutForegroundPatternColor(color);
            ogs.SetProjectionLineColor(color);
            view.SetFilterOverrides(exist.Id, ogs);
            view.SetFilterVisibility(exist.Id, true);
            return isNew;
        }

        /// <summary>
        /// Replaces characters not allowed in filter names with underscores after trimming, so
        /// "L1:+300" becomes "L1_+300"; blank input becomes "Val".
        /// </summary>
        private static string SanitizeName(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "Val";
            char[] invalidChars = { '\\', ':', '{', '}', '[', ']', '|', ';', '<', '>', '?', '`', '~', '\n', '\r', '\t' };
            var cleaned = raw.Trim();
            foreach (var c in invalidChars) cleaned = cleaned.Replace(c, '_');
            return cleaned;
        }

        #endregion
    }
}
