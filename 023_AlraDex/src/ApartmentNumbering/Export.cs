/*
 * Holds the data passed around room scanning and plan creation: per-plan targets with their rooms
 * and messages, the scan state, the view template settings and a run's tallies. A PlanTarget keeps
 * two parallel sets of error and note lists, its own and the internal Mask ones, and exposes
 * combined views of them. Its identity comes from Value and LevelId, which are joined through
 * BuildKey.
 */
using System.Linq;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace ApartmentNumbering
{
    public partial class PlanTarget
    {
        internal const string KeySeparator = "|";

        public string Value { get; set; }
        public ElementId LevelId { get; set; }
        public string LevelName { get; set; }
        public double LevelElevation { get; set; }
        public double AreaSqM { get; set; }
        public string ViewName { get; set; }
        public ViewPlan View { get; set; }
        public bool Adopt { get; set; }
        public SaveOutcome State { get; set; }

        /// <summary>
        /// Key is rebuilt from Value and LevelId on every read, so setting either property changes
        /// the key at once.
        /// </summary>
        public string Key { get { return BuildKey(Value, LevelId); } }
        /// <summary>
        /// Errors come first and MaskErrors after them, read lazily. Blocked agrees with this: it
        /// is true as soon as either list has an entry.
        /// </summary>
        public IEnumerable<string> AllErrors { get { return Errors.Concat(MaskErrors); } }
        public IEnumerable<string> AllNotes { get { return Notes.Concat(MaskNotes); } }
        public bool Blocked { get { return Errors.Count > 0 || MaskErrors.Count > 0; } }
        public List<Room> Rooms { get; } = new List<Room>();
        public List<Room> NoArea { get; } = new List<Room>();
        public List<long> RoomNumbers { get; } = new List<long>();
        public List<string> Errors { get; } = new List<string>();
        public List<string> Notes { get; } = new List<string>();

        /// <summary>
        /// These lists are internal, so callers outside the assembly see them only through
        /// AllErrors, AllNotes and Blocked.
        /// </summary>
        internal List<string> MaskErrors { get; } = new List<string>();
        internal List<string> MaskNotes { get; } = new List<string>();
    }

    public class ScanContext
    {
        public string IdParameter { get; set; }
        public List<PlanTarget> Targets { get; } = new List<PlanTarget>();
        public bool NoPlanType { get; set; }
        public int RoomCount { get; set; }
        public int WithParameter { get; set; }

        internal ViewPlanIndex Views { get; set; }

    }

    public class ViewTemplateOptions
    {
        public string IdParameter { get; set; }
        public ElementId TemplateId { get; set; }
        public string TemplateName { get; set; }
        public int Scale { get; set; }
        public bool ScaleByTemplate { get; set; }
        public double OffsetMm { get; set; }
        public bool ShowCropBox { get; set; }
    }

    public class RunSummary
    {
        public List<string> Failures { get; } = new List<string>();
        public int Created { get; set; }
        public int Updated { get; set; }
        public int Skipped { get; set; }
        public string RolledBack { get; set; }
        public int Notes { get; set; }
    }
}
