/*
 * Picks which legend components and annotation elements a guide-id sync works on. Checkbox flags
 * become a category list, and legends are kept when the element type they show falls in that list.
 * Legends come from the current selection or from a view. Annotation candidates can be narrowed to
 * chosen families.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace FenbeVel
{
    /// <summary>Centralized category-aware filters for AQVNT_GuideId legend sync (Architecture / Structure).</summary>
    public static class LegendFilterService
    {
        /// <summary>
        /// With dw and structureFraming set, the result is [Doors, Windows, StructuralFraming].
        /// With no flags set, the list is empty.
        /// </summary>
        public static List<BuiltInCategory> BuildSelectedCategories(
            bool dw,
            bool structureColumn,
            bool structureFraming,
            bool structureFoundation)
        {
            var cats = new List<BuiltInCategory>();
            if (dw)
            {
                cats.AddRange(new[] { BuiltInCategory.OST_Doors, BuiltInCategory.OST_Windows });
            }

            if (structureColumn)
            {
                cats.Add(BuiltInCategory.OST_StructuralColumns);
            }

            if (structureFraming)
            {
                cats.Add(BuiltInCategory.OST_StructuralFraming);
            }

            if (structureFoundation)
            {
                cats.Add(BuiltInCategory.OST_StructuralFoundation);
            }

            return cats;
        }

        /// <summary>
        /// Scope selection: only OST_LegendComponents in UIDocument.Selection. Otherwise all legend components in the view (whole document when no view is given).
        /// </summary>
        public static List<Element> GetScopedLegendComponents(
            Document doc,
            UIDocument uidoc,
            bool scopeSelection,
            IReadOnlyList<BuiltInCategory> selectedCategories,
            ElementId? viewId = null)
        {
            // Empty or null categories return nothing, whichever scope is used.
            var selectedCatSet = (selectedCategories ?? Array.Empty<BuiltInCategory>()).ToHashSet();
            if (!selectedCatSet.Any())
            {
                return new List<Element>();
            }

            // uidoc is only read in selection mode, and viewId is ignored there.
            var components = scopeSelection
                ? uidoc.Selection.GetElementIds()
                    .Select(id => doc.GetElement(id))
                    .Where(e => e?.Category?.Id.Value == (long)BuiltInCategory.OST_LegendComponents)
                    .ToList()
                : GuideIdRepository.GetLegendComponents(doc, viewId);

            return components.Where(l => IsLegendInCategoryScope(doc, l, selectedCatSet)).ToList();
        }

        /// <summary>Annotation elements with AQVNT_GuideId; optional filter by the ids of their families.</summary>
        public static List<Element> GetAnnotationCandidates(
            Document doc,
            ElementId viewId,
            ISet<ElementId> allowedFamilyIds)
        {
            var all = GuideIdRepository.GetAnnotationCandidates(doc, viewId);
            // A null or empty family set means no filtering.
            if (allowedFamilyIds == null || allowedFamilyIds.Count == 0)
            {
                return all;
            }

            return all.Where(a =>
            {
                // Candidates that are not family instances are excluded whenever a family filter
                // is active.
                var famId = (a as FamilyInstance)?.Symbol?.Family?.Id;
                return famId != null && allowedFamilyIds.Contains(famId);
            }).ToList();
        }

        /// <summary>
        /// Lists the families in the same two categories as the annotation candidates, for the
        /// caller to choose from.
        /// </summary>
        public static List<Family> CollectAnnotationFamilies(Document doc)
        {
            return new FilteredElementCollector(doc)
                .OfClass(typeof(Family))
                .Cast<Family>()
                .Where(x =>
                    x.FamilyCategory != null
                    && (x.FamilyCategory.Id.Value == (long)BuiltInCategory.OST_GenericAnnotation
                        || x.FamilyCategory.Id.Value == (long)BuiltInCategory.OST_DetailComponents))
                .ToList();
        }

        /// <summary>True if the legend's type belongs to one of the selected categories.</summary>
        public static bool IsLegendInCategoryScope(Document doc, Element legend, ISet<BuiltInCategory> selectedCategories)
        {
            if (legend == null || !selectedCategories.Any())
            {
                return false;
            }

            // LEGEND_COMPONENT holds the id of the element type that the legend displays.
            var typeId = legend.get_Parameter(BuiltInParameter.LEGEND_COMPONENT)?.AsElementId();
            if (typeId == null || typeId == ElementId.InvalidElementId)
            {
                return false;
            }

            if (doc.GetElement(typeId) is not ElementType legendType
                || legendType.Category == null)
            {
                return false;
            }

            // Casts the type's category id to the enum. A legend showing a door type gives
            // OST_Doors.
            var cat = (BuiltInCategory)legendType.Category.Id.Value;
            return selectedCategories.Contains(cat);
        }
    }
}
