/*
 * Plain settings objects: a FinishRule names the wall, floor, ceiling and base types used for one
 * key value, and FinishSettings gathers where rooms come from, which finish elements to make,
 * offsets and heights in millimetres, whether room parameters are written, the policy for existing
 * finishes and the list of rules.
 */
using System.Collections.Generic;
using RoomSource = Planning.SourceScope;
using ExistingPolicy = Planning.ConflictAction;

namespace AlraDex.RoomFinish.Models
{
    public class FinishRule
    {
        public string Key { get; set; } = string.Empty;
        public string WallType { get; set; } = string.Empty;
        public string FloorType { get; set; } = string.Empty;
        public string CeilingType { get; set; } = string.Empty;
        public string BaseType { get; set; } = string.Empty;
        public double BaseHeightMm { get; set; } = 80.0;

        /// <summary>
        /// A rule whose key is null, empty or whitespace is the default rule, and Display then
        /// shows a fixed label instead of the key.
        /// </summary>
        public bool IsDefault { get { return string.IsNullOrWhiteSpace(Key); } }
        public string Display { get { return IsDefault ? "по умолчанию" : Key; } }
        public override string ToString() { return Display; }
    }

    public class FinishSettings
    {
        public RoomSource Source { get; set; }
        public string KeyParameter { get; set; } = string.Empty;
        public bool MakeWalls { get; set; } = true;
        public bool MakeFloor { get; set; } = true;
        public bool MakeCeiling { get; set; }
        public bool MakeBase { get; set; }
        /// <summary>Top limit adjustment, mm (may be negative).</summary>
        public double WallTopOffsetMm { get; set; }
        /// <summary>Floor height above the room level, mm (may be negative).</summary>
        public double FloorOffsetMm { get; set; }
        /// <summary>Height of each wall, mm.</summary>
        public double WallHeightMm { get; set; }
        public bool WriteRoomParams { get; set; } = true;
        public ExistingPolicy Existing { get; set; }
        /// <summary>
        /// Starts as an empty list, so callers can add rules without a null check unless it is
        /// replaced with null.
        /// </summary>
        public List<FinishRule> Rules { get; set; } = new List<FinishRule>();
    }
}
