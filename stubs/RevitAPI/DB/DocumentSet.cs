// Stand-in for Revit's API: a plain in-memory model, not Revit.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>The documents open in the application.</summary>
    public class DocumentSet : IEnumerable<Document>
    {
        private readonly List<Document> _items;

        internal DocumentSet(List<Document> items)
        {
            _items = items;
        }

        public IEnumerator<Document> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
