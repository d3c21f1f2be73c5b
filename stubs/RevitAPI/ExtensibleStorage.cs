// Stand-in for the Revit API (Autodesk.Revit.DB.ExtensibleStorage), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public = 1, Vendor = 2, Application = 3 }

    public partial class Field
    {
        internal Field(string name, Type valueType) { FieldName = name; ValueType = valueType; }
        public string FieldName { get; }
        public Type ValueType { get; }
    }

    /// <summary>A schema registered for the session, found again by its GUID.</summary>
    public partial class Schema
    {
        private static readonly Dictionary<Guid, Schema> _schemas = new Dictionary<Guid, Schema>();
        private readonly Dictionary<string, Field> _fields = new Dictionary<string, Field>();

        internal Schema(Guid guid, string name, IEnumerable<Field> fields)
        {
            GUID = guid;
            SchemaName = name;
            foreach (Field f in fields) _fields[f.FieldName] = f;
        }

        public Guid GUID { get; }
        public string SchemaName { get; }
        public Field GetField(string fieldName) => _fields.TryGetValue(fieldName, out Field f) ? f : null;

        public static Schema Lookup(Guid guid)
        {
            lock (_schemas) return _schemas.TryGetValue(guid, out Schema s) ? s : null;
        }

        internal static Schema Register(Schema schema)
        {
            lock (_schemas)
            {
                if (_schemas.ContainsKey(schema.GUID))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("A schema with this GUID already exists.");
                _schemas[schema.GUID] = schema;
                return schema;
            }
        }
    }

    public partial class SchemaBuilder
    {
        private readonly Guid _guid;
        private readonly List<Field> _fields = new List<Field>();
        private string _name = string.Empty;

        public SchemaBuilder(Guid guid) { _guid = guid; }
        public SchemaBuilder SetSchemaName(string name) { _name = name; return this; }
        /// <summary>
        /// The access levels are ignored, so any caller can read and write the schema's data. Revit
        /// restricts Vendor and Application levels to the matching vendor or add-in.
        /// </summary>
        public SchemaBuilder SetReadAccessLevel(AccessLevel level) => this;
        public SchemaBuilder SetWriteAccessLevel(AccessLevel level) => this;
        /// <summary>
        /// Returns nothing and accepts any field type. Revit returns a FieldBuilder and throws for
        /// value types that a schema cannot hold.
        /// </summary>
        public void AddSimpleField(string fieldName, Type fieldType) => _fields.Add(new Field(fieldName, fieldType));
        public Schema Finish() => Schema.Register(new Schema(_guid, _name, _fields));
    }

    /// <summary>Values of one schema's fields, held on an element.</summary>
    public partial class Entity
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public Entity() { }
        public Entity(Schema schema) { Schema = schema; }

        public Schema Schema { get; private set; }
        public bool IsValid() => Schema != null;
        /// <summary>
        /// Any value is stored under the field's name, whatever its type. Revit throws when T does
        /// not match the field's value type.
        /// </summary>
        public void Set<T>(Field field, T value) => _values[field.FieldName] = value;
        public T Get<T>(Field field) => _values.TryGetValue(field.FieldName, out object v) ? (T)v : default;

        internal Entity Copy()
        {
            var e = new Entity(Schema);
            foreach (var kv in _values) e._values[kv.Key] = kv.Value;
            return e;
        }
    }
}

namespace Autodesk.Revit.DB
{
    using Autodesk.Revit.DB.ExtensibleStorage;

    public partial class Element
    {
        private Dictionary<Guid, Entity> _entities;

        public Entity GetEntity(Schema schema) =>
            _entities != null && _entities.TryGetValue(schema.GUID, out Entity e) ? e.Copy() : new Entity();

        public void SetEntity(Entity entity)
        {
            Document?.RequireTransaction();
            (_entities ??= new Dictionary<Guid, Entity>())[entity.Schema.GUID] = entity.Copy();
        }

        public bool DeleteEntity(Schema schema)
        {
            Document?.RequireTransaction();
            return _entities != null && _entities.Remove(schema.GUID);
        }
    }
}
