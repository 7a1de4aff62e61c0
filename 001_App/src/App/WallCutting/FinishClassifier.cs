/*
 * Decides which finish kind a Revit element receives. Classify returns Floor for any Floor
 * instance and Ceiling for anything in the ceilings category. It returns nothing for curtain
 * walls, and for other walls it returns Base or Walls by comparing the bounding-box height in
 * millimetres with PlinthMaxMm. Most private helpers read or set Revit parameters, boundaries and
 * geometry; each catches exceptions and returns a neutral value (false, empty, or
 * double.MaxValue), so one unreadable element does not abort a pass. FinishStats holds counters
 * and a failure list for reporting on a run.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Planning;

namespace App.WallCutting
{
    /// <summary>
    /// What finish an element takes: floors and ceilings by what they are,
    /// walls as a base or a wall finish by their height. Curtain walls take
    /// none.
    /// </summary>
    public static class FinishClassifier
    {
        // Walls up to this height (in mm) take a base finish.
        public const double PlinthMaxMm = 350.0;

        /// <summary>
        /// Order matters: the Floor test comes first, so a Floor instance is a floor finish
        /// whatever its category; then the ceiling category is checked, then walls, and every other
        /// element, including one with no category, returns null.
        /// </summary>
        public static FinishKind? Classify(Element element)
        {
            if (element is Floor)
            {
                return FinishKind.Floor;
            }
            // Compares the numeric value of the category id with the built-in ceiling category, so
            // ceiling instances are caught without testing their class.
            if (element.Category != null && Compat.ElementIds.GetValue(element.Category.Id) == (long)BuiltInCategory.OST_Ceilings)
            {
                return FinishKind.Ceiling;
            }
            Wall wall = element as Wall;
            if (wall != null)
            {
                // Example: a wall whose bounding box spans 0.3 ft measures 0.3 × 304.8 = 91.44 mm,
                // which is at most 350, so it is Base; a 3000 mm wall gives Walls. A wall whose
                // box cannot be read measures double.MaxValue and so is Walls.
                return IsCurtainWall(wall) ? (FinishKind?)null : (FinishKind?)(BoundingHeightMm(wall) <= PlinthMaxMm ? FinishKind.Base : FinishKind.Walls);
            }
            return null;
        }

        /// <summary>
        /// What a room's boundary touches, by element id. Empty, never null,
        /// when Revit cannot say.
        /// </summary>
        private static HashSet<long> BoundaryElementIds(Room room)
        {
            HashSet<long> ids = new HashSet<long>();
            try
            {
                // One list per boundary loop; null loops and null segments are skipped rather than
                // treated as errors.
                IList<IList<BoundarySegment>> loops = room.GetBoundarySegments(new SpatialElementBoundaryOptions());
                if (loops == null)
                {
                    return ids;
                }
                foreach (IList<BoundarySegment> loop in loops)
                {
                    if (loop == null)
                    {
                        continue;
                    }
                    foreach (BoundarySegment segment in loop)
                    {
                        ElementId id = (segment != null) ? segment.ElementId : null;
                        // Segments not formed by an element carry InvalidElementId and are left
                        // out; ids are stored as plain long values, and the set drops repeats when
                        // one element bounds the room along several segments.
                        if (id != null && id != ElementId.InvalidElementId)
                        {
                            ids.Add(Compat.ElementIds.GetValue(id));
                        }
                    }
                }
            }
            catch
            {
                // Nothing found is a valid answer, not an error.
            }
            // If Revit throws partway through, the ids gathered before the throw are still
            // returned.
            return ids;
        }

        /// <summary>
        /// By the element's own structural flag, falling back to the wall's
        /// structural usage or the floor type's foundation flag.
        /// </summary>
        private static bool IsStructural(Element element)
        {
            try
            {
                Wall wall = element as Wall;
                if (wall != null)
                {
                    Parameter flag = wall.get_Parameter(BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT);
                    // A structural flag of 1 decides at once; otherwise any usage other than
                    // NonBearing counts as structural.
                    if (flag != null && flag.AsInteger() == 1)
                    {
                        return true;
                    }
                    return wall.StructuralUsage != StructuralWallUsage.NonBearing;
                }
                Floor floor = element as Floor;
                if (floor != null)
                {
                    Parameter flag = floor.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL);
                    if (flag != null && flag.AsInteger() == 1)
                    {
                        return true;
                    }
                    // A floor without the structural flag still counts when its type is a
                    // foundation slab; a missing type gives false.
                    return floor.FloorType != null && floor.FloorType.IsFoundationSlab;
                }
            }
            catch { }
            // Elements that are neither walls nor floors, and any failure while reading, give
            // false.
            return false;
        }

        private static bool IsCurtainWall(Wall wall)
        {
            try
            {
                // Only the type's kind decides; a failure reads as not curtain, so the wall is
                // then classified by height.
                return wall.WallType != null && wall.WallType.Kind == WallKind.Curtain;
            }
            catch
            {
                return false;
            }
        }

        private static string TypeName(Document document, Element element)
        {
            try
            {
                Element type = document.GetElement(element.GetTypeId());
                // Returns an empty string rather than null for a missing type or name, so callers
                // can compare or concatenate without checks.
                return (type != null && type.Name != null) ? type.Name : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Infinity when the floor cannot say.
        /// </summary>
        private static double HeightAboveLevel(Floor floor)
        {
            try
            {
                Parameter height = floor.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM);
                // AsDouble gives Revit internal units (feet); a missing or empty parameter yields
                // double.MaxValue, so any comparison against a height limit treats the floor as
                // too high.
                return (height != null && height.HasValue) ? height.AsDouble() : double.MaxValue;
            }
            catch
            {
                return double.MaxValue;
            }
        }

        private static double WallWidth(Wall wall)
        {
            // double.MaxValue on failure makes any "narrower than a limit" test fail for this
            // wall.
            try { return wall.Width; } catch { return double.MaxValue; }
        }

        private static bool ClearRoomBounding(Wall wall)
        {
            try
            {
                Parameter bounding = wall.get_Parameter(BuiltInParameter.WALL_ATTR_ROOM_BOUNDING);
                // Returns false without writing when the parameter is absent, read-only or already
                // 0, so true means this call actually switched room bounding off; the write needs
                // an open transaction, and a throw there is caught as false.
                if (bounding == null || bounding.IsReadOnly || bounding.AsInteger() == 0)
                {
                    return false;
                }
                return bounding.Set(0);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The wall's height in mm from its model bounding box. Infinity when
        /// it cannot be had.
        /// </summary>
        private static double BoundingHeightMm(Wall wall)
        {
            try
            {
                BoundingBoxXYZ box = wall.get_BoundingBox(null);
                if (box != null)
                {
                    // Revit lengths are in feet, and 304.8 converts them to mm; for example, a box
                    // from Z 0 to Z 1.0 ft gives 304.8 mm.
                    return (box.Max.Z - box.Min.Z) * 304.8;
                }
            }
            catch { }
            return double.MaxValue;
        }

        private static string Describe(Element element)
        {
            // The prefix is chosen as wall, then floor, then anything else, and the element's
            // numeric id is appended after a separator.
            return ((element is Wall)
                ? Lookup.StringTable.GetString437()
                : (element is Floor)
                    ? Lookup.StringTable.GetString436()
                    : Lookup.StringTable.GetString435()) + Lookup.StringTable.GetString70() + Compat.ElementIds.GetValue(element.Id);
        }

        /// <summary>
        /// Per-run counters, all starting at zero, plus a failure list created in the constructor
        /// so it is never null; callers can add to the list, but only FinishStats itself can
        /// replace it.
        /// </summary>
        public sealed class FinishStats
        {
            public int Done { get; set; }
            public int Foreign { get; set; }
            public int Unchanged { get; set; }
            public int Structural { get; set; }
            public int RoomWalls { get; set; }
            public int Slabs { get; set; }
            public int Unbounded { get; set; }
            public List<string> Failures { get; private set; }

            public FinishStats() { Failures = new List<string>(); }
        }
    }
}
