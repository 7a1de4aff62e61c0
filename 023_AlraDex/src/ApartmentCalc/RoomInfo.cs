/*
 * Holds the data for one value on one level: area, view name, level, view state and the rooms
 * found. Key combines Value with LevelId through ComposeKey. Errors and notes are kept in public
 * lists and internal mask lists. AllErrors and AllNotes join each pair, and Blocked is true once
 * either error list has any entry.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace ApartmentCalc
{
    public partial class RoomInfo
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

        public ViewState State { get; set; }

        public string Key => ComposeKey(Value, LevelId);
        public List<Room> Rooms { get; } = new List<Room>();

        public List<Room> NoArea { get; } = new List<Room>();

        public List<long> RoomNumbers { get; } = new List<long>();

        public List<string> Errors { get; } = new List<string>();

        public List<string> Notes { get; } = new List<string>();

        internal List<string> MaskErrors { get; } = new List<string>();

        internal List<string> MaskNotes { get; } = new List<string>();

        public IEnumerable<string> AllErrors => Errors.Concat(MaskErrors);

        public IEnumerable<string> AllNotes => Notes.Concat(MaskNotes);

        public bool Blocked => Errors.Count > 0 || MaskErrors.Count > 0;
    }
}
