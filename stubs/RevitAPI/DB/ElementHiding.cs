// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Revit has IsHidden as a method of Element; here it is written beside it, so that Element's own
// file stays as it is, and called the same way.
namespace Autodesk.Revit.DB
{
    public static class ElementHiding
    {
        /// <summary>Whether the element is hidden one by one in the view (View.HideElements).</summary>
        public static bool IsHidden(this Element element, View view) => view != null && view.Hides(element.Id);
    }
}
