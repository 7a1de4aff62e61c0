// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: `doc.Add(new ViewPlan { Name, ViewType, GenLevel })` (a floor plan by default), its range set
// with `plan.SetViewRange(range)` before it is added (in a document that needs a transaction); a template that controls the range
// is a ViewPlan with `IsTemplate = true` whose `TemplateParameterIds` hold the range parameter (-1005162) and whose
// non-controlled ones (`SetNonControlledTemplateParameterIds`) don't.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum PlanViewPlane
    {
        TopClipPlane,
        CutPlane,
        BottomClipPlane,
        ViewDepthPlane,
    }

    public enum PlanViewRangeError
    {
        LevelsTooClose,
        TopPlaneIsUnlimited,
        NoLevelsInModel,
        MissingRequiredParameters,
    }

    /// <summary>The four planes of a plan's range: each a level id (or a placeholder id) and an offset in feet.</summary>
    public class PlanViewRange
    {
        public static readonly ElementId Current = new ElementId(-2L);
        public static readonly ElementId LevelAbove = new ElementId(-3L);
        public static readonly ElementId LevelBelow = new ElementId(-4L);
        public static readonly ElementId Unlimited = new ElementId(-5L);

        private readonly Dictionary<PlanViewPlane, ElementId> _levels = new Dictionary<PlanViewPlane, ElementId>();
        private readonly Dictionary<PlanViewPlane, double> _offsets = new Dictionary<PlanViewPlane, double>();

        public ElementId GetLevelId(PlanViewPlane plane) => _levels.TryGetValue(plane, out ElementId id) ? id : Current;

        public void SetLevelId(PlanViewPlane plane, ElementId levelId) => _levels[plane] = levelId;

        public double GetOffset(PlanViewPlane plane) => _offsets.TryGetValue(plane, out double offset) ? offset : 0;

        public void SetOffset(PlanViewPlane plane, double offset) => _offsets[plane] = offset;

        internal PlanViewRange Copy()
        {
            var copy = new PlanViewRange();
            foreach (var pair in _levels) copy._levels[pair.Key] = pair.Value;
            foreach (var pair in _offsets) copy._offsets[pair.Key] = pair.Value;
            return copy;
        }
    }

    public class ViewPlan : View
    {
        public static ViewPlan Create(Document document, ElementId viewFamilyTypeId, ElementId levelId)
        {
            var level = document.GetElement(levelId) as Level;
            var plan = new ViewPlan { GenLevel = level, TypeId = viewFamilyTypeId, Name = level?.Name ?? string.Empty };
            return document.Add(plan);
        }

        private PlanViewRange _range = new PlanViewRange();

        public ViewPlan()
        {
            ViewType = ViewType.FloorPlan;
        }

        private Level _genLevel;

        /// <summary>The plan's own level; host-side set-up sets it, and so the plan's LevelId.</summary>
        public Level GenLevel
        {
            get => _genLevel;
            set
            {
                _genLevel = value;
                LevelId = value?.Id ?? ElementId.InvalidElementId;
            }
        }

        /// <summary>A copy: changing it changes the view only through SetViewRange.</summary>
        public PlanViewRange GetViewRange() => _range.Copy();

        /// <summary>Needs an open transaction once the view is in a document.</summary>
        public void SetViewRange(PlanViewRange range)
        {
            Document?.CheckModifiable();

            _range = range.Copy();
        }
    }
}
