// Stand-in for Revit's API: a plain in-memory model, not Revit.
// The project's parameters: each definition bound to categories as an instance or a type parameter.
// As in Revit, the document must be in a transaction; Insert refuses a name the project already has
// and a binding with no category or with a category that takes no bound parameters.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public abstract class Binding
    {
    }

    public abstract class ElementBinding : Binding
    {
        protected ElementBinding(CategorySet categories)
        {
            Categories = categories;
        }

        public CategorySet Categories { get; set; }
    }

    public class InstanceBinding : ElementBinding
    {
        public InstanceBinding(CategorySet categories)
            : base(categories)
        {
        }
    }

    public class TypeBinding : ElementBinding
    {
        public TypeBinding(CategorySet categories)
            : base(categories)
        {
        }
    }

    public abstract class DefinitionBindingMap
    {
        public abstract DefinitionBindingMapIterator ForwardIterator();
    }

    /// <summary>A document's bindings, by definition.</summary>
    public class BindingMap : DefinitionBindingMap
    {
        private readonly Document _document;
        private readonly List<KeyValuePair<Definition, Binding>> _items = new List<KeyValuePair<Definition, Binding>>();

        internal BindingMap(Document document)
        {
            _document = document;
        }

        public int Size => _items.Count;

        public Binding this[Definition key] => _items.FirstOrDefault(p => p.Key == key).Value;

        public bool Contains(Definition key) => _items.Any(p => p.Key == key);

        public bool Insert(Definition key, Binding item)
        {
            _document.CheckModifiable();
            if (_items.Any(p => p.Key.Name == key.Name) || !Accepts(item))
            {
                return false;
            }

            _items.Add(new KeyValuePair<Definition, Binding>(key, item));
            return true;
        }

        public bool ReInsert(Definition key, Binding item)
        {
            _document.CheckModifiable();
            int at = _items.FindIndex(p => p.Key == key);
            if (at < 0 || !Accepts(item))
            {
                return false;
            }

            _items[at] = new KeyValuePair<Definition, Binding>(key, item);
            return true;
        }

        public override DefinitionBindingMapIterator ForwardIterator() => new DefinitionBindingMapIterator(_items.ToList());

        private static bool Accepts(Binding item) =>
            item is ElementBinding e && e.Categories != null && !e.Categories.IsEmpty && e.Categories.All(c => c.AllowsBoundParameters);
    }

    public class DefinitionBindingMapIterator
    {
        private readonly List<KeyValuePair<Definition, Binding>> _items;
        private int _at = -1;

        internal DefinitionBindingMapIterator(List<KeyValuePair<Definition, Binding>> items)
        {
            _items = items;
        }

        public bool MoveNext() => ++_at < _items.Count;

        public void Reset() => _at = -1;

        public Definition Key => _items[_at].Key;

        public object Current => _items[_at].Value;
    }
}
