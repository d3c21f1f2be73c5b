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

    public abstract partial class Binding { }

    /// <summary>The project's parameter bindings.</summary>
    public partial class BindingMap
    {
        public int Size => _items.Count;
        /// <summary>
        /// Keys match by definition name only in this stub; Revit compares the definitions
        /// themselves.
        /// </summary>
        public bool Contains(Definition definition) => _items.Any(i => i.Key.Name == definition?.Name);
        public Binding get_Item(Definition definition) => _items.FirstOrDefault(i => i.Key.Name == definition?.Name).Binding;
    }

    public partial class Document
    {
        private long _nextParameterElementId = 900000;
        internal long NextParameterElementId() => _nextParameterElementId++;
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        private static readonly Dictionary<string, DefinitionFile> _files = new Dictionary<string, DefinitionFile>(StringComparer.OrdinalIgnoreCase);
    }
}
