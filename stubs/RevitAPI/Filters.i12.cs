// Stand-in for the Revit API (Autodesk.Revit.DB element filters, filter rules, view filters), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>A test an element passes or fails.</summary>
    public abstract partial class ElementFilter
    {
        internal abstract bool Passes(Element element);
    }

    public partial class ElementMulticategoryFilter : ElementFilter
    {
        private readonly HashSet<long> _categories;
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) { _categories = new HashSet<long>(categories.Select(c => (long)c)); }
        internal override bool Passes(Element element) => element.Category != null && _categories.Contains(element.Category.Id.Value);
    }

    public partial class ElementClassFilter : ElementFilter
    {
        private readonly Type _type;
        public ElementClassFilter(Type type) { _type = type; }
        internal override bool Passes(Element element) => _type.IsInstanceOfType(element);
    }

    public partial class LogicalOrFilter : ElementFilter
    {
        private readonly ElementFilter _a, _b;
        public LogicalOrFilter(ElementFilter filter1, ElementFilter filter2) { _a = filter1; _b = filter2; }
        internal override bool Passes(Element element) => _a.Passes(element) || _b.Passes(element);
    }

    /// <summary>Passes the elements that meet every rule.</summary>
    public partial class ElementParameterFilter : ElementFilter
    {
        private readonly List<FilterRule> _rules;
        public ElementParameterFilter(FilterRule rule) : this(new List<FilterRule> { rule }) { }
        public ElementParameterFilter(IList<FilterRule> rules) { _rules = rules.ToList(); }
        internal override bool Passes(Element element) => _rules.All(r => r.Matches(element));
    }

    /// <summary>A test on the value of one parameter, named by its id.</summary>
    public abstract partial class FilterRule
    {
        internal FilterRule(ElementId parameterId) { ParameterId = parameterId; }
        internal ElementId ParameterId { get; }
        internal Parameter Find(Element e) => e.Parameters.FirstOrDefault(p => p.Id == ParameterId);
        internal abstract bool Matches(Element element);
    }

    internal sealed class ValueRule : FilterRule
    {
        private readonly Func<Parameter, bool> _test;
        public ValueRule(ElementId parameterId, Func<Parameter, bool> test) : base(parameterId) { _test = test; }
        internal override bool Matches(Element element) { Parameter p = Find(element); return p != null && _test(p); }
    }

    /// <summary>Numbers compare in internal units; two numbers within epsilon count as equal.</summary>
    public static partial class ParameterFilterRuleFactory
    {
        public static FilterRule CreateEqualsRule(ElementId parameter, double value, double epsilon) =>
            new ValueRule(parameter, p => p.HasValue && p.StorageType == StorageType.Double && Math.Abs(p.AsDouble() - value) <= epsilon);

        public static FilterRule CreateGreaterOrEqualRule(ElementId parameter, double value, double epsilon) =>
            new ValueRule(parameter, p => p.HasValue && p.StorageType == StorageType.Double && p.AsDouble() >= value - epsilon);

        public static FilterRule CreateLessRule(ElementId parameter, double value, double epsilon) =>
            new ValueRule(parameter, p => p.HasValue && p.StorageType == StorageType.Double && p.AsDouble() < value - epsilon);

        public static FilterRule CreateEqualsRule(ElementId parameter, string value) =>
            new ValueRule(parameter, p => p.HasValue && p.StorageType == StorageType.String && p.AsString() == value);

        public static FilterRule CreateNotEqualsRule(ElementId parameter, string value) =>
            new ValueRule(parameter, p => p.StorageType == StorageType.String && (p.AsString() ?? string.Empty) != value);

        public static FilterRule CreateHasValueParameterRule(ElementId parameter) => new ValueRule(parameter, p => p.HasValue);

        public static FilterRule CreateHasNoValueParameterRule(ElementId parameter) => new ValueRule(parameter, p => !p.HasValue);
    }

    /// <summary>A named filter: the categories it applies to and the test their elements must pass.</summary>
    public partial class ParameterFilterElement
    {
        private List<ElementId> _categories = new List<ElementId>();
        private ElementFilter _filter;

        public static ParameterFilterElement Create(Document document, string name, ICollection<ElementId> categories, ElementFilter elementFilter)
        {
            if (new FilteredElementCollector(document).OfClass(typeof(ParameterFilterElement)).Any(f => f.Name == name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The name \"" + name + "\" is already in use.");
            var filter = new ParameterFilterElement { Name = name };
            filter._categories = categories.ToList();
            filter._filter = elementFilter;
            return document.Add(filter);
        }

        public void SetCategories(ICollection<ElementId> categories) { Document?.RequireTransaction(); _categories = categories.ToList(); }
        public void SetElementFilter(ElementFilter elementFilter) { Document?.RequireTransaction(); _filter = elementFilter; }

        /// <summary>True for an element of one of the filter's categories that passes its test.</summary>
        public bool Matches(Element element) =>
            element.Category != null && _categories.Contains(element.Category.Id) && (_filter == null || _filter.Passes(element));
    }

    /// <summary>Graphic overrides for elements in a view.</summary>
    public partial class OverrideGraphicSettings
    {
        internal ElementId SurfaceForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
        internal ElementId CutForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
        internal Color SurfaceForegroundPatternColor { get; private set; } = Color.InvalidColorValue;
        internal Color CutForegroundPatternColor { get; private set; } = Color.InvalidColorValue;
        internal Color ProjectionLineColor { get; private set; } = Color.InvalidColorValue;

        public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId id) { SurfaceForegroundPatternId = id; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternId(ElementId id) { CutForegroundPatternId = id; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color color) { SurfaceForegroundPatternColor = color; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternColor(Color color) { CutForegroundPatternColor = color; return this; }
        public OverrideGraphicSettings SetProjectionLineColor(Color color) { ProjectionLineColor = color; return this; }
    }

    public partial class View
    {
        private readonly List<ElementId> _filters = new List<ElementId>();
        private readonly Dictionary<ElementId, OverrideGraphicSettings> _filterOverrides = new Dictionary<ElementId, OverrideGraphicSettings>();
        private readonly Dictionary<ElementId, bool> _filterVisibility = new Dictionary<ElementId, bool>();

        /// <summary>Graphic overrides work in graphical views; schedules and sheets have none.</summary>
        public bool AreGraphicsOverridesAllowed() => !(this is TableView) && !(this is ViewSheet) && !IsTemplate;

        public ICollection<ElementId> GetFilters() => _filters.ToList();

        public void AddFilter(ElementId filterElementId)
        {
            Document?.RequireTransaction();
            if (!(Document?.GetElement(filterElementId) is FilterElement))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The id is not a filter element.");
            if (_filters.Contains(filterElementId))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The filter is already applied to the view.");
            _filters.Add(filterElementId);
        }

        public void RemoveFilter(ElementId filterElementId)
        {
            Document?.RequireTransaction();
            _filters.Remove(filterElementId);
            _filterOverrides.Remove(filterElementId);
            _filterVisibility.Remove(filterElementId);
        }

        public void SetFilterOverrides(ElementId filterElementId, OverrideGraphicSettings settings)
        {
            RequireFilter(filterElementId);
            _filterOverrides[filterElementId] = settings;
        }

        public void SetFilterVisibility(ElementId filterElementId, bool visibility)
        {
            RequireFilter(filterElementId);
            _filterVisibility[filterElementId] = visibility;
        }

        private void RequireFilter(ElementId filterElementId)
        {
            Document?.RequireTransaction();
            if (!_filters.Contains(filterElementId))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The filter is not applied to the view.");
        }
    }

    /// <summary>A fill pattern; the solid fill is the one drawing areas in a flat colour.</summary>
    public partial class FillPattern
    {
        public FillPattern(string name, bool isSolidFill) { Name = name; IsSolidFill = isSolidFill; }
        public string Name { get; }
        public bool IsSolidFill { get; }
    }

    public partial class FillPatternElement
    {
        private FillPattern _pattern;
        public FillPatternElement(FillPattern pattern) { _pattern = pattern; Name = pattern?.Name ?? string.Empty; }
        public FillPattern GetFillPattern() => _pattern;
    }
}
