// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: `element.DesignOption = doc.Add(new DesignOption())` puts the element in a design option.
namespace Autodesk.Revit.DB
{
    public class DesignOption : Element
    {
        /// <summary>Host-side set-up: the primary option of its set.</summary>
        public bool IsPrimary { get; set; }

        /// <summary>The document's active option (host-side set-up: `doc.ActiveDesignOptionId`; invalid: main model).</summary>
        public static ElementId GetActiveDesignOptionId(Document document) => document.ActiveDesignOptionId;

    }
}
