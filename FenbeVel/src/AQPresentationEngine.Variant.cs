using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace FenbeVel
{
    public static partial class AQPresentationEngine
    {
        /// <summary>
        /// Ghi một biến thể phong cách vào template: mức chi tiết, lớp chú thích, override theo lớp,
        /// lớp ẩn, bộ lọc từ khóa, rồi giới hạn các tham số template khống chế.
        /// Entries for one category or subcategory are layered in list order: a later entry's set
        /// values win and its unset ones keep the earlier values. Hidden categories are applied
        /// after the overrides, so hiding wins over styling.
        /// </summary>
        private static void ApplyVariant(Document doc, View template, AQPresViewVariant variant, AQPresStyle style, List<string> skipped)
        {
            template.DetailLevel = variant.DetailLevel;
            ElementId solidFillId = GetSolidFillId(doc);
            Dictionary<string, ElementId> linePatterns = LoadLinePatterns(doc);

            // Lớp chú thích: ẩn hết, trừ các lớp giữ lại.
            if (variant.HideAnnotations)
            {
                foreach (Category cat in doc.Settings.Categories)
                {
                    if (cat == null || cat.CategoryType != CategoryType.Annotation) continue;
                    if (variant.KeepAnnotations.Contains(cat.BuiltInCategory)) continue;
                    try { template.SetCategoryHidden(cat.Id, true); } catch { }
                }
            }
            foreach (BuiltInCategory keep in variant.KeepAnnotations)
                EnsureCategoryAndSubcategoriesVisible(doc, template, keep);

            // Override: gộp các mục cùng đích theo thứ tự danh sách.
            var merged = new Dictionary<ElementId, AQPresCategoryOverride>();
            var order = new List<ElementId>();
            foreach (AQPresCategoryOverride o in variant.CategoryOverrides)
            {
                // A subcategory the project does not have is skipped without a message.
                ElementId target = ResolveOverrideTarget(doc, o);
                if (target == null) continue;
                if (merged.TryGetValue(target, out AQPresCategoryOverride earlier)) merged[target] = Layer(earlier, o);
                else { merged[target] = o; order.Add(target); }
            }
            foreach (BuiltInCategory bic in variant.CategoryOverrides.Select(o => o.Category).Distinct())
                EnsureCategoryAndSubcategoriesVisible(doc, template, bic);
            foreach (ElementId target in order)
            {
                try { template.SetCategoryOverrides(target, BuildOverride(merged[target], solidFillId, linePatterns)); }
                catch { }
            }

            foreach (BuiltInCategory bic in variant.HideCategories)
            {
                try { template.SetCategoryHidden(new ElementId(bic), true); } catch { }
            }

            // Template chép cả bộ lọc của view nguồn: bỏ mọi bộ lọc không mang Prefix.
            foreach (ElementId fid in template.GetFilters())
                if (!doc.GetElement(fid).Name.StartsWith(Prefix)) template.RemoveFilter(fid);
            // Bộ lọc: tên bắt đầu bằng Prefix để SaveUserFilters nhận ra bộ lọc của công cụ.
            foreach (AQPresFilterDef f in variant.Filters)
            {
                try
                {
                    ElementId filterId = EnsureFilter(doc, Prefix + "_" + style.Name + "_" + f.Name, f.Categories, f.ContainsKeywords, f.RuleParameter);
                    if (filterId == null) continue;
                    if (!template.GetFilters().Contains(filterId)) template.AddFilter(filterId);
                    template.SetFilterOverrides(filterId, BuildOverride(f.Override, solidFillId, linePatterns));
                    template.SetFilterVisibility(filterId, true);
                }
                catch (Exception ex)
                {
                    skipped.Add(template.Name + ": bộ lọc " + f.Name + " — " + ex.Message);
                }
            }

            RestrictControlledParameters(template, skipped);
        }

        /// <summary>The later entry's set values over the earlier entry's; halftone stays on once set.</summary>
        private static AQPresCategoryOverride Layer(AQPresCategoryOverride earlier, AQPresCategoryOverride later) => new AQPresCategoryOverride
        {
            Category = later.Category,
            SubCategoryName = later.SubCategoryName,
            ProjLineWeight = later.ProjLineWeight ?? earlier.ProjLineWeight,
            ProjLineColor = later.ProjLineColor ?? earlier.ProjLineColor,
            ProjLinePattern = later.ProjLinePattern ?? earlier.ProjLinePattern,
            CutLineWeight = later.CutLineWeight ?? earlier.CutLineWeight,
            CutLineColor = later.CutLineColor ?? earlier.CutLineColor,
            CutLinePattern = later.CutLinePattern ?? earlier.CutLinePattern,
            DetailLevel = later.DetailLevel ?? earlier.DetailLevel,
            CutFillColor = later.CutFillColor ?? earlier.CutFillColor,
            SurfaceFillColor = later.SurfaceFillColor ?? earlier.SurfaceFillColor,
            Halftone = earlier.Halftone || later.Halftone,
            SurfaceTransparency = later.SurfaceTransparency ?? earlier.SurfaceTransparency,
        };
    }
}
