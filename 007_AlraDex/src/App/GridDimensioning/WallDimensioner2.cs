using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Resources;
using AlraDex.Dimensions.Services;

namespace App.GridDimensioning
{
    using Options = Autodesk.Revit.DB.Options;

    /// <summary>
    /// Creates linear dimension strings along straight walls in a view. Each string
    /// references the wall's own faces and, optionally, the faces of hosted inserts
    /// and of neighbouring walls lying on the same run.
    /// </summary>
    public static partial class WallDimensioner2
    {
        private const double MmToFeet = 1.0 / 304.8;

        /// <summary>Outcome of dimensioning one wall.</summary>
        private enum DimensionOutcome { Built, Nothing, Duplicate }

        /// <summary>What the batch did, for both the status line and the session log.</summary>
        public class DimensionSummary
        {
            public int Chains { get; set; }      // dimension strings created
            public int Curved { get; set; }      // skipped — curved wall
            public int Unsupported { get; set; } // skipped — unsupported wall
            public int Empty { get; set; }       // skipped — no usable face
            public int Duplicates { get; set; }  // skipped — a matching string already exists

            /// <summary>Total number of skipped walls.</summary>
            public int Skipped { get { return Curved + Unsupported + Empty + Duplicates; } }

            /// <summary>One line per skipped object, for the session log.</summary>
            public List<string> Failures { get; } = new List<string>();

            /// <summary>The status-line text.</summary>
            public string Summary
            {
                get
                {
                    var s = StringTable.GetString384() + Chains;
                    var reasons = new List<string>();
                    if (Duplicates > 0) reasons.Add(StringTable.GetString385() + Duplicates);
                    if (Curved > 0) reasons.Add(StringTable.GetString394() + Curved);
                    if (Unsupported > 0) reasons.Add(StringTable.GetString395() + Unsupported);
                    if (Empty > 0) reasons.Add(StringTable.GetString396() + Empty);
                    if (reasons.Count > 0) s += StringTable.GetString388() + string.Join(StringTable.GetString110(), reasons);
                    return s;
                }
            }
        }

        /// <summary>Human-readable reason a wall was skipped, or null when dimensionable.</summary>
        public static string DescribeWallIssue(Autodesk.Revit.DB.Wall wall)
        {
            if (wall == null) return StringTable.GetString351();

            var curve = wall.Location as LocationCurve;
            if (curve == null || curve.Curve == null) return StringTable.GetString352();
            if (!(curve.Curve is Line)) return StringTable.GetString353();

            bool isCurtain;
            try { isCurtain = wall.CurtainGrid != null; } catch { isCurtain = false; }
            if (isCurtain) return StringTable.GetString354();

            try
            {
                var type = wall.WallType;
                if (type != null && type.Kind != WallKind.Basic) return StringTable.GetString355();
            }
            catch
            {
                // an unreadable wall type counts as basic
            }

            return null;
        }

        /// <summary>Walls in the current selection.</summary>
        public static List<Autodesk.Revit.DB.Wall> GetSelectedWalls(Autodesk.Revit.UI.UIDocument uiDocument)
        {
            var walls = new List<Autodesk.Revit.DB.Wall>();
            if (uiDocument == null || uiDocument.Document == null) return walls;
            var document = uiDocument.Document;

            try
            {
                foreach (var id in uiDocument.Selection.GetElementIds())
                {
                    if (document.GetElement(id) is Autodesk.Revit.DB.Wall w) walls.Add(w);
                }
            }
            catch
            {
                // a selection that cannot be read yields no walls
            }
            return walls;
        }

        /// <summary>Builds one dimension string per wall, without neighbouring walls.</summary>
        /// <param name="includeInserts">Also reference the doors, windows and other inserts the wall hosts.</param>
        /// <param name="distance">Extra distance of the dimension line beyond the wall.</param>
        public static DimensionSummary CreateDimensions(
            Autodesk.Revit.DB.Document document,
            Autodesk.Revit.DB.View view,
            IList<Autodesk.Revit.DB.Wall> walls,
            WallSide side,
            bool includeInserts,
            double distance,
            DimensionType dimensionType)
            => CreateDimensions(document, view, walls, side, includeInserts, distance, dimensionType, false);

