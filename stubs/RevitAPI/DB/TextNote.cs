// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: `doc.Add(new TextNoteType { Name = "2.5 мм" })`. A text note keeps its view, place, width,
// text and options; nothing is laid out.
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum HorizontalTextAlignment
    {
        Left,
        Center,
        Right,
    }

    public enum VerticalTextAlignment
    {
        Top,
        Middle,
        Bottom,
    }

    public class TextNoteType : ElementType
    {
    }

    public class TextNoteOptions
    {
        public TextNoteOptions(ElementId typeId)
        {
            TypeId = typeId;
        }

        public ElementId TypeId { get; set; }

        public HorizontalTextAlignment HorizontalAlignment { get; set; }

        public VerticalTextAlignment VerticalAlignment { get; set; }

        public double Rotation { get; set; }
    }

    public class TextElement : Element
    {
        /// <summary>Host-side set-up: the narrowest and widest a note of any type may be, in feet of paper.</summary>
        public static double MinimumWidth { get; set; } = 0.003;

        public static double MaximumWidth { get; set; } = 10;

        public static double GetMinimumAllowedWidth(Document document, ElementId typeId) => MinimumWidth;

        public static double GetMaximumAllowedWidth(Document document, ElementId typeId) => MaximumWidth;
    }

    public class TextNote : TextElement
    {
        public XYZ Coord { get; private set; }

        public string Text { get; private set; }

        /// <summary>0 when the note does not wrap.</summary>
        public double Width { get; private set; }

        public TextNoteOptions Options { get; private set; }

        public static TextNote Create(Document document, ElementId viewId, XYZ position, string text, TextNoteOptions options) =>
            Create(document, viewId, position, 0, text, options);

        public static TextNote Create(Document document, ElementId viewId, XYZ position, double width, string text, TextNoteOptions options)
        {
            document.CheckModifiable();
            if (width != 0 && (width < TextElement.MinimumWidth || width > TextElement.MaximumWidth))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The width is out of range.");
            return document.Add(new TextNote { OwnerViewId = viewId, Coord = position, Width = width, Text = text, Options = options, TypeId = options.TypeId });
        }
    }
}
