/*
 * Links a rebar element to its host by storing the host's UniqueId in an extensible-storage entity
 * with a single string field. GetSchema serves both writing and checking: it reuses a cached
 * schema, looks one up by GUID, or builds it. Both the writer and the builder take the field name
 * from StringTable.Text239.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Resources;

namespace App.Rebar
{
    /// <summary>Связь арматуры с хостом: Schema + Entity на элементе арматуры.</summary>
    public static class HostLinkStorage
    {
        private const string SchemaName = "AlraDexRebar";
        private const string FieldHost = "HostUniqueId";
        private static Schema _schema;

        private static Schema GetSchema()
        {
            // The cached schema is checked with IsValidObject before reuse. A lookup by GUID comes
            // before building, so an existing schema is taken rather than built again.
            if (_schema != null && _schema.IsValidObject) return _schema;
            _schema = Schema.Lookup(SchemaGuid);
            if (_schema != null && _schema.IsValidObject) return _schema;
            var builder = new SchemaBuilder(SchemaGuid);
            builder.SetSchemaName(StringTable.Text237());
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.SetVendorId(StringTable.Text238());
            builder.AddSimpleField(StringTable.Text239(), typeof(string)).SetDocumentation(StringTable.Text240());
            _schema = builder.Finish();
            return _schema;
        }

        public static void SetHostUniqueId(Element rebar, Element host)
        {
            if (rebar == null) throw new ArgumentNullException(StringTable.Text241());
            if (host == null) throw new ArgumentNullException(StringTable.Text242());
            var entity = new Entity(GetSchema());
            // A null UniqueId is stored as an empty string. SetEntity replaces any entity of this
            // schema already on the rebar.
            entity.Set(StringTable.Text239(), host.UniqueId ?? string.Empty);
            rebar.SetEntity(entity);
        }

        public static bool HasHostUniqueId(Element rebar)
        {
            if (rebar == null) return false;
            try
            {
                var entity = rebar.GetEntity(GetSchema());
                // Only the presence of a valid entity is checked, not which host id it holds. Any
                // exception reads as false.
                return entity != null && entity.IsValid();
            }
            catch { return false; }
        }

        /// <summary>
        /// The GUID is read from the string table, and stored links are found only while it stays
        /// the same.
        /// </summary>
        private static readonly Guid SchemaGuid = new Guid(StringTable.Text243());
    }
}
