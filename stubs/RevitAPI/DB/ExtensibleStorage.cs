// Stand-in for the Revit API (the host program): extensible storage. Schemas are registered per
// session by GUID; entities hold simple field values and are copied onto elements.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public, Vendor, Application }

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
    }

    public class Schema
    {
        private static readonly Dictionary<Guid, Schema> Registered = new Dictionary<Guid, Schema>();
        private readonly List<Field> _fields = new List<Field>();

        internal Schema(Guid guid, string name, IEnumerable<(string Name, Type Type)> fields)
        {
            GUID = guid;
            SchemaName = name;
            foreach (var field in fields)
                _fields.Add(new Field(this, field.Name, field.Type));
        }

        public Guid GUID { get; }
        public string SchemaName { get; }

        public static Schema Lookup(Guid guid) => Registered.TryGetValue(guid, out var schema) ? schema : null;

        public static IList<Schema> ListSchemas() => Registered.Values.ToList();

        public Field GetField(string name) => _fields.FirstOrDefault(f => f.FieldName == name);

        public IList<Field> ListFields() => _fields.ToList();

        public bool IsValidObject => true;

        internal static Schema Register(Schema schema)
        {
            if (Registered.ContainsKey(schema.GUID))
                throw new Exceptions.ArgumentException("A schema with this GUID is already registered.");
            Registered[schema.GUID] = schema;
            return schema;
        }
    }

    public class FieldBuilder
    {
        internal FieldBuilder(string name, Type type)
        {
            Name = name;
            Type = type;
        }

        internal string Name { get; }
        internal Type Type { get; }

        public FieldBuilder SetDocumentation(string documentation) => this;
        public FieldBuilder SetSpec(ForgeTypeId spec) => this;
    }

    public class SchemaBuilder
    {
        private readonly Guid _guid;
        private readonly List<FieldBuilder> _fields = new List<FieldBuilder>();
        private string _name = string.Empty;

        public SchemaBuilder(Guid guid) { _guid = guid; }

        /// <summary>
        /// Access levels, vendor id and documentation are ignored in this stub, so any code may
        /// read and write any schema's entities, unlike Revit, which stores them and refuses reads
        /// or writes that the levels forbid.
        /// </summary>
        public SchemaBuilder SetReadAccessLevel(AccessLevel level) => this;
        public SchemaBuilder SetWriteAccessLevel(AccessLevel level) => this;
        public SchemaBuilder SetVendorId(string vendorId) => this;
        public SchemaBuilder SetDocumentation(string documentation) => this;

        public SchemaBuilder SetSchemaName(string name)
        {
            _name = name;
            return this;
        }

        public FieldBuilder AddSimpleField(string fieldName, Type fieldType)
        {
            var field = new FieldBuilder(fieldName, fieldType);
            _fields.Add(field);
            return field;
        }

        public Schema Finish() => Schema.Register(new Schema(_guid, _name, _fields.Select(f => (f.Name, f.Type))));
    }

    public class Entity
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public Entity() { }

        public Entity(Schema schema) { Schema = schema; }

        public Entity(Guid guid) : this(Schema.Lookup(guid)) { }

        public Schema Schema { get; }

        public bool IsValid() => Schema != null;

        public T Get<T>(Field field) => Get<T>(field.FieldName);

        /// <summary>
        /// A field name that is not in the schema gives the type's default here, and Set stores it,
        /// unlike Revit, which throws for a field the schema lacks.
        /// </summary>
        public T Get<T>(string fieldName) => _values.TryGetValue(fieldName, out var value) ? (T)value : default;

        /// <summary>
        /// The unit is ignored in this stub, so values come back as stored with no conversion,
        /// unlike Revit, which converts them to the given unit.
        /// </summary>
        public T Get<T>(Field field, ForgeTypeId unitTypeId) => Get<T>(field);

        public void Set<T>(Field field, T value) => _values[field.FieldName] = value;

        public void Set<T>(string fieldName, T value) => _values[fieldName] = value;

        public void Set<T>(Field field, T value, ForgeTypeId unitTypeId) => Set(field, value);

        internal Entity Copy()
        {
            var copy = new Entity(Schema);
            foreach (var value in _values)
                copy._values[value.Key] = value.Value;
            return copy;
        }
    }
}
