// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Schemas built with SchemaBuilder are kept by GUID for Lookup; an entity holds field values by name and
// an element holds one entity per schema.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel
    {
        Public,
        Vendor,
        Application,
    }

    public class Schema
    {
        private static readonly Dictionary<Guid, Schema> Registered = new Dictionary<Guid, Schema>();

        internal Schema(Guid guid, string name)
        {
            GUID = guid;
            SchemaName = name;
        }

        public Guid GUID { get; }

        public string SchemaName { get; }

        public bool IsValidObject => true;

        public static Schema Lookup(Guid guid) => Registered.TryGetValue(guid, out Schema schema) ? schema : null;

        internal static Schema Register(Schema schema)
        {
            Registered[schema.GUID] = schema;
            return schema;
        }
    }

    public class SchemaBuilder
    {
        public SchemaBuilder SetDocumentation(string documentation) => this;

        public FieldBuilder AddMapField(string fieldName, System.Type keyType, System.Type valueType) => new FieldBuilder();

        private readonly Guid _guid;
        private string _name;

        public SchemaBuilder(Guid guid)
        {
            _guid = guid;
        }

        public SchemaBuilder SetSchemaName(string name)
        {
            _name = name;
            return this;
        }

        public SchemaBuilder SetReadAccessLevel(AccessLevel level) => this;

        public SchemaBuilder SetWriteAccessLevel(AccessLevel level) => this;

        public SchemaBuilder SetVendorId(string vendorId) => this;

        public FieldBuilder AddSimpleField(string fieldName, Type fieldType) => new FieldBuilder();

        public Schema Finish() => Schema.Register(new Schema(_guid, _name));
    }

    public class FieldBuilder
    {
        public FieldBuilder SetDocumentation(string documentation) => this;
    }

    public class Entity
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public Entity()
        {
        }

        public Entity(Schema schema)
        {
            Schema = schema;
        }

        public Schema Schema { get; }

        public bool IsValid() => Schema != null;

        public void Set<T>(string fieldName, T value) => _values[fieldName] = value;

        public T Get<T>(string fieldName) => _values.TryGetValue(fieldName, out object value) ? (T)value : default(T);
    }
}
