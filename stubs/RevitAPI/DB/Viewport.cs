// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: `doc.Add(new Viewport { SheetId = sheet.Id, ViewId = view.Id })` places a view on a sheet.
namespace Autodesk.Revit.DB
{
    /// <summary>A view placed on a sheet.</summary>
    public partial class Viewport : Element
    {
        public ElementId SheetId { get; set; } = ElementId.InvalidElementId;

        public ElementId ViewId { get; set; } = ElementId.InvalidElementId;
    }
}
