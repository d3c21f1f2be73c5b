/*
 * Copies values from legend component types onto the annotations linked to each legend component,
 * and writes a per-type instance count onto them. Run first picks the categories and the legend
 * components, either from the given selection or from the scoped collector. It then maps
 * annotations by GuideId and counts model instances per legend type. Next it walks the legends in
 * batched transactions of 100, copying each type parameter onto the same-named writable annotation
 * parameters through CopyParameterSmart and writing the count through SetCountParameter. It
 * returns the number of legends the batch reported as successful, together with a message.
 */
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using FenbeVel;

namespace FenbeVel
{
    public static class LegendSyncService
    {
        /// <summary>
        /// Name of the annotation parameter that receives the instance count; the name-matched copy
        /// skips it so a same-named type value cannot overwrite the count.
        /// </summary>
        private const string CountParamName = "VNT_DW_COUNT";

        public static LegendSyncRunResult Run(UIApplication app, LegendSyncRequest req)
        {
            Document doc = app.ActiveUIDocument.Document;

            var categories = LegendFilterService.BuildSelectedCategories(
                req.DW,
                req.StructureColumn,
                req.StructureFraming,
                req.StructureFoundation);

            var categoryFilter = BuildCategoryFilter(categories);
            // A null filter means no category was chosen, so Run returns before any collector or
            // transaction runs.
            if (categoryFilter == null)
            {
                return new LegendSyncRunResult
                {
                    UpdatedGroups = 0,
                    Message = "Vui lòng chọn ít nhất một category."
                };
            }

            List<Element> legends;
            // In selection scope the ids are put into a HashSet so a repeated id is handled once,
            // and a null list counts as empty. Ids that resolve to no element fail the category
            // comparison through the null-conditional chain and drop out.
            if (req.ScopeSelection)
            {
                var selectedCatSet = categories.ToHashSet();
                legends = (req.SelectedLegendIds ?? Array.Empty<ElementId>())
                    .ToHashSet()
                    .Select(doc.GetElement)
                    .Where(e => e?.Category?.Id?.Value == (long)BuiltInCategory.OST_LegendComponents)
                    .Where(e => LegendFilterService.IsLegendInCategoryScope(doc, e, selectedCatSet))
                    .ToList();
            }
            else
            {
                legends = LegendFilterService.GetScopedLegendComponents(doc, app.ActiveUIDocument, false, categories);
            }

            if (!legends.Any())
            {
                return new LegendSyncRunResult
                {
                    UpdatedGroups = 0,
                    Message = "Không có Legend Component nào để sync."
                };
            }

            // When no annotation families are given, this stays null and is passed on as null.
            var selectedAnnFamilyIds = req.SelectedAnnotationFamilies?.Select(x => x.Id).ToHashSet();
            var annotations = LegendFilterService.GetAnnotationCandidates(doc, null, selectedAnnFamilyIds);
            // The map is keyed by legend UniqueId, and each key lists the annotations tied to that
            // legend; this is how each legend finds its targets further down.
            var annotationDict = GuideIdRepository.BuildGuideIdMap(annotations);

            var legendTypeIds = legends
                .Select(l => l.get_Parameter(BuiltInParameter.LEGEND_COMPONENT)?.AsElementId())
                .Where(id => id != null && id != ElementId.InvalidElementId)
                .ToHashSet();

            // Counts only instances, not types, in the chosen categories whose type appears on
            // some legend. For example, three door instances of type T, with T shown on a legend,
            // give T → 3; a type with no instances has no key and gets 0 later.
            var typeCountDict = new FilteredElementCollector(doc)
                .WhereElementIsNotElementType()
                .WherePasses(categoryFilter)
                .Where(x => legendTypeIds.Contains(x.GetTypeId()))
                .GroupBy(x => x.GetTypeId())
                .ToDictionary(g => g.Key, g => g.Count());

            // Holds a name-to-parameter map for each legend type, filled the first time the type
            // is met, so legends that share a type read its parameters once. Only parameters that
            // have a value are stored, and when two share a name the later one wins.
            var sourceParamCache = new Dictionary<ElementId, Dictionary<string, Parameter>>();
            // Counts the legends where at least one write happened, unlike SuccessfulItems, which
            // also includes legends that returned true without any change.
            int changedGroups = 0;

            // Sync Legend Components in batches of 100 per Transaction.
            var batchResult = AQBatchTransactionUtils.RunInBatches(
                doc,
                legends,
                "FenbeVel Legend Sync",
                "Sync batch",
                100,
                legend =>
                {
                    var legendTypeParam = legend.get_Parameter(BuiltInParameter.LEGEND_COMPONENT);
                    // Each early false below ends this legend's work before any write.
                    if (legendTypeParam == null)
                        return false;

                    ElementId legendTypeId = legendTypeParam.AsElementId();
                    if (legendTypeId == null || legendTypeId == ElementId.InvalidElementId)
                        return false;

                    if (doc.GetElement(legendTypeId) is not ElementType legendTypeElement)
                        return false;

                    // A legend whose UniqueId has no annotations in the map, or has an empty list,
                    // is skipped.
                    if (!annotationDict.TryGetValue(legend.UniqueId, out var annotationList)
                        || !annotationList.Any())
                        return false;

                    if (!sourceParamCache.TryGetValue(legendTypeElement.Id, out var sourceParams))
                    {
                        sourceParams = new Dictionary<string, Parameter>();
                        foreach (Parameter p in legendTypeElement.Parameters)
                        {
                            if (!p.HasValue)
                                continue;

                            sourceParams[p.Definition.Name] = p;
                        }

                        sourceParamCache[legendTypeElement.Id] = sourceParams;
                    }

                    int count = typeCountDict.TryGetValue(legendTypeElement.Id, out int typeCount)
                        ? typeCount
                        : 0;

                    bool changed = false;

                    foreach (var ann in annotationList)
                    {
                        foreach (Parameter targetParam in ann.Parameters)
                        {
                            // Read-only and ElementId-typed targets are skipped, as is the count
                            // parameter, and so is any name the type lacks a valued parameter for.
                            if (targetParam.IsReadOnly)
                                continue;

                            if (targetParam.StorageType == StorageType.ElementId)
                                continue;

                            if (targetParam.Definition.Name == CountParamName)
                                continue;

                            if (!sourceParams.TryGetValue(targetParam.Definition.Name, out var sourceParam))
                                continue;

                            if (CopyParameterSmart(sourceParam, targetParam))
                                changed = true;
                        }

                        // The count is written to every annotation in the group even when it is 0,
                        // so a type with no instances shows 0 rather than a stale value.
                        var countParam = ann.LookupParameter(CountParamName);
                        if (countParam != null && !countParam.IsReadOnly)
                        {
                            if (SetCountParameter(countParam, count))
                                changed = true;
                        }
                    }

                    if (changed)
                        changedGroups++;

                    return true;
                },
                progressCallback: req.ProgressCallback);

            string message;
            // The message reflects SuccessfulItems only; changedGroups appears inside it just to
            // show how many groups actually changed.
            if (batchResult.SuccessfulItems > 0)
            {
                message = $"✅ Sync hoàn tất!\n{batchResult.SuccessfulItems} nhóm Legend Component đã đồng bộ ({changedGroups} nhóm có thay đổi).";
            }
            else
            {
                message = "⚠️ Không có nhóm nào để đồng bộ.\nVui lòng kiểm tra lại:\n" +
                         "- Đã chọn Annotation Family trong danh sách chưa?\n" +
                         "- Đã chạy Attached Host / Auto Legend để gán GuideId chưa?";
            }

            return new LegendSyncRunResult
            {
                UpdatedGroups = batchResult.SuccessfulItems,
                Message = message
            };
        }

