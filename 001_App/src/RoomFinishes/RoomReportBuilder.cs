/*
 * Builds one report record per room with positive area and exports the records as rows.
 * BuildRoomRecords collects the finish elements tagged by RoomFinishStorage once for the document.
 * For each room it then derives metric areas and lengths from the boundary loops and fills finish
 * type names per kind from the tags. The records are sorted through RoomSorter. ExportRooms turns
 * the records into string rows under a fixed header list and passes them to SheetWriter.A.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace RoomFinishes
{
    public static class RoomReportBuilder
    {
        public static List<NullableSlot> BuildRoomRecords( Document document, IList<Room> rooms, string wallParameter )
        {
            var records = new List<NullableSlot>();

            if ( document == null || rooms == null )
            {
                return records;
            }

            // Collected once for the whole document, so each room needs only a dictionary lookup.
            var finishesByRoom = RoomFinishStorage.GroupFinishElementsByRoom( document );

            foreach ( var room in rooms )
            {
                if ( room == null )
                {
                    continue;
                }

                double area;

                try
                {
                    // A failing Area read counts as zero, and the room is skipped below, just like
                    // rooms whose area is zero.
                    area = room.Area;
                }
                catch
                {
                    area = 0;
                }

                if ( area <= 0 )
                {
                    continue;
                }

                var level = document.GetElement( room.LevelId ) as Level;
                var numberParameter = room.get_Parameter( BuiltInParameter.ROOM_NUMBER );
                var nameParameter = room.get_Parameter( BuiltInParameter.ROOM_NAME );

                var loops = RoomGeometry.GetRoomLoops( room );

                // Sums the lengths of every loop returned, in feet.
                var perimeter = loops.Sum( RoomGeometry.GetLoopLength );

                var height = RoomParameters.A( room );

                // Ceiling area comes from the summed loop areas rather than room.Area, made
                // non-negative by Math.Abs.
                var ceilingArea = Math.Abs( loops.Sum( RoomGeometry.GetLoopArea ) );

                // Revit values are in feet. For example, a 10 ft by 12 ft room gives 120 sq ft ×
                // 0.09290304 = 11.148 m² and a 44 ft perimeter × 0.3048 = 13.411 m. A missing
                // level gets double.MaxValue, so it sorts last.
                var record = new NullableSlot
                {
                    Level = level != null ? level.Name : string.Empty,
                    LevelElevation = level?.Elevation ?? double.MaxValue,
                    Number = numberParameter != null ? numberParameter.AsString() : string.Empty,
                    Name = nameParameter != null ? nameParameter.AsString() : string.Empty,
                    AreaM2 = area * SqFeetToSqM,
                    WallAreaM2 = perimeter * height * SqFeetToSqM,
                    CeilingAreaM2 = ceilingArea * SqFeetToSqM,
                    BaseLengthM = perimeter * FeetToM,
                };

                FillFinishes( document, room, finishesByRoom, record );

                // The parameter value is only a fallback when no tagged wall finish was found.
                if ( string.IsNullOrEmpty( record.WallFinish ) && !string.IsNullOrWhiteSpace( wallParameter ) )
                {
                    record.WallFinish = RoomParameters.A( room, wallParameter );
                }

                records.Add( record );
            }

            return RoomSorter.SortRooms( records );
        }

        /// <summary>
        /// Collects the type names of this room's tagged elements by kind, deduplicated under a
        /// current-culture comparer, and joins each group with the string-table separator. Elements
        /// that are gone, untagged, or whose type name cannot be read are skipped. A room with no
        /// entry in the map keeps its finish fields untouched.
        /// </summary>
        private static void FillFinishes( Document document, Room room, IDictionary<string, List<ElementId>> finishesByRoom, NullableSlot record )
        {
            if ( finishesByRoom == null || room.UniqueId == null )
            {
                return;
            }

            if ( !finishesByRoom.TryGetValue( room.UniqueId, out var ids ) )
            {
                return;
            }

            var walls = new HashSet<string>( StringComparer.CurrentCulture );
            var floors = new HashSet<string>( StringComparer.CurrentCulture );
            var ceilings = new HashSet<string>( StringComparer.CurrentCulture );
            var bases = new HashSet<string>( StringComparer.CurrentCulture );

            foreach ( var id in ids )
            {
                var element = document.GetElement( id );

                if ( element == null )
                {
                    continue;
                }

                var kind = RoomFinishStorage.ReadFinishKind( element );

                if ( !kind.HasValue )
                {
                    continue;
                }

                string typeName;

                try
                {
                    // The name comes from the element's type, so several instances of one type add
                    // a single name.
                    typeName = document.GetElement( element.GetTypeId() )?.Name;
                }
                catch
                {
                    continue;
                }

                if ( string.IsNullOrEmpty( typeName ) )
                {
                    continue;
                }

                switch ( kind.Value )
                {
                    case SurfaceKind.Walls:
                        walls.Add( typeName );
                        break;

                    case SurfaceKind.Floor:
                        floors.Add( typeName );
                        break;

                    case SurfaceKind.Ceiling:
                        ceilings.Add( typeName );
                        break;

                    case SurfaceKind.Base:
                        bases.Add( typeName );
                        break;
                }
            }

            record.WallFinish = string.Join( Resources.StringTable.GetString269(), walls );
            record.FloorFinish = string.Join( Resources.StringTable.GetString269(), floors );
            record.CeilingFinish = string.Join( Resources.StringTable.GetString269(), ceilings );
            record.BaseFinish = string.Join( Resources.StringTable.GetString269(), bases );
        }

        public static void ExportRooms( IList<NullableSlot> records, string path )
        {
            var headers = new List<string>
            {
                Resources.StringTable.GetString270(),
                Resources.StringTable.GetString271(),
                Resources.StringTable.GetString272(),
                Resources.StringTable.GetString273(),
                Resources.StringTable.GetString274(),
                Resources.StringTable.GetString275(),
                Resources.StringTable.GetString276(),
                Resources.StringTable.GetString277(),
                Resources.StringTable.GetString278(),
                Resources.StringTable.GetString279(),
                Resources.StringTable.GetString280(),
            };

            var rows = new List<IList<string>>();

            // Null records give a header-only output.
            foreach ( var record in records ?? new List<NullableSlot>() )
            {
                // Values must line up with the headers by position.
                rows.Add( new List<string>
                {
                    record.Level,
                    record.Number,
                    record.Name,
                    FormatNumber( record.AreaM2 ),
                    FormatNumber( record.WallAreaM2 ),
                    FormatNumber( record.CeilingAreaM2 ),
                    FormatNumber( record.BaseLengthM ),
                    record.WallFinish,
                    record.FloorFinish,
                    record.CeilingFinish,
                    record.BaseFinish,
                } );
            }

            global::a.SheetWriter.A( Resources.StringTable.GetString281(), headers, rows, path );
        }

        /// <summary>
        /// Uses the current culture, so separators follow the user's locale, unlike NumberParser's
        /// invariant parsing.
        /// </summary>
        private static string FormatNumber( double value )
        {
            return value.ToString( Resources.StringTable.GetString282(), CultureInfo.CurrentCulture );
        }

        private const double SqFeetToSqM = 0.092903040;

        private const double FeetToM = 0.304800000;
    }
}
