// Stand-in of the Revit 2022 API (Autodesk.Revit.*) for running the add-in without Revit.
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.Creation
{
    public class Document
    {
        private readonly Autodesk.Revit.DB.Document m_doc;

        internal Document(Autodesk.Revit.DB.Document doc)
        {
            m_doc = doc;
        }

        // A framing member (or slanted column) along a curve.
        public FamilyInstance NewFamilyInstance(Curve curve, FamilySymbol symbol, Level level, StructuralType structuralType)
        {
            if (curve == null)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentNullException("curve");
            }
            FamilyInstance inst = NewInstance(symbol, structuralType);
            inst.m_curve = curve;
            ElementId levelId = level != null ? level.Id : ElementId.InvalidElementId;
            if (structuralType == StructuralType.Column)
            {
                inst.m_usage = StructuralInstanceUsage.Column;
                SetColumnLevels(inst, level, Math.Min(curve.GetEndPoint(0).Z, curve.GetEndPoint(1).Z));
            }
            else
            {
                inst.m_usage = structuralType == StructuralType.Beam ? StructuralInstanceUsage.Girder
                             : structuralType == StructuralType.Brace ? StructuralInstanceUsage.Brace
                             : StructuralInstanceUsage.Other;
                inst.m_values[Key(BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM)] = levelId;
            }
            m_doc.AddElement(inst);
            return inst;
        }

        // A vertical column (or other point-placed instance) at a point on a level.
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType)
        {
            if (location == null)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentNullException("location");
            }
            if (level == null)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentNullException("level");
            }
            FamilyInstance inst = NewInstance(symbol, structuralType);
            inst.m_point = location;
            if (structuralType == StructuralType.Column)
            {
                inst.m_usage = StructuralInstanceUsage.Column;
                SetColumnLevels(inst, level, location.Z);
            }
            else
            {
                inst.m_values[Key(BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM)] = level.Id;
            }
            m_doc.AddElement(inst);
            return inst;
        }

        private FamilyInstance NewInstance(FamilySymbol symbol, StructuralType structuralType)
        {
            if (symbol == null)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentNullException("symbol");
            }
            m_doc.EnsureModifiable();
            if (symbol.Document != m_doc)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The symbol does not belong to this document.", "symbol");
            }
            if (!symbol.IsActive)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The symbol is not active.", "symbol");
            }
            FamilyInstance inst = new FamilyInstance(m_doc)
            {
                m_symbolId = symbol.m_id,
                m_category = symbol.m_category,
                m_structuralType = structuralType,
                m_createdPhase = m_doc.LastPhaseId().IntegerValue,
                m_name = symbol.Name,
            };
            inst.SetDefaults();
            return inst;
        }

        // The base is the given level; the top is the next level up (or 10 ft over the base level).
        private void SetColumnLevels(FamilyInstance inst, Level level, double baseZ)
        {
            Level top = m_doc.ElementsOf<Level>().Where(l => l.Elevation > level.Elevation + 1.0e-9).OrderBy(l => l.Elevation).FirstOrDefault();
            inst.m_values[Key(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM)] = level.Id;
            inst.m_values[Key(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM)] = baseZ - level.Elevation;
            inst.m_values[Key(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM)] = (top ?? level).Id;
            inst.m_values[Key(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM)] = top != null ? 0.0 : 10.0;
        }

        private static string Key(BuiltInParameter bip) => ParamSpec.KeyOf(bip);
    }

    public class Application
    {
        internal Application() { }

        public CategorySet NewCategorySet() => new CategorySet();

        public InstanceBinding NewInstanceBinding(CategorySet categorySet) => new InstanceBinding(categorySet);
    }
}
