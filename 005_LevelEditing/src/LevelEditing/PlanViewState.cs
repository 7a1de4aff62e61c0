using Autodesk.Revit.DB;

namespace LevelEditing
{
    /// <summary>Which plan's view range the dialog works with: the open plan, or the view template
    /// that controls its range.</summary>
    public class PlanViewState
    {
        /// <summary>Plan whose range is shown: the controlling template, otherwise the open plan.</summary>
        public ViewPlan Plan;

        /// <summary>The open view itself.</summary>
        public ViewPlan ActivePlan;

        /// <summary>True when a view template controls the range.</summary>
        public bool ByTemplate;

        /// <summary>Name of the controlling template, for the dialog header. Null when
        /// templateless.</summary>
        public string TemplateName;
    }
}
