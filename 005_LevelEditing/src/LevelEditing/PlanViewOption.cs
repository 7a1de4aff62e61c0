/*
 * Describes each plane of a plan view range: its Revit plane, section part, localized title and
 * hints, and whether a level can be picked or set to Unlimited. All holds four rows in the order
 * top, cut, bottom, depth. Its labels are read once, when the type is first used.
 */
using Autodesk.Revit.DB;
using AlraDex.Core.Localization;

namespace LevelEditing
{
    /// <summary>One plane's identity and presentation.</summary>
    public class PlanViewOption
    {
        public PlanViewPlane Plane;
        public SectionPart Kind;
        public string Title;
        /// <summary>
        /// Cut is the only row with LevelSelectable set to false.
        /// </summary>
        public bool LevelSelectable;
        /// <summary>
        /// Only the top and depth rows allow Unlimited.
        /// </summary>
        public bool AllowsUnlimited;
        public string Hint;
        public string CeilingHint;

        /// <summary>The four rows, constructed once.</summary>
        public static readonly PlanViewOption[] All = new PlanViewOption[]
        {
            new PlanViewOption { Plane = PlanViewPlane.TopClipPlane, Kind = SectionPart.Top, Title = RB.Label("vr.label.top"), LevelSelectable = true, AllowsUnlimited = true, Hint = RB.Label("vr.hint.top"), CeilingHint = RB.Label("vr.hint.top.template") },
            new PlanViewOption { Plane = PlanViewPlane.CutPlane, Kind = SectionPart.CutLine, Title = RB.Label("vr.label.cut"), LevelSelectable = false, AllowsUnlimited = false, Hint = RB.Label("vr.hint.cut"), CeilingHint = RB.Label("vr.hint.cut.template") },
            new PlanViewOption { Plane = PlanViewPlane.BottomClipPlane, Kind = SectionPart.Bottom, Title = RB.Label("vr.label.bottom"), LevelSelectable = true, AllowsUnlimited = false, Hint = RB.Label("vr.hint.bottom"), CeilingHint = RB.Label("vr.hint.bottom.template") },
            new PlanViewOption { Plane = PlanViewPlane.ViewDepthPlane, Kind = SectionPart.Depth, Title = RB.Label("vr.label.depth"), LevelSelectable = true, AllowsUnlimited = true, Hint = RB.Label("vr.hint.depth"), CeilingHint = RB.Label("vr.hint.depth.template") }
        };

    }
}
