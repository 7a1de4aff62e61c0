// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: `new Category(...) { LineWeight = 1, Style = doc.Add(new GraphicsStyle { GraphicsStyleCategory = category }) }`
// and `lines.SubCategories.Add(sub)`; the projection weight and style are what set-up gave, cut has none.
namespace Autodesk.Revit.DB
{
    public enum GraphicsStyleType
    {
        Projection,
    }

    /// <summary>A line style: the element standing for a (sub)category's look.</summary>
    public class GraphicsStyle : Element
    {
        public Category GraphicsStyleCategory { get; set; }
    }

    public partial class Category
    {
        /// <summary>Host-side set-up: the projection line weight, null when none.</summary>
        public int? LineWeight { get; set; }

        /// <summary>Host-side set-up: the projection line style.</summary>
        public GraphicsStyle Style { get; set; }

        public int? GetLineWeight(GraphicsStyleType type) => type == GraphicsStyleType.Projection ? LineWeight : null;

        public GraphicsStyle GetGraphicsStyle(GraphicsStyleType type) => type == GraphicsStyleType.Projection ? Style : null;
    }
}
