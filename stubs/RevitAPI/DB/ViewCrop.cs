// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: a view's crop box starts as an identity-transform box from (-100,-100,-10) to (100,100,10) feet.
namespace Autodesk.Revit.DB
{
    public partial class View
    {
        public BoundingBoxXYZ CropBox { get; set; } = new BoundingBoxXYZ { Min = new XYZ(-100, -100, -10), Max = new XYZ(100, 100, 10) };

        public bool CropBoxActive { get; set; }

        public bool CropBoxVisible { get; set; } = true;
    }
}
