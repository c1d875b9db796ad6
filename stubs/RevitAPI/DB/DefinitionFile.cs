// Замена Revit API (хост недоступен): файл общих параметров — DefinitionFile, DefinitionGroup(s), Definitions, ExternalDefinition
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Autodesk.Revit.DB
{
    public partial class ExternalDefinitionCreationOptions
    {
        public ExternalDefinitionCreationOptions(string name, ForgeTypeId dataType) { Name = name; DataType = dataType; }

        public ExternalDefinitionCreationOptions(string name, ParameterType parameterType) : this(name, ToSpec(parameterType)) { }

        public string Name { get; set; }
        public ForgeTypeId DataType { get; set; }
        public Guid GUID { get; set; } = Guid.Empty;
        public bool Visible { get; set; } = true;
        public bool UserModifiable { get; set; } = true;
        public string Description { get; set; } = string.Empty;

        internal static ForgeTypeId ToSpec(ParameterType type)
        {
            switch (type)
            {
                case ParameterType.Text: return SpecTypeId.String.Text;
                case ParameterType.Integer: return SpecTypeId.Int.Integer;
                case ParameterType.Length: return SpecTypeId.Length;
                case ParameterType.Area: return SpecTypeId.Area;
                case ParameterType.Volume: return SpecTypeId.Volume;
                case ParameterType.Angle: return SpecTypeId.Angle;
                case ParameterType.YesNo: return SpecTypeId.Boolean.YesNo;
                default: return SpecTypeId.Number;
            }
        }
    }

    public partial class ExternalDefinition : Definition
    {
        internal ExternalDefinition(string name, ForgeTypeId dataType, Guid guid, DefinitionGroup owner, bool visible, bool userModifiable, string description)
            : base(name, dataType)
        {
            SharedGuid = guid;
            OwnerGroup = owner;
            Visible = visible;
            UserModifiable = userModifiable;
            Description = description ?? string.Empty;
        }

        public Guid GUID => SharedGuid.Value;
        public DefinitionGroup OwnerGroup { get; }
        public bool Visible { get; }
        public bool UserModifiable { get; }
        public string Description { get; }
    }

    /// <summary>
    /// Файл общих параметров в формате Revit (UTF-16, табуляции: *META/*GROUP/*PARAM). Читается при открытии,
    /// записывается при каждом создании группы или параметра.
    /// </summary>
    public partial class DefinitionFile
    {
        private static readonly Dictionary<string, ForgeTypeId> Specs = new Dictionary<string, ForgeTypeId>
        {
            { "TEXT", SpecTypeId.String.Text }, { "INTEGER", SpecTypeId.Int.Integer }, { "NUMBER", SpecTypeId.Number },
            { "LENGTH", SpecTypeId.Length }, { "AREA", SpecTypeId.Area }, { "VOLUME", SpecTypeId.Volume },
            { "ANGLE", SpecTypeId.Angle }, { "YESNO", SpecTypeId.Boolean.YesNo },
        };

        internal DefinitionFile(string filename)
        {
            Filename = filename;
            Groups = new DefinitionGroups(this);
        }

        public string Filename { get; }
        public DefinitionGroups Groups { get; }

        internal static DefinitionFile Open(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
            var file = new DefinitionFile(path);
            var groups = new Dictionary<string, DefinitionGroup>();
            foreach (var line in File.ReadAllLines(path))
            {
                var f = line.Split('\t');
                if (f[0] == "GROUP" && f.Length >= 3)
                    groups[f[1]] = file.Groups.Add(f[2]);
                else if (f[0] == "PARAM" && f.Length >= 6 && Guid.TryParse(f[1], out var guid) && groups.TryGetValue(f[5], out var g))
                    g.Definitions.Add(new ExternalDefinition(f[2], Specs.TryGetValue(f[3], out var spec) ? spec : new ForgeTypeId(f[3]), guid, g,
                        f.Length < 7 || f[6] != "0", f.Length < 9 || f[8] != "0", f.Length > 7 ? f[7] : string.Empty));
            }
            return file;
        }

        internal void Save()
        {
            var sb = new StringBuilder();
            sb.Append("# This is a Revit shared parameter file.\r\n# Do not edit manually.\r\n");
            sb.Append("*META\tVERSION\tMINVERSION\r\nMETA\t2\t1\r\n*GROUP\tID\tNAME\r\n");
            var groups = Groups.Cast<DefinitionGroup>().ToList();
            for (var i = 0; i < groups.Count; i++) sb.Append("GROUP\t" + (i + 1) + "\t" + groups[i].Name + "\r\n");
            sb.Append("*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOVALUE\r\n");
            for (var i = 0; i < groups.Count; i++)
            {
                foreach (ExternalDefinition d in groups[i].Definitions)
                {
                    var type = Specs.FirstOrDefault(s => s.Value == d.GetDataType()).Key ?? d.GetDataType().TypeId;
                    sb.Append("PARAM\t" + d.GUID.ToString("D") + "\t" + d.Name + "\t" + type + "\t\t" + (i + 1) + "\t" + (d.Visible ? 1 : 0) + "\t" + d.Description + "\t" + (d.UserModifiable ? 1 : 0) + "\t0\r\n");
                }
            }
            File.WriteAllText(Filename, sb.ToString(), Encoding.Unicode);
        }
    }

    public partial class DefinitionGroups : IEnumerable
    {
        private readonly DefinitionFile _file;
        private readonly List<DefinitionGroup> _items = new List<DefinitionGroup>();
        internal DefinitionGroups(DefinitionFile file) { _file = file; }
        public DefinitionGroup get_Item(string name) => _items.FirstOrDefault(g => g.Name == name);
        [System.Runtime.CompilerServices.IndexerName("Named")]
        public DefinitionGroup this[string name] => get_Item(name);

        public DefinitionGroup Create(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || get_Item(name) != null)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The group name is empty or already exists.", nameof(name));
            var g = Add(name);
            _file.Save();
            return g;
        }

        internal DefinitionGroup Add(string name)
        {
            var g = new DefinitionGroup(_file, name);
            _items.Add(g);
            return g;
        }

        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public partial class DefinitionGroup
    {
        internal DefinitionGroup(DefinitionFile file, string name)
        {
            Name = name;
            Definitions = new Definitions(file, this);
        }

        public string Name { get; }
        public Definitions Definitions { get; }
    }

    public partial class Definitions : IEnumerable
    {
        private readonly DefinitionFile _file;
        private readonly DefinitionGroup _group;
        private readonly List<Definition> _items = new List<Definition>();
        internal Definitions(DefinitionFile file, DefinitionGroup group) { _file = file; _group = group; }
        public Definition get_Item(string name) => _items.FirstOrDefault(d => d.Name == name);
        [System.Runtime.CompilerServices.IndexerName("Named")]
        public Definition this[string name] => get_Item(name);

        /// <summary>Как Revit: имя должно быть новым в группе.</summary>
        public Definition Create(ExternalDefinitionCreationOptions options)
        {
            if (options == null || string.IsNullOrWhiteSpace(options.Name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The definition name is empty.", nameof(options));
            if (get_Item(options.Name) != null)
                throw new Autodesk.Revit.Exceptions.ArgumentException("A definition with this name already exists.", nameof(options));
            var d = new ExternalDefinition(options.Name, options.DataType, options.GUID == Guid.Empty ? Guid.NewGuid() : options.GUID,
                _group, options.Visible, options.UserModifiable, options.Description);
            _items.Add(d);
            _file.Save();
            return d;
        }

        internal void Add(Definition definition) => _items.Add(definition);

        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }
}
