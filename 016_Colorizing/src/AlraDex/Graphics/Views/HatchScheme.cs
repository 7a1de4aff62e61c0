using System.Windows;
using System.Windows.Media;
using Colorizing;
using AlraDex.Core.Views;
using Strings;

namespace AlraDex.Graphics.Views
{
    /// <summary>
    /// Scheme of a hatch style: three regions with walls and doors between
    /// them, each filled with the chosen hatching.
    /// </summary>
    public sealed class HatchScheme : SchemeElement
    {
        /// <summary>
        /// Outer border of the walls.
        /// </summary>
        public static readonly Rect Outer = new Rect(6, 14, 228, 132);
        /// <summary>
        /// Regions the hatching fills.
        /// </summary>
        public static readonly Rect[] Cells =
        {
            new Rect(12, 20, 67, 120),
            new Rect(87, 20, 66, 120),
            new Rect(161, 20, 67, 120),
        };
        /// <summary>
        /// Doors between neighbouring regions.
        /// </summary>
        public static readonly Rect[] Doors =
        {
            new Rect(79, 112, 8, 16),
            new Rect(153, 32, 8, 16),
        };

        /// <summary>
        /// Depends on the look property
        /// </summary>
        public static readonly DependencyProperty LookProperty = Register(StringTable.StringEntry52(), HatchStyle.Default, typeof(HatchScheme));
        /// <summary>
        /// Depends on the has types property
        /// </summary>
        public static readonly DependencyProperty HasTypesProperty = Register(StringTable.StringEntry53(), true, typeof(HatchScheme));

        /// <summary>
        /// Hatch style the regions are filled with.
        /// </summary>
        public HatchStyle Look
        {
            get => (HatchStyle)GetValue(LookProperty);
            set => SetValue(LookProperty, value);
        }

        /// <summary>
        /// Whether the model has any element types to hatch. Without them the
        /// regions are drawn as outlines only.
        /// </summary>
        public bool HasTypes
        {
            get => (bool)GetValue(HasTypesProperty);
            set => SetValue(HasTypesProperty, value);
        }

        /// <summary>
        /// Creates a scheme of fixed size.
        /// </summary>
        public HatchScheme()
        {
            // Fixed size matches the absolute wall, region and door coordinates.
            Width = 240;
            Height = 160;
        }

        #region Overrides of SchemeElement

        /// <summary>
        /// Draws the walls and the hatched regions.
        /// </summary>
        protected override void Draw(DrawingContext dc, SchemeInk ink)
        {
            DrawWalls(dc, ink);

            // A null style falls back to the default, so drawing never needs a style set.
            var look = Look ?? HatchStyle.Default;
            foreach (var region in Cells)
            {
                DrawRegion(dc, ink, region, look);
            }
        }

        private static void DrawWalls(DrawingContext dc, SchemeInk ink)
        {
            // Nonzero fill joins the regions and doors into one hole, so removing the group from
            // the outer border leaves only the walls.
            var group = new GeometryGroup { FillRule = FillRule.Nonzero };
            foreach (var region in Cells)
            {
                group.Children.Add(new RectangleGeometry(region));
            }
            foreach (var door in Doors)
            {
                // Widening each door by half a unit on each side makes it overlap the regions next
                // to it, so no sliver of wall stays inside the opening; door is a copy, so the
                // shared array stays unchanged.
                door.Inflate(.5, 0);
                group.Children.Add(new RectangleGeometry(door));
            }

            var wall = Geometry.Combine(new RectangleGeometry(Outer), group, GeometryCombineMode.Exclude, null);
            wall.Freeze();
            dc.DrawGeometry(ink.Fill, ink.Outline(1.5), wall);
        }

        private void DrawRegion(DrawingContext dc, SchemeInk ink, Rect cell, HatchStyle look)
        {
            // Inset so the hatching reads as filling the space rather than its border.
            var inset = cell;
            inset.Inflate(-.75, -.75);

            if (!HasTypes)
            {
                // Nothing to fill the region with, but the floorplan is still there,
                // so the tile keeps its place instead of collapsing.
                dc.DrawRectangle(null, ink.Pen(SchemeRole.Hint, 1.5, SchemeDraw.GhostDash), inset);
                return;
            }

            // The clip keeps hatch lines, which are generated over a bigger block, inside the
            // region.
            dc.PushClip(new RectangleGeometry(cell));
            // A solid foreground covers the whole cell, so the background layer would be hidden
            // and is skipped.
            if (!look.Foreground.Solid)
            {
                Paint(dc, ink, cell, look.Background, front: false);
            }
            Paint(dc, ink, cell, look.Foreground, front: true);
            // Pop ends the clip before the border, so the border is drawn unclipped.
            dc.Pop();

            // The region borders again, against the hatching that crosses them.
            dc.DrawRectangle(null, ink.Pen(SchemeRole.New, 1.5), inset);
        }

        private static void Paint(DrawingContext dc, SchemeInk ink, Rect cell, HatchLayer fill, bool front)
        {
            // An absent or empty layer draws nothing.
            if (fill == null || fill.IsEmpty)
            {
                return;
            }
            if (fill.Solid)
            {
                dc.DrawRectangle(front ? ink.AccentLight : ink.Fill, null, cell);
                return;
            }

            var k = HatchLineGenerator.ComputeScale(fill.Grids);
            var block = cell;
            // Lines are generated one unit past the cell on every side so they reach the clipped
            // edge without gaps.
            block.Inflate(1, 1);

            var stroke = front ? ink.Pen(SchemeRole.New, 1) : ink.Pen(SchemeRole.Muted, .75);
            var brush = front ? ink.Of(SchemeRole.New) : ink.Of(SchemeRole.Muted);
            foreach (var segment in HatchLineGenerator.GenerateHatchLines(fill.Grids, k, block))
            {
                // Dots are drawn as small filled circles of radius 1.1, lines with the pen.
                if (segment.IsDot)
                {
                    dc.DrawEllipse(brush, null, segment.From, 1.1, 1.1);
                }
                else
                {
                    dc.DrawLine(stroke, segment.From, segment.To);
                }
            }
        }
        #endregion
    }
}
