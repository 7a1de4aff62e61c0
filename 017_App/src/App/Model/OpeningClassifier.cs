/*
 * Sorts opening families into section shapes and host categories, using category flags, flags from
 * 3D geometry, and case-insensitive name fragments taken from the string table.
 */
using Strings;

namespace App.Model
{
    public static class OpeningClassifier
    {
        public static SectionShape ClassifyOpening(bool isFloorByCategory, bool isWallByCategory,
            string profileFamilyName, string profileTypeName,
            bool round3d, bool rectangular3d)
        {
            // An element with neither category flag is kept only when its family name has a round
            // fragment; anything else is None.
            if (!isFloorByCategory && !isWallByCategory && !MentionsRound(profileFamilyName)) return SectionShape.None;
            // Geometry decides when exactly one of its two flags is set. When both or neither are
            // set, names decide, and Round is the fallback.
            if (round3d && !rectangular3d) return SectionShape.Round;
            if (rectangular3d && !round3d) return SectionShape.Rectangular;
            if (MentionsRectangular(profileFamilyName) || MentionsRectangular(profileTypeName)) return SectionShape.Rectangular;
            return SectionShape.Round;
        }

        public static bool MentionsRound(string profileFamilyName)
        {
            return Contains(profileFamilyName, StringTable.GetString728()) || Contains(profileFamilyName, StringTable.GetString729());
        }

        public static bool MentionsRectangular(string profileFamilyName)
        {
            return Contains(profileFamilyName, StringTable.GetString730()) || Contains(profileFamilyName, StringTable.GetString393());
        }

        public static HostCategory ClassifyHost(string familyName)
        {
            // Slab fragments are tested first, so a name that contains both slab and wall
            // fragments counts as Slab.
            if (Contains(familyName, StringTable.GetString731()) || Contains(familyName, StringTable.GetString732()) || Contains(familyName, StringTable.GetString733()) ||
                Contains(familyName, StringTable.GetString734())) return HostCategory.Slab;
            if (Contains(familyName, StringTable.GetString735()) || Contains(familyName, StringTable.GetString736())) return HostCategory.Wall;
            return HostCategory.Any;
        }

        private static bool Contains(string value, string fragment)
        {
            // A null or empty value never matches.
            return !string.IsNullOrEmpty(value) && value.IndexOf(fragment, System.StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
