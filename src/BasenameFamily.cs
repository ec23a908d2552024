using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Structure.StructuralSections;

namespace CalreDex
{
    // Maps the steel framing and column families of Revit to the material types of the detailing
    // program, with units, the column flag and the family file used to make new sizes on import.

    internal class BasenameFamily
    {
        internal enum ListType
        {
            User,
        }

        /// <summary>
        /// One material type: Name is the detailing program's name, written to the transfer file;
        /// i18nName is the text the material type combo shows.
        /// </summary>
        internal class BasenameItem
        {
            internal BasenameItem(string name, string i18nName, bool metric)
            {
                Name = name;
                this.i18nName = i18nName;
                Metric = metric;
            }

            internal string Name { get; }

            internal string i18nName { get; }

            internal bool Metric { get; }

            public override string ToString()
            {
                return i18nName;
            }
        }

        /// <summary>
        /// A material type as mapped to one family; Column is set for structural column families.
        /// </summary>
        internal class BaseItem
        {
            internal BaseItem(BasenameItem baseItem, string hintStr, bool column)
            {
                this.baseItem = baseItem;
                HintStr = hintStr;
                Column = column;
            }

            internal BasenameItem baseItem;
            internal string HintStr;
            internal bool Column;
        }

        /// <summary>
        /// One family with its candidate material types; after the user's choice baseArray holds
        /// exactly one item. An empty familyFilename means the family file is not known.
        /// </summary>
        internal class FamilyBaseSet
        {
            internal FamilyBaseSet()
            {
                familyName = string.Empty;
                familyFilename = string.Empty;
                baseArray = new List<BaseItem>();
            }

            internal string familyName;
            internal string familyFilename;
            internal List<BaseItem> baseArray;

            internal class Match
            {
                private string m_name;

                internal Match(string name)
                {
                    m_name = name;
                }

                internal bool Test(FamilyBaseSet fbs)
                {
                    return fbs.familyName == m_name;
                }
            }
        }

        /// <summary>
        /// Every material type. The names are the ones the detailing program uses; several are
        /// compared literally elsewhere in the add-in, so their spelling must not change.
        /// </summary>
        internal static readonly List<BasenameItem> s_BasenameSet = new List<BasenameItem>
        {
            new BasenameItem("Wide Flange", RevitRoundtrip.WideFlange, false),
            new BasenameItem("Miscellaneous Wide Flange", RevitRoundtrip.MiscellaneousWideFlange, false),
            new BasenameItem("S American Standard", RevitRoundtrip.SAmericanStandard, false),
            new BasenameItem("American Standard", RevitRoundtrip.AmericanStandard, false),
            new BasenameItem("Bearing Pile", RevitRoundtrip.BearingPile, false),
            new BasenameItem("I-Beam", RevitRoundtrip.IBeam, false),
            new BasenameItem("Welded Wide Flange", RevitRoundtrip.WeldedWideFlange, false),
            new BasenameItem("Welded Reduced Flange", RevitRoundtrip.WeldedReducedFlange, false),
            new BasenameItem("Castellated Beam", RevitRoundtrip.CastellatedBeam, false),
            new BasenameItem("Cellular Beam", RevitRoundtrip.CellularBeam, false),
            new BasenameItem("C-Channel", RevitRoundtrip.Channel, false),
            new BasenameItem("Miscellaneous Channel", RevitRoundtrip.MiscellaneousChannel, false),
            new BasenameItem("Double Channel", RevitRoundtrip.DoubleChannel, false),
            new BasenameItem("WT Structural Tee", RevitRoundtrip.WTStructuralTee, false),
            new BasenameItem("MT Structural Tee", RevitRoundtrip.MTStructuralTee, false),
            new BasenameItem("ST Structural Tee", RevitRoundtrip.STStructuralTee, false),
            new BasenameItem("Structural Tee", RevitRoundtrip.StructuralTee, false),
            new BasenameItem("I-Beam Tee", RevitRoundtrip.IBeamTee, false),
            new BasenameItem("Angle", RevitRoundtrip.Angle, false),
            new BasenameItem("Double Angle", RevitRoundtrip.DoubleAngle, false),
            new BasenameItem("Hollow Structural Section", RevitRoundtrip.HollowStructuralSection, false),
            new BasenameItem("Round Hollow Structural Section", RevitRoundtrip.RoundHollowStructuralSection, false),
            new BasenameItem("Pipe", RevitRoundtrip.Pipe, false),
            new BasenameItem("Round Structural Tubing", RevitRoundtrip.RoundStructuralTubing, false),
            new BasenameItem("Series Bar Joist", RevitRoundtrip.SeriesBarJoist, false),
        };

