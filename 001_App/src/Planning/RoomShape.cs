/*
 * Stores a room's footprint and vertical extent as integer millimetres, so it can be saved as text
 * and later compared with a small tolerance. RoomShapeBuilder turns a Revit room, or its boundary
 * loops, into a RoomShape. FromLoops rounds feet to millimetres and drops collinear vertices.
 * ToText and Parse convert to and from a delimited string whose first field is a marker taken from
 * the string table. Matches and HasMismatchedShape compare a current shape with shapes stored on
 * elements through FinishStore.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using App.WallCutting;

namespace Planning
{
    public sealed class RoomShape
    {
        /// <summary>
        /// Tolerance in millimetres; Matches and ContainsAllNear use the same value written as the
        /// literal 3.
        /// </summary>
        public const int ToleranceMm = 3;

        private const string Prefix = "s1";
        private const double FeetToMm = 304.8; 


        /// <summary>
        /// Base elevation in mm, rounded from feet; e.g. 10 ft becomes 3048.
        /// </summary>
        public int BaseMm { get; set; }
 
        public int HeightMm { get; set; }
    
        /// <summary>
        /// Each loop is a list of [x, y] pairs in mm, in the order of the source vertices.
        /// </summary>
        public List<List<int[]>> Loops { get; } = new List<List<int[]>>();

       
        public static RoomShape FromLoops(IEnumerable<IList<Vector2D>> loops, double baseFeet, double heightFeet)
        {
            RoomShape shape = new RoomShape { BaseMm = (int)Math.Round(baseFeet * FeetToMm), HeightMm = (int)Math.Round(heightFeet * FeetToMm) };
            foreach (IList<Vector2D> loop in loops ?? Enumerable.Empty<IList<Vector2D>>())
            {
                // Loops with fewer than three vertices are skipped; a null loop collection gives a
                // shape with no loops.
                if (loop == null || loop.Count < 3)
                {
                    continue;
                }
                List<int[]> points = Enumerable.ToList(Enumerable.Select(loop, (Vector2D d) => new int[2]
                {
                (int)Math.Round(d.X * FeetToMm),
                (int)Math.Round(d.Y * FeetToMm)
                }));
                // Rounding happens before simplification, so collinearity is judged on
                // whole-millimetre coordinates.
                shape.Loops.Add(Simplify(points));
            }
            return shape;
        }

       

        public string ToText()
        {
            // Fields are the marker, base, height, then one field per loop with points written as
            // x,y separated by spaces, e.g. 0,0 4000,0 4000,3000.
            List<string> parts = new List<string> { Lookup.StringTable.GetString555(), BaseMm.ToString(CultureInfo.InvariantCulture), HeightMm.ToString(CultureInfo.InvariantCulture) };
            foreach (List<int[]> loop in Loops)
            {
                string text = string.Join(" ", Enumerable.Select(loop, (int[] p) => p[0].ToString(CultureInfo.InvariantCulture) + "," + p[1].ToString(CultureInfo.InvariantCulture)));
                parts.Add(text);
            }
            return string.Join(Lookup.StringTable.GetString556(), parts);
        }

        /// <summary>
        /// Returns null for any malformed input rather than a partial shape: blank text, fewer than
        /// four '|' fields, a wrong marker, a non-integer number, a bad point, or a loop with under
        /// three points.
        /// </summary>
        public static RoomShape Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            string[] parts = text.Split('|');
            if (parts.Length < 4 || parts[0] != Lookup.StringTable.GetString555())
            {
                return null;
            }
            RoomShape shape = new RoomShape();
            if (!int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var baseMm) || !int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var heightMm))
            {
                return null;
            }
            shape.BaseMm = baseMm; 
            shape.HeightMm = heightMm;
            // Every field after height is one loop; parsed loops are not simplified.
            for (int i = 3; i < parts.Length; i++)
            {
                List<int[]> loop = new List<int[]>();
                string[] tokens = parts[i].Split(new char[1] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string token in tokens)
                {
                    string[] coords = token.Split(',');
                    if (coords.Length != 2 || !int.TryParse(coords[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var px) || !int.TryParse(coords[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var py))
                    {
                        return null;
                    }
                    loop.Add(new int[2] { px, py });
                }

                if (loop.Count < 3)
                {
                    return null;
                }
                shape.Loops.Add(loop);
            }
            return (shape.Loops.Count != 0) ? shape : null;
        }

        /// <summary>
        /// Returns true when either shape is missing, so an absent shape never reports a mismatch.
        /// </summary>
        public static bool Matches(RoomShape first, RoomShape second)
        {
            if (first == null || second == null)
            {
                return true;
            }
            // Base and height must each be within 3 mm.
            if (Math.Abs(first.BaseMm - second.BaseMm) > 3 || Math.Abs(first.HeightMm - second.HeightMm) > 3)
            {
                return false;
            }
            if (first.Loops.Count != second.Loops.Count)
            {
                return false;
            }
            // Loops are flattened, so loop membership and point order are ignored; with equal
            // totals, every point must have a partner within 3 mm on both axes, checked in both
            // directions.
            List<int[]> firstPoints = Enumerable.ToList(Enumerable.SelectMany(first.Loops, (List<int[]> d) => d));
            List<int[]> secondPoints = Enumerable.ToList(Enumerable.SelectMany(second.Loops, (List<int[]> d) => d));
            if (firstPoints.Count != secondPoints.Count)
            {
                return false;
            }
            return ContainsAllNear(firstPoints, secondPoints) && ContainsAllNear(secondPoints, firstPoints);
        }

        /// <summary>
        /// True when every point lies within 3 mm in x and y of some candidate; one candidate may
        /// serve several points.
        /// </summary>
        private static bool ContainsAllNear(List<int[]> points, List<int[]> candidates)
        {
            return Enumerable.All(points, (int[] p) => Enumerable.Any(candidates, (int[] q) => Math.Abs(p[0] - q[0]) <= 3 && Math.Abs(p[1] - q[1]) <= 3));
        }

        /// <summary>
        /// Repeatedly removes the first vertex found lying on the segment between its neighbours,
        /// then restarts the scan, until none is found or only three remain. Index wrapping treats
        /// the list as closed. E.g. (0,0),(500,0),(1000,0),(1000,800),(0,800) loses (500,0).
        /// </summary>
        private static List<int[]> Simplify(List<int[]> points)
        {
            List<int[]> result = new List<int[]>(points);
            bool changed = true;
            while (changed && result.Count > 3)
            {
                changed = false;
                for (int i = 0; i < result.Count && result.Count > 3; i++)
                {
                    int[] previous = result[(i + result.Count - 1) % result.Count];
                    int[] current = result[i];
                    int[] next = result[(i + 1) % result.Count];
                    if (IsOnSegment(previous, current, next))
                    {
                        result.RemoveAt(i);
                        changed = true;
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Uses a 1 mm tolerance. Returns true if start and end nearly coincide. Otherwise returns
        /// true when middle is at most 1 mm from the line through start and end, and its projection
        /// falls between 1 mm before start and 1 mm beyond end.
        /// </summary>
        private static bool IsOnSegment(int[] start, int[] middle, int[] end)
        {
            double startX = start[0];
            double startY = start[1];
            double middleX = middle[0];
            double middleY = middle[1];
            double endX = end[0];
            double endY = end[1];
            double length = Math.Sqrt((endX - startX) * (endX - startX) + (endY - startY) * (endY - startY));
            if (length < 1.0)
            {
                return true;
            }
            // The cross product divided by length gives the perpendicular distance of middle from
            // the line.
            if (Math.Abs((endX - startX) * (startY - middleY) - (startX - middleX) * (endY - startY)) / length > 1.0)
            {
                return false;
            }
            double projection = ((middleX - startX) * (endX - startX) + (middleY - startY) * (endY - startY)) / length;
            return projection > -1.0 && projection < length + 1.0;
        }
    }

    public static class RoomShapeBuilder
    {
        /// <summary>
        /// Converts each Revit loop to its vertices and delegates to RoomShape.FromLoops.
        /// </summary>
        public static RoomShape FromCurveLoops(IEnumerable<Autodesk.Revit.DB.CurveLoop> loops, double baseFeet, double heightFeet)
        {
            IEnumerable<IList<Vector2D>> points = Enumerable.Select(loops ?? Enumerable.Empty<Autodesk.Revit.DB.CurveLoop>(), (Autodesk.Revit.DB.CurveLoop l) => BoundaryGeometry.GetLoopVertices(l));
            return RoomShape.FromLoops(points, baseFeet, heightFeet);
        }

        /// <summary>
        /// Returns null if the room has no level or no boundary loops, or if any step throws. Base
        /// is the level elevation plus the room's lower offset, and height comes from
        /// WallBuilder.GetRoomHeight.
        /// </summary>
        public static RoomShape FromRoom(Autodesk.Revit.DB.Document document, Autodesk.Revit.DB.Architecture.Room room)
        {
            if (document == null || room == null)
            {
                return null;
            }
            try
            {
                Autodesk.Revit.DB.Level level = document.GetElement(((Autodesk.Revit.DB.Element)room).LevelId) as Autodesk.Revit.DB.Level;
                if (level == null)
                {
                    return null;
                }
                Autodesk.Revit.DB.Parameter parameter = ((Autodesk.Revit.DB.Element)room).get_Parameter(Autodesk.Revit.DB.BuiltInParameter.ROOM_LOWER_OFFSET);
                double offset = (parameter != null) ? parameter.AsDouble() : 0.0;
                List<Autodesk.Revit.DB.CurveLoop> list = BoundaryGeometry.GetRoomLoops(room);
                if (list.Count == 0)
                {
                    return null;
                }
                return FromCurveLoops(list, level.Elevation + offset, WallBuilder.GetRoomHeight(room));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns true as soon as one element's stored shape fails Matches; ids with no element or
        /// no stored shape are skipped, and null arguments give false.
        /// </summary>
        public static bool HasMismatchedShape(Autodesk.Revit.DB.Document document, IEnumerable<Autodesk.Revit.DB.ElementId> ids, RoomShape shape)
        {
            if (document == null || ids == null || shape == null)
            {
                return false;
            }
            foreach (Autodesk.Revit.DB.ElementId item in ids)
            {
                Autodesk.Revit.DB.Element element = document.GetElement(item);
                if (element == null)
                {
                    continue;
                }
                RoomShape stored = FinishStore.GetShape(element);
                if (stored != null && !RoomShape.Matches(stored, shape))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
