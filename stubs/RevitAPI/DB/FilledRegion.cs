// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: `doc.Add(new FilledRegionType { Name, ForegroundPatternId })`. The valid outline styles are the
// line styles added to the document (`doc.Add(new GraphicsStyle { ... })`).
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class FilledRegionType : ElementType
    {
        public ElementId ForegroundPatternId { get; set; } = ElementId.InvalidElementId;

        public ElementId BackgroundPatternId { get; set; } = ElementId.InvalidElementId;

        public Color ForegroundPatternColor { get; set; }
    }

    /// <summary>A region of a view filled with a filled region type: drawn in that view only.</summary>
    public class FilledRegion : Element
    {
        private List<CurveLoop> _boundaries;

        /// <summary>Needs an open transaction, a filled region type and closed loops.</summary>
        public static FilledRegion Create(Document document, ElementId typeId, ElementId viewId, IList<CurveLoop> boundaries)
        {
            document.CheckModifiable();

            if (!(document.GetElement(typeId) is FilledRegionType) || !(document.GetElement(viewId) is View))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The type or the view is not valid.");
            }

            if (boundaries == null || boundaries.Count == 0 || boundaries.Any(loop => loop.IsOpen()))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The boundaries are not closed loops.");
            }

            return document.Add(new FilledRegion { TypeId = typeId, OwnerViewId = viewId, _boundaries = boundaries.ToList() });
        }

        public IList<CurveLoop> GetBoundaries() => _boundaries.ToList();

        public ElementId LineStyleId { get; private set; } = ElementId.InvalidElementId;

        public static IList<ElementId> GetValidLineStyleIdsForFilledRegion(Document document) =>
            document.Elements.OfType<GraphicsStyle>().Select(s => s.Id).ToList();

        public void SetLineStyleId(ElementId styleId) => LineStyleId = styleId;
    }
}
