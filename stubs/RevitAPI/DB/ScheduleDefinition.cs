// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: `new ViewSchedule { Definition = new ScheduleDefinition { IsKeySchedule = true } }`.
namespace Autodesk.Revit.DB
{
    /// <summary>What kind of schedule a view is.</summary>
    public partial class ScheduleDefinition
    {
        public bool IsMaterialTakeoff { get; set; }

        public bool IsKeySchedule { get; set; }

        public bool IsEmbedded { get; set; }
    }
}
