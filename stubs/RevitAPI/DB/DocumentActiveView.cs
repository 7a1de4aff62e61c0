// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: setting `uidoc.ActiveView` sets the document's too.
namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        /// <summary>The document's active view, null until a view is made active.</summary>
        public View ActiveView { get; internal set; }
    }
}
