// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: `doc.ParameterBindings.Insert(new Definition(name) { DataType = ... }, new InstanceBinding())`.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public abstract class Binding
    {
    }

    public abstract class ElementBinding : Binding
    {
    }

    public class InstanceBinding : ElementBinding
    {
    }

    public class TypeBinding : ElementBinding
    {
    }

    public abstract class DefinitionBindingMap
    {
        protected readonly List<KeyValuePair<Definition, Binding>> Items = new List<KeyValuePair<Definition, Binding>>();

        public DefinitionBindingMapIterator ForwardIterator() => new DefinitionBindingMapIterator(Items);
    }

    /// <summary>Each project parameter's definition with its binding.</summary>
    public class BindingMap : DefinitionBindingMap
    {
        public bool Insert(Definition key, Binding item)
        {
            Items.Add(new KeyValuePair<Definition, Binding>(key, item));
            return true;
        }
    }

    public class DefinitionBindingMapIterator
    {
        private readonly List<KeyValuePair<Definition, Binding>> _items;
        private int _index = -1;

        internal DefinitionBindingMapIterator(List<KeyValuePair<Definition, Binding>> items)
        {
            _items = items;
        }

        public bool MoveNext() => ++_index < _items.Count;

        public Definition Key => _items[_index].Key;

        public object Current => _items[_index].Value;
    }
}
