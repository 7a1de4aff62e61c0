/*
 * Holds the options for placing room elevations on sheets as plain settable properties, with
 * millimetre defaults for the margins, the depth and the gap between items on a sheet. Nothing
 * here checks or converts the values.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using AlraDex.Core;
using AlraDex.Core.Elements;
using AlraDex.RoomFinish.Models;
using ElevationKind = App.WallCutting.ViewKind;
using SheetPlacement = App.WallCutting.BoundaryMode;

namespace AlraDex.RoomFinish.Services
{
    /// <summary>
    /// Настройки размещения разверток на листах.
    /// </summary>
    public class ElevationSettings
    {
        /// <summary>Зазоры вокруг границы развёртки, мм.</summary>
        public double SideMarginMm { get; set; } = 200;
        public double HeightMarginMm { get; set; } = 300;
        public double DepthMm { get; set; } = 400;

        public ElevationKind Kind { get; set; }
        public SheetPlacement Placement { get; set; }
        public ElementId SheetId { get; set; }
        public ElementId TitleBlockId { get; set; }

        /// <summary>
        /// A template with placeholders in braces; this class does not fill them in.
        /// </summary>
        public string NamePattern { get; set; } = "Развёртка {n}, {номер} {имя}";
        public double SheetGapMm { get; set; } = 10;
    }
}
