// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: `new Mesh { MaterialElementId = id }` in an element's geometry.
namespace Autodesk.Revit.DB
{
    public class Mesh : GeometryObject
    {
        public ElementId MaterialElementId { get; set; } = ElementId.InvalidElementId;
    }
}
