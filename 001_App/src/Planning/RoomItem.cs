/*
 * Holds the data for each room in a list, and the area and finish figures for each room in a
 * report. RoomItem builds its display texts from its stored fields. A non-empty Problem marks the
 * room as not buildable. In that case the state and jog texts are blank, and the detail line is
 * replaced by the problem text itself.
 */
using Autodesk.Revit.DB;
using Lookup;

namespace Planning
{
    /// Комната в списке окна.
    public class RoomItem
    {
        public const int JogLimitMm = 150;
        public override string ToString() { return Name ?? string.Empty; }
        public Autodesk.Revit.DB.ElementId Id { get; set; }
        public string UniqueId { get; set; }
        public string Number { get; set; }
        public string Name { get; set; }
        public Autodesk.Revit.DB.ElementId LevelId { get; set; }
        public string LevelName { get; set; }
        public string KeyValue { get; set; }
        public double AreaM2 { get; set; }
        public double HeightMm { get; set; }
        public int ExistingCount { get; set; }
        public ProcessState State { get; set; }
        public string Problem { get; set; }
        public bool CanBuild => string.IsNullOrEmpty(Problem);
        public int JogMm { get; set; }
        /// <summary>
        /// The jog note and tip appear only for a buildable room with a positive jog; a jog of zero
        /// or below gives an empty string.
        /// </summary>
        public string JogNote => CanBuild && JogMm > 0 ? StringTable.GetString574() + JogMm + StringTable.GetString575() : string.Empty;
        public string JogTip => CanBuild && JogMm > 0
            ? StringTable.GetString576() + JogMm + StringTable.GetString577()
            : string.Empty;
        /// <summary>
        /// Placeholder texts replace a missing number or name.
        /// </summary>
        public string Display => (string.IsNullOrEmpty(Number) ? StringTable.GetString408() : Number) + StringTable.GetLabelSeparator() + (string.IsNullOrEmpty(Name) ? StringTable.GetString578() : Name);
        public string StateText
        {
            get
            {
                if (!CanBuild) return string.Empty;
                // Done and Stale have their own texts; every other state falls through to the
                // default text.
                switch (State)
                {
                    case ProcessState.Done: return StringTable.GetString579();
                    case ProcessState.Stale: return StringTable.GetString580();
                    default: return StringTable.GetString581();
                }
            }
        }
        public string Detail
        {
            get
            {
                if (!CanBuild) return Problem;
                // Area uses a format string from the table, and height uses the integer format;
                // the key value is appended only when it is present.
                var detail = LevelName + StringTable.GetLabelSeparator() + AreaM2.ToString(StringTable.GetString582()) + StringTable.GetString583() + HeightMm.ToString(StringTable.GetIntegerFormat()) + StringTable.GetHeightSuffix();
                if (!string.IsNullOrEmpty(KeyValue)) detail += StringTable.GetLabelSeparator() + KeyValue;
                return detail;
            }
        }
    }
    /// Площади и отделка комнаты для отчёта.
    public class RoomFinishInfo
    {
        public override string ToString() { return Name ?? string.Empty; }
        public string Level { get; set; }
        public string Number { get; set; }
        public string Name { get; set; }
        public double AreaM2 { get; set; }
        public double WallAreaM2 { get; set; }
        public double CeilingAreaM2 { get; set; }
        public double OpeningsAreaM2 { get; set; }
        public double WallNetAreaM2 { get; set; }
        public double BaseLengthM { get; set; }
        public string WallFinish { get; set; }
        public string FloorFinish { get; set; }
        public string CeilingFinish { get; set; }
        public string BaseFinish { get; set; }
        /// <summary>
        /// Defaults to the largest double, so a record whose level elevation was never set sorts
        /// above every real elevation.
        /// </summary>
        public double LevelElevation { get; set; } = System.Double.MaxValue;
    }
}