        // Candidate material types per shape group; the first one is the default choice.
        private static readonly string[] s_IShapeNames = new string[]
        {
            "Wide Flange", "Miscellaneous Wide Flange", "S American Standard", "American Standard", "Bearing Pile",
            "I-Beam", "Welded Wide Flange", "Welded Reduced Flange", "Castellated Beam", "Cellular Beam",
        };
        private static readonly string[] s_ChannelNames = new string[] { "C-Channel", "Miscellaneous Channel", "Double Channel" };
        private static readonly string[] s_TeeNames = new string[]
        {
            "WT Structural Tee", "MT Structural Tee", "ST Structural Tee", "Structural Tee", "I-Beam Tee",
        };
        private static readonly string[] s_AngleNames = new string[] { "Angle", "Double Angle" };
        private static readonly string[] s_RectHollowNames = new string[] { "Hollow Structural Section" };
        private static readonly string[] s_RoundHollowNames = new string[] { "Round Hollow Structural Section", "Pipe", "Round Structural Tubing" };

        // Family parameter names of the dimensions per shape group, as the families name them.
        private static readonly string[] s_IShapeDims = new string[] { "d", "bf", "tw", "tf", "k" };
        private static readonly string[] s_ChannelDims = new string[] { "d", "bf", "tw", "tf", "k", "x" };
        private static readonly string[] s_TeeDims = new string[] { "d", "bf", "tw", "tf", "k", "y" };
        private static readonly string[] s_AngleDims = new string[] { "d", "b", "t", "k", "x", "y" };
        private static readonly string[] s_RectHollowDims = new string[] { "Ht", "B", "t" };
        private static readonly string[] s_RoundHollowDims = new string[] { "OD", "t" };

        private List<FamilyBaseSet> m_userList;
        private string m_userFile;

