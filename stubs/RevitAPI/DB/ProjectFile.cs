// Stand-in of the Revit 2022 API (Autodesk.Revit.*) for running the add-in without Revit.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Structure.StructuralSections;

namespace Autodesk.Revit.DB
{
    public class SaveAsOptions
    {
        public bool OverwriteExistingFile { get; set; }
    }

    // Saving, opening and closing. A project file (.rvt) is the stand-in's own XML; a family
    // document is written as a family file (.rfa, see FamilyData).
    public partial class Document
    {
        public void Save()
        {
            if (string.IsNullOrEmpty(m_pathName))
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document has never been saved; use SaveAs.");
            }
            CheckNoTransaction();
            m_app.RaiseDocumentSaving(this);
            CheckNoTransaction();
            WriteTo(m_pathName);
            m_app.RaiseDocumentSaved(this);
        }

        /// <summary>
        /// A null options argument is only dereferenced when the file already exists, where it then
        /// fails with NullReferenceException. Revit rejects a null options argument with
        /// ArgumentNullException.
        /// </summary>
        public void SaveAs(string filepath, SaveAsOptions options)
        {
            if (string.IsNullOrEmpty(filepath))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The path is empty.", "filepath");
            }
            if (File.Exists(filepath) && !options.OverwriteExistingFile)
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The file already exists: " + filepath);
            }
            CheckNoTransaction();
            string original = m_pathName;
            m_app.RaiseDocumentSavingAs(this, filepath);
            CheckNoTransaction();
            WriteTo(filepath);
            m_pathName = filepath;
            m_title = Path.GetFileNameWithoutExtension(filepath);
            m_app.RaiseDocumentSavedAs(this, original);
        }

        /// <summary>
        /// Closing the active document is allowed here and simply clears the application's active
        /// document. Revit refuses to close the active document through this method and throws
        /// InvalidOperationException.
        /// </summary>
        public bool Close(bool saveModified)
        {
            if (m_closed)
            {
                return true;
            }
            CheckNoTransaction();
            if (saveModified && m_modified && !string.IsNullOrEmpty(m_pathName))
            {
                Save();
            }
            m_app.RaiseDocumentClosing(this);
            m_closed = true;
            m_app.m_documents.Remove(this);
            if (m_app.m_activeDocument == this)
            {
                m_app.m_activeDocument = null;
            }
            m_app.RaiseDocumentClosed(m_documentId);
            return true;
        }

        private void WriteTo(string path)
        {
            if (m_isFamilyDocument)
            {
                ToFamilyData().Write(path);
            }
            else
            {
                WriteProject(path);
            }
            m_modified = false;
        }

        private static string D(double v) => v.ToString("R", CultureInfo.InvariantCulture);

        private static double D(string s) => double.Parse(s, CultureInfo.InvariantCulture);

        private static int I(string s) => int.Parse(s, CultureInfo.InvariantCulture);

        private static string I(int v) => v.ToString(CultureInfo.InvariantCulture);

        private static void SetPoint(XmlElement e, string prefix, XYZ p)
        {
            e.SetAttribute(prefix + "x", D(p.X));
            e.SetAttribute(prefix + "y", D(p.Y));
            e.SetAttribute(prefix + "z", D(p.Z));
        }

        private static XYZ GetPoint(XmlElement e, string prefix)
        {
            return new XYZ(D(e.GetAttribute(prefix + "x")), D(e.GetAttribute(prefix + "y")), D(e.GetAttribute(prefix + "z")));
        }

        private void WriteProject(string path)
        {
            XmlDocument xml = new XmlDocument();
            xml.AppendChild(xml.CreateXmlDeclaration("1.0", "utf-8", null));
            XmlElement root = xml.CreateElement("RevitProject");
            root.SetAttribute("version", m_app.VersionNumber);
            root.SetAttribute("nextElementId", I(m_nextElementId));
            xml.AppendChild(root);

            XmlElement units = xml.CreateElement("Units");
            foreach (KeyValuePair<string, FormatOptions> pair in m_units.m_options)
            {
                XmlElement fo = xml.CreateElement("FormatOptions");
                fo.SetAttribute("spec", pair.Key);
                fo.SetAttribute("unit", pair.Value.GetUnitTypeId().TypeId);
                fo.SetAttribute("accuracy", D(pair.Value.Accuracy));
                fo.SetAttribute("useDefault", pair.Value.UseDefault ? "1" : "0");
                units.AppendChild(fo);
            }
            root.AppendChild(units);

            XmlElement bindings = xml.CreateElement("Bindings");
            foreach (BindingEntry entry in m_bindings.m_entries)
            {
                XmlElement b = xml.CreateElement("Binding");
                b.SetAttribute("guid", entry.Definition.m_guid.ToString("D"));
                b.SetAttribute("name", entry.Definition.Name);
                b.SetAttribute("dataType", entry.DataType.TypeId);
                b.SetAttribute("visible", entry.Definition.Visible ? "1" : "0");
                b.SetAttribute("instance", entry.Instance ? "1" : "0");
                b.SetAttribute("group", entry.Group.ToString());
                b.SetAttribute("categories", string.Join(" ", entry.CategoryIds.Select(I)));
                bindings.AppendChild(b);
            }
            root.AppendChild(bindings);

            XmlElement schemas = xml.CreateElement("Schemas");
            foreach (Guid guid in m_elements.Values.SelectMany(e => e.m_entities.Keys).Distinct())
            {
                Schema schema = Schema.Lookup(guid);
                XmlElement s = xml.CreateElement("Schema");
                s.SetAttribute("guid", guid.ToString("D"));
                s.SetAttribute("name", schema.SchemaName);
                s.SetAttribute("vendorId", schema.VendorId);
                s.SetAttribute("applicationGuid", schema.ApplicationGUID.ToString("D"));
                s.SetAttribute("readAccess", schema.ReadAccessLevel.ToString());
                s.SetAttribute("writeAccess", schema.WriteAccessLevel.ToString());
                foreach (Field field in schema.ListFields())
                {
                    XmlElement f = xml.CreateElement("Field");
                    f.SetAttribute("name", field.FieldName);
                    f.SetAttribute("type", field.ValueType.FullName);
                    s.AppendChild(f);
                }
                schemas.AppendChild(s);
            }
            root.AppendChild(schemas);

            XmlElement elements = xml.CreateElement("Elements");
            foreach (Element e in m_elements.Values)
            {
                elements.AppendChild(WriteElement(xml, e));
            }
            root.AppendChild(elements);
            xml.Save(path);
        }

        private static XmlElement WriteElement(XmlDocument xml, Element e)
        {
            XmlElement x = xml.CreateElement("Element");
            x.SetAttribute("class", e.GetType().Name);
            x.SetAttribute("id", I(e.m_id));
            x.SetAttribute("uniqueId", e.m_uniqueId);
            x.SetAttribute("name", e.m_name);
            x.SetAttribute("category", I((int)e.m_category));
            x.SetAttribute("createdPhase", I(e.m_createdPhase));
            x.SetAttribute("pinned", e.m_pinned ? "1" : "0");
            switch (e)
            {
                case Family f:
                    x.SetAttribute("familyCategory", I((int)f.m_familyCategory));
                    x.SetAttribute("materialType", f.m_materialType.ToString());
                    x.SetAttribute("sectionShape", f.m_shape.ToString());
                    foreach (FamilyParamDef def in f.m_params)
                    {
                        XmlElement p = xml.CreateElement("FamilyParameter");
                        p.SetAttribute("name", def.Name);
                        p.SetAttribute("builtIn", I((int)def.Bip));
                        p.SetAttribute("dataType", def.DataType);
                        x.AppendChild(p);
                    }
                    break;
                case FamilySymbol s:
                    x.SetAttribute("family", I(s.m_familyId));
                    x.SetAttribute("active", s.m_active ? "1" : "0");
                    break;
                case FamilyInstance i:
                    x.SetAttribute("symbol", I(i.m_symbolId));
                    x.SetAttribute("structuralType", i.m_structuralType.ToString());
                    x.SetAttribute("usage", i.m_usage.ToString());
                    x.SetAttribute("rotation", D(i.m_rotation));
                    x.SetAttribute("facingFlipped", i.m_facingFlipped ? "1" : "0");
                    x.SetAttribute("handFlipped", i.m_handFlipped ? "1" : "0");
                    x.SetAttribute("mirrored", i.m_mirrored ? "1" : "0");
                    if (i.m_curve is Arc arc)
                    {
                        XmlElement c = xml.CreateElement("Arc");
                        SetPoint(c, "s", arc.GetEndPoint(0));
                        SetPoint(c, "e", arc.GetEndPoint(1));
                        SetPoint(c, "m", arc.Evaluate(0.5, true));
                        x.AppendChild(c);
                    }
                    else if (i.m_curve != null)
                    {
                        XmlElement c = xml.CreateElement("Line");
                        SetPoint(c, "s", i.m_curve.GetEndPoint(0));
                        SetPoint(c, "e", i.m_curve.GetEndPoint(1));
                        x.AppendChild(c);
                    }
                    if (i.m_point != null)
                    {
                        XmlElement p = xml.CreateElement("Point");
                        SetPoint(p, string.Empty, i.m_point);
                        x.AppendChild(p);
                    }
                    break;
                case Material m:
                    x.SetAttribute("structuralAsset", I(m.m_structuralAssetId));
                    x.SetAttribute("materialClass", m.m_materialClass);
                    x.SetAttribute("materialCategory", m.m_materialCategory);
                    x.SetAttribute("shininess", I(m.m_shininess));
                    x.SetAttribute("smoothness", I(m.m_smoothness));
                    x.SetAttribute("color", I(m.m_color.Red) + " " + I(m.m_color.Green) + " " + I(m.m_color.Blue));
                    x.SetAttribute("cutPattern", I(m.m_cutForegroundPatternId));
                    break;
                case PropertySetElement pse when pse.m_asset != null:
                    StructuralAsset a = pse.m_asset;
                    XmlElement asset = xml.CreateElement("StructuralAsset");
                    asset.SetAttribute("name", a.Name);
                    asset.SetAttribute("class", a.StructuralAssetClass.ToString());
                    asset.SetAttribute("behavior", a.Behavior.ToString());
                    SetPoint(asset, "poisson", a.PoissonRatio);
                    SetPoint(asset, "young", a.YoungModulus);
                    SetPoint(asset, "shear", a.ShearModulus);
                    SetPoint(asset, "thermal", a.ThermalExpansionCoefficient);
                    asset.SetAttribute("density", D(a.Density));
                    asset.SetAttribute("tensile", D(a.MinimumTensileStrength));
                    asset.SetAttribute("yield", D(a.MinimumYieldStress));
                    asset.SetAttribute("reduction", D(a.MetalReductionFactor));
                    asset.SetAttribute("resistance", D(a.MetalResistanceCalculationStrength));
                    x.AppendChild(asset);
                    break;
                case FillPatternElement fp:
                    x.SetAttribute("target", fp.m_target.ToString());
                    break;
            }
            foreach (KeyValuePair<string, object> pair in e.m_values)
            {
                if (pair.Value == null)
                {
                    continue;
                }
                XmlElement v = xml.CreateElement("Value");
                v.SetAttribute("key", pair.Key);
                switch (pair.Value)
                {
                    case string s:
                        v.SetAttribute("type", "String");
                        v.InnerText = s;
                        break;
                    case int n:
                        v.SetAttribute("type", "Integer");
                        v.InnerText = I(n);
                        break;
                    case double d:
                        v.SetAttribute("type", "Double");
                        v.InnerText = D(d);
                        break;
                    case ElementId id:
                        v.SetAttribute("type", "ElementId");
                        v.InnerText = I(id.IntegerValue);
                        break;
                }
                x.AppendChild(v);
            }
            foreach (KeyValuePair<Guid, Entity> pair in e.m_entities)
            {
                XmlElement en = xml.CreateElement("Entity");
                en.SetAttribute("schema", pair.Key.ToString("D"));
                foreach (KeyValuePair<string, object> field in pair.Value.m_values)
                {
                    XmlElement f = xml.CreateElement("Field");
                    f.SetAttribute("name", field.Key);
                    f.SetAttribute("type", field.Value.GetType().FullName);
                    f.InnerText = field.Value is ElementId fid ? I(fid.IntegerValue)
                                : field.Value is IFormattable fmt ? fmt.ToString(field.Value is double || field.Value is float ? "R" : null, CultureInfo.InvariantCulture)
                                : field.Value.ToString();
                    en.AppendChild(f);
                }
                x.AppendChild(en);
            }
            return x;
        }

        internal static Document Load(Autodesk.Revit.ApplicationServices.Application app, string path)
        {
            XmlDocument xml = new XmlDocument();
            xml.Load(path);
            XmlElement root = xml.DocumentElement;
            if (root != null && root.Name == "Family")
            {
                return FromFamilyData(app, FamilyData.Read(path), path);
            }
            if (root == null || root.Name != "RevitProject")
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The file is not a project file: " + path);
            }
            Document doc = new Document(app, false, Path.GetFileNameWithoutExtension(path));
            doc.m_pathName = path;

            XmlElement units = (XmlElement)root.SelectSingleNode("Units");
            if (units != null)
            {
                foreach (XmlElement fo in units.SelectNodes("FormatOptions"))
                {
                    doc.m_units.m_options[fo.GetAttribute("spec")] = new FormatOptions(new ForgeTypeId(fo.GetAttribute("unit")), D(fo.GetAttribute("accuracy")))
                    {
                        UseDefault = fo.GetAttribute("useDefault") == "1",
                    };
                }
            }

            List<BindingEntry> entries = new List<BindingEntry>();
            foreach (XmlElement b in root.SelectNodes("Bindings/Binding"))
            {
                string cats = b.GetAttribute("categories");
                entries.Add(BindingEntry.Create(b.GetAttribute("name"), new Guid(b.GetAttribute("guid")), new ForgeTypeId(b.GetAttribute("dataType")),
                                                b.GetAttribute("visible") == "1", b.GetAttribute("instance") == "1",
                                                cats.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(I),
                                                FamilyData.ParseEnum(b.GetAttribute("group"), BuiltInParameterGroup.INVALID)));
            }
            doc.m_bindings.m_entries = entries;

            foreach (XmlElement s in root.SelectNodes("Schemas/Schema"))
            {
                Guid guid = new Guid(s.GetAttribute("guid"));
                if (Schema.Lookup(guid) != null)
                {
                    continue;
                }
                SchemaBuilder builder = new SchemaBuilder(guid);
                builder.SetSchemaName(s.GetAttribute("name"));
                builder.SetVendorId(s.GetAttribute("vendorId"));
                builder.SetApplicationGUID(new Guid(s.GetAttribute("applicationGuid")));
                builder.SetReadAccessLevel(FamilyData.ParseEnum(s.GetAttribute("readAccess"), AccessLevel.Public));
                builder.SetWriteAccessLevel(FamilyData.ParseEnum(s.GetAttribute("writeAccess"), AccessLevel.Public));
                foreach (XmlElement f in s.SelectNodes("Field"))
                {
                    builder.AddSimpleField(f.GetAttribute("name"), SchemaBuilder.TypeOf(f.GetAttribute("type")));
                }
                builder.Finish();
            }

            foreach (XmlElement x in root.SelectNodes("Elements/Element"))
            {
                Element e = ReadElement(doc, x);
                doc.AddLoaded(e);
                if (e is ProjectInfo)
                {
                    doc.m_projectInfoId = e.m_id;
                }
            }
            doc.m_nextElementId = Math.Max(doc.m_nextElementId, I(root.GetAttribute("nextElementId")));
            return doc;
        }

        private static Element ReadElement(Document doc, XmlElement x)
        {
            Element e;
            switch (x.GetAttribute("class"))
            {
                case "Level":
                    e = new Level(doc);
                    break;
                case "Family":
                    e = new Family(doc)
                    {
                        m_familyCategory = (BuiltInCategory)I(x.GetAttribute("familyCategory")),
                        m_materialType = FamilyData.ParseEnum(x.GetAttribute("materialType"), StructuralMaterialType.Steel),
                        m_shape = FamilyData.ParseEnum(x.GetAttribute("sectionShape"), StructuralSectionShape.NotDefined),
                        m_params = x.SelectNodes("FamilyParameter").Cast<XmlElement>().Select(p => new FamilyParamDef
                        {
                            Name = p.GetAttribute("name"),
                            Bip = (BuiltInParameter)I(p.GetAttribute("builtIn")),
                            DataType = p.GetAttribute("dataType"),
                        }).ToList(),
                    };
                    break;
                case "FamilySymbol":
                    e = new FamilySymbol(doc) { m_familyId = I(x.GetAttribute("family")), m_active = x.GetAttribute("active") == "1" };
                    break;
                case "FamilyInstance":
                    FamilyInstance inst = new FamilyInstance(doc)
                    {
                        m_symbolId = I(x.GetAttribute("symbol")),
                        m_structuralType = FamilyData.ParseEnum(x.GetAttribute("structuralType"), StructuralType.NonStructural),
                        m_usage = FamilyData.ParseEnum(x.GetAttribute("usage"), StructuralInstanceUsage.Undefined),
                        m_rotation = D(x.GetAttribute("rotation")),
                        m_facingFlipped = x.GetAttribute("facingFlipped") == "1",
                        m_handFlipped = x.GetAttribute("handFlipped") == "1",
                        m_mirrored = x.GetAttribute("mirrored") == "1",
                    };
                    if (x.SelectSingleNode("Line") is XmlElement line)
                    {
                        inst.m_curve = Line.CreateBound(GetPoint(line, "s"), GetPoint(line, "e"));
                    }
                    if (x.SelectSingleNode("Arc") is XmlElement arc)
                    {
                        inst.m_curve = Arc.Create(GetPoint(arc, "s"), GetPoint(arc, "e"), GetPoint(arc, "m"));
                    }
                    if (x.SelectSingleNode("Point") is XmlElement point)
                    {
                        inst.m_point = GetPoint(point, string.Empty);
                    }
                    e = inst;
                    break;
                case "Material":
                    string[] rgb = x.GetAttribute("color").Split(' ');
                    e = new Material(doc)
                    {
                        m_structuralAssetId = I(x.GetAttribute("structuralAsset")),
                        m_materialClass = x.GetAttribute("materialClass"),
                        m_materialCategory = x.GetAttribute("materialCategory"),
                        m_shininess = I(x.GetAttribute("shininess")),
                        m_smoothness = I(x.GetAttribute("smoothness")),
                        m_color = new Color(byte.Parse(rgb[0], CultureInfo.InvariantCulture), byte.Parse(rgb[1], CultureInfo.InvariantCulture),
                                            byte.Parse(rgb[2], CultureInfo.InvariantCulture)),
                        m_cutForegroundPatternId = I(x.GetAttribute("cutPattern")),
                    };
                    break;
                case "PropertySetElement":
                    PropertySetElement pse = new PropertySetElement(doc);
                    if (x.SelectSingleNode("StructuralAsset") is XmlElement a)
                    {
                        pse.m_asset = new StructuralAsset(a.GetAttribute("name"), FamilyData.ParseEnum(a.GetAttribute("class"), StructuralAssetClass.Generic))
                        {
                            Behavior = FamilyData.ParseEnum(a.GetAttribute("behavior"), StructuralBehavior.Isotropic),
                            PoissonRatio = GetPoint(a, "poisson"),
                            YoungModulus = GetPoint(a, "young"),
                            ShearModulus = GetPoint(a, "shear"),
                            ThermalExpansionCoefficient = GetPoint(a, "thermal"),
                            Density = D(a.GetAttribute("density")),
                            MinimumTensileStrength = D(a.GetAttribute("tensile")),
                            MinimumYieldStress = D(a.GetAttribute("yield")),
                            MetalReductionFactor = D(a.GetAttribute("reduction")),
                            MetalResistanceCalculationStrength = D(a.GetAttribute("resistance")),
                        };
                    }
                    e = pse;
                    break;
                case "FillPatternElement":
                    e = new FillPatternElement(doc) { m_target = FamilyData.ParseEnum(x.GetAttribute("target"), FillPatternTarget.Drafting) };
                    break;
                case "Phase":
                    e = new Phase(doc);
                    break;
                case "ProjectInfo":
                    e = new ProjectInfo(doc);
                    break;
                case "DataStorage":
                    e = new DataStorage(doc);
                    break;
                default:
                    throw new Autodesk.Revit.Exceptions.InvalidOperationException("Unknown element class in project file: " + x.GetAttribute("class"));
            }
            e.m_id = I(x.GetAttribute("id"));
            e.m_uniqueId = x.GetAttribute("uniqueId");
            e.m_name = x.GetAttribute("name");
            e.m_category = (BuiltInCategory)I(x.GetAttribute("category"));
            e.m_createdPhase = I(x.GetAttribute("createdPhase"));
            e.m_pinned = x.GetAttribute("pinned") == "1";
            foreach (XmlElement v in x.SelectNodes("Value"))
            {
                string text = v.InnerText;
                object value;
                switch (v.GetAttribute("type"))
                {
                    case "Integer": value = I(text); break;
                    case "Double": value = D(text); break;
                    case "ElementId": value = new ElementId(I(text)); break;
                    default: value = text; break;
                }
                e.m_values[v.GetAttribute("key")] = value;
            }
            foreach (XmlElement en in x.SelectNodes("Entity"))
            {
                Schema schema = Schema.Lookup(new Guid(en.GetAttribute("schema")));
                Entity entity = new Entity(schema);
                foreach (XmlElement f in en.SelectNodes("Field"))
                {
                    entity.m_values[f.GetAttribute("name")] = ParseField(f.GetAttribute("type"), f.InnerText);
                }
                e.m_entities[schema.GUID] = entity;
            }
            return e;
        }

        private static object ParseField(string typeName, string text)
        {
            Type type = SchemaBuilder.TypeOf(typeName);
            if (type == typeof(string))
            {
                return text;
            }
            if (type == typeof(ElementId))
            {
                return new ElementId(I(text));
            }
            if (type == typeof(Guid))
            {
                return new Guid(text);
            }
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
