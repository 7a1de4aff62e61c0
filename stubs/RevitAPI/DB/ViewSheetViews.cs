// Stand-in for Revit's API: a plain in-memory model, not Revit.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public static class ViewSheetViews
    {
        /// <summary>The views that the sheet's viewports show.</summary>
        public static ISet<ElementId> GetAllPlacedViews(this ViewSheet sheet) =>
            new HashSet<ElementId>(sheet.Document.Elements.OfType<Viewport>().Where(v => v.SheetId == sheet.Id).Select(v => v.ViewId));
    }
}