        /// <summary>
        /// Loads the user's earlier choices from the application data folder; a missing or
        /// unreadable file leaves the list empty.
        /// </summary>
        internal BasenameFamily()
        {
            m_userList = new List<FamilyBaseSet>();
            m_userFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "CalreDex", "FamilyMap.xml");
            if (File.Exists(m_userFile))
            {
                try
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.Load(m_userFile);
                    foreach (FamilyBaseSet fbs in ReadFamilyEntries(xmlDoc.DocumentElement))
                    {
                        SetUserEntry(fbs);
                    }
                }
                catch (XmlException)
                {
                }
                catch (IOException)
                {
                }
            }
        }

        private static BasenameItem FindBasename(string name)
        {
            return s_BasenameSet.Find(item => item.Name == name);
        }

        private static string[] GetShapeNames(StructuralSectionGeneralShape shape)
        {
            switch (shape)
            {
                case StructuralSectionGeneralShape.GeneralI:
                    return s_IShapeNames;
                case StructuralSectionGeneralShape.GeneralU:
                    return s_ChannelNames;
                case StructuralSectionGeneralShape.GeneralT:
                    return s_TeeNames;
                case StructuralSectionGeneralShape.GeneralW:
                case StructuralSectionGeneralShape.GeneralLA:
                    return s_AngleNames;
                case StructuralSectionGeneralShape.GeneralH:
                    return s_RectHollowNames;
                case StructuralSectionGeneralShape.GeneralR:
                    return s_RoundHollowNames;
                default:
                    return null;
            }
        }

        /// <summary>
        /// The candidate material types of a family, from the structural section shape of its type
        /// when it has one, otherwise from the dimension parameters the type or its part atom
        /// carries. A length unit of mm, cm or m in the part atom makes the candidates metric. An
        /// empty list means the family is not a known steel shape.
        /// </summary>
        internal static List<BasenameItem> GetBaseMtrlSet(FamilySymbol symbol, XmlNode partAtomPart)
        {
            List<BasenameItem> baseSet = new List<BasenameItem>();

            string[] names = null;
            if (null != symbol)
            {
                StructuralSection section = symbol.GetStructuralSection();
                if (null != section)
                    names = GetShapeNames(section.StructuralSectionGeneralShape);
            }

            if (null == names)
            {
                Func<string, bool> hasParm = name => (null != partAtomPart && null != partAtomPart[name])
                    || (null != symbol && null != symbol.LookupParameter(name));

                if (hasParm("Ht") && hasParm("B"))
                    names = s_RectHollowNames;
                else if (hasParm("OD"))
                    names = s_RoundHollowNames;
                else if (hasParm("d") && hasParm("bf") && hasParm("tw") && hasParm("tf"))
                {
                    // Channels carry the horizontal centroid x, tees the vertical centroid y.
                    if (hasParm("x"))
                        names = s_ChannelNames;
                    else if (hasParm("y"))
                        names = s_TeeNames;
                    else
                        names = s_IShapeNames;
                }
                else if (hasParm("d") && hasParm("b") && hasParm("t"))
                    names = s_AngleNames;
            }

            if (null == names)
                return baseSet;

            bool metric = false;
            if (null != partAtomPart)
            {
                foreach (XmlNode parmNode in partAtomPart.ChildNodes)
                {
                    XmlElement parmEl = parmNode as XmlElement;
                    if (null != parmEl && parmEl.GetAttribute("typeOfParameter") == "Length")
                    {
                        string units = parmEl.GetAttribute("units");
                        metric = (units == "mm" || units == "cm" || units == "m");
                        break;
                    }
                }
            }

            foreach (string name in names)
            {
                BasenameItem item = FindBasename(name);
                baseSet.Add(new BasenameItem(item.Name, item.i18nName, metric));
            }
            return baseSet;
        }

        /// <summary>
        /// The dimension parameters of a structural section mapped to the dimension names the
        /// transfer file uses (the family parameter names), which the import sets to make a new
        /// size; empty for shapes not mapped here.
        /// </summary>
        internal static Dictionary<BuiltInParameter, string> GetBaseSymbolParmSet(StructuralSection section)
        {
            Dictionary<BuiltInParameter, string> dimTable = new Dictionary<BuiltInParameter, string>();
            switch (section.StructuralSectionGeneralShape)
            {
                case StructuralSectionGeneralShape.GeneralI:
                case StructuralSectionGeneralShape.GeneralU:
                case StructuralSectionGeneralShape.GeneralT:
                    dimTable.Add(BuiltInParameter.STRUCTURAL_SECTION_COMMON_HEIGHT, "d");
                    dimTable.Add(BuiltInParameter.STRUCTURAL_SECTION_COMMON_WIDTH, "bf");
                    dimTable.Add(BuiltInParameter.STRUCTURAL_SECTION_ISHAPE_WEBTHICKNESS, "tw");
                    dimTable.Add(BuiltInParameter.STRUCTURAL_SECTION_ISHAPE_FLANGETHICKNESS, "tf");
                    break;
                case StructuralSectionGeneralShape.GeneralW:
                case StructuralSectionGeneralShape.GeneralLA:
                    dimTable.Add(BuiltInParameter.STRUCTURAL_SECTION_COMMON_HEIGHT, "d");
                    dimTable.Add(BuiltInParameter.STRUCTURAL_SECTION_COMMON_WIDTH, "b");
                    dimTable.Add(BuiltInParameter.STRUCTURAL_SECTION_ISHAPE_FLANGETHICKNESS, "t");
                    break;
                case StructuralSectionGeneralShape.GeneralH:
                    dimTable.Add(BuiltInParameter.STRUCTURAL_SECTION_COMMON_HEIGHT, "Ht");
                    dimTable.Add(BuiltInParameter.STRUCTURAL_SECTION_COMMON_WIDTH, "B");
                    dimTable.Add(BuiltInParameter.STRUCTURAL_SECTION_PIPESTANDARD_WALLNOMINALTHICKNESS, "t");
                    break;
                case StructuralSectionGeneralShape.GeneralR:
                    dimTable.Add(BuiltInParameter.STRUCTURAL_SECTION_COMMON_DIAMETER, "OD");
                    dimTable.Add(BuiltInParameter.STRUCTURAL_SECTION_PIPESTANDARD_WALLNOMINALTHICKNESS, "t");
                    break;
            }
            return dimTable;
        }

        /// <summary>
        /// The family parameter names of the dimensions of a material type, looked up by name on
        /// families without a structural section; empty for types with no known dimensions.
        /// </summary>
        internal static List<string> GetBaseSymbolParmSet(string baseName)
        {
            string[] dims = null;
            if (Array.IndexOf(s_IShapeNames, baseName) >= 0)
                dims = s_IShapeDims;
            else if (Array.IndexOf(s_ChannelNames, baseName) >= 0)
                dims = s_ChannelDims;
            else if (Array.IndexOf(s_TeeNames, baseName) >= 0)
                dims = s_TeeDims;
            else if (Array.IndexOf(s_AngleNames, baseName) >= 0)
                dims = s_AngleDims;
            else if (Array.IndexOf(s_RectHollowNames, baseName) >= 0)
                dims = s_RectHollowDims;
            else if (Array.IndexOf(s_RoundHollowNames, baseName) >= 0)
                dims = s_RoundHollowDims;
            return (null != dims) ? new List<string>(dims) : new List<string>();
        }

        /// <summary>
        /// The steel families of the structural framing and structural column categories loaded
        /// in the document, in-place families excluded.
        /// </summary>
        private static List<Family> GetProjectFamilies(Document doc)
        {
            List<Family> families = new List<Family>();
            FilteredElementCollector collector = new FilteredElementCollector(doc);
            collector.OfClass(typeof(Family));
            foreach (Element element in collector)
            {
                Family family = element as Family;
                if (null == family || family.IsInPlace || null == family.FamilyCategory)
                    continue;
                int categoryId = family.FamilyCategory.Id.IntegerValue;
                if (categoryId != (int)BuiltInCategory.OST_StructuralColumns && categoryId != (int)BuiltInCategory.OST_StructuralFraming)
                    continue;
                if (StructuralMaterialType.Steel != family.StructuralMaterialType)
                    continue;
                families.Add(family);
            }
            return families;
        }

        /// <summary>
        /// One set per steel framing or column family of the document: the user's earlier choice
        /// and family file when the family is in the user list, otherwise the candidates of its
        /// first type with no file. Families with no candidate are left out. The sets are copies,
        /// so a cancelled dialog leaves the user list as it was.
        /// </summary>
        internal List<FamilyBaseSet> DetermineExistingFamilyBases(Document doc)
        {
            List<FamilyBaseSet> sets = new List<FamilyBaseSet>();
            foreach (Family family in GetProjectFamilies(doc))
            {
                bool isColumn = (int)BuiltInCategory.OST_StructuralColumns == family.FamilyCategory.Id.IntegerValue;
                FamilyBaseSet fbs = new FamilyBaseSet();
                fbs.familyName = family.Name;

                FamilyBaseSet userSet = m_userList.Find(new FamilyBaseSet.Match(family.Name).Test);
                if (null != userSet)
                {
                    fbs.familyFilename = userSet.familyFilename;
                    foreach (BaseItem item in userSet.baseArray)
                    {
                        fbs.baseArray.Add(new BaseItem(item.baseItem, item.HintStr, isColumn));
                    }
                }
                else
                {
                    var typeIds = family.GetFamilySymbolIds();
                    if (0 == typeIds.Count)
                        continue;
                    var it = typeIds.GetEnumerator();
                    it.MoveNext();
                    foreach (BasenameItem item in GetBaseMtrlSet(doc.GetElement(it.Current) as FamilySymbol, null))
                    {
                        fbs.baseArray.Add(new BaseItem(item, string.Empty, isColumn));
                    }
                }

                if (0 < fbs.baseArray.Count)
                    sets.Add(fbs);
            }
            return sets;
        }

        private void SetUserEntry(FamilyBaseSet fbs)
        {
            int index = m_userList.FindIndex(new FamilyBaseSet.Match(fbs.familyName).Test);
            if (index < 0)
                m_userList.Add(fbs);
            else
                m_userList[index] = fbs;
        }

        /// <summary>
        /// Takes the given sets into the user list, replacing the entries of the same family.
        /// </summary>
        internal void UpdateUserFamilyList(List<FamilyBaseSet> sets)
        {
            foreach (FamilyBaseSet fbs in sets)
            {
                SetUserEntry(fbs);
            }
        }

        internal void SaveUserFamilyList()
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml("<?xml version='1.0' ?><FamilyMap version='1'></FamilyMap>");
            foreach (FamilyBaseSet fbs in m_userList)
            {
                WriteFamilyEntry(xmlDoc.DocumentElement, fbs);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(m_userFile));
            xmlDoc.Save(m_userFile);
        }

        /// <summary>
        /// The chosen material type of the symbol's family, or null when the family has none, in
        /// which case its members are not exported.
        /// </summary>
        internal BaseItem GetBaseMaterialName(Document doc, FamilySymbol symbol)
        {
            if (null == symbol)
                return null;
            FamilyBaseSet fbs = m_userList.Find(new FamilyBaseSet.Match(symbol.Family.Name).Test);
            return (null != fbs && 0 < fbs.baseArray.Count) ? fbs.baseArray[0] : null;
        }

        /// <summary>
        /// The family and file mapped to a material type with the given units and column flag,
        /// or null when no mapped family with a known file matches.
        /// </summary>
        internal FamilyItem GetFamilyItem(string baseName, bool metric, bool column)
        {
            foreach (FamilyBaseSet fbs in m_userList)
            {
                if (0 < fbs.baseArray.Count && !string.IsNullOrEmpty(fbs.familyFilename))
                {
                    BaseItem item = fbs.baseArray[0];
                    if (item.baseItem.Name == baseName && item.baseItem.Metric == metric && item.Column == column)
                        return new FamilyItem(fbs.familyName, fbs.familyFilename);
                }
            }
            return null;
        }

        /// <summary>
        /// Appends the entries of the document's mapped families to the FamilyMap node:
        /// &lt;Family name="" file=""&gt;&lt;Base name="" metric="" column="" hint=""/&gt;&lt;/Family&gt;.
        /// </summary>
        internal void WriteProjectFamilyTypes(Document doc, XmlNode mapRoot)
        {
            foreach (Family family in GetProjectFamilies(doc))
            {
                FamilyBaseSet fbs = m_userList.Find(new FamilyBaseSet.Match(family.Name).Test);
                if (null != fbs && 0 < fbs.baseArray.Count)
                    WriteFamilyEntry(mapRoot, fbs);
            }
        }

        /// <summary>
        /// Reads the entries WriteProjectFamilyTypes writes and takes them into the list given by
        /// type, replacing the entries of the same family.
        /// </summary>
        internal void ReadFamilyTypes(Autodesk.Revit.ApplicationServices.Application app, XmlNode node, ListType type)
        {
            if (ListType.User == type)
            {
                foreach (FamilyBaseSet fbs in ReadFamilyEntries(node))
                {
                    SetUserEntry(fbs);
                }
            }
        }

        private static void WriteFamilyEntry(XmlNode parent, FamilyBaseSet fbs)
        {
            XmlDocument xmlDoc = parent.OwnerDocument;
            XmlElement familyEl = xmlDoc.CreateElement("Family");
            familyEl.SetAttribute("name", fbs.familyName);
            familyEl.SetAttribute("file", fbs.familyFilename);
            foreach (BaseItem item in fbs.baseArray)
            {
                XmlElement baseEl = xmlDoc.CreateElement("Base");
                baseEl.SetAttribute("name", item.baseItem.Name);
                baseEl.SetAttribute("metric", item.baseItem.Metric.ToString());
                baseEl.SetAttribute("column", item.Column.ToString());
                baseEl.SetAttribute("hint", item.HintStr);
                familyEl.AppendChild(baseEl);
            }
            parent.AppendChild(familyEl);
        }

        private static List<FamilyBaseSet> ReadFamilyEntries(XmlNode node)
        {
            List<FamilyBaseSet> sets = new List<FamilyBaseSet>();
            foreach (XmlNode familyNode in node.ChildNodes)
            {
                XmlElement familyEl = familyNode as XmlElement;
                if (null == familyEl || familyEl.Name != "Family")
                    continue;
                FamilyBaseSet fbs = new FamilyBaseSet();
                fbs.familyName = familyEl.GetAttribute("name");
                fbs.familyFilename = familyEl.GetAttribute("file");
                foreach (XmlNode baseNode in familyEl.ChildNodes)
                {
                    XmlElement baseEl = baseNode as XmlElement;
                    if (null == baseEl || baseEl.Name != "Base")
                        continue;
                    string name = baseEl.GetAttribute("name");
                    // The display name comes from the known material types; an unknown name shows
                    // as itself.
                    BasenameItem known = FindBasename(name);
                    BasenameItem item = new BasenameItem(name, (null != known) ? known.i18nName : name,
                        baseEl.GetAttribute("metric") == bool.TrueString);
                    fbs.baseArray.Add(new BaseItem(item, baseEl.GetAttribute("hint"), baseEl.GetAttribute("column") == bool.TrueString));
                }
                if (0 < fbs.baseArray.Count)
                    sets.Add(fbs);
            }
            return sets;
        }
    }
}
