using App.Rebar;
using Autodesk.Revit.DB;

namespace AlraDex.Reinforcement.Models
{
    /// <summary>Настройки армирования плиты или стены сеткой в два слоя.</summary>
    public class AreaRebarSettings
    {
        /// <summary>
        /// Clear cover, mm, taken from each reinforced face.
        /// </summary>
        public double CoverMm { get; set; }
        public string BarType { get; set; } = string.Empty;
        public ElementId BarTypeId { get; set; }
        public string HookType { get; set; } = string.Empty;
        public ElementId HookTypeId { get; set; }
        public ElementId AreaTypeId { get; set; }

        /// <summary>
        /// Bar spacing in mm along the major and minor directions.
        /// </summary>
        public double MajorSpacingMm { get; set; } = 200;
        public double MinorSpacingMm { get; set; } = 200;

        /// <summary>True — два слоя, нижняя и верхняя поверхность; False — один слой.</summary>
        public bool BothLayers { get; set; } = true;

        /// <summary>
        /// Defaults to Replace, the first enum value.
        /// </summary>
        public ConflictPolicy Existing { get; set; }
    }
}
