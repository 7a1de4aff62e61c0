/*
 * Indexes the placed rooms on the given levels that are in the current design option, grouped by
 * level id. Find takes a room's point from RoomGeometry.Point. It searches the listed levels in
 * order and returns the first other room whose outer boundary contains the point while none of its
 * inner loops does. Each room's polygons are built lazily on the first containment test and then
 * reused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using AlraDex.Apartments.Models;

namespace AlraDex.Apartments.Services
{
    /// <summary>
    /// Ищет пару помещения геометрически: помещение на заданных уровнях,
    /// в контур которого попадает точка помещения.
    /// </summary>
    public sealed class PairFinder
    {
        /// <summary>
        /// Level id mapped to the plan shapes of the indexed rooms on that level.
        /// </summary>
        private readonly Dictionary<ElementId, List<PlanShape>> _byLevel =
            new Dictionary<ElementId, List<PlanShape>>();

        private sealed class PlanShape
        {
            public PlanShape(Room room) { Room = room; }
            public Room Room { get; private set; }

            private List<List<XYZ>> _loops;
            private double _minX, _minY, _maxX, _maxY;
            /// <summary>
            /// A value of -1 means no usable loop. Once Build has run, _loops is non-null, so a
            /// room without loops is never rebuilt and simply never contains a point.
            /// </summary>
            private int _outer = -1;

            public bool Contains(XYZ point)
            {
                // Geometry is built on the first call and cached.
                if (_loops == null) Build();
                if (_outer < 0) return false;
                // A bounding-box check on X and Y rejects distant points cheaply. Height is
                // ignored.
                if (point.X < _minX || point.X > _maxX
                    || point.Y < _minY || point.Y > _maxY) return false;
                if (!RoomGeometry.InPolygon(_loops[_outer], point)) return false;
                // A point inside any loop other than the outer one lies in a hole and does not
                // count.
                for (int i = 0; i < _loops.Count; i++)
                    if (i != _outer && RoomGeometry.InPolygon(_loops[i], point)) return false;
                return true;
            }

            private void Build()
            {
                _loops = new List<List<XYZ>>();
                foreach (var loop in RoomGeometry.Loops(Room))
                {
                    var points = new List<XYZ>();
                    foreach (var curve in loop)
                    {
                        IList<XYZ> tess;
                        // Curves that fail to tessellate or return null are skipped, which can
                        // leave gaps in that loop.
                        try { tess = curve.Tessellate(); }
                        catch { continue; }
                        if (tess == null) continue;
                        // The last point of each curve is dropped. In a connected loop it equals
                        // the next curve's first point, so keeping it would duplicate vertices.
                        for (int i = 0; i < tess.Count - 1; i++) points.Add(tess[i]);
                    }
                    // Loops with fewer than three points enclose no area and are skipped.
                    if (points.Count >= 3) _loops.Add(points);
                }
                if (_loops.Count == 0) return;
                var areas = _loops.Select(RoomGeometry.PolygonArea).ToList();
                // The loop with the largest polygon area is taken as the outer boundary, and the
                // first one wins a tie.
                _outer = areas.IndexOf(areas.Max());
                var ring = _loops[_outer];
                _minX = ring.Min(p => p.X); _maxX = ring.Max(p => p.X);
                _minY = ring.Min(p => p.Y); _maxY = ring.Max(p => p.Y);
            }
        }

        public static PairFinder Build(Document doc, IEnumerable<ElementId> levels)
        {
            var finder = new PairFinder();
            // Null levels are treated as empty and duplicate ids collapse. With no levels, the
            // finder stays empty and Find always returns null.
            var set = new HashSet<ElementId>(levels ?? Enumerable.Empty<ElementId>());
            if (doc == null || set.Count == 0) return finder;
            foreach (var room in RoomGeometry.Placed(doc))
            {
                // Rooms on other levels or outside the current design option are not indexed.
                if (!set.Contains(room.LevelId) || !OpeningGraph.InCurrentOption(room)) continue;
                List<PlanShape> shapes;
                if (!finder._byLevel.TryGetValue(room.LevelId, out shapes))
                {
                    shapes = new List<PlanShape>();
                    finder._byLevel[room.LevelId] = shapes;
                }
                shapes.Add(new PlanShape(room));
            }
            return finder;
        }

        public Room Find(Room room, IEnumerable<ElementId> levels)
        {
            // Returns null when the room has no point or no levels are given. The room itself is
            // skipped by id, because it may sit on one of the searched levels.
            var point = RoomGeometry.Point(room);
            if (point == null || levels == null) return null;
            foreach (var level in levels)
            {
                List<PlanShape> shapes;
                if (!_byLevel.TryGetValue(level, out shapes)) continue;
                foreach (var shape in shapes)
                {
                    if (shape.Room.Id == room.Id) continue;
                    if (!shape.Contains(point)) continue;
                    return shape.Room;
                }
            }
            return null;
        }
    }
}
