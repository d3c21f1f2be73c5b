// Stand-in for the Revit API (Autodesk.Revit.DB family editor: FamilyManager, FamilyParameter, FamilyType), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>A parameter of the family being edited.</summary>
    public partial class FamilyParameter
    {
        private static long _nextId = 700000;

        internal FamilyParameter(Definition definition, bool isInstance, long id)
        {
            Definition = definition;
            IsInstance = isInstance;
            Id = new ElementId(id);
        }

        public Definition Definition { get; internal set; }
        /// <summary>Built-in parameters have negative ids.</summary>
        public ElementId Id { get; }
        public bool IsInstance { get; internal set; }
        public bool IsReadOnly { get; set; }
        public bool IsShared => Definition is ExternalDefinition;
        public Guid GUID => (Definition as ExternalDefinition)?.GUID ?? Guid.Empty;
        public StorageType StorageType => SpecTypeId.StorageOf(Definition.GetDataType());
        public string Formula { get; internal set; }

        internal static long NewId() => System.Threading.Interlocked.Increment(ref _nextId);
    }

    /// <summary>A type of the family being edited, holding a value per parameter.</summary>
    public partial class FamilyType
    {
        internal readonly Dictionary<FamilyParameter, object> Values = new Dictionary<FamilyParameter, object>();

        internal FamilyType(string name) { Name = name; }

        public string Name { get; }
        public bool HasValue(FamilyParameter familyParameter) => Values.ContainsKey(familyParameter);
        public double? AsDouble(FamilyParameter familyParameter) => Values.TryGetValue(familyParameter, out object v) && v is double d ? d : null;
        public int? AsInteger(FamilyParameter familyParameter) => Values.TryGetValue(familyParameter, out object v) && v is int n ? n : null;
        public string AsString(FamilyParameter familyParameter) => Values.TryGetValue(familyParameter, out object v) ? v as string : null;
    }

    public partial class FamilyParameterSet : IEnumerable<FamilyParameter>
    {
        private readonly List<FamilyParameter> _items;
        internal FamilyParameterSet(IEnumerable<FamilyParameter> items) { _items = items.ToList(); }
        public IEnumerator<FamilyParameter> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class FamilyTypeSet : IEnumerable<FamilyType>
    {
        private readonly List<FamilyType> _items;
        internal FamilyTypeSet(IEnumerable<FamilyType> items) { _items = items.ToList(); }
        public IEnumerator<FamilyType> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// The parameters and types of a family document. Edits need an open transaction; values are
    /// set on the current type. Formulas are kept as text: the stand-in does not evaluate them.
    /// </summary>
    public partial class FamilyManager
    {
        private readonly Document _doc;
        private readonly List<FamilyParameter> _parameters = new List<FamilyParameter>();
        private readonly List<FamilyType> _types = new List<FamilyType>();
        private FamilyType _currentType;

        internal FamilyManager(Document doc) { _doc = doc; }

        public FamilyParameterSet Parameters => new FamilyParameterSet(_parameters);
        public FamilyTypeSet Types => new FamilyTypeSet(_types);

        public FamilyType CurrentType
        {
            get => _currentType;
            set
            {
                if (value == null || !_types.Contains(value))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The type is not a type of this family.");
                _currentType = value;
            }
        }

        /// <summary>A new type, holding the current type's values, that becomes current.</summary>
        public FamilyType NewType(string typeName)
        {
            _doc.RequireTransaction();
            if (string.IsNullOrWhiteSpace(typeName) || _types.Any(t => t.Name == typeName))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The type name is empty or already in use: " + typeName);
            var type = new FamilyType(typeName);
            if (_currentType != null)
                foreach (var kv in _currentType.Values) type.Values[kv.Key] = kv.Value;
            _types.Add(type);
            return _currentType = type;
        }

        /// <summary>A family parameter of a spec (a test's way of building a family).</summary>
        public FamilyParameter AddParameter(string parameterName, ForgeTypeId groupTypeId, ForgeTypeId specTypeId, bool isInstance)
        {
            var def = new InternalDefinition { Name = parameterName };
            def.SetDataType(specTypeId);
            return Add(def, groupTypeId, isInstance, FamilyParameter.NewId());
        }

        /// <summary>Adds a shared parameter; throws when the family has its name or GUID.</summary>
        public FamilyParameter AddParameter(ExternalDefinition familyDefinition, ForgeTypeId groupTypeId, bool isInstance)
        {
            if (_parameters.Any(p => p.IsShared && p.GUID == familyDefinition.GUID))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The shared parameter is already in the family.");
            return Add(familyDefinition, groupTypeId, isInstance, FamilyParameter.NewId());
        }

        /// <summary>
        /// Puts a shared parameter in the place of a family parameter, keeping its formula and
        /// values. Throws when the data types differ or another parameter has the new name.
        /// </summary>
        public FamilyParameter ReplaceParameter(FamilyParameter currentParameter, ExternalDefinition familyDefinition, ForgeTypeId groupTypeId, bool isInstance)
        {
            _doc.RequireTransaction();
            int i = _parameters.IndexOf(currentParameter);
            if (i < 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The parameter is not in this family.");
            if (currentParameter.Id.Value < 0 && !currentParameter.IsShared)
                throw new Autodesk.Revit.Exceptions.ArgumentException("A built-in parameter cannot be replaced.");
            if (SpecTypeId.IndexOf(currentParameter.Definition.GetDataType()) != SpecTypeId.IndexOf(familyDefinition.GetDataType()))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The shared parameter's data type differs from the parameter's.");
            if (_parameters.Any(p => p != currentParameter && (p.Definition.Name == familyDefinition.Name || (p.IsShared && p.GUID == familyDefinition.GUID))))
                throw new Autodesk.Revit.Exceptions.ArgumentException("Another parameter has the name or GUID of " + familyDefinition.Name + ".");
            familyDefinition.SetGroupTypeId(groupTypeId);
            var replacement = new FamilyParameter(familyDefinition, isInstance, currentParameter.Id.Value) { Formula = currentParameter.Formula };
            _parameters[i] = replacement;
            foreach (FamilyType t in _types)
                if (t.Values.Remove(currentParameter, out object v)) t.Values[replacement] = v;
            return replacement;
        }

        /// <summary>Sets or (with an empty text) clears a formula.</summary>
        public void SetFormula(FamilyParameter familyParameter, string formula)
        {
            RequireEditable(familyParameter);
            // Any text is stored without parsing in this stub, unlike Revit, which throws on a
            // formula it cannot evaluate.
            familyParameter.Formula = string.IsNullOrEmpty(formula) ? null : formula;
        }

        public void Set(FamilyParameter familyParameter, double value) => SetValue(familyParameter, StorageType.Double, value);
        public void Set(FamilyParameter familyParameter, int value) => SetValue(familyParameter, StorageType.Integer, value);
        public void Set(FamilyParameter familyParameter, string value) => SetValue(familyParameter, StorageType.String, value);

        private void SetValue(FamilyParameter familyParameter, StorageType type, object value)
        {
            // A parameter that has a formula is set like any other in this stub, unlike Revit,
            // which throws when the value is determined by a formula.
            RequireEditable(familyParameter);
            if (familyParameter.StorageType != type)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The parameter's storage type is " + familyParameter.StorageType + ".");
            if (_currentType == null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The family contains no types.");
            _currentType.Values[familyParameter] = value;
        }

        private FamilyParameter Add(Definition def, ForgeTypeId groupTypeId, bool isInstance, long id)
        {
            _doc.RequireTransaction();
            if (_parameters.Any(p => p.Definition.Name == def.Name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The family already has a parameter named " + def.Name + ".");
            def.SetGroupTypeId(groupTypeId);
            var parameter = new FamilyParameter(def, isInstance, id);
            _parameters.Add(parameter);
            return parameter;
        }

        private void RequireEditable(FamilyParameter familyParameter)
        {
            _doc.RequireTransaction();
            if (!_parameters.Contains(familyParameter))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The parameter is not in this family.");
            if (familyParameter.IsReadOnly)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter is read-only.");
        }
    }

    public partial class Document
    {
        private FamilyManager _familyManager;
        /// <summary>The family editor's manager; null for a project document.</summary>
        public FamilyManager FamilyManager => IsFamilyDocument ? _familyManager ??= new FamilyManager(this) : null;
    }
}
