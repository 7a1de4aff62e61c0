/*
 * Keeps two strings on Revit elements through extensible storage, each in its own single-field
 * schema found by GUID. One is a snapshot text; the other is a linked file's placement, stored as
 * the text form of a CoordinateFrame. Readers only look the schema up and return empty or null
 * when the schema, entity or value is missing. Writers create the schema on first use and cache it
 * in a static field rechecked with IsValidObject. Exceptions become empty, null or false results,
 * and writes need an open Revit transaction.
 */
using System;
using App.Relations;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Strings;

namespace App.Model
{
    /// <summary>Снимок проёма в расширенном хранилище элемента.</summary>
    public static class SnapshotStorage
    {
        private const string SchemaName = "AlraDexOpeningSnapshot";
        private const string FieldText = "Text";

        private static readonly Guid SchemaGuid = new Guid(StringTable.GetCachedString887());
        private static Schema _schema;

        /// <summary>
        /// Checks the cache first, then a lookup by GUID in case the schema is already registered.
        /// Only then does it build a new schema with public read and write access and one string
        /// field.
        /// </summary>
        static Schema GetSchema()
        {
            if (_schema != null && _schema.IsValidObject) return _schema;
            _schema = Schema.Lookup(SchemaGuid);
            if (_schema != null && _schema.IsValidObject) return _schema;

            var builder = new SchemaBuilder(SchemaGuid);
            builder.SetSchemaName(StringTable.GetCachedString883());
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.SetVendorId(StringTable.GetCachedString884());
            builder.AddSimpleField(StringTable.GetCachedString885(), typeof(string)).SetDocumentation(StringTable.GetCachedString886());
            _schema = builder.Finish();
            return _schema;
        }

        /// <summary>
        /// Uses Schema.Lookup rather than GetSchema, so a read never registers the schema; any
        /// failure gives an empty string.
        /// </summary>
        public static string ReadText(Element element)
        {
            if (element == null) return string.Empty;
            try
            {
                Schema schema = Schema.Lookup(SchemaGuid);
                if (schema == null || !schema.IsValidObject) return string.Empty;
                Entity entity = element.GetEntity(schema);
                if (entity == null || !entity.IsValid()) return string.Empty;
                return entity.Get<string>(StringTable.GetCachedString885()) ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        public static bool WriteText(Element element, string text)
        {
            // Null or empty text is refused, so a stored snapshot is never empty and HasText can
            // rely on its length.
            if (element == null || string.IsNullOrEmpty(text)) return false;
            try
            {
                var entity = new Entity(GetSchema());
                entity.Set<string>(StringTable.GetCachedString885(), text);
                // Replaces any entity of this schema already on the element.
                element.SetEntity(entity);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static bool HasText(Element element) => ReadText(element).Length > 0;
    }

    /// <summary>Положение связанного файла в расширенном хранилище элемента.</summary>
    public static class LinkPlaceStorage
    {
        private const string SchemaName = "AlraDexOpeningAccept";
        private const string FieldLink = "LinkPlace";

        private static readonly Guid SchemaGuid = new Guid(StringTable.GetCachedString891());
        private static Schema _schema;

        /// <summary>
        /// Same lookup-or-build order as the snapshot schema, with its own GUID and field.
        /// </summary>
        static Schema GetSchema()
        {
            if (_schema != null && _schema.IsValidObject) return _schema;
            _schema = Schema.Lookup(SchemaGuid);
            if (_schema != null && _schema.IsValidObject) return _schema;

            var builder = new SchemaBuilder(SchemaGuid);
            builder.SetSchemaName(StringTable.GetCachedString888());
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.SetVendorId(StringTable.GetCachedString884());
            builder.AddSimpleField(StringTable.GetCachedString889(), typeof(string)).SetDocumentation(StringTable.GetCachedString890());
            _schema = builder.Finish();
            return _schema;
        }

        /// <summary>
        /// Returns null for a null element, a missing schema or entity, or any exception, including
        /// one raised while parsing the stored text.
        /// </summary>
        public static CoordinateFrame ReadLinkPlace(Element element)
        {
            if (element == null) return null;
            try
            {
                Schema schema = Schema.Lookup(SchemaGuid);
                if (schema == null || !schema.IsValidObject) return null;
                Entity entity = element.GetEntity(schema);
                if (entity == null || !entity.IsValid()) return null;
                return CoordinateFrame.Parse(entity.Get<string>(StringTable.GetCachedString889()));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Stores the transform as CoordinateFrame text, which ReadLinkPlace parses back.
        /// </summary>
        public static bool WriteLinkPlace(Element element, Transform transform)
        {
            if (element == null || transform == null) return false;
            try
            {
                var entity = new Entity(GetSchema());
                entity.Set<string>(StringTable.GetCachedString889(), ToPlacement(transform).ToText());
                element.SetEntity(entity);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Copies the origin and the three basis vectors component by component; transform must not
        /// be null.
        /// </summary>
        public static CoordinateFrame ToPlacement(Transform transform)
        {
            return new CoordinateFrame
            {
                Origin = new Vector3(transform.Origin.X, transform.Origin.Y, transform.Origin.Z),
                BasisX = new Vector3(transform.BasisX.X, transform.BasisX.Y, transform.BasisX.Z),
                BasisY = new Vector3(transform.BasisY.X, transform.BasisY.Y, transform.BasisY.Z),
                BasisZ = new Vector3(transform.BasisZ.X, transform.BasisZ.Y, transform.BasisZ.Z)
            };
        }

        /// <summary>
        /// Reverses ToPlacement by overwriting the origin and all three basis vectors of an
        /// identity transform; frame must not be null.
        /// </summary>
        public static Transform ToTransform(CoordinateFrame frame)
        {
            Transform transform = Transform.Identity;
            transform.Origin = new XYZ(frame.Origin.X, frame.Origin.Y, frame.Origin.Z);
            transform.BasisX = new XYZ(frame.BasisX.X, frame.BasisX.Y, frame.BasisX.Z);
            transform.BasisY = new XYZ(frame.BasisY.X, frame.BasisY.Y, frame.BasisY.Z);
            transform.BasisZ = new XYZ(frame.BasisZ.X, frame.BasisZ.Y, frame.BasisZ.Z);
            return transform;
        }
    }
}
