/*
 * Computes vertical offsets for placing elements relative to a level, the room base or an optional
 * anchor, depending on the placement mode.
 */
using System;

namespace Planning
{
public static class OffsetMath
{
    public static double IfEnabled(bool enabled, double value)
    {
        return enabled ? value : 0;
    }

    public static double OffsetWithHalf(double offset, double thickness)
    {
        // A negative offset or thickness counts as zero, so the result is never below zero.
        return Math.Max(0, offset) + Math.Max(0, thickness) / 2;
    }

    public static double ResolveAnchor(PlacementMode mode, bool useOffset, double offset, double shift, double roomBase, double? anchor = null)
    {
        switch (mode)
        {
        case PlacementMode.FromLevel:
            return shift;
        case PlacementMode.FromRoomBase:
            return roomBase + shift;
        default:
            // For any other mode, use room base plus offset when useOffset is set, else the
            // anchor, or room base if there is no anchor, then add shift. For example, base 100,
            // offset 20 and shift 5 give 125.
            return (useOffset ? roomBase + offset : anchor ?? roomBase) + shift;
        }
    }

    public static double LevelDelta(PlacementMode mode, double? level, double fallback, double roomBase)
    {
        // Only FromRoomBase gives a nonzero delta: room base minus the level, or minus fallback
        // when level is null.
        if (mode != PlacementMode.FromRoomBase) return 0;
        return roomBase - (level ?? fallback);
    }
}
}
