// Stand-in for Revit's API: a plain in-memory model, not Revit.
namespace Autodesk.Revit.DB
{
    public class DesignOption : Element
    {
        /// <summary>Host-side set-up: the active option of each document (invalid: main model).</summary>
        public static ElementId GetActiveDesignOptionId(Document document) => document.ActiveDesignOptionId;

        public bool IsPrimary { get; set; }
    }
}
