// Stand-in for Revit's API: a plain in-memory model, not Revit.
namespace Autodesk.Revit.DB.Electrical
{
    /// <summary>A panel schedule placed on a sheet.</summary>
    public class PanelScheduleSheetInstance : Element
    {
        public ElementId ScheduleId { get; set; } = ElementId.InvalidElementId;
    }
}
