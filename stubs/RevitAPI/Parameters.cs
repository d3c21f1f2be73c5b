// Stand-in for the Revit API (Autodesk.Revit.DB parameters), written for FenbeVel from its call sites; not Autodesk's code.
using System;

namespace Autodesk.Revit.DB
{
    public enum StorageType { None = 0, Integer = 1, Double = 2, String = 3, ElementId = 4 }

    /// <summary>An identifier of a unit, spec or parameter group, such as "autodesk.parameter.group:data-1.0.0".</summary>
    public partial class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId() : this(string.Empty) { }
        public ForgeTypeId(string typeId) { TypeId = typeId ?? string.Empty; }

        public string TypeId { get; }
        public bool Empty() => TypeId.Length == 0;
        public bool Equals(ForgeTypeId other) => other is not null && other.TypeId == TypeId;
        public override bool Equals(object obj) => Equals(obj as ForgeTypeId);
        public override int GetHashCode() => TypeId.GetHashCode();
        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
        public override string ToString() => TypeId;
    }

    public abstract partial class Definition
    {
        public string Name { get; set; }
        private ForgeTypeId _group = new ForgeTypeId();
        public ForgeTypeId GetGroupTypeId() => _group;
        public void SetGroupTypeId(ForgeTypeId group) => _group = group ?? new ForgeTypeId();
    }

    /// <summary>A definition held by the project or built in.</summary>
    public partial class InternalDefinition : Definition
    {
        public BuiltInParameter BuiltInParameter { get; set; } = BuiltInParameter.INVALID;
    }

    /// <summary>A definition read from a shared parameter file.</summary>
    public partial class ExternalDefinition : Definition
    {
        public Guid GUID { get; set; }
    }

    public static partial class LabelUtils
    {
        /// <summary>The user-visible name of a parameter group: the last segment of its id, title-cased.</summary>
        public static string GetLabelForGroup(ForgeTypeId groupTypeId)
        {
            // The label is built from the id's own text here:
            // "autodesk.parameter.group:data-1.0.0" keeps "data-1.0.0" after the last colon, cuts
            // it at the dash to "data" and gives "Data"; Revit instead returns the localized name
            // it holds for the group.
            string id = groupTypeId?.TypeId ?? string.Empty;
            int colon = id.LastIndexOf(':');
            string name = colon >= 0 ? id.Substring(colon + 1) : id;
            int dash = name.IndexOf('-');
            if (dash >= 0) name = name.Substring(0, dash);
            return name.Length == 0 ? "Other" : char.ToUpperInvariant(name[0]) + name.Substring(1);
        }
    }

    /// <summary>A value on an element, stored as one of the four storage types.</summary>
    public partial class Parameter
    {
        private static long _nextId = 500000;
        private object _value;
        private readonly ForgeTypeId _unitTypeId;

        public Parameter(Element element, Definition definition, StorageType storageType, ForgeTypeId unitTypeId = null)
        {
            Element = element;
            Definition = definition;
            StorageType = storageType;
            _unitTypeId = unitTypeId;
            BuiltInParameter bip = (definition as InternalDefinition)?.BuiltInParameter ?? BuiltInParameter.INVALID;
            Id = new ElementId(bip != BuiltInParameter.INVALID ? (long)bip : System.Threading.Interlocked.Increment(ref _nextId));
        }

        /// <summary>Built-in parameters carry their enum value as id; others a parameter element id.</summary>
        public ElementId Id { get; private set; }
        public Element Element { get; }
        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public bool IsReadOnly { get; set; }
        public bool IsShared => Definition is ExternalDefinition;
        public bool HasValue => _value != null;
        public Guid GUID => (Definition as ExternalDefinition)?.GUID ?? Guid.Empty;

        public string AsString() => StorageType == StorageType.String ? (string)_value : null;
        public int AsInteger() => StorageType == StorageType.Integer && _value != null ? (int)_value : 0;
        public double AsDouble() => StorageType == StorageType.Double && _value != null ? (double)_value : 0;
        public ElementId AsElementId() => StorageType == StorageType.ElementId ? (ElementId)_value ?? ElementId.InvalidElementId : ElementId.InvalidElementId;

        public string AsValueString()
        {
            switch (StorageType)
            {
                // Prints the stored internal value with at most three decimals and no unit
                // conversion or symbol, so 3.28084 gives "3.281"; Revit formats the value in the
                // document's display units.
                case StorageType.Double: return _value == null ? null : ((double)_value).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
                case StorageType.Integer: return _value?.ToString();
                case StorageType.ElementId: return (Element?.Document?.GetElement(AsElementId()))?.Name;
                default: return AsString();
            }
        }

        /// <summary>The display unit of a measurable value; throws for a parameter that has none.</summary>
        public ForgeTypeId GetUnitTypeId() =>
            _unitTypeId ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter has no unit.");

        internal Parameter CopyTo(Element owner) =>
            new Parameter(owner, Definition, StorageType, _unitTypeId) { Id = Id, IsReadOnly = IsReadOnly, _value = _value };

        public bool Set(string value) => SetValue(StorageType.String, value);
        public bool Set(int value) => SetValue(StorageType.Integer, value);
        public bool Set(double value) => SetValue(StorageType.Double, value);
        public bool Set(ElementId value) => SetValue(StorageType.ElementId, value);

        private bool SetValue(StorageType type, object value)
        {
            if (IsReadOnly)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter is read-only.");
            if (type != StorageType)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter's storage type is " + StorageType + ".");
            Element?.Document?.RequireTransaction();
            _value = value;
            return true;
        }
    }
}
