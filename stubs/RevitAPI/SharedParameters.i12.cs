// Stand-in for the Revit API (Autodesk.Revit.DB shared parameters and bindings), written for FenbeVel from its call sites; not Autodesk's code.
// The shared parameter file is a plain text file of the stand-in's own making: "GROUP<TAB>name" lines and
// "PARAM<TAB>guid<TAB>name<TAB>data type<TAB>group<TAB>visible<TAB>description<TAB>user modifiable" lines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.ApplicationServices
{
    using Autodesk.Revit.DB;

    public partial class Application
    {
        private Autodesk.Revit.Creation.Application _create;

        /// <summary>Path of the active shared parameter file; empty when none is set.</summary>
        public string SharedParametersFilename { get; set; } = string.Empty;

        public Autodesk.Revit.Creation.Application Create => _create ??= new Autodesk.Revit.Creation.Application();

        /// <summary>The active shared parameter file; null when none is set or it does not exist.</summary>
        public DefinitionFile OpenSharedParameterFile() =>
            string.IsNullOrWhiteSpace(SharedParametersFilename) || !File.Exists(SharedParametersFilename)
                ? null
                : DefinitionFile.Read(SharedParametersFilename);
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public partial class Application
    {
        public CategorySet NewCategorySet() => new CategorySet();
        public InstanceBinding NewInstanceBinding(CategorySet categorySet) => new InstanceBinding { Categories = categorySet };
        public TypeBinding NewTypeBinding(CategorySet categorySet) => new TypeBinding { Categories = categorySet };
    }
}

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

    public partial class Category
    {
        /// <summary>Model categories take project and shared parameters.</summary>
        public bool AllowsBoundParameters => CategoryType == CategoryType.Model;
    }

    public partial class InternalDefinition
    {
        /// <summary>The parameter element behind a project or shared parameter.</summary>
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
    }

    public partial class ExternalDefinition
    {
        public string Description { get; set; } = string.Empty;
        public bool Visible { get; set; } = true;
        public bool UserModifiable { get; set; } = true;
        internal ForgeTypeId DataType { get; set; } = new ForgeTypeId();
    }

    public partial class ExternalDefinitionCreationOptions
    {
        public ExternalDefinitionCreationOptions(string name, ForgeTypeId dataType) { Name = name; DataType = dataType; }
        public string Name { get; set; }
        public ForgeTypeId DataType { get; set; }
        public string Description { get; set; } = string.Empty;
        public bool Visible { get; set; } = true;
        public bool UserModifiable { get; set; } = true;
        /// <summary>The definition's GUID; a new one when left empty.</summary>
        public Guid GUID { get; set; } = Guid.Empty;
    }

    /// <summary>A shared parameter file: groups of definitions, saved back on every change.</summary>
    public partial class DefinitionFile
    {
        private DefinitionFile(string filename) { Filename = filename; Groups = new DefinitionGroups(this); }

        internal string Filename { get; }
        public DefinitionGroups Groups { get; }

        internal static DefinitionFile Read(string filename)
        {
            var file = new DefinitionFile(filename);
            foreach (string line in File.ReadAllLines(filename))
            {
                string[] f = line.Split('\t');
                if (f[0] == "GROUP" && f.Length >= 2) file.Groups.Add(f[1]);
                else if (f[0] == "PARAM" && f.Length >= 8)
                    (file.Groups.get_Item(f[4]) ?? file.Groups.Add(f[4])).Definitions.Add(new ExternalDefinition
                    {
                        GUID = Guid.Parse(f[1]),
                        Name = f[2],
                        DataType = new ForgeTypeId(f[3]),
                        Visible = f[5] == "1",
                        Description = f[6],
                        UserModifiable = f[7] == "1",
                    });
            }
            return file;
        }

        internal void Save()
        {
            var lines = new List<string>();
            foreach (DefinitionGroup g in Groups)
            {
                lines.Add("GROUP\t" + g.Name);
                foreach (ExternalDefinition d in g.Definitions.OfType<ExternalDefinition>())
                    lines.Add(string.Join("\t", "PARAM", d.GUID.ToString("D"), d.Name, d.DataType.TypeId, g.Name,
                        d.Visible ? "1" : "0", (d.Description ?? string.Empty).Replace('\t', ' ').Replace('\n', ' '), d.UserModifiable ? "1" : "0"));
            }
            File.WriteAllLines(Filename, lines);
        }
    }

    public partial class DefinitionGroups : IEnumerable<DefinitionGroup>
    {
        private readonly DefinitionFile _file;
        private readonly List<DefinitionGroup> _items = new List<DefinitionGroup>();
        internal DefinitionGroups(DefinitionFile file) { _file = file; }

        public DefinitionGroup get_Item(string name) => _items.FirstOrDefault(g => g.Name == name);

        public DefinitionGroup Create(string name)
        {
            if (get_Item(name) != null) throw new Autodesk.Revit.Exceptions.ArgumentException("The group \"" + name + "\" already exists.");
            DefinitionGroup group = Add(name);
            _file.Save();
            return group;
        }

        internal DefinitionGroup Add(string name)
        {
            var group = new DefinitionGroup(_file, name);
            _items.Add(group);
            return group;
        }

        public IEnumerator<DefinitionGroup> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class DefinitionGroup
    {
        internal DefinitionGroup(DefinitionFile file, string name) { Name = name; Definitions = new Definitions(file); }
        public string Name { get; }
        public Definitions Definitions { get; }
    }

    public partial class Definitions : IEnumerable<Definition>
    {
        private readonly DefinitionFile _file;
        private readonly List<Definition> _items = new List<Definition>();
        internal Definitions(DefinitionFile file) { _file = file; }

        public Definition get_Item(string name) => _items.FirstOrDefault(d => d.Name == name);

        public Definition Create(ExternalDefinitionCreationOptions options)
        {
            if (get_Item(options.Name) != null)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The definition \"" + options.Name + "\" already exists in the group.");
            var definition = new ExternalDefinition
            {
                Name = options.Name,
                GUID = options.GUID == Guid.Empty ? Guid.NewGuid() : options.GUID,
                DataType = options.DataType ?? new ForgeTypeId(),
                Description = options.Description ?? string.Empty,
                Visible = options.Visible,
                UserModifiable = options.UserModifiable,
            };
            Add(definition);
            _file.Save();
            return definition;
        }

        internal void Add(ExternalDefinition definition) => _items.Add(definition);

        public IEnumerator<Definition> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class InstanceBinding : ElementBinding { }
    public partial class TypeBinding : ElementBinding { }

    public partial class ParameterElement : Element
    {
        internal InternalDefinition Definition { get; set; }
        public InternalDefinition GetDefinition() => Definition;
    }

    /// <summary>The project's record of a shared parameter, found by its GUID.</summary>
    public partial class SharedParameterElement : ParameterElement
    {
        public Guid GuidValue { get; internal set; }

        public static SharedParameterElement Lookup(Document document, Guid guid) =>
            document.Elements.OfType<SharedParameterElement>().FirstOrDefault(e => e.GuidValue == guid);
    }

    public partial class Parameter
    {
        internal void BindTo(ElementId parameterElementId) => Id = parameterElementId;
    }

    public partial class BindingMap
    {
        private Document _document;

        /// <summary>
        /// Binds a definition to categories: a shared definition gets its SharedParameterElement,
        /// and every element of the categories (instances or types) gets the parameter.
        /// </summary>
        public bool Insert(Definition key, Binding item, ForgeTypeId groupTypeId)
        {
            Document doc = RequireDocument();
            if (!(item is ElementBinding binding) || Find(key) != null) return false;
            InternalDefinition bound = BoundDefinition(doc, key);
            bound.SetGroupTypeId(groupTypeId);
            _items.Add(new KeyValuePair<Definition, Binding>(bound, binding));
            foreach (Element e in doc.Elements.ToList()) Apply(e, bound, binding);
            return true;
        }

        public bool ReInsert(Definition key, Binding item, ForgeTypeId groupTypeId)
        {
            Document doc = RequireDocument();
            int index = _items.FindIndex(p => p.Key == Find(key));
            if (index < 0 || !(item is ElementBinding binding)) return false;
            var bound = (InternalDefinition)_items[index].Key;
            bound.SetGroupTypeId(groupTypeId);
            _items[index] = new KeyValuePair<Definition, Binding>(bound, binding);
            foreach (Element e in doc.Elements.ToList()) Apply(e, bound, binding);
            return true;
        }

        internal void Attach(Document document) => _document ??= document;

        /// <summary>Gives a new element the parameters bound to its category.</summary>
        internal void ApplyTo(Element element)
        {
            foreach (var pair in _items) Apply(element, (InternalDefinition)pair.Key, (ElementBinding)pair.Value);
        }

        private Document RequireDocument()
        {
            if (_document == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The binding map has no document.");
            _document.RequireTransaction();
            return _document;
        }

        private Definition Find(Definition key)
        {
            Guid guid = (key as ExternalDefinition)?.GUID ?? Guid.Empty;
            return _items.Select(p => p.Key).FirstOrDefault(d => d == key
                || (guid != Guid.Empty && (_document?.GetElement(((InternalDefinition)d).Id) as SharedParameterElement)?.GuidValue == guid));
        }

        private static InternalDefinition BoundDefinition(Document doc, Definition key)
        {
            if (key is InternalDefinition internalDefinition) return internalDefinition;
            var external = (ExternalDefinition)key;
            SharedParameterElement spe = SharedParameterElement.Lookup(doc, external.GUID);
            if (spe == null)
            {
                spe = doc.Add(new SharedParameterElement { Name = external.Name, GuidValue = external.GUID });
                spe.Definition = new InternalDefinition { Name = external.Name, Id = spe.Id };
            }
            spe.BoundExternal = external;
            return spe.Definition;
        }

        private void Apply(Element e, InternalDefinition bound, ElementBinding binding)
        {
            bool wanted = binding is TypeBinding ? e is ElementType : !(e is ElementType);
            if (!wanted || e.Category == null || !binding.Categories.Any(c => c.Id == e.Category.Id)) return;
            if (e.Parameters.Any(p => p.Id == bound.Id)) return;
            var spe = _document.GetElement(bound.Id) as SharedParameterElement;
            Definition definition = (Definition)spe?.BoundExternal ?? bound;
            ForgeTypeId type = spe?.BoundExternal?.DataType;
            StorageType storage = type == SpecTypeId.String.Text || type == null ? StorageType.String : StorageType.Double;
            e.AddParameter(definition, storage).BindTo(bound.Id);
        }
    }

    public partial class SharedParameterElement
    {
        internal ExternalDefinition BoundExternal { get; set; }
    }

    public partial class Document
    {
        public Document() { ParameterBindings.Attach(this); }

        /// <summary>Gives an element created through the API the parameters bound to its category.</summary>
        internal void ApplyBindings(Element element) => ParameterBindings.ApplyTo(element);
    }
}
