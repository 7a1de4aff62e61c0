/*
 * Stores and reads a mark on a view in extensible storage, made of three string fields: a group
 * identifier parameter name, a key value and a level name. WriteMark and ReadMark both get the
 * schema through Prime, so whichever runs first may create and register it. Prime tries its cached
 * field first, then a registered lookup by GUID, and builds the schema with public read and write
 * access only when neither is found. Writing replaces any entity of this schema already on the
 * view. Reading returns null when the value field is empty or any Revit call throws.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace ApartmentNumbering
{
    /// <summary>
    /// Отметка вида в расширяемом хранилище: вид несёт имя
    /// параметра-идентификатора группы, значение ключа и уровень заготовки.
    /// </summary>
    internal static class ApartmentViewStorage
    {
        private const string SchemaName = "AlraDexApartmentView";
        private const string FieldParameter = "IdParameter";
        private const string FieldValue = "Value";
        private const string FieldLevel = "Level";
        private const string VendorId = "VENDOR_ID";
        private static readonly Guid SchemaGuid = new Guid("00000000-0000-0000-0000-000000000001");

        public sealed class ViewMark
        {
            public string IdParameter { get; set; }
            public string Value { get; set; }
            public string Level { get; set; }
        }

        /// <summary>
        /// Схема кэшируется; если она уже зарегистрирована, берётся существующая.
        /// </summary>
        private static Schema _schema;
        private static Schema Prime()
        {
            // The IsValidObject check drops a cached schema object that Revit no longer considers
            // valid, and falls through to a fresh lookup.
            if (_schema != null && _schema.IsValidObject) return _schema;

            Schema existing = Schema.Lookup(SchemaGuid);
            if (existing != null && existing.IsValidObject) { _schema = existing; return _schema; }

            // This is reached only when no schema with this GUID is registered; the field names
            // added here must match the constants passed to Set and Get.
            SchemaBuilder builder = new SchemaBuilder(SchemaGuid);
            builder.SetSchemaName(SchemaName);
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.SetVendorId(VendorId);
            builder.AddSimpleField(FieldParameter, typeof(string)).SetDocumentation("Имя параметра-идентификатора группы");
            builder.AddSimpleField(FieldValue, typeof(string)).SetDocumentation("Значение ключа заготовки");
            builder.AddSimpleField(FieldLevel, typeof(string)).SetDocumentation("Имя уровня заготовки");

            // Finish registers the schema, so later Lookup calls in the session return it instead
            // of building again.
            _schema = builder.Finish();
            return _schema;
        }

        public static bool WriteMark(View view, string idParameter, string value, string level)
        {
            try
            {
                Entity entity = new Entity(Prime());
                // Nulls are stored as empty strings; for example, WriteMark(view, "P", null, "L1")
                // stores an empty Value, and ReadMark then treats the view as unmarked.
                entity.Set(FieldParameter, idParameter ?? string.Empty);
                entity.Set(FieldValue, value ?? string.Empty);
                entity.Set(FieldLevel, level ?? string.Empty);
                // SetEntity needs an open transaction on the view's document; any failure here is
                // swallowed and reported as false.
                view.SetEntity(entity);
                return true;
            }
            catch { return false; }
        }

        public static ViewMark ReadMark(View view)
        {
            if (view == null) return null;
            try
            {
                // A view without this entity yields an entity that is not valid rather than null,
                // hence the IsValid check.
                Entity entity = view.GetEntity(Prime());
                if (entity == null || !entity.IsValid()) return null;

                ViewMark tie = new ViewMark
                {
                    IdParameter = entity.Get<string>(FieldParameter),
                    Value = entity.Get<string>(FieldValue),
                    Level = entity.Get<string>(FieldLevel)
                };
                // A mark with an empty key value counts as absent, whatever the other two fields
                // hold.
                return string.IsNullOrEmpty(tie.Value) ? null : tie;
            }
            catch { return null; }
        }
    }
}
