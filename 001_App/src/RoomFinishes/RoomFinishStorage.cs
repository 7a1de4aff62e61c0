/*
 * Tags Revit finish elements with their room's unique id and surface kind using extensible
 * storage, reads those tags back, and gathers tagged elements per room. GetSchema caches the
 * schema in a static field, finding it by GUID or creating it on first use. Every store and read
 * goes through it. CreateFinishFilter matches the same GUID, so the collector only returns tagged
 * elements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace RoomFinishes
{
    public static class RoomFinishStorage
    {
        private static readonly Guid SchemaGuid = new Guid( Resources.StringTable.GetString266() );

        private const string SchemaName = "AlraDexRoomFinish";

        private const string FieldRoom = "RoomUniqueId";

        private const string FieldKind = "Kind";

        /// <summary>
        /// Cached across calls, but rechecked with IsValidObject; an invalid cached object is
        /// looked up again.
        /// </summary>
        private static Schema _schema;

        private static Schema GetSchema()
        {
            if ( _schema != null && _schema.IsValidObject )
            {
                return _schema;
            }

            // The schema may already be registered for this GUID, so it is looked up before a new
            // one is built.
            _schema = Schema.Lookup( SchemaGuid );

            if ( _schema != null && _schema.IsValidObject )
            {
                return _schema;
            }

            // Both fields are strings: the first stores the room id and the second the kind's enum
            // name. Public access levels let other add-ins read and write them.
            var builder = new SchemaBuilder( SchemaGuid );
            builder.SetSchemaName( Resources.StringTable.GetString262() );
            builder.SetReadAccessLevel( AccessLevel.Public );
            builder.SetWriteAccessLevel( AccessLevel.Public );
            builder.SetVendorId( Resources.StringTable.GetString222() );

            builder.AddSimpleField( Resources.StringTable.GetString223(), typeof( string ) ).SetDocumentation( Resources.StringTable.GetString263() );
            builder.AddSimpleField( Resources.StringTable.GetString264(), typeof( string ) ).SetDocumentation( Resources.StringTable.GetString265() );

            _schema = builder.Finish();
            return _schema;
        }

        /// <summary>
        /// Writes the room id and the kind name onto the element, replacing any entity of this
        /// schema already there, which needs an open transaction. A null element or empty room id
        /// does nothing. Any exception is caught, so a failed write leaves the element untagged
        /// without telling the caller.
        /// </summary>
        public static void StoreFinish( Element element, string roomId, SurfaceKind kind )
        {
            if ( element == null || string.IsNullOrEmpty( roomId ) )
            {
                return;
            }

            try
            {
                var entity = new Entity( GetSchema() );
                entity.Set( Resources.StringTable.GetString223(), roomId ?? string.Empty );
                entity.Set( Resources.StringTable.GetString264(), kind.ToString() );
                element.SetEntity( entity );
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns null for an untagged element, an empty stored id, or any read error;
        /// GroupFinishElementsByRoom skips such elements.
        /// </summary>
        public static string ReadRoomId( Element element )
        {
            if ( element == null )
            {
                return null;
            }

            try
            {
                var entity = element.GetEntity( GetSchema() );

                if ( entity == null || !entity.IsValid() )
                {
                    return null;
                }

                var roomId = entity.Get<string>( Resources.StringTable.GetString223() );
                return string.IsNullOrEmpty( roomId ) ? null : roomId;
            }
            catch
            {
                return null;
            }
        }

        public static SurfaceKind? ReadFinishKind( Element element )
        {
            if ( element == null )
            {
                return null;
            }

            try
            {
                var entity = element.GetEntity( GetSchema() );

                if ( entity == null || !entity.IsValid() )
                {
                    return null;
                }

                // An unknown stored name parses to null rather than a default kind.
                return Enum.TryParse( entity.Get<string>( Resources.StringTable.GetString264() ), out SurfaceKind kind ) ? kind : (SurfaceKind?) null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Matches elements that are in the wall, floor or ceiling category, are not element types,
        /// and carry an entity of this schema; all three conditions must hold.
        /// </summary>
        public static ElementFilter CreateFinishFilter()
        {
            var filters = new List<ElementFilter>
            {
                new ElementMulticategoryFilter( new List<BuiltInCategory>
                {
                    BuiltInCategory.OST_Walls,
                    BuiltInCategory.OST_Floors,
                    BuiltInCategory.OST_Ceilings,
                } ),
                new ElementIsElementTypeFilter( true ),
                new ExtensibleStorageFilter( SchemaGuid ),
            };

            return new LogicalAndFilter( filters );
        }

        public static Dictionary<string, List<ElementId>> GroupFinishElementsByRoom( Document document )
        {
            // Ordinal keys, so room unique ids match exactly.
            var result = new Dictionary<string, List<ElementId>>( StringComparer.Ordinal );

            if ( document == null )
            {
                return result;
            }

            IEnumerable<Element> elements;

            // A collector failure yields an empty map instead of an exception.
            try
            {
                elements = new FilteredElementCollector( document )
                    .WherePasses( CreateFinishFilter() )
                    .ToElements();
            }
            catch
            {
                return result;
            }

            // Elements without a readable room id are dropped; the rest are appended in collector
            // order under their room id.
            foreach ( var element in elements )
            {
                var roomId = ReadRoomId( element );

                if ( roomId == null )
                {
                    continue;
                }

                if ( !result.TryGetValue( roomId, out var ids ) )
                {
                    result[ roomId ] = ids = new List<ElementId>();
                }

                ids.Add( element.Id );
            }

            return result;
        }
    }
}
