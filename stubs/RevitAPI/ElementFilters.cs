// Stand-in for the Revit API (Autodesk.Revit.DB element filters, filter rules, view filters), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>A test on elements.</summary>
    public abstract partial class ElementFilter
    {
        public abstract bool PassesFilter(Element element);
    }

    public partial class ElementCategoryFilter : ElementFilter
    {
        private readonly ElementId _categoryId;
        public ElementCategoryFilter(ElementId categoryId) { _categoryId = categoryId; }
        public override bool PassesFilter(Element element) => element?.Category?.Id == _categoryId;
    }

    public partial class ExclusionFilter : ElementFilter
    {
        private readonly HashSet<ElementId> _ids;
        public ExclusionFilter(ICollection<ElementId> ids) { _ids = new HashSet<ElementId>(ids); }
        public override bool PassesFilter(Element element) => element != null && !_ids.Contains(element.Id);
    }

    public partial class ElementMulticategoryFilter : ElementFilter
    {
        private readonly HashSet<long> _categories;

        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories)
        {
            if (categories == null || categories.Count == 0)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The category list is empty.");
            _categories = new HashSet<long>(categories.Select(c => (long)c));
        }

        public override bool PassesFilter(Element element) =>
            element?.Category != null && _categories.Contains(element.Category.Id.Value);
    }

    /// <summary>Reads one parameter of an element; a type parameter is read through the instance's type.</summary>
    public partial class ParameterValueProvider
    {
        public ParameterValueProvider(ElementId parameter) { Parameter = parameter; }

        public ElementId Parameter { get; }

        internal Autodesk.Revit.DB.Parameter Find(Element element)
        {
            Autodesk.Revit.DB.Parameter p = element.Parameters.FirstOrDefault(x => x.Id == Parameter);
            if (p == null && element.Document?.GetElement(element.GetTypeId()) is Element type)
                p = type.Parameters.FirstOrDefault(x => x.Id == Parameter);
            return p;
        }
    }

    public abstract partial class FilterRule
    {
        public abstract bool ElementPasses(Element element);
    }

    public abstract partial class FilterStringRuleEvaluator
    {
        internal abstract bool Evaluate(string value, string ruleString);
    }

    /// <summary>Compares text without regard to case.</summary>
    public partial class FilterStringEquals : FilterStringRuleEvaluator
    {
        internal override bool Evaluate(string value, string ruleString) => string.Equals(value, ruleString, StringComparison.OrdinalIgnoreCase);
    }

    public partial class FilterStringContains : FilterStringRuleEvaluator
    {
        internal override bool Evaluate(string value, string ruleString) => value.IndexOf(ruleString, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    public partial class FilterStringBeginsWith : FilterStringRuleEvaluator
    {
        internal override bool Evaluate(string value, string ruleString) => value.StartsWith(ruleString, StringComparison.OrdinalIgnoreCase);
    }

    public partial class FilterStringRule : FilterRule
    {
        private readonly ParameterValueProvider _provider;
        private readonly FilterStringRuleEvaluator _evaluator;

        public FilterStringRule(ParameterValueProvider valueProvider, FilterStringRuleEvaluator evaluator, string ruleString)
        {
            _provider = valueProvider ?? throw new ArgumentNullException(nameof(valueProvider));
            _evaluator = evaluator ?? throw new ArgumentNullException(nameof(evaluator));
            RuleString = ruleString ?? throw new ArgumentNullException(nameof(ruleString));
        }

        public string RuleString { get; }
        public FilterStringRuleEvaluator GetEvaluator() => _evaluator;
        /// <summary>The rule passes when the comparison fails (a "not equals" rule).</summary>
        internal bool Negate { get; set; }

        /// <summary>An element without the parameter, or with a non-text value, does not pass.</summary>
        public override bool ElementPasses(Element element)
        {
            Autodesk.Revit.DB.Parameter p = _provider.Find(element);
            return p != null && p.StorageType == StorageType.String && _evaluator.Evaluate(p.AsString() ?? string.Empty, RuleString) != Negate;
        }
    }

    public partial class ElementParameterFilter : ElementFilter
    {
        private readonly List<FilterRule> _rules;

        public ElementParameterFilter(FilterRule rule, bool inverted)
        {
            _rules = new List<FilterRule> { rule ?? throw new ArgumentNullException(nameof(rule)) };
            Inverted = inverted;
        }

        public bool Inverted { get; }
        public IList<FilterRule> GetRules() => _rules.ToList();

        public override bool PassesFilter(Element element) => _rules.All(r => r.ElementPasses(element)) != Inverted;
    }

    /// <summary>A view filter: the categories it targets and the rule elements must pass.</summary>
    public partial class ParameterFilterElement
    {
        private List<ElementId> _categories = new List<ElementId>();
        private ElementFilter _filter;

        public ICollection<ElementId> GetCategories() => _categories.ToList();
        public ElementFilter GetElementFilter() => _filter;

        public static ParameterFilterElement Create(Document document, string name, ICollection<ElementId> categories, ElementFilter elementFilter)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The filter name is empty.");
            if (document.Elements.OfType<ParameterFilterElement>().Any(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The name \"" + name + "\" is already in use.");
            // Unlike Revit, which creates the filter only inside an open transaction and rejects
            // categories that cannot be used in view filters, this stub checks neither.
            return document.Add(new ParameterFilterElement
            {
                Name = name,
                _categories = categories.Distinct().ToList(),
                _filter = elementFilter,
            });
        }
    }

    public partial class FilteredElementCollector
    {
        /// <summary>
        /// The elements of a view: those it owns, and in plans, sections and 3D views the model
        /// elements too.
        /// </summary>
        public FilteredElementCollector(Document document, ElementId viewId)
        {
            if (!(document.GetElement(viewId) is View view))
                throw new Autodesk.Revit.Exceptions.ArgumentException("viewId is not a view.");
            bool modelView = view is ViewPlan || view is ViewSection || view is View3D;
            // Elements hidden in the view or outside its crop region are still gathered here.
            // Revit's view collector returns only the elements visible in the view.
            _elements = document.Elements
                .Where(e => e.OwnerViewId == viewId
                            || (modelView && e.OwnerViewId == ElementId.InvalidElementId
                                && !(e is ElementType) && !(e is View) && e.Category?.CategoryType == CategoryType.Model))
                .ToList();
        }

        public FilteredElementCollector WherePasses(ElementFilter filter) => Where(filter.PassesFilter);
    }
}
