// Stand-in for the Revit API (Autodesk.Revit.DB shared parameters, bindings, units and filters), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class CategorySet : IEnumerable<Category>
    {
        private readonly List<Category> _items = new List<Category>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public bool Insert(Category category)
        {
            if (category == null || Contains(category)) return false;
            _items.Add(category);
            return true;
        }
        public bool Contains(Category category) => category != null && _items.Any(c => c.Id == category.Id);
        public IEnumerator<Category> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract partial class Binding { }

    public abstract partial class ElementBinding : Binding
    {
        protected ElementBinding(CategorySet categories) { Categories = categories ?? new CategorySet(); }
        public CategorySet Categories { get; set; }
    }

    public partial class InstanceBinding : ElementBinding
    {
        public InstanceBinding(CategorySet categories) : base(categories) { }
    }

    public partial class TypeBinding : ElementBinding
    {
        public TypeBinding(CategorySet categories) : base(categories) { }
    }

    public abstract partial class Definition
    {
        internal ForgeTypeId DataType { get; set; } = new ForgeTypeId();
        public ForgeTypeId GetDataType() => DataType;
    }

    public partial class InternalDefinition
    {
        /// <summary>The id of the parameter element behind a project or shared parameter.</summary>
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
    }

    public partial class ExternalDefinition
    {
        public string Description { get; internal set; } = string.Empty;
        public bool Visible { get; internal set; } = true;
        public bool UserModifiable { get; internal set; } = true;
    }

    public partial class ExternalDefinitionCreationOptions
    {
        public ExternalDefinitionCreationOptions(string name, ForgeTypeId dataType) { Name = name; Type = dataType; }
        public string Name { get; set; }
        public ForgeTypeId Type { get; set; }
        public Guid GUID { get; set; } = Guid.Empty;
        public string Description { get; set; } = string.Empty;
        public bool Visible { get; set; } = true;
        public bool UserModifiable { get; set; } = true;
    }

    /// <summary>An opened shared parameter file. Its groups live for the session, keyed by the file's path.</summary>
    public partial class DefinitionFile
    {
        private static readonly Dictionary<string, DefinitionFile> _open = new Dictionary<string, DefinitionFile>(StringComparer.OrdinalIgnoreCase);

        private DefinitionFile(string filename) { Filename = filename; }

        public string Filename { get; }
        public DefinitionGroups Groups { get; } = new DefinitionGroups();

        internal static DefinitionFile Open(string filename)
        {
            if (string.IsNullOrWhiteSpace(filename) || !System.IO.File.Exists(filename)) return null;
            string key = System.IO.Path.GetFullPath(filename);
            lock (_open)
            {
                if (!_open.TryGetValue(key, out DefinitionFile file)) _open[key] = file = new DefinitionFile(key);
                return file;
            }
        }
    }

    public partial class DefinitionGroups : IEnumerable<DefinitionGroup>
    {
        private readonly List<DefinitionGroup> _groups = new List<DefinitionGroup>();
        public DefinitionGroup get_Item(string name) => _groups.FirstOrDefault(g => g.Name == name);
        public DefinitionGroup Create(string name)
        {
            if (get_Item(name) != null) throw new Autodesk.Revit.Exceptions.ArgumentException("The group \"" + name + "\" already exists.");
            var group = new DefinitionGroup(name);
            _groups.Add(group);
            return group;
        }
        public IEnumerator<DefinitionGroup> GetEnumerator() => _groups.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class DefinitionGroup
    {
        internal DefinitionGroup(string name) { Name = name; }
        public string Name { get; }
        public Definitions Definitions { get; } = new Definitions();
    }

    public partial class Definitions : IEnumerable<Definition>
    {
        private readonly List<Definition> _items = new List<Definition>();
        public int Size => _items.Count;
        public Definition get_Item(string name) => _items.FirstOrDefault(d => d.Name == name);
        public Definition Create(ExternalDefinitionCreationOptions options)
        {
            if (get_Item(options.Name) != null) throw new Autodesk.Revit.Exceptions.ArgumentException("The definition \"" + options.Name + "\" already exists.");
            var definition = new ExternalDefinition
            {
                Name = options.Name,
                GUID = options.GUID == Guid.Empty ? Guid.NewGuid() : options.GUID,
                DataType = options.Type ?? new ForgeTypeId(),
                Description = options.Description ?? string.Empty,
                Visible = options.Visible,
                UserModifiable = options.UserModifiable,
            };
            _items.Add(definition);
            return definition;
        }
        public IEnumerator<Definition> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// The project's parameter bindings. Binding a shared definition adds a parameter element for it,
    /// and elements of the bound categories (those there and those created later) get the parameter.
    /// </summary>
    public partial class BindingMap
    {
        private readonly Document _doc;
        private readonly List<KeyValuePair<Definition, Binding>> _entries = new List<KeyValuePair<Definition, Binding>>();

        internal BindingMap(Document doc) { _doc = doc; }

        public int Size => _entries.Count;
        public bool Contains(Definition key) => Find(key) >= 0;
        public Binding get_Item(Definition key) { int i = Find(key); return i < 0 ? null : _entries[i].Value; }

        public bool Insert(Definition key, Binding item, ForgeTypeId groupTypeId)
        {
            _doc.RequireTransaction();
            if (key == null || item == null || Find(key) >= 0) return false;
            Definition internalKey = key;
            if (key is ExternalDefinition external)
            {
                var definition = new InternalDefinition { Name = external.Name, DataType = external.DataType };
                definition.SetGroupTypeId(groupTypeId);
                var element = _doc.Add(new SharedParameterElement { Name = external.Name, GuidValue = external.GUID, Definition = definition });
                definition.Id = element.Id;
                internalKey = definition;
            }
            _entries.Add(new KeyValuePair<Definition, Binding>(internalKey, item));
            foreach (Element e in _doc.Elements.ToList()) _doc.ApplyBindings(e);
            return true;
        }

        public bool ReInsert(Definition key, Binding item, ForgeTypeId groupTypeId)
        {
            _doc.RequireTransaction();
            int i = Find(key);
            if (i < 0 || item == null) return false;
            _entries[i].Key.SetGroupTypeId(groupTypeId);
            _entries[i] = new KeyValuePair<Definition, Binding>(_entries[i].Key, item);
            foreach (Element e in _doc.Elements.ToList()) _doc.ApplyBindings(e);
            return true;
        }

        public DefinitionBindingMapIterator ForwardIterator() => new DefinitionBindingMapIterator(_entries.ToList());

        internal IEnumerable<KeyValuePair<Definition, Binding>> Entries => _entries;

        private int Find(Definition key) =>
            _entries.FindIndex(e => ReferenceEquals(e.Key, key) || (key is ExternalDefinition x && Lookup(e.Key) == x.GUID));

        private Guid Lookup(Definition key) =>
            key is InternalDefinition d ? _doc.Elements.OfType<SharedParameterElement>().FirstOrDefault(p => p.Id == d.Id)?.GuidValue ?? Guid.Empty : Guid.Empty;
    }

    public partial class DefinitionBindingMapIterator
    {
        private readonly List<KeyValuePair<Definition, Binding>> _entries;
        private int _index = -1;
        internal DefinitionBindingMapIterator(List<KeyValuePair<Definition, Binding>> entries) { _entries = entries; }
        public void Reset() => _index = -1;
        public bool MoveNext() => ++_index < _entries.Count;
        public Definition Key => _entries[_index].Key;
        public object Current => _entries[_index].Value;
    }

    public partial class Document
    {
        private BindingMap _bindings;
        private Units _units;

        public BindingMap ParameterBindings => _bindings ??= new BindingMap(this);
        public Autodesk.Revit.Creation.Document Create => new Autodesk.Revit.Creation.Document(this);
        public Units GetUnits() => _units ??= new Units();

        /// <summary>Gives an element the bound parameters of its category that it lacks.</summary>
        internal void ApplyBindings(Element element)
        {
            if (_bindings == null || element.Category == null) return;
            foreach (var entry in _bindings.Entries)
            {
                if (!(entry.Value is ElementBinding binding) || !binding.Categories.Contains(element.Category)) continue;
                if ((binding is TypeBinding) != (element is ElementType)) continue;
                if (element.LookupParameter(entry.Key.Name) == null)
                    element.AddParameter(entry.Key, StorageType.String);
            }
        }
    }

    public static partial class GroupTypeId
    {
        public static ForgeTypeId Data { get; } = new ForgeTypeId("autodesk.parameter.group:data-1.0.0");
    }

    public static partial class SpecTypeId
    {
        public static ForgeTypeId Angle { get; } = new ForgeTypeId("autodesk.spec.aec:angle-2.0.0");
        public static ForgeTypeId Slope { get; } = new ForgeTypeId("autodesk.spec.aec:slope-2.0.0");

        public static partial class String
        {
            public static ForgeTypeId Text { get; } = new ForgeTypeId("autodesk.spec:spec.string-2.0.0");
        }
    }

    public static partial class UnitTypeId
    {
        public static ForgeTypeId SlopeDegrees { get; } = new ForgeTypeId("autodesk.unit.unit:slopeDegrees-1.0.1");
        public static ForgeTypeId Percentage { get; } = new ForgeTypeId("autodesk.unit.unit:percentage-1.0.0");
    }

    /// <summary>The display unit of a spec.</summary>
    public partial class FormatOptions
    {
        private ForgeTypeId _unit;
        public FormatOptions(ForgeTypeId unitTypeId) { _unit = unitTypeId; }
        public ForgeTypeId GetUnitTypeId() => _unit;
        public void SetUnitTypeId(ForgeTypeId unitTypeId) => _unit = unitTypeId;
    }

    /// <summary>A document's display units; slopes show in degrees unless set otherwise.</summary>
    public partial class Units
    {
        private readonly Dictionary<ForgeTypeId, FormatOptions> _options = new Dictionary<ForgeTypeId, FormatOptions>();

        public FormatOptions GetFormatOptions(ForgeTypeId specTypeId) =>
            _options.TryGetValue(specTypeId, out FormatOptions f) ? f
            : new FormatOptions(specTypeId == SpecTypeId.Slope ? UnitTypeId.SlopeDegrees : specTypeId == SpecTypeId.Angle ? UnitTypeId.Degrees : UnitTypeId.Feet);

        public void SetFormatOptions(ForgeTypeId specTypeId, FormatOptions options) => _options[specTypeId] = options;
    }

    /// <summary>Formats and parses values in a document's display units. Slopes are rise over run inside.</summary>
    public static partial class UnitFormatUtils
    {
        public static string Format(Units units, ForgeTypeId specTypeId, double value, bool forEditing)
        {
            ForgeTypeId unit = units.GetFormatOptions(specTypeId).GetUnitTypeId();
            if (unit == UnitTypeId.SlopeDegrees)
                return (Math.Atan(value) * 180 / Math.PI).ToString("0.##", CultureInfo.CurrentCulture) + "°";
            if (unit == UnitTypeId.Percentage)
                return (value * 100).ToString("0.##", CultureInfo.CurrentCulture) + "%";
            return UnitUtils.ConvertFromInternalUnits(value, unit).ToString("0.##", CultureInfo.CurrentCulture);
        }

        public static bool TryParse(Units units, ForgeTypeId specTypeId, string stringToParse, out double value)
        {
            value = 0;
            ForgeTypeId unit = units.GetFormatOptions(specTypeId).GetUnitTypeId();
            string text = (stringToParse ?? string.Empty).Trim().TrimEnd('°', '%').Trim();
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out double number) &&
                !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                return false;
            if (unit == UnitTypeId.SlopeDegrees)
            {
                if (Math.Abs(number) >= 90) return false;
                value = Math.Tan(number * Math.PI / 180);
            }
            else if (unit == UnitTypeId.Percentage)
                value = number / 100;
            else
                value = UnitUtils.ConvertToInternalUnits(number, unit);
            return true;
        }
    }

    /// <summary>A test on one parameter of an element.</summary>
    public abstract partial class FilterRule
    {
        internal ElementId ParameterId { get; set; }
        internal abstract bool Passes(Element element);

        internal Parameter Find(Element element) =>
            element.Parameters.FirstOrDefault(p => p.Id == ParameterId ||
                (p.Definition is InternalDefinition d && d.Id == ParameterId));
    }

    public partial class FilterStringRule : FilterRule
    {
        internal string Value { get; set; }
        internal bool Negate { get; set; }
        internal override bool Passes(Element element)
        {
            Parameter p = Find(element);
            if (p == null) return false;
            bool equal = string.Equals(p.AsString() ?? string.Empty, Value ?? string.Empty, StringComparison.Ordinal);
            return Negate ? !equal : equal;
        }
    }

    public partial class HasValueFilterRule : FilterRule
    {
        internal override bool Passes(Element element) => Find(element)?.HasValue == true;
    }

    public static partial class ParameterFilterRuleFactory
    {
        public static FilterRule CreateNotEqualsRule(ElementId parameter, string value) =>
            new FilterStringRule { ParameterId = parameter, Value = value, Negate = true };

        public static FilterRule CreateHasValueParameterRule(ElementId parameter) =>
            new HasValueFilterRule { ParameterId = parameter };
    }

    public abstract partial class ElementFilter
    {
        public bool PassesFilter(Element element) => Passes(element);
        internal abstract bool Passes(Element element);
    }

    public partial class ElementCategoryFilter : ElementFilter
    {
        private readonly ElementId _category;
        public ElementCategoryFilter(BuiltInCategory category) { _category = new ElementId(category); }
        internal override bool Passes(Element element) => element.Category?.Id == _category;
    }

    public partial class ElementMulticategoryFilter : ElementFilter
    {
        private readonly HashSet<long> _categories;
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) { _categories = new HashSet<long>(categories.Select(c => (long)c)); }
        internal override bool Passes(Element element) => element.Category != null && _categories.Contains(element.Category.Id.Value);
    }

    public partial class ElementParameterFilter : ElementFilter
    {
        private readonly List<FilterRule> _rules;
        public ElementParameterFilter(IList<FilterRule> rules) { _rules = rules.ToList(); }
        public ElementParameterFilter(FilterRule rule) : this(new List<FilterRule> { rule }) { }
        internal override bool Passes(Element element) => _rules.All(r => r.Passes(element));
    }

    public partial class LogicalOrFilter : ElementFilter
    {
        private readonly ElementFilter _a, _b;
        public LogicalOrFilter(ElementFilter filter1, ElementFilter filter2) { _a = filter1; _b = filter2; }
        internal override bool Passes(Element element) => _a.Passes(element) || _b.Passes(element);
    }

    public partial class FilteredElementCollector
    {
        /// <summary>The elements of a view: the model's instances, and the view-specific ones drawn in it.</summary>
        public FilteredElementCollector(Document document, ElementId viewId)
        {
            _elements = document.Elements.Where(e => !(e is ElementType) && !(e is View)).ToList();
        }

        public FilteredElementCollector WherePasses(ElementFilter filter) => Where(filter.Passes);
    }

    /// <summary>A view filter: categories and an element filter.</summary>
    public partial class ParameterFilterElement
    {
        private List<ElementId> _categories = new List<ElementId>();

        public ElementFilter ElementFilter { get; private set; }
        public ICollection<ElementId> GetCategories() => _categories.ToList();
        public void SetCategories(ICollection<ElementId> categories) { Document?.RequireTransaction(); _categories = categories.ToList(); }
        public ElementFilter GetElementFilter() => ElementFilter;
        public bool SetElementFilter(ElementFilter elementFilter) { Document?.RequireTransaction(); ElementFilter = elementFilter; return true; }

        public static ParameterFilterElement Create(Document document, string name, ICollection<ElementId> categories, ElementFilter elementFilter)
        {
            if (document.Elements.OfType<ParameterFilterElement>().Any(f => f.Name == name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The name \"" + name + "\" is already in use.");
            return document.Add(new ParameterFilterElement { Name = name, _categories = categories.ToList(), ElementFilter = elementFilter });
        }
    }

    public partial class View
    {
        private readonly List<ElementId> _filters = new List<ElementId>();
        private readonly Dictionary<ElementId, bool> _filterVisibility = new Dictionary<ElementId, bool>();

        public bool AreGraphicsOverridesAllowed() => true;
        public ICollection<ElementId> GetFilters() => _filters.ToList();
        public void AddFilter(ElementId filterElementId) { Document?.RequireTransaction(); if (!_filters.Contains(filterElementId)) _filters.Add(filterElementId); _filterVisibility[filterElementId] = true; }
        public bool GetFilterVisibility(ElementId filterElementId) => !_filterVisibility.TryGetValue(filterElementId, out bool v) || v;
        public void SetFilterVisibility(ElementId filterElementId, bool visibility)
        {
            Document?.RequireTransaction();
            if (!_filters.Contains(filterElementId)) throw new Autodesk.Revit.Exceptions.ArgumentException("The filter is not applied to the view.");
            _filterVisibility[filterElementId] = visibility;
        }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        public Autodesk.Revit.Creation.Application Create { get; } = new Autodesk.Revit.Creation.Application();
        public string SharedParametersFilename { get; set; } = string.Empty;
        public Autodesk.Revit.DB.DefinitionFile OpenSharedParameterFile() => Autodesk.Revit.DB.DefinitionFile.Open(SharedParametersFilename);
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Architecture;

    /// <summary>Makes objects that belong to no document.</summary>
    public partial class Application
    {
        public CategorySet NewCategorySet() => new CategorySet();
        public InstanceBinding NewInstanceBinding(CategorySet categorySet) => new InstanceBinding(categorySet);
        public TypeBinding NewTypeBinding(CategorySet categorySet) => new TypeBinding(categorySet);
        public PointOnEdge NewPointOnEdge(Reference edgeReference, PointLocationOnCurve locationOnCurve) => new PointOnEdge(edgeReference, locationOnCurve);
        public PointOnPlane NewPointOnPlane(Reference planeReference, UV position, UV xvec, double offset) => new PointOnPlane(planeReference, position, xvec, offset);
    }

    /// <summary>Makes elements in a document.</summary>
    public partial class Document
    {
        private readonly Autodesk.Revit.DB.Document _doc;
        internal Document(Autodesk.Revit.DB.Document doc) { _doc = doc; }

        /// <summary>A footprint roof on a level: one model line for each profile curve.</summary>
        public FootPrintRoof NewFootPrintRoof(CurveArray footPrint, Level level, RoofType roofType, out ModelCurveArray footPrintToModelCurvesMapping)
        {
            var roof = new FootPrintRoof { TypeId = roofType.Id, LevelId = level.Id, Category = Category.GetCategory(_doc, BuiltInCategory.OST_Roofs) };
            roof.GiveBuiltIn(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, StorageType.String);
            roof.GiveBuiltIn(BuiltInParameter.ALL_MODEL_MARK, StorageType.String);
            roof.GiveBuiltIn(BuiltInParameter.ROOF_BASE_LEVEL_PARAM, StorageType.ElementId);
            roof.GiveBuiltIn(BuiltInParameter.ROOF_LEVEL_OFFSET_PARAM, StorageType.Double);
            _doc.Add(roof);
            roof.get_Parameter(BuiltInParameter.ROOF_BASE_LEVEL_PARAM).Set(level.Id);
            footPrintToModelCurvesMapping = new ModelCurveArray();
            foreach (Curve c in footPrint)
                footPrintToModelCurvesMapping.Append(_doc.Add(new ModelCurve { GeometryCurve = c }));
            roof.Profiles.Append(footPrintToModelCurvesMapping);
            return roof;
        }

        public Fascia NewFascia(FasciaType fasciaType, Reference reference) => NewSweep(new Fascia(), fasciaType, reference, BuiltInCategory.OST_Fascia);
        public Gutter NewGutter(GutterType gutterType, Reference reference) => NewSweep(new Gutter(), gutterType, reference, BuiltInCategory.OST_Gutter);

        private T NewSweep<T>(T sweep, ElementType type, Reference reference, BuiltInCategory category) where T : HostedSweep
        {
            if (type == null || reference == null) throw new Autodesk.Revit.Exceptions.ArgumentException("A type and an edge reference are needed.");
            sweep.TypeId = type.Id;
            sweep.Category = Category.GetCategory(_doc, category);
            sweep.GiveBuiltIn(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, StorageType.String);
            sweep.GiveBuiltIn(BuiltInParameter.ALL_MODEL_MARK, StorageType.String);
            _doc.Add(sweep);
            sweep.Segments.Add(reference);
            return sweep;
        }
    }
}
