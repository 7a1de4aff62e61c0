// Stand-in for Revit's API: a plain in-memory model, not Revit.
// `doc.Create.NewDimension(view, line, references[, type])` adds a Dimension owned by the view: its line is its
// LocationCurve (so MoveElement moves it), and a chain of n references has n - 1 segments. A spot elevation
// (`NewSpotElevation`) is a SpotDimension at the point it was given. Values are the distances between the
// references' positions along the line; texts are stored as typed.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum DimensionStyleType
    {
        Linear,
    }

    /// <summary>A dimension type; host-side set-up: `doc.Add(new DimensionType { Name })`, linear.</summary>
    public class DimensionType : ElementType
    {
        public DimensionStyleType StyleType { get; set; } = DimensionStyleType.Linear;
    }

    public class ReferenceArray : IEnumerable<Reference>
    {
        private readonly List<Reference> _items = new List<Reference>();

        public int Size => _items.Count;

        public Reference this[int index] => _items[index];

        public void Append(Reference reference) => _items.Add(reference);

        public IEnumerator<Reference> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The texts a dimension or one of its segments shows beside its value.</summary>
    public class DimensionSegment
    {
        public string ValueOverride { get; set; } = string.Empty;

        public string Prefix { get; set; } = string.Empty;

        public string Suffix { get; set; } = string.Empty;

        public string Above { get; set; } = string.Empty;

        public string Below { get; set; } = string.Empty;

        public XYZ TextPosition { get; set; }

        public double? Value { get; internal set; }

        public bool IsTextPositionAdjustable() => TextPosition != null;
    }

    public class DimensionSegmentArray : IEnumerable<DimensionSegment>
    {
        private readonly List<DimensionSegment> _items;

        internal DimensionSegmentArray(List<DimensionSegment> items)
        {
            _items = items;
        }

        public int Size => _items.Count;

        public DimensionSegment this[int index] => _items[index];

        public IEnumerator<DimensionSegment> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class Dimension
    {
        private readonly DimensionSegment _text = new DimensionSegment();
        private DimensionSegmentArray _segments;

        public Curve Curve => (Location as LocationCurve)?.Curve;

        public ReferenceArray References { get; internal set; } = new ReferenceArray();

        public DimensionType DimensionType => Document?.GetElement(TypeId) as DimensionType;

        /// <summary>The middle of the line, or a spot's point.</summary>
        public virtual XYZ Origin => Curve == null ? null : (Curve.GetEndPoint(0) + Curve.GetEndPoint(1)) / 2;

        public int NumberOfSegments => References.Size > 2 ? References.Size - 1 : 0;

        /// <summary>The segments of a chain; empty for a one-segment dimension, whose texts are its own.</summary>
        public DimensionSegmentArray Segments => _segments ??= new DimensionSegmentArray(
            Enumerable.Range(0, NumberOfSegments).Select(i => new DimensionSegment { Value = Between(i) }).ToList());

        public double? Value => References.Size == 2 ? Between(0) : (double?)null;

        public string ValueOverride { get => _text.ValueOverride; set => _text.ValueOverride = value; }

        public string Prefix { get => _text.Prefix; set => _text.Prefix = value; }

        public string Suffix { get => _text.Suffix; set => _text.Suffix = value; }

        public string Above { get => _text.Above; set => _text.Above = value; }

        public string Below { get => _text.Below; set => _text.Below = value; }

        public XYZ TextPosition { get => _text.TextPosition ?? Origin; set => _text.TextPosition = value; }

        public bool IsTextPositionAdjustable() => Curve != null;

        private double? Between(int i)
        {
            if (!(Curve is Line line)) return null;
            XYZ a = References[i].Position(), b = References[i + 1].Position();
            return a == null || b == null ? (double?)null : System.Math.Abs((b - a).DotProduct(line.Direction));
        }
    }

    /// <summary>A spot elevation: a dimension at one point of one reference.</summary>
    public class SpotDimension : Dimension
    {
        internal XYZ Point { get; set; }

        public override XYZ Origin => Point;
    }
}
