/*
 * Decides whether an opening counts as present from its zone, exclusion, link states and match
 * flag. IsPresent and IsPresentAt are shortcuts that pass a Here origin with the openings-link
 * flag set, and matched as true.
 */
namespace App.Model
{
    public static class VisibilityRules
    {
        public static bool IsPresent(bool isZoneInside, bool isExcluded, LinkState zoneClass,
            bool hostIsHere, bool hostIsLink)
        {
            return IsPresentAt(isZoneInside, isExcluded, zoneClass, hostIsHere, hostIsLink, LinkState.Here, true);
        }

        public static bool IsPresentAt(bool isZoneInside, bool isExcluded, LinkState zoneClass,
            bool hostIsHere, bool hostIsLink, LinkState hostOrigin, bool isOpeningsLink)
        {
            return IsPresentWithOptions(isZoneInside, isExcluded, zoneClass, hostIsHere, hostIsLink, hostOrigin, isOpeningsLink, true);
        }

        public static bool IsPresentWithOptions(bool isZoneInside, bool isExcluded, LinkState zoneClass,
            bool hostIsHere, bool hostIsLink, LinkState hostOrigin, bool isOpeningsLink,
            bool matched)
        {
            // The checks run in order: inside or excluded, then an unknown origin, then a linked
            // origin without an openings link, then an unmatched local origin. Only after all of
            // these does the zone class decide.
            if (isZoneInside || isExcluded) return false;
            if (hostOrigin == LinkState.Unknown) return false;
            if (hostOrigin == LinkState.Link && !isOpeningsLink) return false;
            if (hostOrigin == LinkState.Here && !matched) return false;
            switch (zoneClass)
            {
                case LinkState.Here: return hostIsHere;
                case LinkState.Link: return hostIsLink;
                // A Gone zone class is present whatever the host flags are.
                case LinkState.Gone: return true;
                default: return false;
            }
        }
    }
}
