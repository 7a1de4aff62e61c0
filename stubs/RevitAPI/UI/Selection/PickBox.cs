// Stand-in for Revit's API: a plain in-memory model, not Revit.
// Host-side set-up: the host lists in `Selection.Boxes` the rectangles the user will draw; with none left PickBox
// throws OperationCanceledException, as when the user presses Esc.
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection
{
    public enum PickBoxStyle
    {
        Enclosing,
    }

    public class PickedBox
    {
        public XYZ Min { get; set; }

        public XYZ Max { get; set; }
    }

    public partial class Selection
    {
        /// <summary>Host-side: the rectangles the user will draw, in order.</summary>
        public List<PickedBox> Boxes { get; } = new List<PickedBox>();

        public PickedBox PickBox(PickBoxStyle style, string statusPrompt)
        {
            if (Boxes.Count == 0)
            {
                throw new Autodesk.Revit.Exceptions.OperationCanceledException("The user cancelled the pick.");
            }

            var box = Boxes[0];
            Boxes.RemoveAt(0);
            return box;
        }
    }
}
