using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace B
{
    /// <summary>Names elements for counts and lists: the element's name, else its category's, else its id.</summary>
    public class ElementLabelResolver
    {
        private readonly Document _doc;

        public ElementLabelResolver(Document doc)
        {
            _doc = doc;
        }

        /// <summary>One label per id that the document holds; ids it doesn't hold are skipped.</summary>
        public void Resolve(IEnumerable<ElementId> ids, out List<KeyValuePair<ElementId, string>> labels)
        {
            labels = new List<KeyValuePair<ElementId, string>>();
            foreach (ElementId id in ids)
            {
                Element element = _doc.GetElement(id);
                if (element == null) continue;
                string label = element.Name;
                if (string.IsNullOrEmpty(label) && element.Category != null) label = element.Category.Name;
                labels.Add(new KeyValuePair<ElementId, string>(id, string.IsNullOrEmpty(label) ? id.ToString() : label));
            }
        }
    }
}
