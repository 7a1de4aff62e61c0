using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Lookup;

namespace App.WallCutting
{
    /// <summary>
    /// Stores, in extensible storage on a view, the unique id of the room the view was
    /// cut for, and groups the document's section views by that room.
    /// </summary>
    public static class RoomElevationStore
    {
        /// <summary>The schema's identity.</summary>
        private static readonly Guid SchemaGuid = new Guid(StringTable.Dm());

        private const string SchemaName = "AlraDexRoomElevation";

        private const string FieldRoom = "RoomUniqueId";

        private static Schema? _schema;

        /// <summary>
        /// The cached schema is reused only while it is still valid. Otherwise it is looked up by
        /// guid, and a new one is built only when the lookup finds none.
        /// </summary>
        private static Schema GetSchema()
        {
            if (_schema != null && _schema.IsValidObject)
            {
                return _schema;
            }
            _schema = Schema.Lookup(SchemaGuid);
            if (_schema != null && _schema.IsValidObject)
            {
                return _schema;
            }
            SchemaBuilder builder = new SchemaBuilder(SchemaGuid);
            builder.SetSchemaName(StringTable.Dk());
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.SetVendorId(StringTable.DL());
            // This field name must match the one written in SetRoomId and read in GetRoomId; all
            // three use StringTable.Dl().
            builder.AddSimpleField(StringTable.Dl(), typeof(string)).SetDocumentation(StringTable.DM());
            _schema = builder.Finish();
            return _schema;
        }

        /// <summary>
        /// Writes the room id onto the view. A null view or an empty id does nothing;
        /// a failed write is ignored.
        /// </summary>
        public static void SetRoomId(View view, string roomId)
        {
            if (view == null)
            {
                return;
            }
            if (string.IsNullOrEmpty(roomId))
            {
                return;
            }
            try
            {
                Entity entity = new Entity(GetSchema());
                entity.Set<string>(StringTable.Dl(), roomId);
                // Revit accepts this write only inside an open transaction on the view's document.
                // Outside one it throws, and the catch leaves the view untagged.
                view.SetEntity(entity);
            }
            catch
            {
                // Best-effort.
            }
        }

        /// <summary>
        /// Reads the room id off an element, or <see langword="null"/> when there is none
        /// or it cannot be read.
        /// </summary>
        public static string? GetRoomId(Element element)
        {
            if (element == null)
            {
                return null;
            }
            try
            {
                Entity entity = element.GetEntity(GetSchema());
                if (entity == null || !entity.IsValid())
                {
                    return null;
                }
                string roomId = entity.Get<string>(StringTable.Dl());
                return string.IsNullOrEmpty(roomId) ? null : roomId;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Every section view of the document that carries a room id, grouped by that id
        /// in one pass. Views without an id are left out.
        /// </summary>
        public static Dictionary<string, List<ElementId>> GroupViewsByRoom(Document? document)
        {
            // Ordinal comparison groups unique ids exactly and case-sensitively.
            Dictionary<string, List<ElementId>> groups = new Dictionary<string, List<ElementId>>(StringComparer.Ordinal);
            if (document == null)
            {
                return groups;
            }
            IEnumerable<Element> views;
            try
            {
                // The storage filter keeps only section views holding an entity of this schema, so
                // untagged views are never read one by one.
                views = new FilteredElementCollector(document).OfClass(typeof(ViewSection)).WherePasses(new ExtensibleStorageFilter(SchemaGuid)).ToElements();
            }
            catch
            {
                // If collection fails, the result is an empty grouping, never a partial one.
                return groups;
            }
            foreach (Element view in views)
            {
                string roomId = GetRoomId(view);
                // A view can carry the entity and still be left out when its stored id is empty.
                if (roomId == null)
                {
                    continue;
                }
                if (!groups.TryGetValue(roomId, out var ids))
                {
                    groups[roomId] = ids = new List<ElementId>();
                }
                ids.Add(view.Id);
            }
            return groups;
        }
    }
}
