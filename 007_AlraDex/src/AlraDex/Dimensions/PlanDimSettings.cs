using System.Xml.Serialization;
using App.GridDimensioning;

namespace AlraDex.Dimensions
{
    /// <summary>
    /// What the plan dimensions are drawn to, per kind of element.
    /// </summary>
    public class PlanDimSettings
    {
        /// <summary>
        /// The separate kinds: floors, columns, piles and areas.
        /// </summary>
        public FloorsTab Floors { get; set; } = new FloorsTab();
        /// <summary>
        /// Every group is created up front so that a file lacking a section still loads with that
        /// section's defaults.
        /// </summary>
        public ColumnsTab Columns { get; set; } = new ColumnsTab();
        public PilesTab Piles { get; set; } = new PilesTab();
        public AreasTab Areas { get; set; } = new AreasTab();

        /// <summary>
        /// Separate from Floors: it carries its own offset, wall thickness limit and exclusion
        /// texts.
        /// </summary>
        public FloorPlanTab FloorPlan { get; set; } = new FloorPlanTab();

        public class FloorPlanTab
        {
            /// <summary>
            /// Dimension the grids.
            /// </summary>
            public bool DimGrids { get; set; } = true;

            /// <summary>
            /// Dimension the openings.
            /// </summary>
            public bool DimOpenings { get; set; } = true;

            /// <summary>
            /// How far the dimension lines go off the outline, in millimetres.
            /// </summary>
            public double OffsetMm { get; set; } = 10.0;

            /// <summary>Walls narrower than this are left out.</summary>
            public double MinThicknessMm { get; set; } = 50.0;

            /// <summary>
            /// Types and materials to leave out.
            /// </summary>
            public string ExcludeTypeText { get; set; } = string.Empty;
            /// <summary>
            /// Free text that is stored as typed; the empty default leaves nothing out.
            /// </summary>
            public string ExcludeMaterialText { get; set; } = string.Empty;
        }

        /// <summary>
        /// The walls: cross and longitudinal chains, each switched separately.
        /// </summary>
        public WallsTab Walls { get; set; } = new WallsTab();

        /// <summary>
        /// HorizontalBelow and VerticalLeft pick the side each chain goes on; the defaults put them
        /// below and left.
        /// </summary>
        public class FloorsTab
        {
            public bool Openings { get; set; } = true;
            public bool ToGrids { get; set; } = true;
            /// <summary>
            /// Floors default to 10 mm off, columns to 5, and piles, areas and walls to 8.
            /// </summary>
            public double OffsetMm { get; set; } = 10.0;
            public bool HorizontalBelow { get; set; } = true;
            public bool VerticalLeft { get; set; } = true;
        }

        public class ColumnsTab
        {
            /// <summary>Dimension the columns to the grids.</summary>
            public bool ToGrids { get; set; } = true;
            /// <summary>
            /// The smallest default distance of all the groups.
            /// </summary>
            public double OffsetMm { get; set; } = 5.0;
            public bool HorizontalBelow { get; set; } = true;
            public bool VerticalLeft { get; set; } = true;
        }

        public class PilesTab
        {
            /// <summary>
            /// Piles closer than this are one group, in millimetres.
            /// </summary>
            public double GroupDistanceMm { get; set; } = 1000.0;
            /// <summary>
            /// ToEvery and ToGrids are separate switches, so piles can be dimensioned to each
            /// other, to the grids, or both.
            /// </summary>
            public bool ToEvery { get; set; } = true;
            public bool ToGrids { get; set; } = true;
            public double OffsetMm { get; set; } = 8.0;
            public bool HorizontalBelow { get; set; } = true;
            public bool VerticalLeft { get; set; } = true;
        }

        public class AreasTab
        {
            public bool ToGrids { get; set; } = true;
            public double OffsetMm { get; set; } = 8.0;
            public bool HorizontalBelow { get; set; } = true;
            public bool VerticalLeft { get; set; } = true;
        }

        public class WallsTab
        {
            /// <summary>
            /// Each direction has its own switch and its own to-grid switch, so one direction can
            /// be measured without the grids.
            /// </summary>
            public bool Cross { get; set; } = true;
            public bool CrossToGrid { get; set; } = true;
            public bool Longitudinal { get; set; } = true;
            public bool LongitudinalToGrid { get; set; } = true;
            public bool Openings { get; set; } = true;
            public double OffsetMm { get; set; } = 8.0;
            public bool HorizontalBelow { get; set; } = true;
            public bool VerticalLeft { get; set; } = true;
        }

        /// <summary>
        /// The last dimension type used. Empty = the type that was current.
        /// </summary>
        public string DimensionType { get; set; } = string.Empty;
    }

    /// <summary>
    /// Reads and writes <see cref="PlanDimSettings"/>.
    /// </summary>
    public static partial class PlanDimSettingsStore
    {
        /// <summary>
        /// Built once and reused for every load and save.
        /// </summary>
        private static readonly XmlSerializer Serializer
            = new XmlSerializer(typeof(PlanDimSettings));

        private static string _problem;

        /// <summary>
        /// One-shot like the other stores: the message is cleared once taken, so the same broken
        /// file is reported once.
        /// </summary>
        public static string TakeProblem()
        {
            var message = _problem;
            _problem = null;
            return message;
        }

        public static PlanDimSettings Load()
        {
            string problem;
            var loaded = SettingsFile.LoadFile<PlanDimSettings>(FilePath, Serializer, out problem);
            if (problem != null)
            {
                _problem = problem;
            }

            // A missing or unreadable file gives fresh defaults, never null.
            return loaded ?? new PlanDimSettings();
        }

        public static bool Save(PlanDimSettings settings)
        {
            string problem;
            return Save(settings, out problem);
        }

        public static bool Save(PlanDimSettings settings, out string problem)
        {
            // A null argument writes the defaults instead of failing.
            return SettingsFile.SaveFile(FilePath, Serializer, settings ?? new PlanDimSettings(), out problem);
        }
    }
}
