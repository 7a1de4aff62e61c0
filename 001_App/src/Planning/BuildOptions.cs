using System;
using System.Collections.Generic;
using App.WallCutting;

namespace Planning
{
    /// Настройки прохода: что строить, из какого источника, по каким правилам,
    /// вырезать ли проёмы в стенах, куда вешать пол у двери, список переходов между комнатами.
    public class BuildOptions
    {
        public SourceScope Source { get; set; }
        public bool MakeWalls { get; set; } = true;
        public bool MakeFloor { get; set; } = true;
        public bool MakeCeiling { get; set; }
        public bool MakeBase { get; set; }
        /// <summary>
        /// The offsets and heights in this class are in millimetres and are converted to feet with
        /// 304.8 mm per foot.
        /// </summary>
        public double WallTopOffsetMm { get; set; }
        public double FloorOffsetMm { get; set; }
        public double WallHeightMm { get; set; }
        public WallPart DoorFloor { get; set; } = WallPart.WallMiddle;
        public bool CutOpenings { get; set; } = true;
        public ConflictAction Existing { get; set; }
        public string KeyParameter { get; set; } = string.Empty;
        public bool WriteRoomParams { get; set; } = true;
        public double CeilingDropMm { get; set; }
        public double CeilingInsetMm { get; set; }
        public PlacementMode PlinthFrom { get; set; }
        public double PlinthOffsetMm { get; set; }
        /// <summary>
        /// KeepCornersApart maps onto this. Clearing it resets only the Apart style and leaves
        /// other styles unchanged.
        /// </summary>
        public JoinStyle CornerJoin { get; set; }
        /// Углы не соединять; при снятии флага — обычное соединение Revit.
        public bool KeepCornersApart { get => CornerJoin == JoinStyle.Apart; set { if (value) CornerJoin = JoinStyle.Apart; else if (CornerJoin == JoinStyle.Apart) CornerJoin = JoinStyle.RevitDefault; } }
        public double JogSmoothMm { get; set; }
        public bool UpdateOnly { get; set; }
        public List<RoomTarget> Transfers { get; set; } = new List<RoomTarget>();
        /// <summary>
        /// Ordinal comparison, so letter case matters.
        /// </summary>
        public HashSet<string> Stale { get; set; } = new HashSet<string>(StringComparer.Ordinal);
        /// Правила: Key непустой — профиль, пустой Key — правило по умолчанию.
        public List<RoomTypeRule> Rules { get; set; } = new List<RoomTypeRule>();
    }
}
