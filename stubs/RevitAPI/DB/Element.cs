// Stand-in of the Revit 2022 API (Autodesk.Revit.*) for running the add-in without Revit.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB
{
    public class ElementId : IEquatable<ElementId>, IComparable<ElementId>
    {
        private readonly int m_value;

        public ElementId(int id)
        {
            m_value = id;
        }

        public ElementId(BuiltInCategory id)
        {
            m_value = (int)id;
        }

        public int IntegerValue => m_value;

        public static ElementId InvalidElementId => new ElementId(-1);

        public int CompareTo(ElementId other) => m_value.CompareTo(other.m_value);

        public bool Equals(ElementId other) => !ReferenceEquals(other, null) && other.m_value == m_value;

        public override bool Equals(object obj) => Equals(obj as ElementId);

        public override int GetHashCode() => m_value;

        public override string ToString() => m_value.ToString();

        public static bool operator ==(ElementId a, ElementId b)
        {
            if (ReferenceEquals(a, null))
            {
                return ReferenceEquals(b, null);
            }
            return a.Equals(b);
        }

        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    public class Element
    {
        private static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();

        internal Document m_doc;
        internal int m_id = -1;
        internal string m_uniqueId;
        internal string m_name = string.Empty;
        internal BuiltInCategory m_category = BuiltInCategory.INVALID;
        internal bool m_pinned;
        internal int m_createdPhase = -1;
        internal Dictionary<string, object> m_values = new Dictionary<string, object>();
        internal Dictionary<Guid, Entity> m_entities = new Dictionary<Guid, Entity>();

        internal Element(Document doc)
        {
            m_doc = doc;
        }

        public ElementId Id => new ElementId(m_id);

        public string UniqueId => m_uniqueId;

        public Document Document => m_doc;

        public virtual string Name
        {
            get { return m_name; }
            set
            {
                m_doc.EnsureModifiable();
                if (string.IsNullOrEmpty(value))
                {
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The name cannot be empty.", "name");
                }
                CheckNewName(value);
                m_name = value;
                NoteModified();
            }
        }

        internal virtual void CheckNewName(string name)
        {
        }

        public Category Category => m_category == BuiltInCategory.INVALID ? null : m_doc.Settings.Categories.get_Item(m_category);

        public virtual Location Location => null;

        public bool Pinned
        {
            get { return m_pinned; }
            set
            {
                m_doc.EnsureModifiable();
                m_pinned = value;
                NoteModified();
            }
        }

        public ElementId CreatedPhaseId
        {
            get { return new ElementId(m_createdPhase); }
            set
            {
                m_doc.EnsureModifiable();
                m_createdPhase = value.IntegerValue;
                NoteModified();
            }
        }

        public ElementId LevelId => GetLevelId();

        internal virtual ElementId GetLevelId() => ElementId.InvalidElementId;

        public ParameterSet Parameters
        {
            get
            {
                ParameterSet set = new ParameterSet();
                foreach (ParamSpec spec in AllSpecs())
                {
                    if (!spec.Alias)
                    {
                        set.Insert(new Parameter(this, spec));
                    }
                }
                return set;
            }
        }

        public Parameter LookupParameter(string name)
        {
            foreach (ParamSpec spec in AllSpecs())
            {
                if (!spec.Alias && spec.Definition.Name == name)
                {
                    return new Parameter(this, spec);
                }
            }
            return null;
        }

        public Parameter get_Parameter(BuiltInParameter parameterId)
        {
            if (parameterId == BuiltInParameter.INVALID)
            {
                return null;
            }
            foreach (ParamSpec spec in AllSpecs())
            {
                if (spec.Bip == parameterId)
                {
                    return new Parameter(this, spec);
                }
            }
            return null;
        }

        public Parameter get_Parameter(Guid guid)
        {
            foreach (ParamSpec spec in AllSpecs())
            {
                if (spec.Guid != Guid.Empty && spec.Guid == guid)
                {
                    return new Parameter(this, spec);
                }
            }
            return null;
        }

        public Parameter get_Parameter(Definition parameterDefinition)
        {
            if (parameterDefinition == null)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentNullException("parameterDefinition");
            }
            Guid guid = Guid.Empty;
            if (parameterDefinition is ExternalDefinition ext)
            {
                guid = ext.GUID;
            }
            else if (parameterDefinition is InternalDefinition intl)
            {
                if (intl.BuiltInParameter != BuiltInParameter.INVALID)
                {
                    return get_Parameter(intl.BuiltInParameter);
                }
                guid = intl.m_guid;
            }
            if (guid != Guid.Empty)
            {
                return get_Parameter(guid);
            }
            foreach (ParamSpec spec in AllSpecs())
            {
                if (ReferenceEquals(spec.Definition, parameterDefinition))
                {
                    return new Parameter(this, spec);
                }
            }
            return null;
        }

        /// <summary>
        /// The base element always returns an empty list here, while Revit returns the ids of the
        /// materials found in the element's geometry, or its paint materials when asked; only a
        /// subclass that overrides this returns anything.
        /// </summary>
        public virtual ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials)
        {
            return new List<ElementId>();
        }

        public Entity GetEntity(Schema schema)
        {
            if (schema == null)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentNullException("schema");
            }
            if (m_entities.TryGetValue(schema.GUID, out Entity stored))
            {
                return stored.Copy();
            }
            return new Entity();
        }

        public void SetEntity(Entity entity)
        {
            if (entity == null)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentNullException("entity");
            }
            if (!entity.IsValid())
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The entity is not valid.", "entity");
            }
            m_doc.EnsureModifiable();
            m_entities[entity.Schema.GUID] = entity.Copy();
            NoteModified();
        }

        public static ChangeType GetChangeTypeElementAddition() => new ChangeType(ChangeType.Addition);

        public static ChangeType GetChangeTypeElementDeletion() => new ChangeType(ChangeType.Deletion);

        public static ChangeType GetChangeTypeAny() => new ChangeType(ChangeType.Modification);

        // The built-in parameters of this kind of element.
        internal virtual IEnumerable<ParamSpec> BuiltInSpecs()
        {
            return Enumerable.Empty<ParamSpec>();
        }

        internal IEnumerable<ParamSpec> AllSpecs()
        {
            foreach (ParamSpec spec in BuiltInSpecs())
            {
                yield return spec;
            }
            if (m_doc != null && m_category != BuiltInCategory.INVALID)
            {
                foreach (ParamSpec spec in m_doc.m_bindings.SpecsFor(this))
                {
                    yield return spec;
                }
            }
        }

        internal object GetValue(ParamSpec spec)
        {
            if (spec.Getter != null)
            {
                return spec.Getter(this);
            }
            m_values.TryGetValue(spec.Key, out object value);
            return value;
        }

        internal void SetValue(ParamSpec spec, object value)
        {
            if (spec.Setter != null)
            {
                spec.Setter(this, value);
            }
            else
            {
                m_values[spec.Key] = value;
            }
        }

        internal void NoteModified()
        {
            m_doc.NoteModified(this);
        }

        internal Element CaptureState()
        {
            Element copy = (Element)MemberwiseClone();
            copy.m_values = new Dictionary<string, object>(m_values);
            copy.m_entities = new Dictionary<Guid, Entity>(m_entities);
            return copy;
        }

        internal void RestoreState(Element copy)
        {
            foreach (FieldInfo field in FieldsOf(GetType()))
            {
                field.SetValue(this, field.GetValue(copy));
            }
            m_values = new Dictionary<string, object>(copy.m_values);
            m_entities = new Dictionary<Guid, Entity>(copy.m_entities);
        }

        private static FieldInfo[] FieldsOf(Type type)
        {
            lock (s_fields)
            {
                if (!s_fields.TryGetValue(type, out FieldInfo[] fields))
                {
                    List<FieldInfo> list = new List<FieldInfo>();
                    for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                    {
                        list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
                    }
                    fields = list.ToArray();
                    s_fields[type] = fields;
                }
                return fields;
            }
        }
    }

    public class Category
    {
        internal Category(BuiltInCategory cat, string name)
        {
            Id = new ElementId(cat);
            Name = name;
        }

        public ElementId Id { get; }

        public string Name { get; }

        internal static string NameOf(BuiltInCategory cat)
        {
            switch (cat)
            {
                case BuiltInCategory.OST_StructuralFraming: return "Structural Framing";
                case BuiltInCategory.OST_StructuralColumns: return "Structural Columns";
                case BuiltInCategory.OST_Materials: return "Materials";
                case BuiltInCategory.OST_ProjectInformation: return "Project Information";
                case BuiltInCategory.OST_Levels: return "Levels";
                case BuiltInCategory.OST_Phases: return "Phases";
                default: return null;
            }
        }
    }

    public class Categories : IEnumerable
    {
        private readonly Dictionary<BuiltInCategory, Category> m_categories = new Dictionary<BuiltInCategory, Category>();

        internal Categories()
        {
            foreach (BuiltInCategory cat in Enum.GetValues(typeof(BuiltInCategory)))
            {
                string name = Category.NameOf(cat);
                if (name != null)
                {
                    m_categories[cat] = new Category(cat, name);
                }
            }
        }

        // Every category number has its category, as in Revit; the unlisted ones are named by number.
        public Category get_Item(BuiltInCategory categoryId)
        {
            if (!m_categories.TryGetValue(categoryId, out Category cat))
            {
                cat = m_categories[categoryId] = new Category(categoryId, categoryId.ToString());
            }
            return cat;
        }

        /// <summary>
        /// Enumeration yields only the six named categories plus any fetched earlier through
        /// get_Item, so what it lists grows with lookups; Revit's Categories lists the document's
        /// categories whatever has been asked for before.
        /// </summary>
        public IEnumerator GetEnumerator() => m_categories.Values.GetEnumerator();
    }

    public class Settings
    {
        internal Settings()
        {
            Categories = new Categories();
        }

        public Categories Categories { get; }
    }

    public class CategorySet : IEnumerable
    {
        private readonly List<Category> m_items = new List<Category>();

        public CategorySet() { }

        public bool Insert(Category item)
        {
            if (item == null || Contains(item))
            {
                return false;
            }
            m_items.Add(item);
            return true;
        }

        public bool Contains(Category item) => item != null && m_items.Any(c => c.Id == item.Id);

        public IEnumerator GetEnumerator() => m_items.GetEnumerator();
    }

    public class ElementSet : IEnumerable
    {
        private readonly List<Element> m_items = new List<Element>();

        /// <summary>
        /// No member here adds to the set, so it always enumerates as empty, unlike Revit's
        /// ElementSet, which offers Insert and a Size count.
        /// </summary>
        public ElementSet() { }

        public IEnumerator GetEnumerator() => m_items.GetEnumerator();
    }

    public abstract class Location
    {
        internal readonly FamilyInstance m_owner;

        internal Location(FamilyInstance owner)
        {
            m_owner = owner;
        }

        public abstract bool Move(XYZ translation);
    }

    public class LocationCurve : Location
    {
        internal LocationCurve(FamilyInstance owner) : base(owner) { }

        public Curve Curve
        {
            get { return m_owner.m_curve; }
            set
            {
                if (value == null)
                {
                    throw new Autodesk.Revit.Exceptions.ArgumentNullException("Curve");
                }
                m_owner.m_doc.EnsureModifiable();
                m_owner.m_curve = value;
                m_owner.NoteModified();
            }
        }

        public override bool Move(XYZ translation)
        {
            Curve = m_owner.m_curve.Moved(translation);
            return true;
        }
    }

    public class LocationPoint : Location
    {
        internal LocationPoint(FamilyInstance owner) : base(owner) { }

        public XYZ Point
        {
            get { return m_owner.m_point; }
            set
            {
                if (value == null)
                {
                    throw new Autodesk.Revit.Exceptions.ArgumentNullException("Point");
                }
                m_owner.m_doc.EnsureModifiable();
                m_owner.m_point = value;
                m_owner.NoteModified();
            }
        }

        public double Rotation => m_owner.m_rotation;

        public override bool Move(XYZ translation)
        {
            Point = m_owner.m_point + translation;
            return true;
        }
    }
}
