// Stand-in for Revit's API: a plain in-memory model, not Revit.
// A shared-parameter file as Application.OpenSharedParameterFile reads it: tab-separated lines,
// "#" comments, "*" header lines, then META, GROUP (id, name) and PARAM (guid, name, data type,
// data category, group id, ...) lines. A DATATYPE word is read as its spec (the table below); any other
// data type is kept as given, as the definition's type id.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace Autodesk.Revit.DB
{
    /// <summary>An opened shared-parameter file: its groups.</summary>
    public class DefinitionFile
    {
        private DefinitionFile(string filename)
        {
            Filename = filename;
        }

        public string Filename { get; }

        public DefinitionGroups Groups { get; } = new DefinitionGroups();

        // The DATATYPE words of the files the project writes, and their specs.
        private static readonly Dictionary<string, ForgeTypeId> Specs = new Dictionary<string, ForgeTypeId>
        {
            ["TEXT"] = SpecTypeId.String.Text,
            ["AREA"] = SpecTypeId.Area,
            ["CURRENCY"] = SpecTypeId.Currency,
            ["YESNO"] = SpecTypeId.Boolean.YesNo,
        };

        /// <summary>The file's groups and parameters; null when it is missing or a line is not of its form.</summary>
        internal static DefinitionFile Read(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return null;
            }

            var file = new DefinitionFile(path);
            var byId = new Dictionary<string, DefinitionGroup>();
            foreach (string line in File.ReadAllLines(path))
            {
                string[] cells = line.Split('\t');
                if (line.Trim().Length == 0 || line.StartsWith("#") || line.StartsWith("*") || cells[0] == "META")
                {
                    continue;
                }

                if (cells[0] == "GROUP" && cells.Length >= 3)
                {
                    byId[cells[1]] = file.Groups.Create(cells[2]);
                }
                else if (cells[0] == "PARAM" && cells.Length >= 6 && Guid.TryParse(cells[1], out Guid guid) && byId.TryGetValue(cells[5], out DefinitionGroup group))
                {
                    group.Definitions.Add(new ExternalDefinition(cells[2], guid) { DataType = Specs.TryGetValue(cells[3], out ForgeTypeId spec) ? spec : new ForgeTypeId(cells[3]) });
                }
                else
                {
                    return null;
                }
            }

            return file;
        }
    }

    public class DefinitionGroups : IEnumerable<DefinitionGroup>
    {
        private readonly List<DefinitionGroup> _items = new List<DefinitionGroup>();

        public int Size => _items.Count;

        public DefinitionGroup Create(string name)
        {
            var group = new DefinitionGroup(name);
            _items.Add(group);
            return group;
        }

        public IEnumerator<DefinitionGroup> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DefinitionGroup
    {
        internal DefinitionGroup(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public Definitions Definitions { get; } = new Definitions();
    }

    public class Definitions : IEnumerable<Definition>
    {
        private readonly List<Definition> _items = new List<Definition>();

        public int Size => _items.Count;

        internal void Add(Definition definition) => _items.Add(definition);

        public IEnumerator<Definition> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A parameter of a shared-parameter file.</summary>
    public class ExternalDefinition : Definition
    {
        internal ExternalDefinition(string name, Guid guid)
            : base(name)
        {
            GUID = guid;
        }

        public Guid GUID { get; }
    }
}
