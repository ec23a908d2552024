// Stand-in of the Revit 2022 API (Autodesk.Revit.*) for running the add-in without Revit.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Autodesk.Revit.DB
{
    // A shared parameter file in Revit's tab-separated text format.
    public class DefinitionFile
    {
        private static readonly string[][] s_dataTypes =
        {
            new[] { "TEXT", "autodesk.spec:spec.string-2.0.0" },
            new[] { "INTEGER", "autodesk.spec:spec.int64-2.0.0" },
            new[] { "NUMBER", "autodesk.spec:spec.double-2.0.0" },
            new[] { "LENGTH", "autodesk.spec.aec:length-2.0.0" },
            new[] { "ANGLE", "autodesk.spec.aec:angle-2.0.0" },
            new[] { "AREA", "autodesk.spec.aec:area-2.0.0" },
            new[] { "YESNO", "autodesk.spec:spec.bool-1.0.0" },
            new[] { "URL", "autodesk.spec.string:url-2.0.0" },
            new[] { "MATERIAL", "autodesk.spec.aec:material-1.0.0" },
        };

        internal DefinitionFile(string fileName)
        {
            Filename = fileName;
            Groups = new DefinitionGroups(this);
        }

        public string Filename { get; }

        public DefinitionGroups Groups { get; }

        internal static DefinitionFile Read(string fileName)
        {
            DefinitionFile file = new DefinitionFile(fileName);
            Dictionary<int, DefinitionGroup> groups = new Dictionary<int, DefinitionGroup>();
            foreach (string rawLine in File.ReadAllLines(fileName))
            {
                string line = rawLine.TrimEnd('\r', '\n');
                if (line.Length == 0 || line.StartsWith("#") || line.StartsWith("*"))
                {
                    continue;
                }
                string[] cols = line.Split('\t');
                if (cols[0] == "GROUP" && cols.Length >= 3)
                {
                    int id = int.Parse(cols[1], CultureInfo.InvariantCulture);
                    DefinitionGroup group = new DefinitionGroup(file, id, cols[2]);
                    groups[id] = group;
                    file.Groups.m_groups.Add(group);
                }
                else if (cols[0] == "PARAM" && cols.Length >= 6)
                {
                    Guid guid = new Guid(cols[1]);
                    string name = cols[2];
                    ForgeTypeId type = new ForgeTypeId(TypeIdOf(cols[3]));
                    int groupId = int.Parse(cols[5], CultureInfo.InvariantCulture);
                    bool visible = cols.Length < 7 || cols[6] != "0";
                    string description = cols.Length >= 8 ? cols[7] : string.Empty;
                    bool userModifiable = cols.Length < 9 || cols[8] != "0";
                    bool hide = cols.Length >= 10 && cols[9] == "1";
                    if (groups.TryGetValue(groupId, out DefinitionGroup group))
                    {
                        group.Definitions.m_items.Add(new ExternalDefinition(name, type, guid, visible, userModifiable, description, hide, group));
                    }
                }
            }
            return file;
        }

        internal void Write()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("# This is a Revit shared parameter file.\r\n");
            sb.Append("# Do not edit manually.\r\n");
            sb.Append("*META\tVERSION\tMINVERSION\r\n");
            sb.Append("META\t2\t1\r\n");
            sb.Append("*GROUP\tID\tNAME\r\n");
            foreach (DefinitionGroup group in Groups.m_groups)
            {
                sb.Append("GROUP\t").Append(group.m_id.ToString(CultureInfo.InvariantCulture)).Append('\t').Append(group.Name).Append("\r\n");
            }
            sb.Append("*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOVALUE\r\n");
            foreach (DefinitionGroup group in Groups.m_groups)
            {
                foreach (ExternalDefinition def in group.Definitions.m_items)
                {
                    sb.Append("PARAM\t").Append(def.GUID.ToString("D")).Append('\t').Append(def.Name).Append('\t')
                      .Append(NameOf(def.GetDataType())).Append("\t\t")
                      .Append(group.m_id.ToString(CultureInfo.InvariantCulture)).Append('\t')
                      .Append(def.Visible ? "1" : "0").Append('\t').Append(def.Description).Append('\t')
                      .Append(def.UserModifiable ? "1" : "0").Append('\t').Append(def.HideWhenNoValue ? "1" : "0").Append("\r\n");
                }
            }
            File.WriteAllText(Filename, sb.ToString(), Encoding.Unicode);
        }

        private static string TypeIdOf(string name)
        {
            string[] pair = s_dataTypes.FirstOrDefault(p => p[0] == name);
            return pair != null ? pair[1] : name;
        }

        private static string NameOf(ForgeTypeId type)
        {
            string[] pair = s_dataTypes.FirstOrDefault(p => p[1] == type.TypeId);
            return pair != null ? pair[0] : type.TypeId;
        }
    }

    public class DefinitionGroups : IEnumerable<DefinitionGroup>
    {
        private readonly DefinitionFile m_file;
        internal readonly List<DefinitionGroup> m_groups = new List<DefinitionGroup>();

        internal DefinitionGroups(DefinitionFile file)
        {
            m_file = file;
        }

        public DefinitionGroup get_Item(string name) => m_groups.FirstOrDefault(g => g.Name == name);

        public DefinitionGroup Create(string name)
        {
            if (string.IsNullOrEmpty(name) || get_Item(name) != null)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The group name is empty or already in use.", "name");
            }
            int id = m_groups.Count == 0 ? 1 : m_groups.Max(g => g.m_id) + 1;
            DefinitionGroup group = new DefinitionGroup(m_file, id, name);
            m_groups.Add(group);
            m_file.Write();
            return group;
        }

        public IEnumerator<DefinitionGroup> GetEnumerator() => m_groups.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DefinitionGroup
    {
        internal readonly DefinitionFile m_file;
        internal readonly int m_id;

        internal DefinitionGroup(DefinitionFile file, int id, string name)
        {
            m_file = file;
            m_id = id;
            Name = name;
            Definitions = new Definitions(this);
        }

        public string Name { get; }

        public Definitions Definitions { get; }
    }

    public class Definitions : IEnumerable<Definition>
    {
        private readonly DefinitionGroup m_group;
        internal readonly List<ExternalDefinition> m_items = new List<ExternalDefinition>();

        internal Definitions(DefinitionGroup group)
        {
            m_group = group;
        }

        public Definition get_Item(string name) => m_items.FirstOrDefault(d => d.Name == name);

        public Definition Create(ExternalDefinitionCreationOptions option)
        {
            if (option == null)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentNullException("option");
            }
            if (string.IsNullOrEmpty(option.Name) || get_Item(option.Name) != null)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The parameter name is empty or already in use in this group.", "option");
            }
            Guid guid = option.GUID == Guid.Empty ? Guid.NewGuid() : option.GUID;
            ExternalDefinition def = new ExternalDefinition(option.Name, option.GetDataType(), guid, option.Visible,
                                                            option.UserModifiable, option.Description, option.HideWhenNoValue, m_group);
            m_items.Add(def);
            m_group.m_file.Write();
            return def;
        }

        public IEnumerator<Definition> GetEnumerator() => m_items.Cast<Definition>().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
