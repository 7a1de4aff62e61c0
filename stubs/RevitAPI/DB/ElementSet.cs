// Stand-in for Revit's API: a plain in-memory model, not Revit.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>A set of elements (what a command may mark when it fails).</summary>
    public class ElementSet : IEnumerable<Element>
    {
        private readonly List<Element> _items = new List<Element>();

        public int Size => _items.Count;

        public bool IsEmpty => _items.Count == 0;

        public bool Insert(Element element)
        {
            if (_items.Contains(element))
            {
                return false;
            }

            _items.Add(element);
            return true;
        }

        public bool Contains(Element element) => _items.Contains(element);

        public IEnumerator<Element> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
