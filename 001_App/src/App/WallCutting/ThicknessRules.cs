/*
 * Sorts walls and slabs into structural, room wall, slab or none from flags that the caller
 * computes, and gathers the type names that room rules refer to. The thickness limits are kept
 * both in mm and in feet, Revit's internal unit.
 */
using System.Collections.Generic;
using Planning;

namespace App.WallCutting
{
    /// <summary>
    /// Thickness limits, the rules that sort walls and slabs into room
    /// walls, slabs and structure, and the type names the room rules use.
    /// </summary>
    public static class ThicknessRules
    {
        public const double ThinWallMm = 70.0;
        /// <summary>
        /// 70 mm in feet: 70 / 304.8 ≈ 0.2297.
        /// </summary>
        public const double ThinWall = 0.22965879265091863;
        public const double ThinFloorMm = 100.0;
        /// <summary>
        /// 100 mm in feet: 100 / 304.8 ≈ 0.3281.
        /// </summary>
        public const double ThinFloor = 0.32808398950131235;

        public static ElementKind ClassifyWall(bool isStructural, bool isThin, bool isExcluded, bool isForeign)
        {
            // Structural wins over every other flag: a thin, excluded or foreign structural wall
            // is still Structural.
            if (isStructural)
            {
                return ElementKind.Structural;
            }
            // A room wall must be thin and neither excluded nor foreign; for example, a thin but
            // foreign wall gives None.
            if (isThin && !isExcluded && !isForeign)
            {
                return ElementKind.RoomWall;
            }
            return ElementKind.None;
        }

        public static ElementKind ClassifySlab(bool isStructural, bool isExcluded, bool isForeign)
        {
            if (isStructural)
            {
                return ElementKind.Structural;
            }
            // Slabs have no thinness test; any non-structural slab that is neither excluded nor
            // foreign is a Slab.
            if (!isExcluded && !isForeign)
            {
                return ElementKind.Slab;
            }
            return ElementKind.None;
        }

        /// <summary>
        /// Every type name the rules mention, trimmed and compared without
        /// regard to case.
        /// </summary>
        public static HashSet<string> CollectTypeNames(IEnumerable<RoomTypeRule> rules)
        {
            // Compares case-insensitively under the current culture, so " Tile " and "tile" become
            // one entry after trimming.
            HashSet<string> names = new HashSet<string>(System.StringComparer.CurrentCultureIgnoreCase);
            if (rules == null)
            {
                return names;
            }
            foreach (RoomTypeRule rule in rules)
            {
                // Null rules are skipped; each remaining rule contributes its wall layer types,
                // floor types, base type and ceiling type.
                if (rule == null)
                {
                    continue;
                }
                foreach (WallLayer layer in rule.TypedWalls)
                {
                    AddName(names, layer.Type);
                }
                foreach (string floor in rule.TypedFloors)
                {
                    AddName(names, floor);
                }
                AddName(names, rule.BaseType);
                AddName(names, rule.CeilingType);
            }
            return names;
        }

        private static void AddName(HashSet<string> names, string name)
        {
            // Null, empty or whitespace-only names are dropped.
            if (!string.IsNullOrWhiteSpace(name))
            {
                names.Add(name.Trim());
            }
        }
    }
}
