/*
 * Stores and reads a string-to-string map in the project's Extensible Storage, on DataStorage
 * elements that carry a fixed schema GUID. The schema object is looked up once and cached in a
 * static field. GetOrCreateSchema builds the schema when it is absent, while ReadMapFields only
 * looks it up, so reading never creates a schema. Reads go through a single DataStorage, the one
 * with the lowest ElementId among those carrying the schema, while CollectStorageIds returns every
 * such element.
 */
#region Namespaces
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
#endregion

namespace ApartmentNumbering
{
    /// <summary>
    /// Сохраняет связку параметров квартирографии прямо в проекте через Extensible Storage.
    /// </summary>
    public static class ApartmentStorage
    {
        public static readonly Guid SchemaGuid = new Guid("F617E2DD-779D-4818-874E-295F0063DC26");
        public const string StorageName = "AlraDex: квартирография";
        public const string TransactionName = "AlraDex: связка параметров квартирографии";

        private const string SchemaName = "AlraDexApartments";
        private const string MapField = "Map";
        private const string VendorId = "LORDABEX";

        /// <summary>
        /// Cached across documents and calls, but reused only while IsValidObject holds; otherwise
        /// a fresh Schema.Lookup replaces it.
        /// </summary>
        private static Schema _schema;

        public static int Version { get; private set; }

        private static Schema TryGetExistingSchema()
        {
            if (_schema != null && _schema.IsValidObject)
            {
                return _schema;
            }

            var existing = Schema.Lookup(SchemaGuid);
            if (existing != null && existing.IsValidObject)
            {
                _schema = existing;
            }

            // Yields null when the schema is not registered in the session or the looked-up object
            // is invalid; the cache is overwritten only by a valid result.
            return existing != null && existing.IsValidObject ? existing : null;
        }

        private static Schema GetOrCreateSchema()
        {
            Schema existing = TryGetExistingSchema();
            if (existing != null)
            {
                return existing;
            }

            SchemaBuilder builder = new SchemaBuilder(SchemaGuid);
            builder.SetSchemaName(SchemaName);
            builder.SetReadAccessLevel(AccessLevel.Public);
            // Anyone may read entities of this schema, but writing them requires an add-in whose
            // vendor id matches the one set below.
            builder.SetWriteAccessLevel(AccessLevel.Vendor);
            builder.SetVendorId(VendorId);
            builder.SetDocumentation("Связка параметров квартирографии AlraDex");

            FieldBuilder triple = builder.AddMapField(MapField, typeof(string), typeof(string));
            triple.SetDocumentation("Записи: Помещение<tab>Назначение<tab>Квартира");

            _schema = builder.Finish();
            return _schema;
        }

        /// <summary>Читает связку, сохранённую в проекте.</summary>
        public static Dictionary<string, string> ReadMapFields(Document doc)
        {
            // Keys are case-insensitive, so stored entries that differ only in case collapse into
            // one, and the later one in the stored map wins.
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (doc == null || doc.IsFamilyDocument)
                {
                    return result;
                }

                Schema schema = TryGetExistingSchema();
                if (schema == null)
                {
                    return result;
                }

                DataStorage isolationStorage = GetPrimaryStorage(doc);
                if (isolationStorage == null)
                {
                    return result;
                }

                // A storage that never received this schema gives back an entity that is not valid
                // rather than null, so both checks are needed.
                Entity entity = isolationStorage.GetEntity(schema);
                if (entity == null || !entity.IsValid())
                {
                    return result;
                }

                IDictionary<string, string> map = entity.Get<IDictionary<string, string>>(MapField);
                if (map == null)
                {
                    return result;
                }

                foreach (KeyValuePair<string, string> kv in map)
                {
                    // Entries with a blank key or value are dropped and the rest are trimmed, so "
                    // A " mapped to " 1 " is read as A mapped to 1.
                    if (!string.IsNullOrWhiteSpace(kv.Key) && !string.IsNullOrWhiteSpace(kv.Value))
                    {
                        result[kv.Key.Trim()] = kv.Value.Trim();
                    }
                }
            }
            catch
            {
                // Схема ещё не создана или данных нет — работаем как с пустой связкой.
                result.Clear();
            }
            return result;
        }

        public static List<ElementId> CollectStorageIds(Document doc)
        {
            List<ElementId> ids = new List<ElementId>();
            try
            {
                if (doc == null || doc.IsFamilyDocument)
                {
                    return ids;
                }

                // Collects every storage element with the schema, not just the one ReadMapFields
                // reads; an exception leaves the list empty.
                ids.AddRange(new FilteredElementCollector(doc)
                    .OfClass(typeof(DataStorage))
                    .WherePasses(new ExtensibleStorageFilter(SchemaGuid))
                    .ToElementIds());
            }
            catch
            {
            }

            return ids;
        }

        private static DataStorage GetPrimaryStorage(Document doc)
        {
            DataStorage selected = null;
            foreach (Element element in new FilteredElementCollector(doc)
                .OfClass(typeof(DataStorage))
                .WherePasses(new ExtensibleStorageFilter(SchemaGuid)))
            {
                DataStorage storage = element as DataStorage;
                // The lowest ElementId wins, so with several storages the choice does not depend
                // on collector order; for example, ids 812 and 305 select 305.
                if (storage != null && (selected == null || storage.Id < selected.Id))
                {
                    selected = storage;
                }
            }

            return selected;
        }
    }
}
