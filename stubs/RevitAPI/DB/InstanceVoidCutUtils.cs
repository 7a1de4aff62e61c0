// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Walls, floors and other host objects can be cut; any family instance cuts (its void is taken as there).
// The cuts are kept with the two elements; a rolled-back transaction does not undo them.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public static class InstanceVoidCutUtils
    {
        private static readonly List<KeyValuePair<Element, Element>> Cuts = new List<KeyValuePair<Element, Element>>();

        public static bool CanBeCutWithVoid(Element element) => element is HostObject;

        public static ICollection<ElementId> GetElementsBeingCut(Element cuttingInstance)
        {
            lock (Cuts)
            {
                return Cuts.Where(c => c.Key == cuttingInstance).Select(c => c.Value.Id).ToList();
            }
        }

        public static void AddInstanceVoidCut(Document document, Element element, Element cuttingInstance)
        {
            document.CheckModifiable();

            if (!CanBeCutWithVoid(element))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The element cannot be cut with a void.");
            }

            lock (Cuts)
            {
                Cuts.Add(new KeyValuePair<Element, Element>(cuttingInstance, element));
            }
        }
    }
}