        private static void RemoveDuplicates(
            Autodesk.Revit.DB.Document document,
            IList<Autodesk.Revit.DB.Dimension> dimensions,
            DimensionDuplicates.Set registry,
            out int removed)
        {
            removed = 0;
            if (dimensions.Count == 0) return;
            DimensionDuplicates.Settle(document);

            foreach (var dim in dimensions)
            {
                var key = DimensionDuplicates.Actual(dim);
                if (registry.Contains(key))
                {
                    try
                    {
                        document.Delete(dim.Id);
                        removed++;
                    }
                    catch
                    {
                        // leave a dimension that cannot be deleted
                    }
                    continue;
                }
                registry.Add(key);
            }
        }

        /// <summary>
        /// One wall → its dimension string: the wall's own faces, optionally the faces
        /// of its inserts and of neighbouring walls on the same run.
        /// </summary>
        private static DimensionOutcome DimensionWall(
            Autodesk.Revit.DB.Document document,
            Autodesk.Revit.DB.View view,
            Autodesk.Revit.DB.Wall wall,
            WallSide side,
            bool includeInserts,
            double distance,
            DimensionType dimensionType,
            DimensionDuplicates.Set registry,
            bool includeNeighbours,
            WallIndex wallIndex,
            out Autodesk.Revit.DB.Dimension dimension)
        {
            dimension = null;

            var curve = wall.Location as LocationCurve;
            if (curve == null) return DimensionOutcome.Nothing;
            var l = curve.Curve as Line;
            if (l == null) return DimensionOutcome.Nothing;

            var direction = l.Direction.Normalize();
            var normal = GetWallNormal(wall, direction);
            if (normal == null) return DimensionOutcome.Nothing;

            var dir = side == WallSide.Exterior ? normal : -normal;
            var refs = new ReferenceArray();
            var seen = new HashSet<string>(StringComparer.Ordinal);

            // The wall's own faces.
            foreach (var reference in GetFaceReferences(GetViewGeometry(wall, view), direction))
            {
                AddUniqueReference(document, refs, seen, reference);
            }

            // Doors, windows and other inserts hosted by the wall.
            if (includeInserts)
            {
                foreach (var reference in GetInsertReferences(document, view, wall, direction))
                {
                    AddUniqueReference(document, refs, seen, reference);
                }
            }

            // Faces of neighbouring walls lying on the same run.
            if (includeNeighbours)
            {
                foreach (var reference in GetNearbyWallReferences(document, view, wall, l, direction, wallIndex))
                {
                    AddUniqueReference(document, refs, seen, reference);
                }
            }

            if (refs.Size < 2) return DimensionOutcome.Nothing;

            // Place the dimension line beyond the wall's outermost face on the requested side.
            double offset;
            try { offset = wall.Width / 2.0; } catch { offset = 0.0; }

            var baseReach = GetFaceOffset(wall, view, dir, l.GetEndPoint(0), offset);
            var a0 = l.GetEndPoint(0) + dir * (baseReach + distance);
            var a1 = l.GetEndPoint(1) + dir * (baseReach + distance);
            if (a0.DistanceTo(a1) < 1e-6) return DimensionOutcome.Nothing;

            var key = DimensionDuplicates.Of(refs, a0, a1);
            if (registry.Contains(key)) return DimensionOutcome.Duplicate;

            dimension = dimensionType != null
                ? document.Create.NewDimension(view, Line.CreateBound(a0, a1), refs, dimensionType)
                : document.Create.NewDimension(view, Line.CreateBound(a0, a1), refs);
            return dimension == null ? DimensionOutcome.Nothing : DimensionOutcome.Built;
        }

        /// <summary>
        /// Face references of the walls parallel to a wall that lie on its run,
        /// within 500 mm of its axis.
        /// </summary>
        internal static IEnumerable<Autodesk.Revit.DB.Reference> GetNearbyWallReferences(
            Autodesk.Revit.DB.Document document,
            Autodesk.Revit.DB.View view,
            Autodesk.Revit.DB.Wall wall,
            Autodesk.Revit.DB.Line line,
            Autodesk.Revit.DB.XYZ direction,
            WallIndex wallIndex)
        {
            const double reach = 1.6404199475065617; // 500 mm
            var index = wallIndex ?? WallIndex.Build(document, view);
            var origin = line.GetEndPoint(0);
            var length = line.Length;

            foreach (var e in index.FindNearby(line, reach))
            {
                var other = e.Wall;
                if (other.Id == wall.Id) continue;
                if (Math.Abs(e.Line.Direction.Normalize().DotProduct(direction)) > 0.1) continue;
                if (!LiesOnRun(e.Line, origin, direction, length)) continue;

                foreach (var reference in GetFaceReferences(GetViewGeometry(other, view), direction)) yield return reference;
            }
        }

