// Stand-in for the Revit API (Autodesk.Revit.DB shared parameters and bindings), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB
{
    public static partial class SpecTypeId
    {
        public static ForgeTypeId Length { get; } = new ForgeTypeId("autodesk.spec.aec:length-2.0.0");

        public static partial class String
        {
            public static ForgeTypeId Text { get; } = new ForgeTypeId("autodesk.spec:spec.string-2.0.0");
        }
    }

    public static partial class GroupTypeId
    {
        public static ForgeTypeId Data { get; } = new ForgeTypeId("autodesk.parameter.group:data-1.0.0");
    }

    public partial class Definition
    {
        private ForgeTypeId _dataType = new ForgeTypeId();
        public ForgeTypeId GetDataType() => _dataType;
        public void SetDataType(ForgeTypeId dataType) => _dataType = dataType ?? new ForgeTypeId();
    }

    public partial class InternalDefinition
    {
        public ElementId Id { get; set; } = ElementId.InvalidElementId;
    }

    public partial class ExternalDefinitionCreationOptions
    {
        public ExternalDefinitionCreationOptions(string name, ForgeTypeId dataType) { Name = name; DataType = dataType; }
        public string Name { get; }
        public ForgeTypeId DataType { get; }
        public string Description { get; set; } = string.Empty;
        public bool Visible { get; set; } = true;
        public bool UserModifiable { get; set; } = true;
        public Guid GUID { get; set; } = Guid.Empty;
    }

    public partial class Definitions : IEnumerable<Definition>
    {
        private readonly List<Definition> _items = new List<Definition>();
        public int Size => _items.Count;
        public Definition get_Item(string name) => _items.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.Ordinal));

        public Definition Create(ExternalDefinitionCreationOptions options)
        {
            if (get_Item(options.Name) != null) throw new Autodesk.Revit.Exceptions.ArgumentException("A definition with this name already exists.");
            var definition = new ExternalDefinition { Name = options.Name, GUID = options.GUID == Guid.Empty ? Guid.NewGuid() : options.GUID };
            definition.SetDataType(options.DataType);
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

    public partial class DefinitionGroups : IEnumerable<DefinitionGroup>
    {
        private readonly List<DefinitionGroup> _items = new List<DefinitionGroup>();
        public int Size => _items.Count;
        public DefinitionGroup get_Item(string name) => _items.FirstOrDefault(g => string.Equals(g.Name, name, StringComparison.Ordinal));

        public DefinitionGroup Create(string name)
        {
            if (get_Item(name) != null) throw new Autodesk.Revit.Exceptions.ArgumentException("A group with this name already exists.");
            var group = new DefinitionGroup(name);
            _items.Add(group);
            return group;
        }

        public IEnumerator<DefinitionGroup> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The groups and definitions of a shared parameter file, kept in memory per file name.</summary>
    public partial class DefinitionFile
    {
        internal DefinitionFile(string filename) { Filename = filename; }
        public string Filename { get; }
        public DefinitionGroups Groups { get; } = new DefinitionGroups();
    }

    public partial class CategorySet : IEnumerable
    {
        private readonly List<Category> _items = new List<Category>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public bool Insert(Category category)
        {
            if (category == null || _items.Any(c => c.Id == category.Id)) return false;
            _items.Add(category);
            return true;
        }
        public bool Contains(Category category) => category != null && _items.Any(c => c.Id == category.Id);
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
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

    public partial class DefinitionBindingMapIterator
    {
        private readonly List<KeyValuePair<Definition, Binding>> _items;
        private int _index = -1;
        internal DefinitionBindingMapIterator(IEnumerable<KeyValuePair<Definition, Binding>> items) { _items = items.ToList(); }
        public void Reset() => _index = -1;
        public bool MoveNext() => ++_index < _items.Count;
        public Definition Key => _items[_index].Key;
        public object Current => _items[_index].Value;
    }

    /// <summary>The project's parameter bindings.</summary>
    public partial class BindingMap
    {
        private readonly List<KeyValuePair<Definition, Binding>> _items = new List<KeyValuePair<Definition, Binding>>();
        private readonly Document _document;
        internal BindingMap(Document document) { _document = document; }

        public int Size => _items.Count;
        public bool Contains(Definition definition) => _items.Any(i => i.Key.Name == definition?.Name);
        public Binding get_Item(Definition definition) => _items.FirstOrDefault(i => i.Key.Name == definition?.Name).Value;

        public bool Insert(Definition key, Binding item, ForgeTypeId groupTypeId)
        {
            _document.RequireTransaction();
            if (key == null || item == null || Contains(key)) return false;
            var bound = key as InternalDefinition ?? new InternalDefinition { Name = key.Name, Id = new ElementId(_document.NextParameterElementId()) };
            bound.SetGroupTypeId(groupTypeId);
            bound.SetDataType(key.GetDataType());
            if (key is ExternalDefinition external)
                _document.AddUnchecked(new SharedParameterElement { Name = key.Name, GuidValue = external.GUID, Definition = bound });
            _items.Add(new KeyValuePair<Definition, Binding>(bound, item));
            return true;
        }

        public bool ReInsert(Definition key, Binding item, ForgeTypeId groupTypeId)
        {
            _document.RequireTransaction();
            int i = _items.FindIndex(x => x.Key.Name == key?.Name);
            if (i < 0 || item == null) return false;
            key.SetGroupTypeId(groupTypeId);
            _items[i] = new KeyValuePair<Definition, Binding>(_items[i].Key, item);
            return true;
        }

        public DefinitionBindingMapIterator ForwardIterator() => new DefinitionBindingMapIterator(_items);
    }

    /// <summary>A shared parameter bound in the project.</summary>
    public partial class SharedParameterElement : Element
    {
        internal Guid GuidValue { get; set; }
        internal InternalDefinition Definition { get; set; }
        public InternalDefinition GetDefinition() => Definition;

        public static SharedParameterElement Lookup(Document document, Guid guid) =>
            new FilteredElementCollector(document).OfClass(typeof(SharedParameterElement)).Cast<SharedParameterElement>().FirstOrDefault(p => p.GuidValue == guid);
    }

    public partial class Category
    {
        public bool AllowsBoundParameters => CategoryType == CategoryType.Model || CategoryType == CategoryType.Annotation;
    }

    public partial class Document
    {
        private BindingMap _bindings;
        private long _nextParameterElementId = 900000;
        public BindingMap ParameterBindings => _bindings ??= new BindingMap(this);
        internal long NextParameterElementId() => _nextParameterElementId++;
    }
}

namespace Autodesk.Revit.Creation
{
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
        private static readonly Dictionary<string, DefinitionFile> _files = new Dictionary<string, DefinitionFile>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The active shared parameter file's path.</summary>
        public string SharedParametersFilename { get; set; } = string.Empty;

        public Autodesk.Revit.Creation.Application Create { get; } = new Autodesk.Revit.Creation.Application();

        /// <summary>
        /// The active shared parameter file; null when none is set or it does not exist. The
        /// stand-in keeps its groups and definitions in memory, per file name, and does not read
        /// or write the file's text.
        /// </summary>
        public DefinitionFile OpenSharedParameterFile()
        {
            if (string.IsNullOrWhiteSpace(SharedParametersFilename) || !System.IO.File.Exists(SharedParametersFilename)) return null;
            lock (_files)
            {
                if (!_files.TryGetValue(SharedParametersFilename, out DefinitionFile file))
                    _files[SharedParametersFilename] = file = new DefinitionFile(SharedParametersFilename);
                return file;
            }
        }
    }
}
