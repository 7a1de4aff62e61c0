// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: a view is open once it was made `uidoc.ActiveView`; `uidoc.GetOpenUIViews()` lists them.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    /// <summary>A view open in a window of Revit.</summary>
    public class UIView
    {
        internal UIView(ElementId viewId)
        {
            ViewId = viewId;
        }

        public ElementId ViewId { get; }
    }
}