        /// <summary>Face references of the doors, windows and other inserts a wall hosts.</summary>
        internal static IEnumerable<Autodesk.Revit.DB.Reference> GetInsertReferences(
            Autodesk.Revit.DB.Document document,
            Autodesk.Revit.DB.View view,
            Autodesk.Revit.DB.Wall wall,
            Autodesk.Revit.DB.XYZ direction)
        {
            ICollection<ElementId> inserts;
            try { inserts = wall.FindInserts(true, false, true, true); }
            catch { yield break; }
            if (inserts == null) yield break;

            foreach (var id in inserts)
            {
                var e = document.GetElement(id);
                if (e == null) continue;

                foreach (var reference in GetFaceReferences(GetViewGeometry(e, view), direction)) yield return reference;
            }
        }

        /// <summary>
        /// True when an end point of the line lies on the run (from the origin along the
        /// direction, over the given length) within 500 mm.
        /// </summary>
        private static bool LiesOnRun(Autodesk.Revit.DB.Line candidate, Autodesk.Revit.DB.XYZ origin, Autodesk.Revit.DB.XYZ direction, double length)
        {
            const double span = 1.6404199475065617; // 500 mm
            foreach (var end in new[] { 0, 1 })
            {
                var p = candidate.GetEndPoint(end);
                var along = (p - origin).DotProduct(direction);
                if (along < -span || along > length + span) continue;
                var across = p - origin - direction * along;
                if (across.GetLength() <= span) return true;
            }
            return false;
        }

        /// <summary>Horizontal normal of a wall: its exterior side face, else its orientation, else perpendicular to the direction.</summary>
        internal static Autodesk.Revit.DB.XYZ GetWallNormal(Autodesk.Revit.DB.Wall wall, Autodesk.Revit.DB.XYZ direction)
        {
            try
            {
                var sides = HostObjectUtils.GetSideFaces(wall, ShellLayerType.Exterior);
                if (sides != null && sides.Count > 0 &&
                    wall.GetGeometryObjectFromReference(sides[0]) is PlanarFace face)
                {
                    var normal = new Autodesk.Revit.DB.XYZ(face.FaceNormal.X, face.FaceNormal.Y, 0);
                    if (!normal.IsZeroLength()) return normal.Normalize();
                }
            }
            catch
            {
                // fall through to the wall orientation
            }

            try
            {
                var orientation = wall.Orientation;
                if (orientation != null)
                {
                    var normal = new Autodesk.Revit.DB.XYZ(orientation.X, orientation.Y, 0);
                    if (!normal.IsZeroLength()) return normal.Normalize();
                }
            }
            catch
            {
                // fall through
            }

            var fallback = new Autodesk.Revit.DB.XYZ(direction.Y, -direction.X, 0);
            return fallback.IsZeroLength() ? null : fallback.Normalize();
        }

        /// <summary>Appends a reference that has not been added yet and still resolves to a planar face.</summary>
        internal static void AddUniqueReference(
            Autodesk.Revit.DB.Document document,
            ReferenceArray references,
            HashSet<string> seen,
            Autodesk.Revit.DB.Reference reference)
        {
            if (reference == null) return;

            string stable;
            try { stable = reference.ConvertToStableRepresentation(document); }
            catch { return; }

            if (string.IsNullOrEmpty(stable) || !seen.Add(stable)) return;

            try
            {
                var element = document.GetElement(reference);
                if (element == null) return;
                if (!(element.GetGeometryObjectFromReference(reference) is PlanarFace)) return;
            }
            catch
            {
                return; // no longer resolvable in this document
            }

            references.Append(reference);
        }

        /// <summary>Element geometry from the given view, null on any failure.</summary>
        internal static GeometryElement GetViewGeometry(Autodesk.Revit.DB.Element element, Autodesk.Revit.DB.View view)
        {
            if (element == null || view == null) return null;
            try
            {
                return element.get_Geometry(new Options { ComputeReferences = true, View = view });
            }
            catch
            {
                return null;
            }
        }

        /// <summary>References of the planar faces whose normal matches the direction.</summary>
        internal static IEnumerable<Autodesk.Revit.DB.Reference> GetFaceReferences(
            Autodesk.Revit.DB.GeometryElement geometry, Autodesk.Revit.DB.XYZ direction)
        {
            foreach (var face in GetPlanarFaces(geometry))
            {
                if (face.Reference == null) continue;
                if (!DirectionMatch.IsParallel(face.FaceNormal.DotProduct(direction))) continue;
                yield return face.Reference;
            }
        }

