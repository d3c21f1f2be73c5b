// Stand-in for the Revit API (Autodesk.Revit.DB project parameter bindings and categories), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Category
    {
        private bool? _allowsBoundParameters;

        /// <summary>Model categories take project parameters unless a test says otherwise.</summary>
        public bool AllowsBoundParameters
        {
            get => _allowsBoundParameters ?? CategoryType == CategoryType.Model;
            set => _allowsBoundParameters = value;
        }
    }

    public partial class CategorySet : IEnumerable<Category>
    {
        private readonly List<Category> _items = new List<Category>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public bool Contains(Category category) => _items.Any(c => c.Id == category?.Id);

        public bool Insert(Category category)
        {
            if (category == null || Contains(category)) return false;
            _items.Add(category);
            return true;
        }

        public IEnumerator<Category> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The categories of a document: every built-in category the stand-in knows.</summary>
    public partial class Categories : IEnumerable<Category>
    {
        private readonly Document _doc;
        internal Categories(Document doc) { _doc = doc; }

        public IEnumerator<Category> GetEnumerator() =>
            Enum.GetValues(typeof(BuiltInCategory)).Cast<BuiltInCategory>().Distinct()
                .Where(b => b != BuiltInCategory.INVALID)
                .Select(b => Category.GetCategory(_doc, b)).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class Settings
    {
        internal Settings(Document doc) { Categories = new Categories(doc); }
        public Categories Categories { get; }
    }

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

    public partial class ParameterElement : Element
    {
        internal InternalDefinition Definition { get; set; }
        public InternalDefinition GetDefinition() => Definition;
    }

    /// <summary>The project element of a shared parameter, made when it is first bound.</summary>
    public partial class SharedParameterElement : ParameterElement
    {
        public Guid GuidValue { get; internal set; }

        public static SharedParameterElement Lookup(Document document, Guid guid) =>
            document.Elements.OfType<SharedParameterElement>().FirstOrDefault(e => e.GuidValue == guid);
    }

    /// <summary>
    /// The project parameters of a document: definition → binding. Binding an external
    /// definition makes a SharedParameterElement whose internal definition is the map's key, and
    /// gives the parameter to the elements of the bound categories (instances or types).
    /// </summary>
    public partial class BindingMap
    {
        private readonly Document _doc;
        private readonly List<(Definition Key, ElementBinding Binding)> _items = new List<(Definition, ElementBinding)>();

        internal BindingMap(Document doc) { _doc = doc; }

        public bool Insert(Definition key, Binding item) => Insert(key, item, GroupTypeId.Data);

        /// <summary>False when the definition is already bound.</summary>
        public bool Insert(Definition key, Binding item, ForgeTypeId parameterGroup)
        {
            _doc.RequireTransaction();
            if (key == null || !(item is ElementBinding binding))
                throw new Autodesk.Revit.Exceptions.ArgumentException("A definition and an element binding are needed.");
            if (IndexOf(key) >= 0) return false;

            Definition mapKey = key;
            if (key is ExternalDefinition external)
            {
                var internalDef = new InternalDefinition { Name = external.Name };
                internalDef.SetDataType(external.GetDataType());
                var spe = _doc.Add(new SharedParameterElement { Name = external.Name, GuidValue = external.GUID, Definition = internalDef });
                internalDef.Id = spe.Id;
                mapKey = internalDef;
            }
            mapKey.SetGroupTypeId(parameterGroup);
            _items.Add((mapKey, binding));
            GiveParameters();
            return true;
        }

        /// <summary>Replaces the binding of a bound definition; false when it is not bound.</summary>
        public bool ReInsert(Definition key, Binding item, ForgeTypeId parameterGroup)
        {
            _doc.RequireTransaction();
            int i = IndexOf(key);
            if (i < 0 || !(item is ElementBinding binding)) return false;
            _items[i].Key.SetGroupTypeId(parameterGroup);
            _items[i] = (_items[i].Key, binding);
            GiveParameters();
            return true;
        }

        public bool Remove(Definition key)
        {
            _doc.RequireTransaction();
            int i = IndexOf(key);
            if (i < 0) return false;
            _items.RemoveAt(i);
            return true;
        }

        public DefinitionBindingMapIterator ForwardIterator() => new DefinitionBindingMapIterator(_items.ToList());

        /// <summary>The same definition object, the same parameter element, or the shared parameter of that GUID.</summary>
        private int IndexOf(Definition key)
        {
            for (int i = 0; i < _items.Count; i++)
            {
                Definition k = _items[i].Key;
                if (ReferenceEquals(k, key)) return i;
                if (k is InternalDefinition ki && key is InternalDefinition qi && ki.Id != ElementId.InvalidElementId && ki.Id == qi.Id) return i;
                if (k is InternalDefinition kd && key is ExternalDefinition ext && (_doc.GetElement(kd.Id) as SharedParameterElement)?.GuidValue == ext.GUID) return i;
            }
            return -1;
        }

        /// <summary>Gives the elements of the bound categories the parameters they lack, as new elements get them.</summary>
        private void GiveParameters()
        {
            foreach (Element e in _doc.Elements.ToList()) ApplyTo(e);
        }
    }

    public partial class DefinitionBindingMapIterator
    {
        private readonly List<(Definition Key, ElementBinding Binding)> _items;
        private int _index = -1;

        internal DefinitionBindingMapIterator(List<(Definition, ElementBinding)> items) { _items = items; }

        public Definition Key => _index >= 0 && _index < _items.Count ? _items[_index].Key : null;
        public object Current => _index >= 0 && _index < _items.Count ? _items[_index].Binding : null;
        public bool MoveNext() => ++_index < _items.Count;
        public void Reset() => _index = -1;
    }

    public partial class Document
    {
        private BindingMap _parameterBindings;
        private Settings _settings;
        public BindingMap ParameterBindings => _parameterBindings ??= new BindingMap(this);
        public Settings Settings => _settings ??= new Settings(this);
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    /// <summary>Factory of new API objects (category sets, bindings).</summary>
    public partial class Application
    {
        public CategorySet NewCategorySet() => new CategorySet();
        public InstanceBinding NewInstanceBinding(CategorySet categorySet) => new InstanceBinding(categorySet);
        public TypeBinding NewTypeBinding(CategorySet categorySet) => new TypeBinding(categorySet);
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        /// <summary>Curves shorter than this (feet) cannot be created.</summary>
        public double ShortCurveTolerance => 1.0 / 384;

        private Autodesk.Revit.Creation.Application _create;
        public Autodesk.Revit.Creation.Application Create => _create ??= new Autodesk.Revit.Creation.Application();
    }
}
