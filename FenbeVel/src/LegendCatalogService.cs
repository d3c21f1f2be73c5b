using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace FenbeVel
{
    public static class LegendCatalogService
    {
        /// <summary>
        /// Returns the types in the given categories that have placed instances but no legend
        /// component showing them.
        /// </summary>
        public static List<TypeExtension> CollectMissingTypes(Document doc, IReadOnlyList<BuiltInCategory> categories)
        {
            if (doc == null || categories == null || categories.Count == 0)
            {
                return new List<TypeExtension>();
            }

            var filter = new ElementMulticategoryFilter(categories.ToList());
            // Types are taken from placed instances, so types that are never placed are never
            // reported.
            var hostedTypeIds = new FilteredElementCollector(doc)
                .WherePasses(filter)
                .WhereElementIsNotElementType()
                .Select(x => x.GetTypeId())
                .Distinct()
                .ToHashSet();

            var existingLegendTypeIds = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_LegendComponents)
                .WhereElementIsNotElementType()
                .Select(x => x.get_Parameter(BuiltInParameter.LEGEND_COMPONENT)?.AsElementId())
                .Where(id => id != null && id != ElementId.InvalidElementId)
                .ToHashSet();

            var missing = new List<TypeExtension>();
            foreach (var typeId in hostedTypeIds.Where(id => !existingLegendTypeIds.Contains(id)))
            {
                // Ids that do not resolve to an ElementType are skipped.
                if (doc.GetElement(typeId) is ElementType typeElement)
                {
                    missing.Add(new TypeExtension(typeElement));
                }
            }

            return missing;
        }

        /// <summary>
        /// Reports legend component instances that no longer map to a valid Revit type
        /// or whose type still exists but has no placed instances in the document.
        /// </summary>
        /// <remarks>
        /// <list type="bullet">
        /// <item><description>Tier 1 — <c>TypeDeleted</c>: <c>LEGEND_COMPONENT</c> parameter points to a deleted type.</description></item>
        /// <item><description>Tier 2 — <c>NoInstance</c>: the type still exists but no instance of it is placed anywhere.</description></item>
        /// <item><description>Tier 3 — <c>TypeMarkEmpty</c>: the type is used but its Type Mark is blank.</description></item>
        /// </list>
        /// </remarks>
        public static List<OrphanLegendItem> CollectOrphanLegends(Document doc)
        {
            var results = new List<OrphanLegendItem>();
            if (doc == null)
            {
                return results;
            }

            var allLegends = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_LegendComponents)
                .WhereElementIsNotElementType()
                .ToList();

            if (allLegends.Count == 0)
            {
                return results;
            }

            // Every instance in the document counts as usage, across all categories and views,
            // except the legend components themselves.
            var usedTypeIds = new FilteredElementCollector(doc)
                .WhereElementIsNotElementType()
                .WherePasses(new ExclusionFilter(allLegends.Select(x => x.Id).ToList()))
                .Select(e => e.GetTypeId())
                .Where(id => id != null && id != ElementId.InvalidElementId)
                .ToHashSet();

            foreach (var legend in allLegends)
            {
                var viewName = (doc.GetElement(legend.OwnerViewId) as View)?.Name ?? "N/A";
                var typeIdParam = legend.get_Parameter(BuiltInParameter.LEGEND_COMPONENT)?.AsElementId();
                
                // An unset, invalid or unresolvable type id is reported as TypeDeleted, with no
                // parent type attached.
                if (typeIdParam == null || typeIdParam == ElementId.InvalidElementId
                    || doc.GetElement(typeIdParam) is not ElementType parentType)
                {
                    results.Add(new OrphanLegendItem(legend, viewName, OrphanStatus.TypeDeleted, null));
                    continue;
                }

                // Checked before the Type Mark, so each legend gets only the first status that
                // applies, following the tier order.
                if (!usedTypeIds.Contains(parentType.Id))
                {
                    results.Add(new OrphanLegendItem(legend, viewName, OrphanStatus.NoInstance, parentType));
                    continue;
                }

                // Check if Type Mark is empty (Blank Type)
                var typeMark = parentType.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK)?.AsString();
                if (string.IsNullOrWhiteSpace(typeMark))
                {
                    results.Add(new OrphanLegendItem(legend, viewName, OrphanStatus.TypeMarkEmpty, parentType));
                }
            }

            return results;
        }
    }
}
