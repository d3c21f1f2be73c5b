/*
 * Creates or refreshes a view filter named "OFF_AQB_WallFrame" that matches Generic Model and
 * Structural Framing elements with a value in the shared parameter "AQB_WallFrame", attaches it to
 * the given view and hides what it matches. It checks the view, the "WallFrame" permission and the
 * parameter before opening a transaction. All model changes then happen in that one transaction,
 * which is rolled back if any step throws before it commits.
 */
using Autodesk.Revit.DB;
using System.Linq;

namespace FenbeVel
{
    public static class WallFrameFilter
    {
        public static string CreateAndApply(Document doc, View view)
        {
            if (doc == null || view == null || !view.AreGraphicsOverridesAllowed())
                throw new System.InvalidOperationException("View hiện tại không hỗ trợ filter.");
            if (!AObveTix.IsAllowed("WallFrame")) throw new System.InvalidOperationException("LICENSE_DENIED");
            // SingleOrDefault returns null when no shared parameter has this name, which leads to
            // the exception below; it throws instead when two or more share the name.
            var param = new FilteredElementCollector(doc)
                    .OfClass(typeof(SharedParameterElement))
                    .Cast<SharedParameterElement>()
                    .SingleOrDefault(p => p.Name == "AQB_WallFrame")
                ?? throw new System.InvalidOperationException("Chưa có AQB_WallFrame. Kiểm tra Shared Parameters và tạo frame trước.");
            using var tx = new Transaction(doc, "FenbeVel: Wall Frame OFF Filter");
            tx.Start();
            try
            {
                var categories = new System.Collections.Generic.List<ElementId>
                {
                    new ElementId(BuiltInCategory.OST_GenericModel),
                    new ElementId(BuiltInCategory.OST_StructuralFraming)
                };
                // A has-value rule matches every element of the listed categories whose
                // AQB_WallFrame parameter holds any value.
                var rule = ParameterFilterRuleFactory.CreateHasValueParameterRule(param.Id);
                var elementFilter = new ElementParameterFilter(rule);
                // Looking the filter up by name lets a second run update the same filter instead
                // of creating another one.
                var filterElement = new FilteredElementCollector(doc)
                        .OfClass(typeof(ParameterFilterElement))
                        .Cast<ParameterFilterElement>()
                        .SingleOrDefault(f => f.Name == "OFF_AQB_WallFrame");
                if (filterElement == null)
                    filterElement = ParameterFilterElement.Create(doc, "OFF_AQB_WallFrame", categories, elementFilter);
                else
                {
                    filterElement.SetCategories(categories);
                    filterElement.SetElementFilter(elementFilter);
                }
                // The check stops the same filter from being added to the view twice when the
                // method runs again.
                if (!view.GetFilters().Contains(filterElement.Id))
                    view.AddFilter(filterElement.Id);
                // Visibility false hides every element the filter matches in this view only.
                view.SetFilterVisibility(filterElement.Id, false);
                if (tx.Commit() != TransactionStatus.Committed)
                    throw new System.InvalidOperationException("FILTER_COMMIT_FAILED");
                return "Đã áp dụng OFF_AQB_WallFrame: ẩn frame DirectShape và Family trong view hiện tại.";
            }
            catch
            {
                // Rollback runs only while the transaction is still Started, so a commit that
                // returned a status other than Committed is not rolled back again before the
                // exception is rethrown.
                if (tx.GetStatus() == TransactionStatus.Started)
                    tx.RollBack();
                throw;
            }
        }
    }
}
