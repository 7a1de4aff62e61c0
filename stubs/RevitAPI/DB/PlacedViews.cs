// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: `new ViewSheet { IsPlaceholder = true }` for a placeholder sheet; views are put on a sheet
// with `Viewport`.

namespace Autodesk.Revit.DB
{
    public partial class ViewSheet
    {
        public bool IsPlaceholder { get; set; }
    }
}
