// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: `doc.Add(new FilledRegionType { Name = "Сплошная" })`; the valid outline styles are
// the line styles added to the document (`doc.Add(new GraphicsStyle { ... })`).
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class FilledRegionType : ElementType
    {
        public ElementId ForegroundPatternId { get; set; } = ElementId.InvalidElementId;

        public Color ForegroundPatternColor { get; set; }
    }

    /// <summary>A closed loop of curves.</summary>
    public class CurveLoop
    {
        public IList<Curve> Curves { get; private set; }

        public static CurveLoop Create(IList<Curve> curves) => new CurveLoop { Curves = curves.ToList() };
    }

    public class FilledRegion : Element
    {
        public IList<CurveLoop> Boundaries { get; private set; }

        public ElementId LineStyleId { get; private set; } = ElementId.InvalidElementId;

        public static FilledRegion Create(Document document, ElementId typeId, ElementId viewId, IList<CurveLoop> boundaries)
        {
            if (!document.IsModifiable) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document is not in a transaction.");
            if (!(document.GetElement(typeId) is FilledRegionType)) throw new Autodesk.Revit.Exceptions.ArgumentException("The type is not a filled region type.");
            return document.Add(new FilledRegion { TypeId = typeId, OwnerViewId = viewId, Boundaries = boundaries.ToList() });
        }

        public static IList<ElementId> GetValidLineStyleIdsForFilledRegion(Document document) =>
            document.Elements.OfType<GraphicsStyle>().Select(s => s.Id).ToList();

        public void SetLineStyleId(ElementId styleId) => LineStyleId = styleId;
    }
}