        /// <summary>
        /// An empty or null list gives null, which Run uses as its signal that no category was
        /// chosen.
        /// </summary>
        private static ElementFilter BuildCategoryFilter(IReadOnlyList<BuiltInCategory> categories)
        {
            if (categories == null || categories.Count == 0)
                return null;

            return new ElementMulticategoryFilter(categories.ToList());
        }

        /// <summary>
        /// Writes only when the value differs and returns true just when it writes. Doubles are
        /// compared with a 1e-9 tolerance, so 1.0 against 1.0000000001 is left alone; a Double or
        /// Integer target without a value is always written. Storage types not listed return false.
        /// </summary>
        private static bool CopyParameterValue(Parameter source, Parameter target)
        {
            if (target == null || target.IsReadOnly)
                return false;

            switch (source.StorageType)
            {
                case StorageType.Double:
                    double d = source.AsDouble();
                    if (!target.HasValue || Math.Abs(target.AsDouble() - d) > 1e-9)
                    {
                        target.Set(d);
                        return true;
                    }

                    break;

                case StorageType.Integer:
                    int i = source.AsInteger();
                    if (!target.HasValue || target.AsInteger() != i)
                    {
                        target.Set(i);
                        return true;
                    }

                    break;

                case StorageType.String:
                    // A null source string is treated as empty, so it is compared with the target
                    // and written as empty.
                    string s = source.AsString() ?? string.Empty;
                    if (target.AsString() != s)
                    {
                        target.Set(s);
                        return true;
                    }

                    break;

                case StorageType.ElementId:
                    var id = source.AsElementId();
                    if (target.AsElementId() != id)
                    {
                        target.Set(id);
                        return true;
                    }

                    break;
            }

            return false;
        }

