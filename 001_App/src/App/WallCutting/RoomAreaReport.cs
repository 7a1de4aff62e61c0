/*
 * Builds one report row per room with a positive area. Each row holds floor, gross and net wall,
 * opening and ceiling areas in square metres, base length in metres, and the finish type names
 * found for the room. Values come from the room's boundary loops, its height and the openings on
 * its wall edges, all in feet, and are converted when the row is built; the rows are then ordered
 * by LevelSorter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Lookup;
using Planning;

namespace App.WallCutting
{
    // Per-room areas and lengths for the finish report, with the finish types found.
    public static class RoomAreaReport
    {
        /// <summary>
        /// Exactly 0.3048 squared, converting square feet to square metres.
        /// </summary>
        private const double SqFeetToSqM = 0.09290304;
        private const double FeetToM = 0.3048;

        public static List<RoomFinishInfo> BuildRoomAreas(Document doc, IList<Room> rooms, string wallFinishParameter)
        {
            var result = new List<RoomFinishInfo>();
            if (doc == null || rooms == null) return result;

            // The finish index is built once and shared by every room's lookup.
            Dictionary<string, List<ElementId>> finishes = FinishStore.IndexByRoom(doc);
            var reader = new RoomBoundaryReader(doc);
            foreach (var room in rooms)
            {
                if (room == null) continue;

                double area = 0;
                // An area that cannot be read stays 0, so the room is skipped like one with no
                // area.
                try
                {
                    area = room.Area;
                }
                catch
                {
                }
                if (area <= 0) continue;

                var level = doc.GetElement(room.LevelId) as Level;
                Parameter number = room.get_Parameter(BuiltInParameter.ROOM_NUMBER);
                Parameter name = room.get_Parameter(BuiltInParameter.ROOM_NAME);
                List<CurveLoop> loops = BoundaryGeometry.GetRoomLoops(room);
                // Perimeter sums every loop, inner ones included; ceiling area takes the absolute
                // value of the summed loop areas.
                double perimeter = loops.Sum(l => BoundaryGeometry.MeasureLoopLength(l));
                double height = WallBuilder.GetRoomHeight(room);
                double ceilingArea = Math.Abs(loops.Sum(l => BoundaryGeometry.GetLoopArea(l)));
                double openingsArea = 0;
                double baseGaps = 0;

                // A failure while reading edges or openings is swallowed, keeping whatever opening
                // area and base gaps were summed before it.
                try
                {
                    Parameter offset = room.get_Parameter(BuiltInParameter.ROOM_LOWER_OFFSET);
                    // Bottom of the room's wall band: level elevation plus lower offset, where a
                    // missing level or offset counts as 0.
                    double bottom = (level != null ? level.Elevation : 0) + (offset != null ? offset.AsDouble() : 0);
                    foreach (var edge in reader.BuildRoomEdges(room, false).Where(e => e.Kind == WallGroup.Wall))
                    {
                        double length = edge.Length;
                        foreach (var op in edge.Openings)
                        {
                            // Each opening's width is clipped to the wall length and its area to
                            // the band from bottom up to the room height. When its bottom fits
                            // within the plinth, its span is counted as a gap in the base.
                            double span = SpanMath.OverlapLength(op.Center, op.Width, length);
                            openingsArea += SpanMath.OverlapArea(span, op.Bottom, op.Top, bottom, bottom + height);
                            if (SpanMath.FitsWithinPlinth(op.Bottom, bottom))
                                baseGaps += span;
                        }
                    }
                }
                catch
                {
                }

                // Gross wall area is perimeter times height; for example, 40 ft by 9 ft gives 360
                // sq ft, about 33.45 m². Net area is clamped at zero when openings exceed it.
                double wallArea = perimeter * height;
                var info = new RoomFinishInfo
                {
                    Level = level != null ? level.Name : string.Empty,
                    LevelElevation = level != null ? level.Elevation : double.MaxValue,
                    Number = number != null ? number.AsString() : string.Empty,
                    Name = name != null ? name.AsString() : string.Empty,
                    AreaM2 = area * SqFeetToSqM,
                    WallAreaM2 = wallArea * SqFeetToSqM,
                    OpeningsAreaM2 = openingsArea * SqFeetToSqM,
                    WallNetAreaM2 = Math.Max(0, wallArea - openingsArea) * SqFeetToSqM,
                    CeilingAreaM2 = ceilingArea * SqFeetToSqM,
                    BaseLengthM = SpanMath.RemainingSpan(perimeter, baseGaps) * FeetToM
                };
                // Finish types from placed elements win. The room parameter is read only when no
                // wall finish type was found and a parameter name is given.
                ReadFinishes(doc, room, finishes, info);
                if (string.IsNullOrEmpty(info.WallFinish) && !string.IsNullOrWhiteSpace(wallFinishParameter))
                    info.WallFinish = WallBuilder.GetParameterText(room, wallFinishParameter);
                result.Add(info);
            }
            return LevelSorter.SortLevelRows(result);
        }

        /// <summary>
        /// Leaves info untouched when the room has no entry in the index. Otherwise it overwrites
        /// all four finish fields, with an empty string for a kind that has no type names.
        /// </summary>
        private static void ReadFinishes(Document doc, Room room, IDictionary<string, List<ElementId>> finishes, RoomFinishInfo info)
        {
            List<ElementId> ids;
            if (finishes == null || room.UniqueId == null || !finishes.TryGetValue(room.UniqueId, out ids)) return;

            // One set per kind, so a type name used by several elements is listed once.
            var walls = new HashSet<string>(StringComparer.CurrentCulture);
            var floors = new HashSet<string>(StringComparer.CurrentCulture);
            var ceilings = new HashSet<string>(StringComparer.CurrentCulture);
            var bases = new HashSet<string>(StringComparer.CurrentCulture);

            foreach (var id in ids)
            {
                Element element = doc.GetElement(id);
                if (element == null) continue;
                FinishKind? kind = FinishStore.GetFinishKind(element);
                if (!kind.HasValue) continue;

                string typeName;
                try
                {
                    // An element whose type cannot be read, or whose type has no name, is skipped.
                    typeName = doc.GetElement(element.GetTypeId())?.Name;
                }
                catch
                {
                    continue;
                }
                if (string.IsNullOrEmpty(typeName)) continue;

                switch (kind.Value)
                {
                    case FinishKind.Walls:
                        walls.Add(typeName);
                        break;
                    case FinishKind.Floor:
                        floors.Add(typeName);
                        break;
                    case FinishKind.Ceiling:
                        ceilings.Add(typeName);
                        break;
                    case FinishKind.Base:
                        bases.Add(typeName);
                        break;
                }
            }

            info.WallFinish = string.Join(StringTable.GetString362(), walls);
            info.FloorFinish = string.Join(StringTable.GetString362(), floors);
            info.CeilingFinish = string.Join(StringTable.GetString362(), ceilings);
            info.BaseFinish = string.Join(StringTable.GetString362(), bases);
        }
    }
}
