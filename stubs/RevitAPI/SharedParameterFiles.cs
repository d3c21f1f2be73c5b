// Stand-in for the Revit API (Autodesk.Revit.DB shared parameter files and definitions), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Autodesk.Revit.DB
{
    public abstract partial class Definition
    {
        private ForgeTypeId _dataType;
        public ForgeTypeId GetDataType() => _dataType ?? new ForgeTypeId();
        public void SetDataType(ForgeTypeId dataType) => _dataType = dataType;
    }

    public partial class InternalDefinition
    {
        private ElementId _id;

        /// <summary>Built-in parameters carry their enum value; others the id of their parameter element.</summary>
        public ElementId Id
        {
            get => _id ?? (BuiltInParameter != BuiltInParameter.INVALID ? new ElementId((long)BuiltInParameter) : ElementId.InvalidElementId);
            set => _id = value;
        }
    }

    public partial class ExternalDefinition
    {
        public string Description { get; set; } = string.Empty;
        public bool Visible { get; set; } = true;
        public bool UserModifiable { get; set; } = true;
    }

    public partial class ExternalDefinitionCreationOptions
    {
        public ExternalDefinitionCreationOptions(string name, ForgeTypeId dataType) { Name = name; Type = dataType; }

        public string Name { get; set; }
        public ForgeTypeId Type { get; set; }
        /// <summary>Empty: a new GUID is made.</summary>
        public Guid GUID { get; set; }
        public string Description { get; set; } = string.Empty;
        public bool Visible { get; set; } = true;
        public bool UserModifiable { get; set; } = true;
    }

    /// <summary>
    /// A shared parameter text file: tab-separated *META/META, *GROUP/GROUP (id, name) and *PARAM/PARAM
    /// (guid, name, datatype, datacategory, group id, visible, description, usermodifiable,
    /// hidewhennovalue) lines, UTF-16LE or UTF-8. Creating a group or definition writes the file at
    /// once, in its own encoding.
    /// </summary>
    public partial class DefinitionFile
    {
        private readonly List<string> _lines;
        private readonly Encoding _encoding;

        internal DefinitionFile(string path)
        {
            Filename = path;
            byte[] raw = File.ReadAllBytes(path);
            _encoding = DetectEncoding(raw, out int preamble);
            string text = _encoding.GetString(raw, preamble, raw.Length - preamble);
            _lines = text.Replace("\r\n", "\n").Split('\n').ToList();
            if (_lines.Count > 0 && _lines[_lines.Count - 1].Length == 0) _lines.RemoveAt(_lines.Count - 1);
            Groups = new DefinitionGroups(this);

            var byId = new Dictionary<string, DefinitionGroup>();
            foreach (string line in _lines)
            {
                string[] p = line.Split('\t');
                if (p[0] == "GROUP" && p.Length >= 3)
                    byId[p[1]] = Groups.AddLoaded(p[1], p[2]);
            }
            foreach (string line in _lines)
            {
                string[] p = line.Split('\t');
                if (p[0] != "PARAM") continue;
                if (p.Length < 6 || !Guid.TryParse(p[1], out Guid guid) || !byId.TryGetValue(p[5], out DefinitionGroup group))
                    throw new Autodesk.Revit.Exceptions.InvalidOperationException("The shared parameter file is malformed: " + line);
                var def = new ExternalDefinition
                {
                    Name = p[2],
                    GUID = guid,
                    Visible = p.Length <= 6 || p[6] != "0",
                    Description = p.Length > 7 ? p[7] : string.Empty,
                    UserModifiable = p.Length <= 8 || p[8] != "0",
                };
                def.SetDataType(SpecTypeId.FromFileToken(p[3]));
                group.Definitions.AddLoaded(def);
            }
        }

        public string Filename { get; }
        public DefinitionGroups Groups { get; }

        internal string NextGroupId()
        {
            int max = 0;
            foreach (DefinitionGroup g in Groups)
                if (int.TryParse(g.Id, out int n) && n > max) max = n;
            return (max + 1).ToString();
        }

        internal void AppendGroupLine(DefinitionGroup group)
        {
            EnsureHeader();
            Insert("GROUP\t", "*GROUP\t", "GROUP\t" + group.Id + "\t" + group.Name);
        }

        internal void AppendParamLine(ExternalDefinition def, DefinitionGroup group)
        {
            EnsureHeader();
            Insert("PARAM\t", "*PARAM\t", string.Join("\t", "PARAM", def.GUID.ToString(), def.Name, SpecTypeId.ToFileToken(def.GetDataType()),
                "", group.Id, def.Visible ? "1" : "0", def.Description ?? "", def.UserModifiable ? "1" : "0", "0"));
        }

        private void Insert(string kind, string header, string line)
        {
            int at = _lines.FindLastIndex(l => l.StartsWith(kind, StringComparison.Ordinal));
            if (at < 0) at = _lines.FindIndex(l => l.StartsWith(header, StringComparison.Ordinal));
            _lines.Insert(at + 1, line);
            File.WriteAllText(Filename, string.Join("\r\n", _lines) + "\r\n", _encoding);
        }

        private void EnsureHeader()
        {
            if (_lines.Any(l => l.StartsWith("*PARAM\t", StringComparison.Ordinal))) return;
            _lines.Clear();
            _lines.Add("# This is a Revit shared parameter file.");
            _lines.Add("# Do not edit manually.");
            _lines.Add("*META\tVERSION\tMINVERSION");
            _lines.Add("META\t2\t1");
            _lines.Add("*GROUP\tID\tNAME");
            _lines.Add("*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOVALUE");
        }

        /// <summary>UTF-16LE by its mark or by its zero high bytes; else UTF-8 (with or without a mark).</summary>
        private static Encoding DetectEncoding(byte[] raw, out int preamble)
        {
            preamble = 0;
            if (raw.Length >= 2 && raw[0] == 0xFF && raw[1] == 0xFE) { preamble = 2; return new UnicodeEncoding(false, true); }
            if (raw.Length >= 3 && raw[0] == 0xEF && raw[1] == 0xBB && raw[2] == 0xBF) { preamble = 3; return new UTF8Encoding(true); }
            int zeros = 0, n = Math.Min(raw.Length, 200);
            for (int i = 1; i < n; i += 2) if (raw[i] == 0) zeros++;
            return n > 0 && zeros > n / 6 ? new UnicodeEncoding(false, false) : new UTF8Encoding(false);
        }
    }

    public partial class DefinitionGroups : IEnumerable<DefinitionGroup>
    {
        private readonly DefinitionFile _file;
        private readonly List<DefinitionGroup> _groups = new List<DefinitionGroup>();

        internal DefinitionGroups(DefinitionFile file) { _file = file; }

        /// <summary>The group of that name; null when there is none.</summary>
        [System.Runtime.CompilerServices.IndexerName("ItemByName")]
        public DefinitionGroup this[string name] => get_Item(name);
        public DefinitionGroup get_Item(string name) => _groups.FirstOrDefault(g => g.Name == name);

        /// <summary>Adds a group to the file; throws when one of that name exists.</summary>
        public DefinitionGroup Create(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || get_Item(name) != null)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The group name is empty or already in use: " + name);
            DefinitionGroup group = AddLoaded(_file.NextGroupId(), name);
            _file.AppendGroupLine(group);
            return group;
        }

        internal DefinitionGroup AddLoaded(string id, string name)
        {
            var group = new DefinitionGroup(_file, id, name);
            _groups.Add(group);
            return group;
        }

        public IEnumerator<DefinitionGroup> GetEnumerator() => _groups.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class DefinitionGroup
    {
        internal DefinitionGroup(DefinitionFile file, string id, string name)
        {
            Id = id; Name = name; Definitions = new Definitions(file, this);
        }

        internal string Id { get; }
        public string Name { get; }
        public Definitions Definitions { get; }
    }

    public partial class Definitions : IEnumerable<Definition>
    {
        private readonly DefinitionFile _file;
        private readonly DefinitionGroup _group;
        private readonly List<Definition> _items = new List<Definition>();

        internal Definitions(DefinitionFile file, DefinitionGroup group) { _file = file; _group = group; }

        /// <summary>The definition of that name in this group; null when there is none.</summary>
        [System.Runtime.CompilerServices.IndexerName("ItemByName")]
        public Definition this[string name] => get_Item(name);
        public Definition get_Item(string name) => _items.FirstOrDefault(d => d.Name == name);

        /// <summary>
        /// Adds a definition to the group and the file. Throws when the group has that name or
        /// the file has that GUID.
        /// </summary>
        public Definition Create(ExternalDefinitionCreationOptions options)
        {
            if (string.IsNullOrWhiteSpace(options?.Name) || get_Item(options.Name) != null)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The parameter name is empty or already in the group: " + options?.Name);
            Guid guid = options.GUID == Guid.Empty ? Guid.NewGuid() : options.GUID;
            if (_file.Groups.SelectMany(g => g.Definitions).OfType<ExternalDefinition>().Any(d => d.GUID == guid))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The GUID is already in the shared parameter file: " + guid);
            var def = new ExternalDefinition
            {
                Name = options.Name,
                GUID = guid,
                Description = options.Description ?? string.Empty,
                Visible = options.Visible,
                UserModifiable = options.UserModifiable,
            };
            def.SetDataType(options.Type);
            _items.Add(def);
            _file.AppendParamLine(def, _group);
            return def;
        }

        internal void AddLoaded(Definition def) => _items.Add(def);

        public IEnumerator<Definition> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        /// <summary>The session's shared parameter file (empty when none is set).</summary>
        public string SharedParametersFilename { get; set; } = string.Empty;

        /// <summary>Reads the file named by SharedParametersFilename; null when none is set or it does not exist.</summary>
        public Autodesk.Revit.DB.DefinitionFile OpenSharedParameterFile() =>
            string.IsNullOrWhiteSpace(SharedParametersFilename) || !System.IO.File.Exists(SharedParametersFilename)
                ? null
                : new Autodesk.Revit.DB.DefinitionFile(SharedParametersFilename);
    }
}
