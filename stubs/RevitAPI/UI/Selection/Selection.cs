// Stand-in for Revit's API: a plain in-memory model, not Revit.
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection
{
    /// <summary>What the user has selected in a document: element ids, or references into links.</summary>
    public partial class Selection
    {
        private readonly Document _document;
        private List<Reference> _references = new List<Reference>();

        internal Selection(Document document)
        {
            _document = document;
        }

        public ICollection<ElementId> GetElementIds() => _references.Select(r => r.ElementId).Distinct().ToList();

        public void SetElementIds(ICollection<ElementId> elementIds)
        {
            _references = elementIds.Select(id => new Reference(_document.GetElement(id), id)).ToList();
        }

        public IList<Reference> GetReferences() => _references.ToList();

        public void SetReferences(IList<Reference> references)
        {
            _references = references.ToList();
        }
    }
}
