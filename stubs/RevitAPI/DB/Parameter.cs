// Stand-in for Revit's API: a plain in-memory model, not Revit.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace Autodesk.Revit.DB
{
    public enum StorageType
    {
        None,
        Integer,
        Double,
        String,
        ElementId,
    }

    /// <summary>A value of an element. Holds what was put in; the storage type follows the value.</summary>
    public class Parameter
    {
        /// <summary>A shared parameter's GUID (Guid.Empty otherwise); host-side set-up sets it.</summary>
        public System.Guid GUID { get; set; }

        public bool IsShared => GUID != System.Guid.Empty;

        public ElementId Id { get; set; } = ElementId.InvalidElementId;

        private object _value;

        public Parameter(Element element, Definition definition, object value)
        {
            Element = element;
            Definition = definition;
            Store(value);
        }

        public Element Element { get; }

        public Definition Definition { get; }

        public BuiltInParameter BuiltIn { get; internal set; } = BuiltInParameter.INVALID;

        public StorageType StorageType { get; private set; }

        public bool IsReadOnly { get; set; }

        public bool HasValue => _value != null;

        public string AsString() => _value as string;

        public double AsDouble() => _value is double d ? d : _value is int i ? i : 0;

        public int AsInteger() => _value is int i ? i : 0;

        public ElementId AsElementId() => _value as ElementId ?? ElementId.InvalidElementId;

        public string AsValueString()
        {
            switch (_value)
            {
                case null: return null;
                case double d: return d.ToString(CultureInfo.InvariantCulture);
                case ElementId id: return Element?.Document?.GetElement(id)?.Name ?? id.ToString();
                default: return Convert.ToString(_value, CultureInfo.InvariantCulture);
            }
        }

        public bool Set(string value) => Put(value);

        public bool Set(double value) => Put(value);

        public bool Set(int value) => Put(value);

        public bool Set(ElementId value) => Put(value);

        private bool Put(object value)
        {
            if (IsReadOnly)
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter is read-only.");
            }

            object old = _value;
            Element?.Document?.Undo(() => Store(old));
            Store(value);
            // The workset parameter moves its element, as in Revit.
            if (BuiltIn == BuiltInParameter.ELEM_PARTITION_PARAM)
            {
                Element.WorksetId = new WorksetId(AsInteger());
            }

            return true;
        }

        internal Parameter CopyFor(Element element) => new Parameter(element, Definition, _value) { BuiltIn = BuiltIn, IsReadOnly = IsReadOnly };

        internal void Store(object value)
        {
            if (value is long l)
            {
                value = new ElementId(l);
            }

            if (value is bool b)
            {
                value = b ? 1 : 0;
            }

            _value = value;
            StorageType = value switch
            {
                string _ => StorageType.String,
                double _ => StorageType.Double,
                int _ => StorageType.Integer,
                ElementId _ => StorageType.ElementId,
                _ => StorageType,
            };
        }
    }

    public class ParameterSet : IEnumerable<Parameter>
    {
        private readonly List<Parameter> _items;

        internal ParameterSet(List<Parameter> items)
        {
            _items = items;
        }

        public int Size => _items.Count;

        public bool IsEmpty => _items.Count == 0;

        public IEnumerator<Parameter> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A parameter's name and kind.</summary>
    public class Definition
    {
        public Definition(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public ForgeTypeId DataType { get; set; } = new ForgeTypeId(string.Empty);

        public ForgeTypeId GetDataType() => DataType;
    }
}
