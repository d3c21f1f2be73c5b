// Stand-in for the Revit API (shared parameter files, parameter bindings, Autodesk.Revit.Creation.Application), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Autodesk.Revit.DB
{
    public static partial class SpecTypeId
    {
        public static partial class String
        {
            public static ForgeTypeId Text { get; } = new ForgeTypeId("autodesk.spec.string:text-1.0.0");
        }
    }

    public static partial class GroupTypeId
    {
        public static ForgeTypeId Data { get; } = new ForgeTypeId("autodesk.parameter.group:data-1.0.0");
    }

    public static partial class LabelUtils
    {
        /// <summary>The user-visible name of a spec: the last segment of its id, title-cased.</summary>
        public static string GetLabelForSpec(ForgeTypeId specTypeId) => GetLabelForGroup(specTypeId);
    }

    public partial class CategorySet : IEnumerable<Category>
    {
        private readonly List<Category> _items = new List<Category>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public bool Contains(Category category) => _items.Any(c => c.Id == category?.Id);
        public bool Insert(Category category) { if (category == null || Contains(category)) return false; _items.Add(category); return true; }
        public IEnumerator<Category> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract partial class Binding { }

    /// <summary>Binds a parameter to the elements of some categories.</summary>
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

    /// <summary>The project's parameter bindings: one binding per definition, keyed by its name.</summary>
    public partial class BindingMap
    {
        private readonly List<KeyValuePair<Definition, Binding>> _entries = new List<KeyValuePair<Definition, Binding>>();

        public int Size => _entries.Count;

        /// <summary>False when a definition of that name is already bound.</summary>
        public bool Insert(Definition key, Binding item, ForgeTypeId parameterGroup)
        {
            if (key == null || item == null || IndexOf(key) >= 0) return false;
            key.SetGroupTypeId(parameterGroup);
            _entries.Add(new KeyValuePair<Definition, Binding>(key, item));
            return true;
        }

        /// <summary>Replaces the binding of a bound definition; false when it is not bound.</summary>
        public bool ReInsert(Definition key, Binding item, ForgeTypeId parameterGroup)
        {
            int index = IndexOf(key);
            if (index < 0 || item == null) return false;
            key.SetGroupTypeId(parameterGroup);
            _entries[index] = new KeyValuePair<Definition, Binding>(_entries[index].Key, item);
            return true;
        }

        public DefinitionBindingMapIterator ForwardIterator() => new DefinitionBindingMapIterator(_entries.ToList());

        private int IndexOf(Definition key) =>
            key == null ? -1 : _entries.FindIndex(e => string.Equals(e.Key.Name, key.Name, StringComparison.OrdinalIgnoreCase));
    }

    public partial class DefinitionBindingMapIterator
    {
        private readonly List<KeyValuePair<Definition, Binding>> _entries;
        private int _index = -1;

        internal DefinitionBindingMapIterator(List<KeyValuePair<Definition, Binding>> entries) { _entries = entries; }

        public void Reset() => _index = -1;
        public bool MoveNext() => ++_index < _entries.Count;
        public Definition Key => _entries[_index].Key;
        public Binding Current => _entries[_index].Value;
    }

    /// <summary>A shared parameter held by the project.</summary>
    public partial class SharedParameterElement : Element
    {
        private InternalDefinition _definition = null;

        public Guid GuidValue { get; internal set; }
        public InternalDefinition GetDefinition() => _definition;

        public static SharedParameterElement Lookup(Document document, Guid guid) =>
            document.Elements.OfType<SharedParameterElement>().FirstOrDefault(e => e.GuidValue == guid);
    }

    public partial class ExternalDefinitionCreationOptions
    {
        public ExternalDefinitionCreationOptions(string name, ForgeTypeId dataType) { Name = name; Type = dataType; }
        public string Name { get; set; }
        public ForgeTypeId Type { get; set; }
        public string Description { get; set; } = string.Empty;
        public bool Visible { get; set; } = true;
        public bool UserModifiable { get; set; } = true;
    }

    /// <summary>The definitions of one group of a shared parameter file; null for a missing name.</summary>
    public partial class Definitions : IEnumerable<Definition>
    {
        private readonly List<Definition> _items = new List<Definition>();

        [IndexerName("ItemByName")]
        public Definition this[string name] => get_Item(name);
        public Definition get_Item(string name) => _items.FirstOrDefault(d => d.Name == name);

        public Definition Create(ExternalDefinitionCreationOptions options)
        {
            if (get_Item(options.Name) != null)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The definition \"" + options.Name + "\" already exists in the group.");
            var definition = new ExternalDefinition { Name = options.Name, GUID = Guid.NewGuid() };
            _items.Add(definition);
            return definition;
        }

        public IEnumerator<Definition> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class DefinitionGroup
    {
        internal DefinitionGroup(string name) { Name = name; }
        public string Name { get; }
        public Definitions Definitions { get; } = new Definitions();
    }

    /// <summary>The groups of a shared parameter file; null for a missing name.</summary>
    public partial class DefinitionGroups : IEnumerable<DefinitionGroup>
    {
        private readonly List<DefinitionGroup> _items = new List<DefinitionGroup>();

        [IndexerName("ItemByName")]
        public DefinitionGroup this[string name] => get_Item(name);
        public DefinitionGroup get_Item(string name) => _items.FirstOrDefault(g => g.Name == name);

        public DefinitionGroup Create(string name)
        {
            if (get_Item(name) != null)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The group \"" + name + "\" already exists.");
            var group = new DefinitionGroup(name);
            _items.Add(group);
            return group;
        }

        public IEnumerator<DefinitionGroup> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class DefinitionFile
    {
        public DefinitionGroups Groups { get; } = new DefinitionGroups();
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        public Autodesk.Revit.Creation.Application Create { get; } = new Autodesk.Revit.Creation.Application();

        /// <summary>The path of the shared parameter file the session uses.</summary>
        public string SharedParametersFilename { get; set; } = string.Empty;

        /// <summary>Curves shorter than this (feet) cannot be created.</summary>
        public double ShortCurveTolerance => 1.0 / 384;

        /// <summary>Reading Revit's shared parameter file format is left to Revit.</summary>
        public Autodesk.Revit.DB.DefinitionFile OpenSharedParameterFile() =>
            throw new NotSupportedException("Application.OpenSharedParameterFile");
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    /// <summary>Creates the session's value objects.</summary>
    public partial class Application
    {
        public CategorySet NewCategorySet() => new CategorySet();
        public InstanceBinding NewInstanceBinding(CategorySet categorySet) => new InstanceBinding(categorySet);
        public TypeBinding NewTypeBinding(CategorySet categorySet) => new TypeBinding(categorySet);
    }
}
