// Stand-in of the Revit 2022 API (Autodesk.Revit.*) for running the add-in without Revit.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Level : Element
    {
        internal Level(Document doc) : base(doc)
        {
            m_category = BuiltInCategory.OST_Levels;
        }

        public static Level Create(Document document, double elevation)
        {
            if (document == null)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentNullException("document");
            }
            document.EnsureModifiable();
            Level level = new Level(document);
            level.m_values[ParamSpec.KeyOf(BuiltInParameter.LEVEL_ELEV)] = elevation;
            // Revit names a new level after the last one, counting up ("Level 1", "Level 2", ...).
            int n = document.ElementsOf<Level>().Count() + 1;
            while (document.ElementsOf<Level>().Any(l => l.m_name == "Level " + n))
            {
                n++;
            }
            level.m_name = "Level " + n;
            level.m_createdPhase = document.LastPhaseId().IntegerValue;
            document.AddElement(level);
            return level;
        }

        public double Elevation
        {
            get { return get_Parameter(BuiltInParameter.LEVEL_ELEV).AsDouble(); }
            set { get_Parameter(BuiltInParameter.LEVEL_ELEV).Set(value); }
        }

        // The stand-in has no project base point offset, so this equals Elevation.
        public double ProjectElevation => Elevation;

        internal override void CheckNewName(string name)
        {
            if (m_doc.ElementsOf<Level>().Any(l => l != this && l.m_name == name))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The name entered is already in use. Enter a unique name.", "name");
            }
        }

        internal override IEnumerable<ParamSpec> BuiltInSpecs()
        {
            yield return ParamSpec.BuiltIn(BuiltInParameter.LEVEL_ELEV, "Elevation", StorageType.Double);
            ParamSpec name = ParamSpec.BuiltIn(BuiltInParameter.DATUM_TEXT, "Name", StorageType.String);
            name.Getter = e => e.m_name;
            name.Setter = (e, v) => e.Name = (string)v;
            yield return name;
        }
    }

    public class Material : Element
    {
        internal int m_structuralAssetId = -1;
        internal string m_materialClass = string.Empty;
        internal string m_materialCategory = string.Empty;
        internal int m_shininess;
        internal int m_smoothness;
        internal Color m_color = new Color(127, 127, 127);
        internal int m_cutForegroundPatternId = -1;

        internal Material(Document doc) : base(doc)
        {
            m_category = BuiltInCategory.OST_Materials;
        }

        public static ElementId Create(Document document, string name)
        {
            if (document == null)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentNullException("document");
            }
            document.EnsureModifiable();
            if (string.IsNullOrEmpty(name) || document.ElementsOf<Material>().Any(m => m.m_name == name))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The name is empty or already in use by another material.", "name");
            }
            Material material = new Material(document) { m_name = name };
            document.AddElement(material);
            return material.Id;
        }

        internal override void CheckNewName(string name)
        {
            if (m_doc.ElementsOf<Material>().Any(m => m != this && m.m_name == name))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The name is already in use by another material.", "name");
            }
        }

        public ElementId StructuralAssetId => new ElementId(m_structuralAssetId);

        public void SetMaterialAspectByPropertySet(MaterialAspect aspect, ElementId propertySetId)
        {
            m_doc.EnsureModifiable();
            // Only the structural aspect is stored; any other aspect, such as thermal, is accepted
            // and silently dropped, whereas Revit assigns the given property set for that aspect
            // as well.
            if (aspect == MaterialAspect.Structural)
            {
                m_structuralAssetId = propertySetId.IntegerValue;
                NoteModified();
            }
        }

        public string MaterialClass
        {
            get { return m_materialClass; }
            set { Change(() => m_materialClass = value); }
        }

        public string MaterialCategory
        {
            get { return m_materialCategory; }
            set { Change(() => m_materialCategory = value); }
        }

        public int Shininess
        {
            get { return m_shininess; }
            set { Change(() => m_shininess = value); }
        }

        public int Smoothness
        {
            get { return m_smoothness; }
            set { Change(() => m_smoothness = value); }
        }

        public Color Color
        {
            get { return m_color; }
            set { Change(() => m_color = value); }
        }

        public ElementId CutForegroundPatternId
        {
            get { return new ElementId(m_cutForegroundPatternId); }
            set { Change(() => m_cutForegroundPatternId = value.IntegerValue); }
        }

        private void Change(Action change)
        {
            m_doc.EnsureModifiable();
            change();
            NoteModified();
        }
    }

    public class StructuralAsset : IDisposable
    {
        public StructuralAsset(string name, StructuralAssetClass structuralAssetClass)
        {
            Name = name;
            StructuralAssetClass = structuralAssetClass;
        }

        public string Name { get; set; }
        public StructuralAssetClass StructuralAssetClass { get; }
        public StructuralBehavior Behavior { get; set; }
        public XYZ PoissonRatio { get; set; } = XYZ.Zero;
        public XYZ YoungModulus { get; set; } = XYZ.Zero;
        public XYZ ShearModulus { get; set; } = XYZ.Zero;
        public XYZ ThermalExpansionCoefficient { get; set; } = XYZ.Zero;
        public double Density { get; set; }
        public double MinimumTensileStrength { get; set; }
        public double MinimumYieldStress { get; set; }
        public double MetalReductionFactor { get; set; }
        public double MetalResistanceCalculationStrength { get; set; }

        public void SetPoissonRatio(double poissonRatio) => PoissonRatio = new XYZ(poissonRatio, poissonRatio, poissonRatio);

        public void SetYoungModulus(double youngModulus) => YoungModulus = new XYZ(youngModulus, youngModulus, youngModulus);

        public void SetShearModulus(double shearModulus) => ShearModulus = new XYZ(shearModulus, shearModulus, shearModulus);

        public void SetThermalExpansionCoefficient(double coefficient) => ThermalExpansionCoefficient = new XYZ(coefficient, coefficient, coefficient);

        public StructuralAsset Copy() => (StructuralAsset)MemberwiseClone();

        /// <summary>
        /// Dispose does nothing in this stub, while Revit's StructuralAsset releases the native
        /// object it wraps.
        /// </summary>
        public void Dispose() { }
    }

    public class PropertySetElement : Element
    {
        internal StructuralAsset m_asset;

        internal PropertySetElement(Document doc) : base(doc) { }

        public static PropertySetElement Create(Document document, StructuralAsset structuralAsset)
        {
            if (document == null)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentNullException("document");
            }
            if (structuralAsset == null)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentNullException("structuralAsset");
            }
            document.EnsureModifiable();
            PropertySetElement pse = new PropertySetElement(document) { m_asset = structuralAsset.Copy(), m_name = structuralAsset.Name };
            document.AddElement(pse);
            return pse;
        }

        public StructuralAsset GetStructuralAsset() => m_asset?.Copy();
    }

    public class FillPatternElement : Element
    {
        internal FillPatternTarget m_target;

        internal FillPatternElement(Document doc) : base(doc) { }

        public static FillPatternElement GetFillPatternElementByName(Document doc, FillPatternTarget target, string name)
        {
            return doc.ElementsOf<FillPatternElement>().FirstOrDefault(f => f.m_target == target && f.m_name == name);
        }
    }

    public class Phase : Element
    {
        internal Phase(Document doc) : base(doc) { }
    }

    public class PhaseArray : IEnumerable
    {
        private readonly List<Phase> m_items = new List<Phase>();

        public void Append(Phase item) => m_items.Add(item);

        public IEnumerator GetEnumerator() => m_items.GetEnumerator();
    }

    public class View : Element
    {
        internal View(Document doc, string name) : base(doc)
        {
            m_name = name;
        }
    }

    public class ProjectInfo : Element
    {
        internal ProjectInfo(Document doc) : base(doc)
        {
            m_category = BuiltInCategory.OST_ProjectInformation;
        }

        public new string Name
        {
            get { return Text(BuiltInParameter.PROJECT_NAME); }
            set { get_Parameter(BuiltInParameter.PROJECT_NAME).Set(value); }
        }

        public string Address
        {
            get { return Text(BuiltInParameter.PROJECT_ADDRESS); }
            set { get_Parameter(BuiltInParameter.PROJECT_ADDRESS).Set(value); }
        }

        public string ClientName
        {
            get { return Text(BuiltInParameter.CLIENT_NAME); }
            set { get_Parameter(BuiltInParameter.CLIENT_NAME).Set(value); }
        }

        public string Status
        {
            get { return Text(BuiltInParameter.PROJECT_STATUS); }
            set { get_Parameter(BuiltInParameter.PROJECT_STATUS).Set(value); }
        }

        public string IssueDate
        {
            get { return Text(BuiltInParameter.PROJECT_ISSUE_DATE); }
            set { get_Parameter(BuiltInParameter.PROJECT_ISSUE_DATE).Set(value); }
        }

        private string Text(BuiltInParameter bip) => get_Parameter(bip).AsString() ?? string.Empty;

        internal override IEnumerable<ParamSpec> BuiltInSpecs()
        {
            yield return ParamSpec.BuiltIn(BuiltInParameter.PROJECT_NAME, "Project Name", StorageType.String);
            yield return ParamSpec.BuiltIn(BuiltInParameter.PROJECT_NUMBER, "Project Number", StorageType.String);
            yield return ParamSpec.BuiltIn(BuiltInParameter.PROJECT_ADDRESS, "Project Address", StorageType.String);
            yield return ParamSpec.BuiltIn(BuiltInParameter.CLIENT_NAME, "Client Name", StorageType.String);
            yield return ParamSpec.BuiltIn(BuiltInParameter.PROJECT_STATUS, "Project Status", StorageType.String);
            yield return ParamSpec.BuiltIn(BuiltInParameter.PROJECT_ISSUE_DATE, "Project Issue Date", StorageType.String);
        }
    }
}
