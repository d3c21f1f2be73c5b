// Stand-in for the Revit API (Autodesk.Revit.DB.ExtensibleStorage), written for FenbeVel from its call sites; not Autodesk's code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public = 1, Vendor = 2, Application = 3 }

    /// <summary>A data layout that elements can carry; schemas live for the session, found by GUID.</summary>
    public partial class Schema
    {
        private static readonly Dictionary<Guid, Schema> _registry = new Dictionary<Guid, Schema>();
        private readonly List<Field> _fields;

        internal Schema(Guid guid, string name, AccessLevel read, AccessLevel write, IEnumerable<Field> fields)
        {
            GUID = guid; SchemaName = name; ReadAccessLevel = read; WriteAccessLevel = write;
            _fields = fields.ToList();
            foreach (Field f in _fields) f.Schema = this;
        }

        public Guid GUID { get; }
        internal string SchemaName { get; }
        internal AccessLevel ReadAccessLevel { get; }
        internal AccessLevel WriteAccessLevel { get; }

        public static Schema Lookup(Guid guid) { lock (_registry) return _registry.TryGetValue(guid, out Schema s) ? s : null; }

        public Field GetField(string name) => _fields.FirstOrDefault(f => f.FieldName == name);

        internal static Schema Register(Schema schema)
        {
            lock (_registry)
            {
                if (_registry.ContainsKey(schema.GUID))
                    throw new Autodesk.Revit.Exceptions.InvalidOperationException("A schema with this GUID already exists.");
                _registry[schema.GUID] = schema;
                return schema;
            }
        }
    }

    public partial class Field
    {
        internal Field(string name, Type valueType) { FieldName = name; ValueType = valueType; }
        public string FieldName { get; }
        public Type ValueType { get; }
        public Schema Schema { get; internal set; }
    }

    public partial class FieldBuilder
    {
        internal FieldBuilder(Field field) { Field = field; }
        internal Field Field { get; }
    }

    public partial class SchemaBuilder
    {
        private readonly Guid _guid;
        private readonly List<Field> _fields = new List<Field>();
        private string _name = string.Empty;
        private AccessLevel _read = AccessLevel.Public, _write = AccessLevel.Public;

        public SchemaBuilder(Guid guid) { _guid = guid; }

        public SchemaBuilder SetSchemaName(string schemaName) { _name = schemaName; return this; }
        public SchemaBuilder SetReadAccessLevel(AccessLevel readAccessLevel) { _read = readAccessLevel; return this; }
        public SchemaBuilder SetWriteAccessLevel(AccessLevel writeAccessLevel) { _write = writeAccessLevel; return this; }

        public FieldBuilder AddSimpleField(string fieldName, Type fieldType)
        {
            if (_fields.Any(f => f.FieldName == fieldName))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The field \"" + fieldName + "\" already exists.");
            var field = new Field(fieldName, fieldType);
            _fields.Add(field);
            return new FieldBuilder(field);
        }

        public Schema Finish() => Schema.Register(new Schema(_guid, _name, _read, _write, _fields));
    }

    /// <summary>Values of a schema's fields; an entity made without a schema is invalid.</summary>
    public partial class Entity
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public Entity() { }
        public Entity(Schema schema) { Schema = schema ?? throw new ArgumentNullException(nameof(schema)); }

        public Schema Schema { get; }
        public bool IsValid() => Schema != null;

        public void Set<FieldType>(Field field, FieldType value)
        {
            RequireOwnField(field);
            if (!field.ValueType.IsAssignableFrom(typeof(FieldType)))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The field holds " + field.ValueType.Name + ".");
            _values[field.FieldName] = value;
        }

        public FieldType Get<FieldType>(Field field)
        {
            RequireOwnField(field);
            return _values.TryGetValue(field.FieldName, out object v) ? (FieldType)v : default;
        }

        internal Entity Copy()
        {
            var copy = new Entity(Schema);
            foreach (var pair in _values) copy._values[pair.Key] = pair.Value;
            return copy;
        }

        private void RequireOwnField(Field field)
        {
            if (!IsValid()) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The entity is not valid.");
            if (field == null || field.Schema != Schema) throw new Autodesk.Revit.Exceptions.ArgumentException("The field does not belong to the entity's schema.");
        }
    }
}

namespace Autodesk.Revit.DB
{
    using Autodesk.Revit.DB.ExtensibleStorage;

    public partial class Element
    {
        private readonly Dictionary<Guid, Entity> _entities = new Dictionary<Guid, Entity>();

        /// <summary>A copy of the element's entity of that schema; an invalid entity when it has none.</summary>
        public Entity GetEntity(Schema schema) =>
            _entities.TryGetValue(schema.GUID, out Entity e) ? e.Copy() : new Entity();

        public void SetEntity(Entity entity)
        {
            if (entity == null || !entity.IsValid()) throw new Autodesk.Revit.Exceptions.ArgumentException("The entity is not valid.");
            Document?.RequireTransaction();
            _entities[entity.Schema.GUID] = entity.Copy();
        }
    }
}
