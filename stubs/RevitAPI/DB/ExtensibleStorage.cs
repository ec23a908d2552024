// Stand-in of the Revit 2022 API (Autodesk.Revit.*) for running the add-in without Revit.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel
    {
        Public = 1,
        Application = 3,
    }

    // Schemas live in memory for the session, as in Revit; opening a project that uses an unknown
    // schema registers it again from the file.
    public class Schema
    {
        private static readonly Dictionary<Guid, Schema> s_schemas = new Dictionary<Guid, Schema>();
        internal readonly List<Field> m_fields = new List<Field>();

        internal Schema(Guid guid, string name)
        {
            GUID = guid;
            SchemaName = name;
        }

        public Guid GUID { get; }
        public string SchemaName { get; }
        public string VendorId { get; internal set; } = string.Empty;
        public Guid ApplicationGUID { get; internal set; }
        public string Documentation { get; internal set; } = string.Empty;
        public AccessLevel ReadAccessLevel { get; internal set; } = AccessLevel.Public;
        public AccessLevel WriteAccessLevel { get; internal set; } = AccessLevel.Public;

        public static Schema Lookup(Guid guid)
        {
            lock (s_schemas)
            {
                s_schemas.TryGetValue(guid, out Schema schema);
                return schema;
            }
        }

        public Field GetField(string fieldName) => m_fields.FirstOrDefault(f => f.FieldName == fieldName);

        public IList<Field> ListFields() => m_fields.ToList();

        internal static Schema Register(Schema schema)
        {
            lock (s_schemas)
            {
                if (s_schemas.ContainsKey(schema.GUID))
                {
                    throw new Autodesk.Revit.Exceptions.InvalidOperationException("A schema with this GUID already exists.");
                }
                s_schemas[schema.GUID] = schema;
                return schema;
            }
        }
    }

    public class Field
    {
        internal Field(Schema schema, string name, Type valueType)
        {
            Schema = schema;
            FieldName = name;
            ValueType = valueType;
        }

        public Schema Schema { get; }
        public string FieldName { get; }
        public Type ValueType { get; }
        public string Documentation { get; internal set; } = string.Empty;
    }

    public class FieldBuilder
    {
        internal readonly string m_name;
        internal readonly Type m_type;
        internal string m_documentation = string.Empty;

        internal FieldBuilder(string name, Type type)
        {
            m_name = name;
            m_type = type;
        }
    }

    public class SchemaBuilder
    {
        private static readonly Type[] s_simpleTypes =
        {
            typeof(bool), typeof(short), typeof(int), typeof(float), typeof(double), typeof(ElementId),
            typeof(Guid), typeof(string), typeof(XYZ),
        };

        private readonly Guid m_guid;
        private string m_name;
        private string m_vendorId = string.Empty;
        private Guid m_applicationGuid;
        private string m_documentation = string.Empty;
        private AccessLevel m_read = AccessLevel.Public;
        private AccessLevel m_write = AccessLevel.Public;
        private readonly List<FieldBuilder> m_fields = new List<FieldBuilder>();

        public SchemaBuilder(Guid guid)
        {
            m_guid = guid;
        }

        public SchemaBuilder SetSchemaName(string schemaName)
        {
            m_name = schemaName;
            return this;
        }

        public SchemaBuilder SetVendorId(string vendorId)
        {
            m_vendorId = vendorId;
            return this;
        }

        public SchemaBuilder SetApplicationGUID(Guid applicationGUID)
        {
            m_applicationGuid = applicationGUID;
            return this;
        }

        public SchemaBuilder SetReadAccessLevel(AccessLevel readAccessLevel)
        {
            m_read = readAccessLevel;
            return this;
        }

        public SchemaBuilder SetWriteAccessLevel(AccessLevel writeAccessLevel)
        {
            m_write = writeAccessLevel;
            return this;
        }

        public FieldBuilder AddSimpleField(string fieldName, Type fieldType)
        {
            if (string.IsNullOrEmpty(fieldName) || m_fields.Any(f => f.m_name == fieldName))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The field name is empty or already used.", "fieldName");
            }
            // Revit also accepts UV and Entity fields, which this stub rejects with an
            // ArgumentException.
            if (!s_simpleTypes.Contains(fieldType))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The field type is not supported.", "fieldType");
            }
            FieldBuilder builder = new FieldBuilder(fieldName, fieldType);
            m_fields.Add(builder);
            return builder;
        }

        public Schema Finish()
        {
            if (string.IsNullOrEmpty(m_name))
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The schema has no name.");
            }
            Schema schema = new Schema(m_guid, m_name)
            {
                VendorId = m_vendorId,
                ApplicationGUID = m_applicationGuid,
                Documentation = m_documentation,
                ReadAccessLevel = m_read,
                WriteAccessLevel = m_write,
            };
            foreach (FieldBuilder fb in m_fields)
            {
                schema.m_fields.Add(new Field(schema, fb.m_name, fb.m_type) { Documentation = fb.m_documentation });
            }
            return Schema.Register(schema);
        }

        internal static Type TypeOf(string name) => s_simpleTypes.FirstOrDefault(t => t.FullName == name);
    }

    public class Entity
    {
        private readonly Schema m_schema;
        internal Dictionary<string, object> m_values = new Dictionary<string, object>();

        public Entity() { }

        public Entity(Schema schema)
        {
            m_schema = schema ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException("schema");
        }

        public Schema Schema => m_schema;

        public bool IsValid() => m_schema != null;

        /// <summary>
        /// This stub returns the raw value for every field type, whereas Revit refuses this
        /// overload for float, double and XYZ fields and requires the overload that takes a unit.
        /// </summary>
        public T Get<T>(string fieldName) => Get<T>(FieldOf(fieldName));

        public T Get<T>(Field field)
        {
            CheckField(field, typeof(T));
            if (m_values.TryGetValue(field.FieldName, out object value))
            {
                return (T)value;
            }
            if (typeof(T) == typeof(string))
            {
                return (T)(object)string.Empty;
            }
            if (typeof(T) == typeof(ElementId))
            {
                return (T)(object)ElementId.InvalidElementId;
            }
            return default(T);
        }

        public void Set<T>(string fieldName, T value) => Set(FieldOf(fieldName), value);

        public void Set<T>(Field field, T value)
        {
            CheckField(field, typeof(T));
            if (value == null)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentNullException("value");
            }
            m_values[field.FieldName] = value;
        }

        private Field FieldOf(string fieldName)
        {
            if (m_schema == null)
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The entity is not valid.");
            }
            Field field = m_schema.GetField(fieldName);
            if (field == null)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The schema has no field named " + fieldName + ".", "fieldName");
            }
            return field;
        }

        private void CheckField(Field field, Type type)
        {
            if (m_schema == null || field.Schema != m_schema)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The field does not belong to the entity's schema.", "field");
            }
            if (field.ValueType != type)
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The type " + type.Name + " does not match the field's type " + field.ValueType.Name + ".");
            }
        }

        internal Entity Copy()
        {
            Entity copy = m_schema != null ? new Entity(m_schema) : new Entity();
            copy.m_values = new Dictionary<string, object>(m_values);
            return copy;
        }
    }

    public class DataStorage : Element
    {
        internal DataStorage(Document doc) : base(doc) { }

        public static DataStorage Create(Document document)
        {
            if (document == null)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentNullException("document");
            }
            document.EnsureModifiable();
            DataStorage storage = new DataStorage(document);
            document.AddElement(storage);
            return storage;
        }
    }
}
