using System.Linq;
using Autodesk.Revit.DB;

namespace FenbeVel
{
    /// <summary>
    /// Quản lý Visibility Filter (parameter filter cảnh báo).
    /// Tối ưu BL: 1 filter "OFF_<paramName>" duy nhất trên project, áp dụng/unset ở view.
    /// </summary>
    public static class AQVisibilityFilterUtils
    {
        /// <summary>
        /// Tạo hoặc tái dùng filter "notequals <paramName> ''" trên Generic Models, áp vào view.
        /// </summary>
        public static string CreateAndApplyOffFilter(
            Document doc, View view, string toolName)
        {
            if (doc is null) return "Document null.";
            if (view is null || !view.AreGraphicsOverridesAllowed())
                return "View hiện tại không hỗ trợ Filters/Graphic Overrides.";

            // Both names derive from toolName. "X" gives parameter "AQB_X" and filter "OFF_AQB_X".
            string paramName = "AQB_" + toolName;
            string filterName = "OFF_AQB_" + toolName;
            string msg = null;

            AQTransactionUtils.Run(doc, "BELVIVEL - Create OFF Filter", () =>
            {
                // If the shared parameter is missing, the lambda returns before anything is
                // created, and the message tells the user why.
                ElementId paramId = ResolveParamId(doc, paramName);
                if (paramId == ElementId.InvalidElementId)
                {
                    msg = $"Chưa tìm thấy tham số '{paramName}' trong project. Hãy tạo phần tử trước rồi thử lại.";
                    return;
                }

                ElementId genericModelCat = new(BuiltInCategory.OST_GenericModel); // Generic Models
                var catIds = new System.Collections.Generic.List<ElementId> { genericModelCat };

                ElementParameterFilter filter = new(
                    new System.Collections.Generic.List<FilterRule>
                    {
                        BuildTaggedRule(paramId)
                    });

                // The name match ignores case, so a filter differing only in casing is reused
                // instead of a second one being made.
                ParameterFilterElement existed = new FilteredElementCollector(doc)
                    .OfClass(typeof(ParameterFilterElement))
                    .Cast<ParameterFilterElement>()
                    .FirstOrDefault(f => string.Equals(f.Name, filterName, System.StringComparison.OrdinalIgnoreCase));

                bool createdNow = existed is null;
                if (createdNow)
                {
                    existed = ParameterFilterElement.Create(doc, filterName, catIds, filter);
                }
                else
                {
                    // A reused filter has its categories and rule overwritten to Generic Models
                    // and the tagged rule, replacing any other settings.
                    existed.SetCategories(catIds);
                    existed.SetElementFilter(filter);
                }

                // BL: add vào view + set hidden
                bool addedToView = false;
                // The filter is added only once. Visibility is set false on every call, so a
                // filter that was shown is hidden again.
                if (!view.GetFilters().Contains(existed.Id))
                {
                    view.AddFilter(existed.Id);
                    addedToView = true;
                }
                view.SetFilterVisibility(existed.Id, false);

                msg = createdNow
                    ? $"Đã tạo filter '{filterName}' và add vào view '{view.Name}' (ẩn)."
                    : addedToView
                        ? $"Filter '{filterName}' đã có sẵn — đã add vào view '{view.Name}' (ẩn)."
                        : $"Filter '{filterName}' đã có trong view '{view.Name}' (đã set ẩn).";
            });
            return msg;
        }

        /// <summary>
        /// Rule "có chứa tagged": NotEquals '' để bắt mọi value khác rỗng,
        /// dự phòng HasValue nếu không tạo được.
        /// </summary>
        private static FilterRule BuildTaggedRule(ElementId paramId)
        {
            // Ưu tiên NotEquals '' (== đang có bất kỳ giá trị nào khác rỗng)
            try { return ParameterFilterRuleFactory.CreateNotEqualsRule(paramId, string.Empty); }
            catch
            {
                // Used only when the NotEquals rule with an empty string cannot be created.
                return ParameterFilterRuleFactory.CreateHasValueParameterRule(paramId);
            }
        }

        private static ElementId ResolveParamId(Document doc, string paramName)
        {
            // Exact, case-sensitive match on shared parameters only. If several share the name,
            // the first one found wins.
            return new FilteredElementCollector(doc)
                .OfClass(typeof(SharedParameterElement))
                .Cast<SharedParameterElement>()
                .FirstOrDefault(s => string.Equals(s.Name, paramName, System.StringComparison.Ordinal))?.Id
                   ?? ElementId.InvalidElementId;
        }
    }
}
