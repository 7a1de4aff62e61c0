/*
 * Tags Revit elements with an extensible-storage entity that holds the UniqueId of the room a
 * finish was made for and the finish kind, and reads those tags back. Get supplies the cached
 * schema that every read and write goes through. Set writes both fields. RoomOf and KindOf read
 * them back, returning null when a value is absent. ByRoom uses the Marked filter to group tagged
 * elements by room. Failures are swallowed, so callers see missing data instead of exceptions.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.ExtensibleStorage;
using AlraDex.RoomFinish.Models;
using FinishKind = Planning.FinishKind;

namespace AlraDex.RoomFinish.Services
{
    /// <summary>
    /// Расширяемое хранилище (Extensible Storage) — метка отделки на объекте.
    /// Метка хранит UniqueId помещения и вид отделки.
    /// </summary>
    public static class FinishMark
    {
        private const string SchemaName = "AlraDexRoomFinish";
        /// <summary>
        /// Field names must match those of any schema already stored under SchemaGuid. Get reuses a
        /// schema found by Lookup instead of rebuilding it, and reading or writing an unknown field
        /// name throws.
        /// </summary>
        private const string FieldRoom = "RoomUniqueId";
        private const string FieldKind = "Kind";

        /// <summary>
        /// The GUID, not the name, identifies the schema: Lookup, GetEntity and the
        /// ExtensibleStorageFilter in Marked all key on it.
        /// </summary>
        private static readonly Guid SchemaGuid = new Guid("7B2C1E64-9A3D-4F58-9C21-5E0A7D3B4611");

        private static Schema _schema;

        /// <summary>
        /// Returns the cached schema while it is still valid, otherwise the one registered under
        /// SchemaGuid, and builds it only when neither exists.
        /// </summary>
        private static Schema Get()
        {
            // Кэшированная схема может стать недействительной — тогда запрашиваем заново.
            if (_schema is not null && _schema.IsValidObject)
                return _schema;

            _schema = Schema.Lookup(SchemaGuid);
            if (_schema is not null && _schema.IsValidObject)
                return _schema;

            var builder = new SchemaBuilder(SchemaGuid);
            builder.SetSchemaName(SchemaName);
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.SetVendorId("REXB");
            builder.AddSimpleField(FieldRoom, typeof(string))
                .SetDocumentation("UniqueId помещения, для которого создана отделка");
            builder.AddSimpleField(FieldKind, typeof(string))
                .SetDocumentation("Вид отделки: Walls, Floor, Ceiling, Base");

            _schema = builder.Finish();
            return _schema;
        }

        /// <summary>
        /// Проставляет метку на объект. Если метка уже была, она перезаписывается.
        /// </summary>
        public static void Set(Element element, string roomUniqueId, FinishKind kind)
        {
            // Without an element or a room id nothing is written, so any existing mark on the
            // element stays as it was.
            if (element is null || string.IsNullOrEmpty(roomUniqueId)) return;

            try
            {
                var entity = new Entity(Get());
                entity.Set(FieldRoom, roomUniqueId ?? string.Empty);
                entity.Set(FieldKind, kind.ToString());
                // SetEntity replaces an entity of the same schema already on the element, which is
                // how a repeated call overwrites the mark. Any exception, for example when the
                // document is not open for modification, is swallowed below.
                element.SetEntity(entity);
            }
            catch
            {
                // Ошибку записи не поднимаем — объект просто остаётся без метки.
            }
        }

        /// <summary>UniqueId помещения метки; <c>null</c> у объектов без метки.</summary>
        public static string RoomOf(Element element)
        {
            if (element is null) return null;
            try
            {
                var entity = element.GetEntity(Get());
                // An element without a mark yields an entity that is not valid, so IsValid is the
                // real test for a mark.
                if (entity is null || !entity.IsValid()) return null;
                var value = entity.Get<string>(FieldRoom);
                return string.IsNullOrEmpty(value) ? null : value;
            }
            catch { return null; }
        }

        /// <summary>Вид отделки метки; <c>null</c> — метки нет или вид не распознан.</summary>
        public static FinishKind? KindOf(Element element)
        {
            if (element is null) return null;
            try
            {
                var entity = element.GetEntity(Get());
                if (entity is null || !entity.IsValid()) return null;
                // The stored text is parsed back by enum name, so a value written by Set parses,
                // while an empty or foreign value yields null.
                return Enum.TryParse(entity.Get<string>(FieldKind), out FinishKind kind)
                    ? (FinishKind?)kind : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Объекты (не типы) с меткой отделки среди стен, перекрытий и потолков.
        /// </summary>
        public static ElementFilter Marked()
        {
            // All three filters must pass: the element is a wall, floor or ceiling, it is an
            // instance (the true argument inverts the type filter), and it carries an entity of
            // this schema. Marks on elements of other categories are not found.
            return new LogicalAndFilter(new List<ElementFilter>
            {
                new ElementMulticategoryFilter(new List<BuiltInCategory>
                {
                    BuiltInCategory.OST_Walls,
                    BuiltInCategory.OST_Floors,
                    BuiltInCategory.OST_Ceilings
                }),
                new ElementIsElementTypeFilter(true),
                new ExtensibleStorageFilter(SchemaGuid)
            });
        }

        /// <summary>Метки отделки документа, сгруппированные по UniqueId помещения.</summary>
        public static Dictionary<string, List<ElementId>> ByRoom(Document doc)
        {
            var result = new Dictionary<string, List<ElementId>>(StringComparer.Ordinal);
            if (doc is null) return result;

            ICollection<Element> marked;
            try { marked = new FilteredElementCollector(doc).WherePasses(Marked()).ToElements(); }
            catch { return result; }

            foreach (var element in marked)
            {
                var room = RoomOf(element);
                if (room is null) continue;
                // Elements whose mark has no room id are skipped. Others are appended to their
                // room's list, which is created on first use.
                if (!result.TryGetValue(room, out var ids))
                    result[room] = ids = new List<ElementId>();
                ids.Add(element.Id);
            }
            return result;
        }
    }
}
