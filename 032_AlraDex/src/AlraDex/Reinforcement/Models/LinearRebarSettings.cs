using App.Rebar;
using Autodesk.Revit.DB;

namespace AlraDex.Reinforcement.Models
{
    /// <summary>Настройки линейной арматуры несущей колонны.</summary>
    public class LinearRebarSettings
    {
        /// <summary>
        /// Clear cover from the concrete face to the bars, mm.
        /// </summary>
        public double CoverMm { get; set; }
        public string MainBarType { get; set; } = string.Empty;
        public ElementId MainBarTypeId { get; set; }

        /// <summary>
        /// Bar counts per side, corners included; the default of 2 by 2 gives four corner bars.
        /// </summary>
        public int BarsAlongWidth { get; set; } = 2;
        public int BarsAlongHeight { get; set; } = 2;

        public bool MakeStirrups { get; set; } = true;
        public string StirrupBarType { get; set; } = string.Empty;
        public ElementId StirrupBarTypeId { get; set; }
        public string StirrupHookType { get; set; } = string.Empty;
        public ElementId StirrupHookTypeId { get; set; }
        /// <summary>
        /// Main stirrup spacing in mm, used outside the end zones.
        /// </summary>
        public double StirrupSpacingMm { get; set; } = 200;

        /// <summary>Шаг хомутов у торцов, мельче основного.</summary>
        public double EdgeSpacingMm { get; set; } = 100;

        /// <summary>Длина зоны у каждого торца, где действует шаг у торцов.</summary>
        public double EdgeZoneMm { get; set; } = 1000;
        /// <summary>
        /// Defaults to Replace, the first enum value.
        /// </summary>
        public ConflictPolicy Existing { get; set; }

        /// <summary>Удлинение продольных стержней, мм.</summary>
        public double MainExtensionMm { get; set; }
    }
}
