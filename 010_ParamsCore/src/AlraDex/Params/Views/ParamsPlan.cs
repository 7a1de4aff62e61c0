using System.Windows;
using System.Windows.Media;
using AlraDex.Core.Views;
using AlraDex.Params.Models;

namespace AlraDex.Params.Views
{
    /// <summary>Schematic plan of columns for the source options. Columns lit are those covered by the source.
    /// The model is drawn as a thin gray rectangle. Coordinates are in the panel's own frame.
    /// </summary>
    internal static class ParamsPlan
    {
        /// <summary>Column side</summary>
        public const double Side = 10;

        /// <summary>Indices of Items lit for source.</summary>
        public static System.Collections.Generic.List<int> Taken(ParamSource source)
        {
            var taken = new System.Collections.Generic.List<int>();
            for (int i = 0; i < Items.Length; i++)
            {
                var item = Items[i];
                bool open;
                switch (source)
                {
                    // Only columns on floor 0 count as being in the view; the two Floor = 1 items
                    // stay dark.
                    case ParamSource.CategoryOnView: open = item.Floor == 0; break;
                    case ParamSource.Selection: open = item.Selected; break;
                    // Any other source, including CategoryInModel, lights every column, so all
                    // nine indices are returned.
                    default: open = true; break;            // whole model
                }
                if (open) taken.Add(i);
            }
            return taken;
        }

        /// <summary>Plan box of the column at index i.</summary>
        public static Rect BoxOf(int i)
        {
            // Plan is the top-left corner, so the column at (30, 50) fills 30..40 by 50..60.
            return new Rect(Items[i].Plan.X, Items[i].Plan.Y, Side, Side);
        }

        /// <summary>Frames: dashed outline of the other frame beyond the view frame, and the solid view frame.
        /// The frame of the chosen source is highlighted.</summary>
        public static void DrawFrames(DrawingContext dc, SchemeInk ink, ParamSource source)
        {
            var other = OtherFrame;
            var route = source == ParamSource.CategoryInModel ? ink.Pen(SchemeRole.Forbidden, 1.5, SchemeDraw.GhostDash) : ink.Pen(SchemeRole.Accent, 1, SchemeDraw.GhostDash);
            var geometry = new StreamGeometry {};
            using (var g = geometry.Open()) {
                // The dashed path is open and traces only the part of OtherFrame outside
                // ViewFrame: it starts at the view frame's top edge, runs around the top and right
                // sides, and stops at the view frame's right edge.
                g.BeginFigure(new Point(other.Left, ViewFrame.Top), false, false);
                g.LineTo(other.TopLeft, true, false); g.LineTo(other.TopRight, true, false);
                g.LineTo(other.BottomRight, true, false);
                g.LineTo(new Point(ViewFrame.Right, other.Bottom), true, false);
            }
            // Freezing makes the geometry read-only before it is handed to the drawing context.
            geometry.Freeze();
            dc.DrawGeometry(null, route, geometry);

            // The frame matching the chosen source is drawn thicker in the Forbidden role, and the
            // other frame stays thin.
            var pen = source == ParamSource.CategoryOnView ? ink.Pen(SchemeRole.Forbidden, 1.5) : ink.Pen(SchemeRole.Primary, 1);
            dc.DrawRectangle(null, pen, ViewFrame);
        }

        /// <summary>The model is a thin gray rectangle; two short lines split it into rooms.
        /// Coordinates are in the panel's own frame.</summary>
        public static void DrawWalls(DrawingContext dc, SchemeInk ink)
        {
            var wall = ink.Pen(SchemeRole.Muted, 3);
            dc.DrawRectangle(null, wall, Walls);
            // The split line leaves a gap from y 78 to 100 so the two rooms read as joined by a
            // doorway.
            dc.DrawLine(wall, new Point(110, Walls.Top), new Point(110, 78));
            dc.DrawLine(wall, new Point(110, 100), new Point(110, Walls.Bottom));
        }

        /// <summary>Dashed ring around the selected columns, highlighted for source "Selection".</summary>
        public static void DrawRing(DrawingContext dc, SchemeInk ink, ParamSource source)
        {
            var pen = source == ParamSource.Selection ? ink.Pen(SchemeRole.Forbidden, 1.5, SchemeDraw.GhostDash) : ink.Pen(SchemeRole.Accent, 1, SchemeDraw.GhostDash);
            dc.DrawRoundedRectangle(null, pen, Ring, 8, 8);
        }

        /// <summary>View frame.</summary>
        public static readonly Rect ViewFrame = new Rect(10, 30, 190, 124);
        /// <summary>Other frame (whole category in model, other levels).</summary>
        public static readonly Rect OtherFrame = new Rect(34, 8, 198, 124);
        /// <summary>Thin gray walls inside the view frame.</summary>
        public static readonly Rect Walls = new Rect(18, 38, 174, 108);
        /// <summary>Ring around the selected columns.</summary>
        public static readonly Rect Ring = new Rect(123, 46, 55, 90);

        /// <summary>Column: plan position and cut position.</summary>
        public sealed class Item
        {
            public Point Plan;
            public Point Cut;
            public int Floor;               // another level
            public string Type;
            public bool Selected;           // lit for Selection
        }

        /// <summary>
        /// Index order matters: Taken returns positions in this array, and BoxOf reads them back.
        /// </summary>
        public static readonly Item[] Items = new[]
        {
            new Item { Plan = new Point(30, 50), Cut = new Point(74, 94), Type = "A", },
            new Item { Plan = new Point(60, 56), Cut = new Point(96, 136), Type = "B", },
            new Item { Plan = new Point(92, 48), Cut = new Point(88, 52), Type = "A", },
            new Item { Plan = new Point(158, 54), Cut = new Point(150, 52), Type = "B", Selected = true, },
            new Item { Plan = new Point(70, 92), Cut = new Point(66, 136), Type = "A", },
            new Item { Plan = new Point(130, 118), Cut = new Point(160, 136), Type = "B", Selected = true, },
            new Item { Plan = new Point(160, 114), Cut = new Point(132, 94), Type = "A", Selected = true, },
            new Item { Plan = new Point(66, 14), Cut = new Point(76, 14), Floor = 1, Type = "A", },
            new Item { Plan = new Point(212, 88), Cut = new Point(132, 14), Floor = 1, Type = "B", },
        };
    }
}
