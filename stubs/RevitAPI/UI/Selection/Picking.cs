// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: the host lists in `Selection.Clicks` the references the user will click. A pick
// takes the clicks its filter allows, in order; with none left it throws
// OperationCanceledException, as when the user presses Esc.
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType
    {
        Element,
        LinkedElement,
    }

    public interface ISelectionFilter
    {
        bool AllowElement(Element element);

        bool AllowReference(Reference reference, XYZ position);
    }

    public partial class Selection
    {
        /// <summary>Host-side: what the user will click, in order.</summary>
        public List<Reference> Clicks { get; } = new List<Reference>();

        public IList<Reference> PickObjects(ObjectType objectType, string statusPrompt) => Pick(objectType, null);

        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt) =>
            Pick(objectType, selectionFilter);

        public IList<Element> PickElementsByRectangle(ISelectionFilter filter, string statusPrompt)
        {
            return Pick(ObjectType.Element, filter).Select(r => _document.GetElement(r.ElementId)).ToList();
        }

        private List<Reference> Pick(ObjectType objectType, ISelectionFilter filter)
        {
            var picked = new List<Reference>();
            foreach (Reference click in Clicks.ToList())
            {
                bool linked = click.LinkedElementId != ElementId.InvalidElementId;
                if (linked != (objectType == ObjectType.LinkedElement))
                {
                    continue;
                }

                if (filter != null && !(linked ? filter.AllowReference(click, null) : filter.AllowElement(click.Element)))
                {
                    continue;
                }

                Clicks.Remove(click);
                picked.Add(click);
            }

            if (picked.Count == 0)
            {
                throw new Autodesk.Revit.Exceptions.OperationCanceledException("The user cancelled the pick.");
            }

            return picked;
        }
    }
}
