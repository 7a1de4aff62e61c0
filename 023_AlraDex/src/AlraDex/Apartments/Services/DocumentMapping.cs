/*
 * Keeps a string-to-string map of keys to room parameter names inside the model, as one Extensible
 * Storage entity on a DataStorage element. Read returns that map from the storage with the lowest
 * Id and falls back to an empty map on any problem. Save merges new pairs over what Read returns,
 * stamps a revision entry and writes the whole map back in one transaction, creating the schema
 * and storage element when they do not exist yet. The schema object is cached in a static field
 * and reused while it stays valid.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using AlraDex.Core;

namespace AlraDex.Apartments.Services
{
    /// <summary>
    /// Svyazka parametrov kvartirografii, khranimaya v samoy modeli: odna zapis na model
    /// (DataStorage s Extensible Storage) v otdelnoy skheme.
    /// </summary>
    public static class DocumentMapping
    {
        /// <summary>
        /// Lookup, the storage filters and SchemaBuilder all use this id, so changing it leaves
        /// data saved under the old id unread.
        /// </summary>
        public static readonly Guid SchemaGuid = new Guid("F617E2DD-779D-4818-874E-295F0063DC26");
        const string SchemaName = "AlraDexApartments";
        const string MapField = "Map";
        /// <summary>
        /// Together with the Vendor write access set in Get, this limits writing to the add-in with
        /// this vendor id.
        /// </summary>
        const string VendorId = "RXBM";
        public const string StorageName = "AlraDex: квартирография";
        public const string TransactionName = "AlraDex: связка параметров квартирографии";

        static Schema _schema;
        /// <summary>
        /// Counts successful saves in this session; it is not stored in the model.
        /// </summary>
        public static int Version { get; private set; }

        static Schema Existing()
        {
            // Existing never creates a schema, so Read does not change the model.
            if (_schema != null && _schema.IsValidObject) return _schema;
            Schema schema = Schema.Lookup(SchemaGuid);
            if (schema != null && schema.IsValidObject) _schema = schema;
            return schema == null || !schema.IsValidObject ? null : schema;
        }

        static Schema Get()
        {
            Schema existing = Existing();
            if (existing != null) return existing;

            // Reached only from Save, inside its transaction: anyone may read the data, and only
            // the vendor may write it.
            var builder = new SchemaBuilder(SchemaGuid);
            builder.SetSchemaName(SchemaName);
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Vendor);
            builder.SetVendorId(VendorId);
            builder.SetDocumentation("Связка параметров квартирографии AlraDex: ключ и имя параметра помещений.");
            builder.AddMapField(MapField, typeof(string), typeof(string))
                .SetDocumentation("Ключ квартирографии и имя параметра помещений в этой модели");
            _schema = builder.Finish();
            return _schema;
        }

        /// <summary>Zapis modeli. Net zapisi — pustoy slovar.</summary>
        public static Dictionary<string, string> Read(Document doc)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (doc == null || doc.IsFamilyDocument) return map;
                Schema schema = Existing();
                if (schema == null) return map;
                DataStorage storage = Find(doc);
                if (storage == null) return map;
                Entity entity = storage.GetEntity(schema);
                if (entity == null || !entity.IsValid()) return map;
                IDictionary<string, string> value = entity.Get<IDictionary<string, string>>(MapField);
                if (value == null) return map;
                // Blank keys or values are skipped and both are trimmed; keys that differ only in
                // case collapse into one, with the later value winning. Any exception clears
                // partial results so callers never see half a map.
                foreach (var pair in value)
                    if (!string.IsNullOrWhiteSpace(pair.Key) && !string.IsNullOrWhiteSpace(pair.Value))
                        map[pair.Key.Trim()] = pair.Value.Trim();
            }
            catch { map.Clear(); }
            return map;
        }

        /// <summary>Vse elementy-khranilishcha etoy skhemy v modeli.</summary>
        public static List<ElementId> StorageIds(Document doc)
        {
            var ids = new List<ElementId>();
            try
            {
                if (doc == null || doc.IsFamilyDocument) return ids;
                // Unlike Find, this lists every storage that carries this schema, including
                // extras.
                ids.AddRange(new FilteredElementCollector(doc).OfClass(typeof(DataStorage))
                    .WherePasses(new ExtensibleStorageFilter(SchemaGuid)).ToElementIds());
            }
            catch { }
            return ids;
        }

        static DataStorage Find(Document doc)
        {
            // Esli khranilishch neskolko, berem khranilishche s naimenshim Id.
            DataStorage lowest = null;
            foreach (Element element in new FilteredElementCollector(doc).OfClass(typeof(DataStorage))
                .WherePasses(new ExtensibleStorageFilter(SchemaGuid)))
            {
                var storage = element as DataStorage;
                // Read and Save both go through this, so they work on the same element.
                if (storage != null && (lowest == null || storage.Id < lowest.Id)) lowest = storage;
            }
            return lowest;
        }

        /// <summary>Obedinyaet tekushchuyu zapis modeli s novymi ili zamenyaemymi klyuchami i sokhranyaet ee.</summary>
        public static bool Save(Document doc, IDictionary<string, string> map, out string error)
        {
            error = null;
            if (doc == null) { error = "Нет открытой модели."; return false; }
            if (doc.IsReadOnly) { error = "Модель открыта только для чтения, связку в ней не сохранить. Сохраните связку по умолчанию: она подставится в моделях, где такие параметры есть."; return false; }
            try
            {
                // Without a registered schema there can be no storage, so Find is skipped and a
                // new element is created inside the transaction.
                var storage = (object)Existing() != null ? Find(doc) : null;
                // In a workshared model, an element owned by another user is refused before any
                // transaction, and the message names the holder.
                if (storage != null && doc.IsWorkshared &&
                    WorksharingUtils.GetCheckoutStatus(doc, storage.Id, out string holder) == CheckoutStatus.OwnedByOtherUser)
                {
                    error = "Связку в модели сейчас держит " + (string.IsNullOrWhiteSpace(holder)
                        ? "другой пользователь" : "пользователь " + holder) +
                        ". Сохранить получится, когда он синхронизируется с центральной моделью.";
                    return false;
                }

                var totalBeforeEdit = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Current model pairs come first, then non-blank pairs from map overwrite them
                // case-insensitively, and keys absent from map are kept. For example, model {A:x}
                // plus map {a:y, B:z} gives {A:y, B:z}.
                foreach (var pair in Read(doc)) totalBeforeEdit[pair.Key] = pair.Value;
                if (map != null)
                {
                    foreach (var pair in map)
                        if (!string.IsNullOrWhiteSpace(pair.Key) && !string.IsNullOrWhiteSpace(pair.Value))
                            totalBeforeEdit[pair.Key.Trim()] = pair.Value.Trim();
                }

                // This fixed entry is written on every save and overrides any value supplied for
                // the same key.
                totalBeforeEdit["namesRevision"] = 2.ToString(CultureInfo.InvariantCulture);

                using (var t = ApiContext.Begin(doc, TransactionName))
                {
                    Schema schema = Get();
                    // A new element is made only when none was found; a rejected name does not
                    // stop the save.
                    var target = storage ?? DataStorage.Create(doc);
                    if (storage == null)
                        try { target.Name = StorageName; } catch { }
                    var entity = new Entity(schema);
                    // The new entity holds the whole merged map and replaces the previous entity
                    // on the element.
                    entity.Set(MapField, (IDictionary<string, string>)totalBeforeEdit);
                    target.SetEntity(entity);
                    if (!ApiContext.Commit(t, out string reason))
                    {
                        error = ApiContext.RolledBack("Revit не сохранил связку в модели, модель не изменена.", reason);
                        return false;
                    }
                }
                // Reached only after a successful commit.
                Version++;
                return true;
            }
            catch (Exception ex) { error = "Связка в модели не сохранена: " + RevitErrors.Explain(ex); return false; }
        }

    }
}
