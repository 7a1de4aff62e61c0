// Stand-in for Revit's API: a plain in-memory model, not Revit.
namespace Autodesk.Revit.DB
{
    /// <summary>Points at an element, or at an element of a linked model through its link instance.</summary>
    public partial class Reference
    {
        public Reference(Element element)
            : this(element, element.Id)
        {
        }

        internal Reference(Element element, ElementId id)
        {
            Element = element;
            ElementId = id;
        }

        internal Element Element { get; }

        /// <summary>The element's id; for a link reference, the link instance's id.</summary>
        public ElementId ElementId { get; private set; }

        /// <summary>The element's id in the linked model; invalid for a host element.</summary>
        public ElementId LinkedElementId { get; private set; } = ElementId.InvalidElementId;

        public Reference CreateLinkReference(RevitLinkInstance link)
        {
            return new Reference(Element, link.Id) { LinkedElementId = ElementId };
        }
    }
}
