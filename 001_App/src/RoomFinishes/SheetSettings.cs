/*
 * Holds options for placing views on sheets: view kind, room scope, target sheet, title block,
 * margins, depth and gap in millimetres, and a name pattern, with defaults for the numeric values
 * and the pattern.
 */
using Autodesk.Revit.DB;

namespace RoomFinishes
{
    public class SheetSettings
    {
        public const string DefaultNamePattern = "Развёртка {n}, {номер} {имя}";

        public ViewKind Kind { get; set; }
        public RoomScope Placement { get; set; }
        public ElementId SheetId { get; set; }
        public ElementId TitleBlockId { get; set; }
        public double SideMarginMm { get; set; } = 200.0;
        public double HeightMarginMm { get; set; } = 300.0;
        public double DepthMm { get; set; } = 400.0;
        public string NamePattern { get; set; } = Resources.StringTable.GetString27();
        public double SheetGapMm { get; set; } = 10.0;
    }
}
