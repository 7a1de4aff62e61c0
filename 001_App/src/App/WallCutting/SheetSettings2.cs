/*
 * Holds one job's settings: view kind, boundary placement mode, target sheet and title block,
 * margins, depth, minimum segment length, name pattern and sheet gap, with millimetre defaults.
 */
using Autodesk.Revit.DB;
using Lookup;

namespace App.WallCutting
{
    /// <summary>Параметры задачи: куда и как строить.</summary>
    public class SheetSettings2
    {
        public const string DefaultNamePattern = "Развёртка {n}, {номер} {имя}";
        public const double DefaultMinSegmentMm = 100;

        public ViewKind Kind { get; set; }
        public BoundaryMode Placement { get; set; }
        public ElementId SheetId { get; set; }
        public ElementId TitleBlockId { get; set; }
        public double SideMarginMm { get; set; } = 200;
        public double HeightMarginMm { get; set; } = 300;
        public double DepthMm { get; set; } = 400;
        public double MinSegmentMm { get; set; } = 100;
        /// <summary>
        /// The initial value comes from StringTable.GetDefaultNamePattern, not from the
        /// DefaultNamePattern constant.
        /// </summary>
        public string NamePattern { get; set; } = StringTable.GetDefaultNamePattern();
        public double SheetGapMm { get; set; } = 10;
    }
}