        /// <summary>Every planar face of the solids, walking nested instance geometry.</summary>
        internal static IEnumerable<Autodesk.Revit.DB.PlanarFace> GetPlanarFaces(Autodesk.Revit.DB.GeometryElement geometry)
        {
            if (geometry == null) yield break;

            foreach (var o in geometry)
            {
                if (o is Autodesk.Revit.DB.Solid solid)
                {
                    foreach (var face in solid.Faces)
                    {
                        if (face is PlanarFace planar) yield return planar;
                    }
                    continue;
                }

                if (!(o is GeometryInstance instance)) continue;

                Autodesk.Revit.DB.GeometryElement instanced;
                try { instanced = instance.GetInstanceGeometry(); }
                catch { continue; }
                if (instanced == null) continue;

                foreach (var planar in GetPlanarFaces(instanced)) yield return planar;
            }
        }

        /// <summary>
        /// Distance from <paramref name="origin"/>, along <paramref name="direction"/>, to the
        /// farthest planar face of the element facing that direction; the fallback when
        /// there is none or the geometry cannot be read.
        /// </summary>
        internal static double GetFaceOffset(
            Autodesk.Revit.DB.Element element,
            Autodesk.Revit.DB.View view,
            Autodesk.Revit.DB.XYZ direction,
            Autodesk.Revit.DB.XYZ origin,
            double fallback)
        {
            var reach = double.MinValue;

            try
            {
                foreach (var face in GetPlanarFaces(GetViewGeometry(element, view)))
                {
                    if (face.FaceNormal.DotProduct(direction) < 0.9999) continue;

                    var offset = (face.Origin - origin).DotProduct(direction);
                    if (offset > reach) reach = offset;
                }
            }
            catch
            {
                return fallback;
            }

            if (!(reach > double.MinValue)) return fallback;

            return reach;
        }

        /// <summary>Straight walls of a view with their plan bounding boxes.</summary>
        internal sealed class WallIndex
        {
            private readonly List<WallEntry> _entries = new List<WallEntry>();

            public static WallIndex Build(Autodesk.Revit.DB.Document document, Autodesk.Revit.DB.View view)
            {
                var index = new WallIndex();
                if (document == null || view == null) return index;

                try
                {
                    foreach (var element in new FilteredElementCollector(document, view.Id)
                        .OfCategory(BuiltInCategory.OST_Walls)
                        .WhereElementIsNotElementType())
                    {
                        var wall = element as Autodesk.Revit.DB.Wall;
                        var line = (wall?.Location as LocationCurve)?.Curve as Autodesk.Revit.DB.Line;
                        if (line == null) continue;

                        var start = line.GetEndPoint(0);
                        var end = line.GetEndPoint(1);
                        index._entries.Add(new WallEntry
                        {
                            Wall = wall,
                            Line = line,
                            MinX = Math.Min(start.X, end.X),
                            MinY = Math.Min(start.Y, end.Y),
                            MaxX = Math.Max(start.X, end.X),
                            MaxY = Math.Max(start.Y, end.Y)
                        });
                    }
                }
                catch
                {
                    // an unreadable view yields what was collected so far
                }
                return index;
            }

            /// <summary>Walls whose bounding box meets the line's bounding box grown by the reach.</summary>
            public IEnumerable<WallEntry> FindNearby(Autodesk.Revit.DB.Line line, double reach)
            {
                var start = line.GetEndPoint(0);
                var end = line.GetEndPoint(1);
                var minX = Math.Min(start.X, end.X) - reach;
                var minY = Math.Min(start.Y, end.Y) - reach;
                var maxX = Math.Max(start.X, end.X) + reach;
                var maxY = Math.Max(start.Y, end.Y) + reach;

                foreach (var entry in _entries)
                {
                    if (entry.MaxX < minX || entry.MinX > maxX || entry.MaxY < minY || entry.MinY > maxY) continue;
                    yield return entry;
                }
            }

            internal sealed class WallEntry
            {
                public Autodesk.Revit.DB.Wall Wall;
                public Autodesk.Revit.DB.Line Line;
                public double MinX;
                public double MinY;
                public double MaxX;
                public double MaxY;
            }
        }
    }
}
