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
        public static partial class String
        {
        }
    }

    public static partial class GroupTypeId
    {
    }

    public partial class Definition
    {
    }

    public partial class InternalDefinition
    {
    }

    public partial class ExternalDefinitionCreationOptions
    {
        public ForgeTypeId DataType { get; }
    }

    public partial class Definitions : IEnumerable<Definition>
    {
        public int Size => _items.Count;
    }

    public partial class DefinitionGroup
    {
        internal DefinitionGroup(string name) { Name = name; }
    }

    public partial class DefinitionGroups : IEnumerable<DefinitionGroup>
    {
        private readonly List<DefinitionGroup> _items = new List<DefinitionGroup>();
        public int Size => _items.Count;
    }

    /// <summary>The groups and definitions of a shared parameter file, kept in memory per file name.</summary>
    public partial class DefinitionFile
    {
    }

    public partial class CategorySet : IEnumerable
    {
    }

    public abstract partial class Binding { }

    public abstract partial class ElementBinding : Binding
    {
    }

    public partial class InstanceBinding : ElementBinding
    {
    }

    public partial class TypeBinding : ElementBinding
    {
    }

    /// <summary>The project's parameter bindings.</summary>
    public partial class BindingMap
    {
        public int Size => _items.Count;
        public bool Contains(Definition definition) => _items.Any(i => i.Key.Name == definition?.Name);
        public Binding get_Item(Definition definition) => _items.FirstOrDefault(i => i.Key.Name == definition?.Name).Binding;
    }

    /// <summary>A shared parameter bound in the project.</summary>
    public partial class SharedParameterElement
    {
    }

    public partial class Category
    {
    }

    public partial class Document
    {
        private long _nextParameterElementId = 900000;
        internal long NextParameterElementId() => _nextParameterElementId++;
    }
}

namespace Autodesk.Revit.Creation
{
    public partial class Application
    {
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        private static readonly Dictionary<string, DefinitionFile> _files = new Dictionary<string, DefinitionFile>(StringComparer.OrdinalIgnoreCase);
    }
}
