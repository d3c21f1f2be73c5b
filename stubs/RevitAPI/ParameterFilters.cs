// Stand-in for the Revit API (Autodesk.Revit.DB parameter filters and rules), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public static partial class ParameterFilterRuleFactory
    {
        public static FilterRule CreateContainsRule(ElementId parameter, string value) =>
            new FilterStringRule(new ParameterValueProvider(parameter), new FilterStringContains(), value ?? throw new ArgumentNullException(nameof(value)));
    }

    public partial class ElementParameterFilter : ElementFilter
    {
        public ElementParameterFilter(FilterRule rule) : this(new List<FilterRule> { rule }) { }
        public ElementParameterFilter(IList<FilterRule> rules) { _rules = rules.ToList(); }
    }

    public partial class LogicalOrFilter : ElementFilter
    {
        private readonly List<ElementFilter> _filters;

        public LogicalOrFilter(IList<ElementFilter> filters)
        {
            if (filters == null || filters.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The filter list is empty.");
            _filters = filters.ToList();
        }

        public IList<ElementFilter> GetFilters() => _filters.ToList();
        public override bool PassesFilter(Element element) => _filters.Any(f => f.PassesFilter(element));
    }

    public static partial class ParameterFilterUtilities
    {
        /// <summary>The categories a view filter may name: the model categories.</summary>
        public static ICollection<ElementId> GetAllFilterableCategories() =>
            Enum.GetValues(typeof(BuiltInCategory)).Cast<BuiltInCategory>().Distinct()
                .Where(c => c != BuiltInCategory.INVALID && Category.TypeOf(c) == CategoryType.Model)
                .Select(c => new ElementId(c))
                .ToList();
    }

    /// <summary>A view filter: categories, and an optional test on their elements.</summary>
    public partial class ParameterFilterElement
    {
        public static ParameterFilterElement Create(Document document, string name, ICollection<ElementId> categories) =>
            Create(document, name, categories, null);

        public void SetCategories(ICollection<ElementId> categories)
        {
            Document?.RequireTransaction();
            if (categories == null || categories.Count == 0)
                throw new Autodesk.Revit.Exceptions.ArgumentException("A filter needs at least one category.");
            _categories = categories.ToList();
        }

        /// <summary>
        /// Accepts any filter, including null, and always returns true, so it never rejects a
        /// filter; Revit rejects a filter that a view filter cannot use.
        /// </summary>
        public bool SetElementFilter(ElementFilter elementFilter)
        {
            Document?.RequireTransaction();
            _filter = elementFilter;
            return true;
        }
    }
}
