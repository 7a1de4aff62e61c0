/*
 * Stores an apartment link on a view as an extensible storage entity and reads it back. The link
 * has three string fields: the room parameter, its value and a level name. Open finds the schema
 * by its fixed GUID, or builds it with public read and write access, and caches it in a static
 * field. Set and Get both go through Open and catch every exception: Set then reports false and
 * Get returns null.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace AlraDex.Apartments.Services
{
    /// <summary>
    /// The apartment link of a view, kept as extensible storage on the view itself.
    /// </summary>
    internal static class ViewMark
    {
        const string SchemaName = "AlraDexApartmentView";
        const string FieldParameter = "IdParameter";
        const string FieldValue = "Value";
        const string FieldLevel = "Level";

        static readonly System.Guid SchemaGuid = new System.Guid("88C1399F-5DDD-466D-9C29-5C64E5907E78");

        static Schema _schema;

        static Schema Open()
        {
            // The cached schema is reused only while it is still a valid object. Otherwise it is
            // looked up again by GUID, and built only when the lookup finds nothing.
            if (_schema != null && _schema.IsValidObject) return _schema;
            _schema = Schema.Lookup(SchemaGuid);
            if (_schema != null && _schema.IsValidObject) return _schema;
            var builder = new SchemaBuilder(SchemaGuid);
            builder.SetSchemaName(SchemaName);
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.SetVendorId("REXB");
            builder.AddSimpleField(FieldParameter, typeof(string)).SetDocumentation("Параметр помещений, по которому найдена квартира");
            builder.AddSimpleField(FieldValue, typeof(string)).SetDocumentation("Значение параметра: идентификатор квартиры");
            builder.AddSimpleField(FieldLevel, typeof(string)).SetDocumentation("Имя уровня на момент записи, для справки: связь держит уровень самого плана");
            _schema = builder.Finish();
            return _schema;
        }

        public sealed class Data
        {
            public string IdParameter { get; set; }
            public string Value { get; set; }
            public string Level { get; set; }
        }

        public static bool Set(View view, string parameter, string value, string level)
        {
            try
            {
                var entity = new Entity(Open());
                // Null arguments are stored as empty strings, so a reader gets empty text and not
                // null.
                entity.Set(FieldParameter, parameter ?? string.Empty);
                entity.Set(FieldValue, value ?? string.Empty);
                entity.Set(FieldLevel, level ?? string.Empty);
                // SetEntity changes the view, so any failure here, such as no open transaction,
                // ends in the catch and the method returns false.
                view.SetEntity(entity);
                return true;
            }
            catch { return false; }
        }

        public static Data Get(View view)
        {
            if (view == null) return null;
            try
            {
                Entity entity = view.GetEntity(Open());
                if (entity == null || !entity.IsValid()) return null;
                var data = new Data
                {
                    IdParameter = entity.Get<string>(FieldParameter),
                    Value = entity.Get<string>(FieldValue),
                    Level = entity.Get<string>(FieldLevel)
                };
                // A link whose Value is empty counts as absent, so ViewIndex neither indexes nor
                // keys such a view.
                return string.IsNullOrEmpty(data.Value) ? null : data;
            }
            catch { return null; }
        }
    }
}
