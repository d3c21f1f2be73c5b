// Stand-in for the Revit API (Autodesk.Revit.DB shared parameters, bindings, units and filters), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public abstract partial class Definition
    {
        internal ForgeTypeId DataType { get; set; } = new ForgeTypeId();
    }

    /// <summary>An opened shared parameter file. Its groups live for the session, keyed by the file's path.</summary>
    public partial class DefinitionFile
    {
        private static readonly Dictionary<string, DefinitionFile> _open = new Dictionary<string, DefinitionFile>(StringComparer.OrdinalIgnoreCase);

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

    /// <summary>
    /// The project's parameter bindings. Binding a shared definition adds a parameter element for it,
    /// and elements of the bound categories (those there and those created later) get the parameter.
    /// </summary>
    public partial class BindingMap
    {
        private readonly List<KeyValuePair<Definition, Binding>> _entries = new List<KeyValuePair<Definition, Binding>>();

        internal IEnumerable<KeyValuePair<Definition, Binding>> Entries => _entries;

        private int Find(Definition key) =>
            _entries.FindIndex(e => ReferenceEquals(e.Key, key) || (key is ExternalDefinition x && Lookup(e.Key) == x.GUID));

        private Guid Lookup(Definition key) =>
            key is InternalDefinition d ? _doc.Elements.OfType<SharedParameterElement>().FirstOrDefault(p => p.Id == d.Id)?.GuidValue ?? Guid.Empty : Guid.Empty;
    }

    public partial class DefinitionBindingMapIterator
    {
        private readonly List<KeyValuePair<Definition, Binding>> _entries;
        internal DefinitionBindingMapIterator(List<KeyValuePair<Definition, Binding>> entries) { _entries = entries; }
    }

    public partial class Document
    {
        /// <summary>Gives an element the bound parameters of its category that it lacks.</summary>
        internal void ApplyBindings(Element element) => ParameterBindings.ApplyTo(element);
    }

    public static partial class SpecTypeId
    {
        public static ForgeTypeId Slope { get; } = new ForgeTypeId("autodesk.spec.aec:slope-2.0.0");

        public static partial class String
        {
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

        /// <summary>
        /// Any spec other than slope and angle gets feet in this stub, whatever it measures, where
        /// Revit gives the document's own display unit for that spec.
        /// </summary>
        public FormatOptions GetFormatOptions(ForgeTypeId specTypeId) =>
            _options.TryGetValue(specTypeId, out FormatOptions f) ? f
            : new FormatOptions(specTypeId == SpecTypeId.Slope ? UnitTypeId.SlopeDegrees : specTypeId == SpecTypeId.Angle ? UnitTypeId.Degrees : UnitTypeId.Feet);

        /// <summary>
        /// This stub stores any options for any spec, while Revit's SetFormatOptions throws when
        /// the options' unit is not a valid unit for the spec.
        /// </summary>
        public void SetFormatOptions(ForgeTypeId specTypeId, FormatOptions options) => _options[specTypeId] = options;
    }

    /// <summary>A test on one parameter of an element.</summary>
    public abstract partial class FilterRule
    {
        internal ElementId ParameterId { get; set; }

        internal Parameter Find(Element element) =>
            element.Parameters.FirstOrDefault(p => p.Id == ParameterId ||
                (p.Definition is InternalDefinition d && d.Id == ParameterId));
    }

    public partial class HasValueFilterRule : FilterRule
    {
        public override bool ElementPasses(Element element) => Find(element)?.HasValue == true;
    }

    public static partial class ParameterFilterRuleFactory
    {
        public static FilterRule CreateNotEqualsRule(ElementId parameter, string value) =>
            new FilterStringRule(new ParameterValueProvider(parameter), new FilterStringEquals(), value) { Negate = true };

        public static FilterRule CreateHasValueParameterRule(ElementId parameter) =>
            new HasValueFilterRule { ParameterId = parameter };
    }

    /// <summary>A view filter: categories and an element filter.</summary>
    public partial class ParameterFilterElement
    {
        public ElementFilter ElementFilter { get; private set; }
    }

    public partial class View
    {
        /// <summary>Sheets and schedules take no graphic overrides or filters.</summary>
        public bool AreGraphicsOverridesAllowed() => !(this is ViewSheet || this is TableView);
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Architecture;

    /// <summary>Makes objects that belong to no document.</summary>
    public partial class Application
    {
        public PointOnEdge NewPointOnEdge(Reference edgeReference, PointLocationOnCurve locationOnCurve) => new PointOnEdge(edgeReference, locationOnCurve);
        public PointOnPlane NewPointOnPlane(Reference planeReference, UV position, UV xvec, double offset) => new PointOnPlane(planeReference, position, xvec, offset);
    }

    /// <summary>Makes elements in a document.</summary>
    public partial class Document
    {
        /// <summary>A footprint roof on a level: one model line for each profile curve.</summary>
        public FootPrintRoof NewFootPrintRoof(CurveArray footPrint, Level level, RoofType roofType, out ModelCurveArray footPrintToModelCurvesMapping)
        {
            var roof = new FootPrintRoof { TypeId = roofType.Id, LevelId = level.Id, Category = Category.GetCategory(_document, BuiltInCategory.OST_Roofs) };
            roof.GiveBuiltIn(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, StorageType.String);
            roof.GiveBuiltIn(BuiltInParameter.ALL_MODEL_MARK, StorageType.String);
            roof.GiveBuiltIn(BuiltInParameter.ROOF_BASE_LEVEL_PARAM, StorageType.ElementId);
            roof.GiveBuiltIn(BuiltInParameter.ROOF_LEVEL_OFFSET_PARAM, StorageType.Double);
            _document.Add(roof);
            roof.get_Parameter(BuiltInParameter.ROOF_BASE_LEVEL_PARAM).Set(level.Id);
            footPrintToModelCurvesMapping = new ModelCurveArray();
            foreach (Curve c in footPrint)
                footPrintToModelCurvesMapping.Append(_document.Add(new ModelCurve { GeometryCurve = c }));
            roof.Profiles.Append(footPrintToModelCurvesMapping);
            return roof;
        }

        public Fascia NewFascia(FasciaType fasciaType, Reference reference) => NewSweep(new Fascia(), fasciaType, reference, BuiltInCategory.OST_Fascia);
        public Gutter NewGutter(GutterType gutterType, Reference reference) => NewSweep(new Gutter(), gutterType, reference, BuiltInCategory.OST_Gutter);

        private T NewSweep<T>(T sweep, ElementType type, Reference reference, BuiltInCategory category) where T : HostedSweep
        {
            if (type == null || reference == null) throw new Autodesk.Revit.Exceptions.ArgumentException("A type and an edge reference are needed.");
            sweep.TypeId = type.Id;
            sweep.Category = Category.GetCategory(_document, category);
            sweep.GiveBuiltIn(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, StorageType.String);
            sweep.GiveBuiltIn(BuiltInParameter.ALL_MODEL_MARK, StorageType.String);
            _document.Add(sweep);
            sweep.Segments.Add(reference);
            return sweep;
        }
    }
}
