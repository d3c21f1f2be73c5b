// Stand-in for the Revit API (Autodesk.Revit.DB document and elements), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class ElementId : IEquatable<ElementId>, IComparable<ElementId>
    {
        public ElementId(long value) { Value = value; }

        public static ElementId InvalidElementId { get; } = new ElementId(-1);
        public long Value { get; }

        public bool Equals(ElementId other) => other is not null && other.Value == Value;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public int CompareTo(ElementId other) => Value.CompareTo(other?.Value ?? long.MinValue);
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
        public static bool operator <(ElementId a, ElementId b) => a.CompareTo(b) < 0;
        public static bool operator >(ElementId a, ElementId b) => a.CompareTo(b) > 0;
        public override string ToString() => Value.ToString();
    }

    /// <summary>An element of an in-memory document.</summary>
    public partial class Element
    {
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public Document Document { get; internal set; }
        public virtual string Name { get; set; } = string.Empty;
        public string UniqueId { get; internal set; } = Guid.NewGuid().ToString();
        public bool IsValidObject => Document != null && Document.GetElement(Id) == this;

        /// <summary>The element's type id; InvalidElementId for types and untyped elements.</summary>
        public ElementId TypeId { get; set; } = ElementId.InvalidElementId;
        public ElementId GetTypeId() => TypeId;
        public Category Category { get; set; }

        /// <summary>
        /// Any id is accepted and stored here, whereas Revit throws if the id is not a valid type
        /// for the element.
        /// </summary>
        public void ChangeTypeId(ElementId typeId)
        {
            Document?.RequireTransaction();
            TypeId = typeId;
        }

        private List<Parameter> _parameters = new List<Parameter>();
        public ParameterSet Parameters => new ParameterSet(_parameters);
        public Parameter LookupParameter(string name) => _parameters.FirstOrDefault(p => p.Definition?.Name == name);
        public Parameter get_Parameter(BuiltInParameter parameterId) =>
            _parameters.FirstOrDefault(p => (p.Definition as InternalDefinition)?.BuiltInParameter == parameterId);

        /// <summary>Gives the element a parameter (the stand-in's way of binding one).</summary>
        public Parameter AddParameter(Definition definition, StorageType storageType, ForgeTypeId unitTypeId = null)
        {
            var parameter = new Parameter(this, definition, storageType, unitTypeId);
            _parameters.Add(parameter);
            return parameter;
        }

        /// <summary>A copy with no id, holding copies of the parameters.</summary>
        internal virtual Element CloneElement()
        {
            var copy = (Element)MemberwiseClone();
            copy.Id = ElementId.InvalidElementId;
            copy.Document = null;
            copy.UniqueId = Guid.NewGuid().ToString();
            copy._parameters = _parameters.Select(p => p.CopyTo(copy)).ToList();
            return copy;
        }
    }

    public partial class ParameterSet : IEnumerable<Parameter>
    {
        private readonly List<Parameter> _items;
        internal ParameterSet(IEnumerable<Parameter> items) { _items = new List<Parameter>(items); }
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public IEnumerator<Parameter> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class ElementSet : IEnumerable<Element>
    {
        private readonly List<Element> _items = new List<Element>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public bool Insert(Element element) { if (_items.Contains(element)) return false; _items.Add(element); return true; }
        public IEnumerator<Element> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A model: a set of elements keyed by id, with the transaction that is open on it.</summary>
    public partial class Document
    {
        private readonly Dictionary<long, Element> _elements = new Dictionary<long, Element>();
        private long _nextId = 100000;

        public Autodesk.Revit.ApplicationServices.Application Application { get; set; } = new Autodesk.Revit.ApplicationServices.Application();
        public string Title { get; set; } = "Project1";
        public string PathName { get; set; } = string.Empty;
        public bool IsFamilyDocument { get; set; }
        public bool IsReadOnly { get; set; }
        public Guid CreationGUID { get; set; } = Guid.NewGuid();
        /// <summary>The view the user works in (set by a test).</summary>
        public View ActiveView { get; set; }

        /// <summary>True while a transaction is open on this document.</summary>
        public bool IsModifiable => OpenTransaction != null;
        internal Transaction OpenTransaction { get; set; }
        internal TransactionGroup OpenGroup { get; set; }

        public Element GetElement(ElementId id) =>
            id != null && _elements.TryGetValue(id.Value, out Element e) ? e : null;

        public Element GetElement(string uniqueId) => _elements.Values.FirstOrDefault(e => e.UniqueId == uniqueId);

        /// <summary>Adds an element to the model and gives it an id (the stand-in's way of creating elements).</summary>
        public T Add<T>(T element) where T : Element
        {
            RequireTransaction();
            return AddUnchecked(element);
        }

        internal T AddUnchecked<T>(T element) where T : Element
        {
            element.Id = new ElementId(_nextId++);
            element.Document = this;
            _elements[element.Id.Value] = element;
            return element;
        }

        public ICollection<ElementId> Delete(ElementId id)
        {
            RequireTransaction();
            var deleted = new List<ElementId>();
            // Here, a null id or an id not in the model returns an empty list, whereas Revit
            // throws. Only elements whose TypeId is a deleted id are removed along with it here,
            // whereas Revit also deletes other dependents, such as elements hosted by it.
            if (id != null && _elements.Remove(id.Value, out Element e))
            {
                e.Document = null;
                deleted.Add(id);
                // Deleting a type deletes its instances, as in Revit.
                foreach (Element dependent in _elements.Values.Where(x => x.TypeId == id).ToList())
                    deleted.AddRange(Delete(dependent.Id));
            }
            return deleted;
        }

        public ICollection<ElementId> Delete(ICollection<ElementId> ids)
        {
            var deleted = new List<ElementId>();
            foreach (ElementId id in ids.ToList()) deleted.AddRange(Delete(id));
            return deleted;
        }

        internal IEnumerable<Element> Elements => _elements.Values;

        internal void RequireTransaction()
        {
            if (!IsModifiable)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("Modification of the document is forbidden: no transaction is open.");
        }
    }
}
