// Stand-in of the Revit 2022 API (Autodesk.Revit.*) for running the add-in without Revit.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    // One parameter an element carries: its definition, storage and where its value lives.
    internal class ParamSpec
    {
        private static readonly Dictionary<BuiltInParameter, InternalDefinition> s_builtIns = new Dictionary<BuiltInParameter, InternalDefinition>();

        public Definition Definition;
        public StorageType Storage;
        public bool ReadOnly;
        public string Key;
        public BuiltInParameter Bip = BuiltInParameter.INVALID;
        public Guid Guid = Guid.Empty;
        public bool Alias;
        public Func<Element, object> Getter;
        public Action<Element, object> Setter;

        internal static string KeyOf(BuiltInParameter bip) => "bip:" + ((int)bip).ToString(CultureInfo.InvariantCulture);

        internal static ParamSpec BuiltIn(BuiltInParameter bip, string name, StorageType storage, bool readOnly = false)
        {
            InternalDefinition def;
            lock (s_builtIns)
            {
                if (!s_builtIns.TryGetValue(bip, out def))
                {
                    def = new InternalDefinition(name, bip, SpecOf(storage));
                    s_builtIns[bip] = def;
                }
            }
            return new ParamSpec { Definition = def, Storage = storage, ReadOnly = readOnly, Key = KeyOf(bip), Bip = bip };
        }

        // A second built-in id reading and writing the value of another (as the schedule-only ids do).
        internal static ParamSpec AliasOf(BuiltInParameter bip, string name, ParamSpec target)
        {
            ParamSpec spec = BuiltIn(bip, name, target.Storage, target.ReadOnly);
            spec.Key = target.Key;
            spec.Getter = target.Getter;
            spec.Setter = target.Setter;
            spec.Alias = true;
            return spec;
        }

        /// <summary>
        /// Every double-stored built-in gets the length spec and every ElementId-stored one gets
        /// the material spec, so GetDataType on a built-in definition here never reports area,
        /// angle, number or other reference specs, unlike Revit, where each built-in parameter
        /// carries its own spec.
        /// </summary>
        internal static ForgeTypeId SpecOf(StorageType storage)
        {
            switch (storage)
            {
                case StorageType.String: return SpecTypeId.String.Text;
                case StorageType.Integer: return SpecTypeId.Int.Integer;
                case StorageType.Double: return SpecTypeId.Length;
                case StorageType.ElementId: return SpecTypeId.Reference.Material;
                default: return new ForgeTypeId();
            }
        }

        internal static StorageType StorageOf(ForgeTypeId spec)
        {
            if (spec == SpecTypeId.String.Text || spec == SpecTypeId.String.Url)
            {
                return StorageType.String;
            }
            if (spec == SpecTypeId.Int.Integer || spec == SpecTypeId.Boolean.YesNo)
            {
                return StorageType.Integer;
            }
            if (spec == SpecTypeId.Reference.Material)
            {
                return StorageType.ElementId;
            }
            return StorageType.Double;
        }

        internal object DefaultValue()
        {
            switch (Storage)
            {
                case StorageType.Integer: return 0;
                case StorageType.Double: return 0.0;
                case StorageType.ElementId: return ElementId.InvalidElementId;
                default: return null;
            }
        }
    }

    public class Parameter
    {
        private readonly Element m_elem;
        internal readonly ParamSpec m_spec;

        internal Parameter(Element elem, ParamSpec spec)
        {
            m_elem = elem;
            m_spec = spec;
        }

        public Definition Definition => m_spec.Definition;

        public StorageType StorageType => m_spec.Storage;

        public bool IsReadOnly => m_spec.ReadOnly;

        private object Value => m_elem.GetValue(m_spec) ?? m_spec.DefaultValue();

        public string AsString() => m_spec.Storage == StorageType.String ? (string)m_elem.GetValue(m_spec) : null;

        public int AsInteger() => m_spec.Storage == StorageType.Integer ? (int)Value : 0;

        public double AsDouble() => m_spec.Storage == StorageType.Double ? (double)Value : 0.0;

        public ElementId AsElementId() => m_spec.Storage == StorageType.ElementId ? (ElementId)Value : ElementId.InvalidElementId;

        /// <summary>
        /// Doubles come out as the bare stored number, with at most four decimals in invariant
        /// culture, and integers as plain digits, because the document's Units are never consulted.
        /// Revit instead formats the value in the project's display units and shows Yes/No
        /// parameters as words.
        /// </summary>
        public string AsValueString()
        {
            switch (m_spec.Storage)
            {
                case StorageType.String: return AsString();
                case StorageType.Integer: return AsInteger().ToString(CultureInfo.InvariantCulture);
                case StorageType.Double: return AsDouble().ToString("0.####", CultureInfo.InvariantCulture);
                case StorageType.ElementId:
                    Element e = m_elem.Document.GetElement(AsElementId());
                    return e != null ? e.Name : null;
                default: return null;
            }
        }

        public bool Set(string value) => SetValue(value, StorageType.String);

        public bool Set(int value) => SetValue(value, StorageType.Integer);

        public bool Set(double value) => SetValue(value, StorageType.Double);

        public bool Set(ElementId value) => SetValue(value, StorageType.ElementId);

        private bool SetValue(object value, StorageType storage)
        {
            m_elem.m_doc.EnsureModifiable();
            if (m_spec.ReadOnly)
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter is read-only.");
            }
            if (storage != m_spec.Storage)
            {
                return false;
            }
            if (storage == StorageType.ElementId && value == null)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentNullException("value");
            }
            m_elem.SetValue(m_spec, value);
            m_elem.NoteModified();
            return true;
        }
    }

    public class ParameterSet : IEnumerable
    {
        private readonly List<Parameter> m_items = new List<Parameter>();

        /// <summary>
        /// Always adds and returns true, so the same parameter can be inserted twice. Revit's
        /// ParameterSet behaves as a set and returns false for a parameter it already holds.
        /// </summary>
        public bool Insert(Parameter item)
        {
            m_items.Add(item);
            return true;
        }

        public IEnumerator GetEnumerator() => m_items.GetEnumerator();
    }

    public abstract class Definition
    {
        internal Definition(string name, ForgeTypeId dataType)
        {
            Name = name;
            m_dataType = dataType;
        }

        private readonly ForgeTypeId m_dataType;

        public string Name { get; internal set; }

        public BuiltInParameterGroup ParameterGroup { get; internal set; } = BuiltInParameterGroup.INVALID;

        public ForgeTypeId GetDataType() => new ForgeTypeId(m_dataType.TypeId);
    }

    public class InternalDefinition : Definition
    {
        internal Guid m_guid = Guid.Empty;

        internal InternalDefinition(string name, BuiltInParameter bip, ForgeTypeId dataType) : base(name, dataType)
        {
            BuiltInParameter = bip;
        }

        public BuiltInParameter BuiltInParameter { get; }

        public bool Visible { get; internal set; } = true;
    }

    public class ExternalDefinition : Definition
    {
        internal ExternalDefinition(string name, ForgeTypeId dataType, Guid guid, bool visible, bool userModifiable,
                                    string description, bool hideWhenNoValue, DefinitionGroup owner) : base(name, dataType)
        {
            GUID = guid;
            Visible = visible;
            UserModifiable = userModifiable;
            Description = description ?? string.Empty;
            HideWhenNoValue = hideWhenNoValue;
            OwnerGroup = owner;
        }

        public Guid GUID { get; }
        public bool Visible { get; }
        public bool UserModifiable { get; }
        public string Description { get; }
        public bool HideWhenNoValue { get; }
        public DefinitionGroup OwnerGroup { get; }
    }

    public class ExternalDefinitionCreationOptions : IDisposable
    {
        public ExternalDefinitionCreationOptions(string name, ForgeTypeId dataType)
        {
            Name = name;
            m_type = dataType;
        }

        private ForgeTypeId m_type;

        public string Name { get; set; }
        public Guid GUID { get; set; } = Guid.Empty;
        public bool Visible { get; set; } = true;
        public bool UserModifiable { get; set; } = true;
        public string Description { get; set; } = string.Empty;
        public bool HideWhenNoValue { get; set; }

        public ForgeTypeId GetDataType() => m_type;

        /// <summary>
        /// Empty here, so the options stay usable after disposal. In Revit, Dispose releases the
        /// underlying object, and using it afterwards throws.
        /// </summary>
        public void Dispose() { }
    }

    public abstract class Binding
    {
    }

    public abstract class ElementBinding : Binding
    {
        internal ElementBinding(CategorySet categories)
        {
            Categories = categories ?? new CategorySet();
        }

        public CategorySet Categories { get; set; }
    }

    public class InstanceBinding : ElementBinding
    {
        public InstanceBinding(CategorySet categorySet) : base(categorySet) { }
    }

    public class TypeBinding : ElementBinding
    {
        public TypeBinding(CategorySet categorySet) : base(categorySet) { }
    }

    // A shared parameter bound in a document.
    internal class BindingEntry
    {
        public InternalDefinition Definition;
        public bool Instance;
        public int[] CategoryIds;
        public BuiltInParameterGroup Group;
        public ForgeTypeId DataType;
        public ParamSpec Spec;

        internal static BindingEntry Create(string name, Guid guid, ForgeTypeId dataType, bool visible, bool instance,
                                            IEnumerable<int> categoryIds, BuiltInParameterGroup group)
        {
            InternalDefinition def = new InternalDefinition(name, BuiltInParameter.INVALID, dataType)
            {
                m_guid = guid,
                Visible = visible,
                ParameterGroup = group,
            };
            return new BindingEntry
            {
                Definition = def,
                Instance = instance,
                CategoryIds = categoryIds.ToArray(),
                Group = group,
                DataType = dataType,
                Spec = new ParamSpec
                {
                    Definition = def,
                    Storage = ParamSpec.StorageOf(dataType),
                    Key = "guid:" + guid.ToString("D"),
                    Guid = guid,
                },
            };
        }

        internal ElementBinding MakeBinding(Document doc)
        {
            CategorySet set = new CategorySet();
            foreach (int id in CategoryIds)
            {
                Category cat = doc.Settings.Categories.get_Item((BuiltInCategory)id);
                if (cat != null)
                {
                    set.Insert(cat);
                }
            }
            return Instance ? (ElementBinding)new InstanceBinding(set) : new TypeBinding(set);
        }
    }

    public class DefinitionBindingMap : IEnumerable
    {
        internal readonly Document m_doc;
        internal List<BindingEntry> m_entries = new List<BindingEntry>();

        internal DefinitionBindingMap(Document doc)
        {
            m_doc = doc;
        }

        internal BindingEntry Find(Definition key)
        {
            Guid guid = Guid.Empty;
            if (key is ExternalDefinition ext)
            {
                guid = ext.GUID;
            }
            else if (key is InternalDefinition intl)
            {
                guid = intl.m_guid;
            }
            if (guid == Guid.Empty)
            {
                return null;
            }
            return m_entries.FirstOrDefault(e => e.Definition.m_guid == guid);
        }

        public DefinitionBindingMapIterator ForwardIterator() => new DefinitionBindingMapIterator(this, m_entries.ToList());

        public IEnumerator GetEnumerator() => m_entries.Select(e => (Binding)e.MakeBinding(m_doc)).ToList().GetEnumerator();

        internal IEnumerable<ParamSpec> SpecsFor(Element element)
        {
            bool isType = element is FamilySymbol;
            int cat = (int)element.m_category;
            foreach (BindingEntry entry in m_entries)
            {
                if (entry.Instance != isType && entry.CategoryIds.Contains(cat))
                {
                    yield return entry.Spec;
                }
            }
        }
    }

    public class BindingMap : DefinitionBindingMap
    {
        internal BindingMap(Document doc) : base(doc) { }

        public bool Insert(Definition key, Binding item, BuiltInParameterGroup parameterGroup)
        {
            CheckArguments(key, item);
            m_doc.EnsureModifiable();
            if (Find(key) != null)
            {
                return false;
            }
            Add(key, (ElementBinding)item, parameterGroup);
            return true;
        }

        private static void CheckArguments(Definition key, Binding item)
        {
            if (key == null)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentNullException("key");
            }
            if (!(item is ElementBinding))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The binding must be an InstanceBinding or a TypeBinding.", "item");
            }
        }

        private void Add(Definition key, ElementBinding binding, BuiltInParameterGroup group)
        {
            Guid guid;
            bool visible = true;
            if (key is ExternalDefinition ext)
            {
                guid = ext.GUID;
                visible = ext.Visible;
            }
            else if (key is InternalDefinition intl && intl.m_guid != Guid.Empty)
            {
                guid = intl.m_guid;
                visible = intl.Visible;
            }
            else
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("Only shared parameter definitions can be bound by the stand-in.", "key");
            }
            List<int> ids = new List<int>();
            foreach (Category cat in binding.Categories)
            {
                ids.Add(cat.Id.IntegerValue);
            }
            // The list is replaced, never changed in place, so document snapshots can share it.
            m_entries = m_entries.Concat(new[] { BindingEntry.Create(key.Name, guid, key.GetDataType(), visible,
                                                                        binding is InstanceBinding, ids, group) }).ToList();
        }
    }

    public class DefinitionBindingMapIterator
    {
        private readonly DefinitionBindingMap m_map;
        private readonly List<BindingEntry> m_entries;
        private int m_pos = -1;

        internal DefinitionBindingMapIterator(DefinitionBindingMap map, List<BindingEntry> entries)
        {
            m_map = map;
            m_entries = entries;
        }

        public bool MoveNext()
        {
            m_pos++;
            return m_pos < m_entries.Count;
        }

        public Definition Key => m_entries[m_pos].Definition;
    }

    public class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId() : this(string.Empty) { }

        public ForgeTypeId(string typeId)
        {
            TypeId = typeId ?? string.Empty;
        }

        public string TypeId { get; }

        public bool Equals(ForgeTypeId other) => !ReferenceEquals(other, null) && other.TypeId == TypeId;

        public override bool Equals(object obj) => Equals(obj as ForgeTypeId);

        public override int GetHashCode() => TypeId.GetHashCode();

        public static bool operator ==(ForgeTypeId a, ForgeTypeId b)
        {
            if (ReferenceEquals(a, null))
            {
                return ReferenceEquals(b, null);
            }
            return a.Equals(b);
        }

        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);

        public override string ToString() => TypeId;
    }

    public static class SpecTypeId
    {
        public static ForgeTypeId Length => new ForgeTypeId("autodesk.spec.aec:length-2.0.0");
        public static ForgeTypeId Angle => new ForgeTypeId("autodesk.spec.aec:angle-2.0.0");

        public static class String
        {
            public static ForgeTypeId Text => new ForgeTypeId("autodesk.spec:spec.string-2.0.0");
            public static ForgeTypeId Url => new ForgeTypeId("autodesk.spec.string:url-2.0.0");
        }

        public static class Int
        {
            public static ForgeTypeId Integer => new ForgeTypeId("autodesk.spec:spec.int64-2.0.0");
        }

        public static class Boolean
        {
            public static ForgeTypeId YesNo => new ForgeTypeId("autodesk.spec:spec.bool-1.0.0");
        }

        public static class Reference
        {
            public static ForgeTypeId Material => new ForgeTypeId("autodesk.spec.aec:material-1.0.0");
        }
    }

    public static class UnitTypeId
    {
        public static ForgeTypeId FeetFractionalInches => new ForgeTypeId("autodesk.unit.unit:feetFractionalInches-1.0.0");
        public static ForgeTypeId Millimeters => new ForgeTypeId("autodesk.unit.unit:millimeters-1.0.1");
        public static ForgeTypeId Centimeters => new ForgeTypeId("autodesk.unit.unit:centimeters-1.0.1");
        public static ForgeTypeId Meters => new ForgeTypeId("autodesk.unit.unit:meters-1.0.1");
        public static ForgeTypeId MetersCentimeters => new ForgeTypeId("autodesk.unit.unit:metersCentimeters-1.0.1");
        public static ForgeTypeId Degrees => new ForgeTypeId("autodesk.unit.unit:degrees-1.0.1");
        public static ForgeTypeId General => new ForgeTypeId("autodesk.unit.unit:general-1.0.1");
    }

    public enum UnitSystem
    {
        Metric = 0,
        Imperial = 1,
    }

    public class FormatOptions
    {
        private ForgeTypeId m_unit;

        public FormatOptions(ForgeTypeId unitTypeId)
        {
            m_unit = unitTypeId;
        }

        public FormatOptions(ForgeTypeId unitTypeId, double accuracy) : this(unitTypeId)
        {
            Accuracy = accuracy;
        }

        public bool UseDefault { get; set; }

        public double Accuracy { get; set; } = 1.0 / 3072.0;

        public ForgeTypeId GetUnitTypeId() => new ForgeTypeId(m_unit.TypeId);

        public void SetUnitTypeId(ForgeTypeId unitTypeId) => m_unit = unitTypeId;

        internal FormatOptions Copy() => new FormatOptions(m_unit, Accuracy) { UseDefault = UseDefault };
    }

    public class Units
    {
        internal readonly Dictionary<string, FormatOptions> m_options = new Dictionary<string, FormatOptions>();

        public Units(UnitSystem unitSystem)
        {
            if (unitSystem == UnitSystem.Metric)
            {
                m_options[SpecTypeId.Length.TypeId] = new FormatOptions(UnitTypeId.Millimeters, 1.0 / 304.8);
            }
            else
            {
                m_options[SpecTypeId.Length.TypeId] = new FormatOptions(UnitTypeId.FeetFractionalInches, 1.0 / 3072.0);
            }
            m_options[SpecTypeId.Angle.TypeId] = new FormatOptions(UnitTypeId.Degrees, 0.01);
        }

        /// <summary>
        /// Only the length and angle specs set up by the constructor, or by SetFormatOptions, have
        /// stored options. Any other spec, measurable or not, gets a general unit with accuracy
        /// 0.01. Revit instead returns each measurable spec's own defaults and throws
        /// ArgumentException for a spec that is not measurable.
        /// </summary>
        public FormatOptions GetFormatOptions(ForgeTypeId specTypeId)
        {
            if (m_options.TryGetValue(specTypeId.TypeId, out FormatOptions fo))
            {
                return fo.Copy();
            }
            return new FormatOptions(UnitTypeId.General, 0.01);
        }

        /// <summary>
        /// Any unit is stored for any spec without a check. Revit throws ArgumentException when the
        /// unit in the options is not valid for the given spec.
        /// </summary>
        public void SetFormatOptions(ForgeTypeId specTypeId, FormatOptions options) => m_options[specTypeId.TypeId] = options.Copy();

        internal Units Copy()
        {
            Units copy = new Units(UnitSystem.Imperial);
            copy.m_options.Clear();
            foreach (KeyValuePair<string, FormatOptions> pair in m_options)
            {
                copy.m_options[pair.Key] = pair.Value.Copy();
            }
            return copy;
        }
    }
}
