// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: `new ViewSheet { IsPlaceholder = true }` for a placeholder sheet; views are put on a sheet
// with `Viewport`.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class ViewSheet
    {
        public bool IsPlaceholder { get; set; }

        /// <summary>The views placed on the sheet by its viewports.</summary>
        public ISet<ElementId> GetAllPlacedViews() =>
            new HashSet<ElementId>(Document.Elements.OfType<Viewport>().Where(v => v.SheetId == Id).Select(v => v.ViewId));
    }
}
