// Stand-in for Revit's API: a plain in-memory model, not Revit.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>An element's number in its document.</summary>
    public class ElementId : IEquatable<ElementId>, IComparable<ElementId>
    {
        public static bool operator <(ElementId a, ElementId b) => a.CompareTo(b) < 0;

        public static bool operator >(ElementId a, ElementId b) => a.CompareTo(b) > 0;

        public static readonly ElementId InvalidElementId = new ElementId(-1L);

        public ElementId(long value)
        {
            Value = value;
        }

        public ElementId(int value)
            : this((long)value)
        {
        }

        public ElementId(BuiltInCategory category)
            : this((long)category)
        {
        }

        public ElementId(BuiltInParameter parameter)
            : this((long)parameter)
        {
        }

        public long Value { get; }

        public int IntegerValue => (int)Value;

        public bool Equals(ElementId other) => other is object && other.Value == Value;

        public override bool Equals(object obj) => Equals(obj as ElementId);

        public override int GetHashCode() => Value.GetHashCode();

        public int CompareTo(ElementId other) => other is null ? 1 : Value.CompareTo(other.Value);

        public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);

        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);

        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }
}
