using System.Collections.Generic;
using AlraDex.Apartments.Models;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using AlraDex.Core.Elements;

namespace AlraDex.Apartments.Services
{
    // One apartment on one level and the plan view made for it.
    public class ApartmentViewTarget
    {
        /// <summary>
        /// The level id follows this separator in Key. A value that itself contains the separator
        /// can make two targets share one key.
        /// </summary>
        internal const string KeySeparator = "|";

        public string Value { get; set; }
        public ElementId LevelId { get; set; }
        public string LevelName { get; set; }
        // The level's elevation and the apartment's area in square metres.
        public double LevelElevation { get; set; }
        public double AreaSqM { get; set; }
        public string ViewName { get; set; }
        public ViewPlan View { get; set; }
        /// <summary>
        /// Adopt marks a target that takes over an existing view.
        /// </summary>
        public bool Adopt { get; set; }
        public ViewState State { get; set; }
        public List<Room> Rooms { get; } = new List<Room>();
        // Rooms without an area.
        public List<Room> NoArea { get; } = new List<Room>();
        public List<long> RoomNumbers { get; } = new List<long>();
        // Errors hold the plan back; notes do not.
        public List<string> Errors { get; } = new List<string>();
        public List<string> Notes { get; } = new List<string>();
        /// <summary>
        /// Mask errors and notes are kept apart from the target's own, but they count the same way
        /// in Blocked, AllErrors and AllNotes.
        /// </summary>
        internal List<string> MaskErrors { get; } = new List<string>();
        internal List<string> MaskNotes { get; } = new List<string>();

        // The parameter value and the level id, joined by the separator.
        public string Key { get { return KeyOf(Value, LevelId); } }

        public static string KeyOf(string value, ElementId levelId)
        {
            // A missing level is written as "-", so apartments without a level still get distinct
            // keys per value.
            return (value ?? string.Empty) + KeySeparator + (levelId == null ? "-" : ElementIds.Text(levelId));
        }

        // The errors and notes, including those of the mask.
        public IEnumerable<string> AllErrors { get { return Errors.Concat(MaskErrors); } }
        public IEnumerable<string> AllNotes { get { return Notes.Concat(MaskNotes); } }

        /// <summary>
        /// Any error, whether the target's own or the mask's, blocks the plan. Notes never block
        /// it.
        /// </summary>
        public bool Blocked
        {
            get { return Errors.Count > 0 || MaskErrors.Count > 0; }
        }
    }

    // What the counting found.
    public class ApartmentViewsFound
    {
        public string IdParameter { get; set; }
        public bool NoPlanType { get; set; }
        public int RoomCount { get; set; }
        public int WithParameter { get; set; }
        public List<ApartmentViewTarget> Targets { get; } = new List<ApartmentViewTarget>();
        internal ViewIndex Views { get; set; }
    }

    // The settings of one run that apply to every view.
    public class ApartmentViewsRun
    {
        public string IdParameter { get; set; }
        public ElementId TemplateId { get; set; }
        public string TemplateName { get; set; }
        // The scale denominator, the offset around the rooms in millimetres, and
        // whether the crop box is shown.
        public int Scale { get; set; }
        /// <summary>
        /// When true, the scale is taken from the template and Scale is not applied.
        /// </summary>
        public bool ScaleByTemplate { get; set; }
        public double OffsetMm { get; set; }
        public bool ShowCropBox { get; set; }
    }

    public class ApartmentViewsReport
    {
        public int Created { get; set; }
        public int Updated { get; set; }
        public int Skipped { get; set; }
        public List<string> Failures { get; } = new List<string>();
        /// <summary>
        /// This holds a message when the run was rolled back and is null otherwise.
        /// </summary>
        public string RolledBack { get; set; }
        public int Notes { get; set; }
    }
}
