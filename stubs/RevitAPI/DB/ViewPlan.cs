// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: `new ViewPlan { GenLevel = level }`; its view range is set with GetViewRange().SetOffset/SetLevelId.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public enum PlanViewPlane
    {
        TopClipPlane,
        CutPlane,
        BottomClipPlane,
        ViewDepthPlane,
    }

    /// <summary>A plan view on a level.</summary>
    public class ViewPlan : View
    {
        private readonly PlanViewRange _range = new PlanViewRange();

        public Level GenLevel { get; set; }

        public PlanViewRange GetViewRange() => _range;
    }

    /// <summary>Each plane of a plan's range: a level (Current: the view's own) and an offset from it.</summary>
    public class PlanViewRange
    {
        private readonly Dictionary<PlanViewPlane, ElementId> _levels = new Dictionary<PlanViewPlane, ElementId>();
        private readonly Dictionary<PlanViewPlane, double> _offsets = new Dictionary<PlanViewPlane, double>();

        public static ElementId Current { get; } = new ElementId(-2);

        public ElementId GetLevelId(PlanViewPlane plane) => _levels.TryGetValue(plane, out ElementId id) ? id : Current;

        public void SetLevelId(PlanViewPlane plane, ElementId id) => _levels[plane] = id;

        public double GetOffset(PlanViewPlane plane) => _offsets.TryGetValue(plane, out double offset) ? offset : 0;

        public void SetOffset(PlanViewPlane plane, double offset) => _offsets[plane] = offset;
    }
}
