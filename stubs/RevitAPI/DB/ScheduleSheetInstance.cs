// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: `doc.Add(new ScheduleSheetInstance { OwnerViewId = sheet.Id, ScheduleId = schedule.Id })`.
namespace Autodesk.Revit.DB
{
    /// <summary>A schedule placed on a sheet.</summary>
    public class ScheduleSheetInstance : Element
    {
        public ElementId ScheduleId { get; set; } = ElementId.InvalidElementId;
    }
}