        /// <summary>
        /// Chooses between three paths. A String target gets the source's display text, so Integer
        /// 5 becomes "5". A target of the same storage type gets a raw copy. Any other target has
        /// the display text parsed by SetValueString, which returns false when the text is empty or
        /// does not parse.
        /// </summary>
        private static bool CopyParameterSmart(Parameter source, Parameter target)
        {
            if (target == null || target.IsReadOnly)
                return false;

            // Target string -> source written as its display value.
            if (target.StorageType == StorageType.String)
            {
                string display = ValueAsDisplayString(source);
                // A null target string counts as empty, so an empty display text does not cause a
                // rewrite.
                if ((target.AsString() ?? string.Empty) != display)
                {
                    target.Set(display);
                    return true;
                }
                return false;
            }

            // Same StorageType -> direct raw/internal copy.
            if (target.StorageType == source.StorageType)
                return CopyParameterValue(source, target);

            // Different StorageType -> parse display string into the target; returns false if
            // source empty or unparseable.
            string displayText = ValueAsDisplayString(source);
            if (!string.IsNullOrEmpty(displayText) && target.SetValueString(displayText))
                return true;

            return false;
        }

        /// <summary>
        /// Integers use invariant culture. Doubles prefer Revit's unit-formatted AsValueString and
        /// fall back to the raw invariant number when that is null. Every other storage type uses
        /// AsValueString, or empty when it is null.
        /// </summary>
        private static string ValueAsDisplayString(Parameter source)
        {
            switch (source.StorageType)
            {
                case StorageType.String:
                    return source.AsString() ?? string.Empty;
                case StorageType.Integer:
                    return source.AsInteger().ToString(System.Globalization.CultureInfo.InvariantCulture);
                case StorageType.Double:
                    return source.AsValueString()
                        ?? source.AsDouble().ToString(System.Globalization.CultureInfo.InvariantCulture);
                default:
                    return source.AsValueString() ?? string.Empty;
            }
        }

        /// <summary>
        /// Writes count in the parameter's own storage type, so 3 becomes Integer 3, String "3" or
        /// Double 3.0. It returns true only when it writes, and other storage types are left
        /// unchanged.
        /// </summary>
        private static bool SetCountParameter(Parameter p, int count)
        {
            switch (p.StorageType)
            {
                case StorageType.Integer:
                    if (!p.HasValue || p.AsInteger() != count)
                    {
                        p.Set(count);
                        return true;
                    }

                    break;

                case StorageType.String:
                    string value = count.ToString();
                    if (p.AsString() != value)
                    {
                        p.Set(value);
                        return true;
                    }

                    break;

                case StorageType.Double:
                    double d = count;
                    if (!p.HasValue || Math.Abs(p.AsDouble() - d) > 1e-9)
                    {
                        p.Set(d);
                        return true;
                    }

                    break;
            }

            return false;
        }
    }
}
