// Stand-in for Revit's API: a plain in-memory model, not Revit.
// The crop box itself is `View.CropBox` (DB/ViewSection.cs); set-up gives it to a view that has one.
namespace Autodesk.Revit.DB
{
    public partial class View
    {
        public bool CropBoxActive { get; set; }

        public bool CropBoxVisible { get; set; } = true;
    }
}
