/*
 * Stores two extensible-storage stamps on Revit elements, each under its own schema GUID: one
 * holds the owning room's unique id and the finish kind as strings, and the other holds a
 * serialized RoomShape. Each schema is fetched through a static cache that is rechecked with
 * IsValidObject, then looked up by GUID, and built only when neither step finds it, so every
 * setter and getter can call it freely. Writers swallow exceptions and quietly do nothing, readers
 * return null, and ClearRoomFinish removes both stamps together. CreateFinishFilter and
 * IndexByRoom use the room stamp's GUID to collect stamped walls, floors and ceilings and group
 * them by room id.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Planning;

namespace App.WallCutting
{
    /// <summary>
    /// The stamps a finish element carries: the room it belongs to with its
    /// finish kind, and the room shape it was built from.
    /// </summary>
    public static class FinishStore
    {
        private const string SchemaName = "AlraDexRoomFinish";

        private const string FieldRoom = "RoomUniqueId";

        private const string FieldKind = "Kind";

        /// <summary>
        /// Cached schema object, reused only while Revit still reports it valid.
        /// </summary>
        private static Schema _schema;
        /// <summary>
        /// The GUID identifies the schema across documents; every getter and the filter find stamps
        /// by this GUID alone.
        /// </summary>
        private static readonly System.Guid SchemaGuid = new System.Guid(Lookup.StringTable.GetString445());

        private const string ShapeSchemaName = "AlraDexRoomFinishShape";

        private const string FieldShape = "Shape";

        private static Schema _shapeSchema;
        private static readonly System.Guid ShapeGuid = new System.Guid(Lookup.StringTable.GetString446());

        private static Schema FinishSchema()
        {
            if (_schema != null && _schema.IsValidObject)
            {
                return _schema;
            }
            // Schema.Lookup finds a schema already in memory under this GUID, so the builder below
            // only runs when none exists yet.
            _schema = Schema.Lookup(SchemaGuid);
            if (_schema != null && _schema.IsValidObject)
            {
                return _schema;
            }
            SchemaBuilder builder = new SchemaBuilder(SchemaGuid);
            builder.SetSchemaName(Lookup.StringTable.GetString438());
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.SetVendorId(Lookup.StringTable.GetString334());
            // Two string fields, room id and kind; the field names set here must match the ones
            // Set and Get use below, which come from the same table strings.
            builder.AddSimpleField(Lookup.StringTable.GetString335(), typeof(string))
                .SetDocumentation(Lookup.StringTable.GetString439());
            builder.AddSimpleField(Lookup.StringTable.GetString440(), typeof(string))
                .SetDocumentation(Lookup.StringTable.GetString441());
            // Finish registers the schema, so later Lookup calls with this GUID find it.
            _schema = builder.Finish();
            return _schema;
        }

        public static void SetRoomFinish(Element element, string roomUniqueId, FinishKind kind)
        {
            // Nothing is written for a null element or an empty room id, so a stamp written here
            // always names a room.
            if (element == null || string.IsNullOrEmpty(roomUniqueId))
            {
                return;
            }
            try
            {
                Entity entity = new Entity(FinishSchema());
                entity.Set<string>(Lookup.StringTable.GetString335(), roomUniqueId ?? string.Empty);
                // The kind is stored by enum name, and GetFinishKind parses it back by name;
                // renaming a FinishKind member would make existing stamps read as null.
                entity.Set<string>(Lookup.StringTable.GetString440(), kind.ToString());
                // SetEntity replaces any earlier entity of this schema on the element; it needs an
                // open transaction, and any failure is swallowed, which leaves the caller no
                // signal.
                element.SetEntity(entity);
            }
            catch
            {
            }
        }

        private static Schema ShapeSchema()
        {
            if (_shapeSchema != null && _shapeSchema.IsValidObject)
            {
                return _shapeSchema;
            }
            _shapeSchema = Schema.Lookup(ShapeGuid);
            if (_shapeSchema != null && _shapeSchema.IsValidObject)
            {
                return _shapeSchema;
            }
            SchemaBuilder builder = new SchemaBuilder(ShapeGuid);
            builder.SetSchemaName(Lookup.StringTable.GetString442());
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.SetVendorId(Lookup.StringTable.GetString334());
            // A single string field holds the whole shape as text.
            builder.AddSimpleField(Lookup.StringTable.GetString443(), typeof(string))
                .SetDocumentation(Lookup.StringTable.GetString444());
            _shapeSchema = builder.Finish();
            return _shapeSchema;
        }

        public static void SetShape(Element element, RoomShape shape)
        {
            if (element == null || shape == null)
            {
                return;
            }
            try
            {
                Entity entity = new Entity(ShapeSchema());
                // Written as ToText output and read back through RoomShape.Parse, so the two must
                // stay inverses of each other.
                entity.Set<string>(Lookup.StringTable.GetString443(), shape.ToText());
                element.SetEntity(entity);
            }
            catch
            {
            }
        }

        public static void ClearShape(Element element)
        {
            if (element == null)
            {
                return;
            }
            try
            {
                // Removes only the shape stamp; the room stamp stays.
                element.DeleteEntity(ShapeSchema());
            }
            catch
            {
            }
        }

        public static RoomShape GetShape(Element element)
        {
            if (element == null)
            {
                return null;
            }
            try
            {
                Entity entity = element.GetEntity(ShapeSchema());
                // A missing shape stamp or an invalid entity is reported as null, just like any
                // exception from reading or parsing.
                if (entity == null || !entity.IsValid())
                {
                    return null;
                }
                return RoomShape.Parse(entity.Get<string>(Lookup.StringTable.GetString443()));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Removes both stamps, because they describe one thing. Returns
        /// whether the room stamp was removed.
        /// </summary>
        public static bool ClearRoomFinish(Element element)
        {
            if (element == null)
            {
                return false;
            }
            try
            {
                // The room stamp is deleted first and its result is the return value; the shape
                // deletion has its own try, so a failure there cannot turn a successful removal
                // into false.
                bool removed = element.DeleteEntity(FinishSchema());
                try { element.DeleteEntity(ShapeSchema()); }
                catch { }
                return removed;
            }
            catch
            {
                return false;
            }
        }

        public static string GetRoomUniqueId(Element element)
        {
            if (element == null)
            {
                return null;
            }
            try
            {
                Entity entity = element.GetEntity(FinishSchema());
                if (entity == null || !entity.IsValid())
                {
                    return null;
                }
                string roomUniqueId = entity.Get<string>(Lookup.StringTable.GetString335());
                // An empty stored id is returned as null, so callers only need a null test.
                return string.IsNullOrEmpty(roomUniqueId) ? null : roomUniqueId;
            }
            catch
            {
                return null;
            }
        }

        public static FinishKind? GetFinishKind(Element element)
        {
            if (element == null)
            {
                return null;
            }
            try
            {
                Entity entity = element.GetEntity(FinishSchema());
                if (entity == null || !entity.IsValid())
                {
                    return null;
                }
                FinishKind kind;
                // An unknown or empty stored name gives null rather than a default kind.
                return System.Enum.TryParse<FinishKind>(entity.Get<string>(Lookup.StringTable.GetString440()), out kind) ? (FinishKind?)kind : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Wall, floor and ceiling instances that carry the room stamp.
        /// </summary>
        public static ElementFilter CreateFinishFilter()
        {
            // All three conditions must hold: the category is walls, floors or ceilings; the
            // element is not a type (the inverted type filter keeps instances); and it carries an
            // entity of the room-stamp schema. Elements with only a shape stamp do not match.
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

        /// <summary>
        /// The stamped finish elements of a document, grouped by the room
        /// they name.
        /// </summary>
        public static Dictionary<string, List<ElementId>> IndexByRoom(Document document)
        {
            // Ordinal keys, so room ids that differ only in case stay separate.
            Dictionary<string, List<ElementId>> byRoom = new Dictionary<string, List<ElementId>>(System.StringComparer.Ordinal);
            if (document == null)
            {
                return byRoom;
            }
            IEnumerable<Element> elements;
            try
            {
                // A null document or a failing collector both give an empty index rather than an
                // exception.
                elements = new FilteredElementCollector(document).WherePasses(CreateFinishFilter()).ToElements();
            }
            catch
            {
                return byRoom;
            }
            foreach (Element element in elements)
            {
                string roomUniqueId = GetRoomUniqueId(element);
                // The filter only checks that the schema is present, so an entity with an empty
                // room id is skipped here.
                if (roomUniqueId == null)
                {
                    continue;
                }
                List<ElementId> ids;
                if (!byRoom.TryGetValue(roomUniqueId, out ids))
                {
                    byRoom[roomUniqueId] = ids = new List<ElementId>();
                }
                // Ids keep the collector's order within each room.
                ids.Add(element.Id);
            }
            return byRoom;
        }
    }
}
