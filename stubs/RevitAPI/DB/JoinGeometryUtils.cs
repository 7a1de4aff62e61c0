// Stand-in for Revit's API: a plain in-memory model, not Revit.
// The joined pairs are kept per document; no geometry is cut. Joining needs an open transaction, and,
// as in Revit, joining a joined pair or unjoining a separate one throws.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Autodesk.Revit.DB
{
    public static class JoinGeometryUtils
    {
        private static readonly ConditionalWeakTable<Document, HashSet<(ElementId, ElementId)>> Joined =
            new ConditionalWeakTable<Document, HashSet<(ElementId, ElementId)>>();

        private static HashSet<(ElementId, ElementId)> Of(Document document) => Joined.GetOrCreateValue(document);

        private static (ElementId, ElementId) Pair(Element first, Element second) =>
            first.Id.Value < second.Id.Value ? (first.Id, second.Id) : (second.Id, first.Id);

        public static bool AreElementsJoined(Document document, Element firstElement, Element secondElement) =>
            Of(document).Contains(Pair(firstElement, secondElement));

        public static void JoinGeometry(Document document, Element firstElement, Element secondElement)
        {
            document.CheckModifiable();
            if (firstElement.Id == secondElement.Id || !Of(document).Add(Pair(firstElement, secondElement)))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The elements are already joined.");
            }
        }

        public static void UnjoinGeometry(Document document, Element firstElement, Element secondElement)
        {
            document.CheckModifiable();
            if (!Of(document).Remove(Pair(firstElement, secondElement)))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The elements are not joined.");
            }
        }

        public static ICollection<ElementId> GetJoinedElements(Document document, Element element) =>
            Of(document).Where(p => p.Item1 == element.Id || p.Item2 == element.Id)
                .Select(p => p.Item1 == element.Id ? p.Item2 : p.Item1).ToList();
    }
}
