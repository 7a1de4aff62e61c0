using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace AlraDex.Core.Views
{
    /// <summary>
    /// A schematic ribbon drawn in the scheme's ink: a row of tabs above a body
    /// of panels, each panel a grid of buttons with a caption band at its foot.
    /// </summary>
    public static class SchemeRibbon
    {
        /// <summary>The ribbon's body, below the tab row.</summary>
        public static readonly Rect Body = new Rect(2, 30, 236, 126);

        private const double TabTop = 4;
        private const double TabHeight = 20;
        private const double TabGap = 4;
        private const double TabMaxWidth = 44;
        private const double PanelGap = 4;
        private const double PanelPad = 3;
        private const double CellGap = 3;
        private const double ButtonMax = 24;

        /// <summary>The height of a panel's caption band, in device-independent pixels.</summary>
        public const double PanelLabel = 9;

        /// <summary>A ghost glyph is faded, not dotted.</summary>
        private const double GhostOpacity = 0.3;

        /// <summary>The bounds of each of `count` tabs, left to right, centred over the body.</summary>
        public static IList<Rect> Tabs(int count)
        {
            List<Rect> rects = new List<Rect>();
            if (count <= 0)
            {
                return rects;
            }
            // Tabs never grow beyond TabMaxWidth. Three tabs: (236 − 8) / 3 = 76, capped to 44, a
            // row 140 wide starting at 50. Six tabs: 36 each, filling the body from 2.
            double width = Math.Min(TabMaxWidth, (Body.Width - (count - 1) * TabGap) / count);
            double left = Body.X + (Body.Width - count * width - (count - 1) * TabGap) / 2;
            for (int index = 0; index < count; index++)
            {
                rects.Add(new Rect(left + index * (width + TabGap), TabTop, width,
                    TabHeight));
            }
            return rects;
        }

        /// <summary>
        /// Lays out one panel per entry of `buttons`, each holding that many
        /// buttons: of one to eight rows, the count that gives the largest square
        /// cell is kept, the cell is capped, and the panels are centred in the body.
        /// </summary>
        public static Layout Panels(IList<int> buttons)
        {
            Layout result = new Layout();
            int count = buttons == null ? 0 : buttons.Count;
            if (count == 0)
            {
                return result;
            }

            Rect strip = new Rect(Body.X + PanelGap, Body.Y + PanelGap, Body.Width - 2 * PanelGap,
                Body.Height - 2 * PanelGap);
            // Worked case, buttons {3, 5}: strip (6, 34, 228, 118), caption 12, height 103, width
            // 228 − 4 − 12 = 212.
            double caption = PanelPad + PanelLabel;
            double height = strip.Height - PanelPad - caption;
            double width = strip.Width - (count - 1) * PanelGap - count * 2 * PanelPad;

            int rows = 1;
            double cell = 0;
            for (int r = 1; r <= 8; r++)
            {
                int columns = buttons.Sum(b => Columns(b, r));
                double side = Math.Min(width / Math.Max(1, columns), height / r);
                // A later row count must beat the best by more than 0.01, so a tie keeps fewer
                // rows. For {3, 5}, two rows give 5 columns and side min(42.4, 51.5) = 42.4, the
                // largest.
                if (side > cell + 0.01)
                {
                    cell = side;
                    rows = r;
                }
            }
            // Capped at ButtonMax plus the cell gap, so a face inside its gap is at most
            // ButtonMax: 42.4 becomes 27, and the faces are 24.
            cell = Math.Min(cell, ButtonMax + 3);

            // For {3, 5} at cell 27, the panels are 60 and 87 wide, and the first starts at 6 +
            // (228 − 147 − 4) / 2 = 44.5.
            List<double> cells = buttons
                .Select(b => Columns(b, rows) * cell + 2 * PanelPad).ToList();
            double left = strip.X + (strip.Width - cells.Sum() - (count - 1) * PanelGap) / 2;

            for (int i = 0; i < count; i++)
            {
                int buttonsInPanel = buttons[i];
                int columns = Columns(buttonsInPanel, rows);
                // The rows actually used: 5 buttons in 3 columns stack 2 high. A panel of zero
                // buttons still takes one column's width and gets no slots.
                int stacked = Math.Max(1, (buttonsInPanel + columns - 1) / columns);

                // The grid is centred above the caption band at the foot.
                double top = strip.Y + PanelPad + (height - stacked * cell) / 2;

                result.Panels.Add(new Rect(left, strip.Y, cells[i], strip.Height));

                List<Rect> slots = new List<Rect>();
                List<Rect> pressable = new List<Rect>();
                for (int b = 0; b < buttonsInPanel; b++)
                {
                    // Filled column by column: button b sits in column b / stacked, row b %
                    // stacked.
                    Rect slot = new Rect(left + PanelPad + (b / stacked) * cell,
                        top + (b % stacked) * cell, cell, cell);
                    slots.Add(slot);
                    pressable.Add(Inflate(slot, -CellGap / 2));
                }
                result.Cells.Add(slots);
                result.Buttons.Add(pressable);

                left += cells[i] + PanelGap;
            }
            return result;
        }

        /// <summary>The columns needed to hold `buttons` in `rows` rows.</summary>
        private static int Columns(int buttons, int rows)
        {
            return Math.Max(1, (buttons + rows - 1) / rows);
        }

        /// <summary>Where panels and buttons came out.</summary>
        public sealed class Layout
        {
            /// <summary>Each panel's whole cell: its frame and its caption.</summary>
            public readonly List<Rect> Panels = new List<Rect>();

            /// <summary>Each panel's slots, one per button, filled column by column.</summary>
            public readonly List<List<Rect>> Cells = new List<List<Rect>>();

            /// <summary>Each slot shrunk by half the cell gap on every side: the face a button is drawn in.</summary>
            public readonly List<List<Rect>> Buttons = new List<List<Rect>>();
        }

        public static Rect Inflate(Rect rect, double by)
        {
            // Shrinking past zero clamps the size to 0 while the corner still moves, since the
            // Rect constructor throws on a negative size.
            return new Rect(rect.X - by, rect.Y - by, Math.Max(0, rect.Width + 2 * by),
                Math.Max(0, rect.Height + 2 * by));
        }

        /// <summary>The thin frame around the ribbon's body.</summary>
        public static void DrawBody(DrawingContext dc, SchemeInk ink)
        {
            dc.DrawRectangle(null, ink.Pen(SchemeRole.Thin, 1), Body);
        }

        /// <summary>
        /// One tab of the row: the box itself, its title, and for a current tab a
        /// rule under it in the role's colour, dashed when asked.
        /// </summary>
        public static void DrawTab(DrawingContext dc, SchemeInk ink, Rect tab, string title,
            bool off, SchemeRole? current, bool currentDashed = false)
        {
            SchemeDraw.Box(dc, ink, tab, off ? SchemeMark.Ghost : SchemeMark.Body, false);

            SchemeDraw.Text(dc, ink, title, new Point(tab.X + tab.Width / 2,
                tab.Y + tab.Height / 2),
                off ? ink.Of(SchemeRole.Hint) : ink.Text, 9.5);

            if (!current.HasValue)
            {
                return;
            }

            // Under the box, on its own line, so the rule never paints over the
            // tab's border.
            Pen rule = currentDashed
                ? ink.Pen(current.Value, 2, SchemeDraw.GhostDash)
                : ink.Pen(current.Value, 2);
            dc.DrawLine(rule, new Point(tab.Left, tab.Bottom + 3),
                new Point(tab.Right, tab.Bottom + 3));
        }

        /// <summary>A panel's frame, and the line that sets its caption apart from the buttons.</summary>
        public static void DrawPanel(DrawingContext dc, Pen frame, Rect panel)
        {
            dc.DrawRectangle(null, frame, panel);
            // Same height as PanelLabel, which the layout reserves below each grid.
            double rule = panel.Bottom - PanelLabel;
            dc.DrawLine(frame, new Point(panel.Left, rule), new Point(panel.Right, rule));
        }

        /// <summary>
        /// One ribbon cell: its face in schematic convention and the icon centred
        /// in what remains, in whole pixels: the large image above seventeen
        /// pixels, the small one at or below.
        /// </summary>
        public static void DrawButton(DrawingContext dc, SchemeInk ink, Rect button,
            SchemeMark mark, ImageSource small, ImageSource large)
        {
            SchemeDraw.Box(dc, ink, button, mark, false);

            // Four units of margin, floored to whole pixels. A 24 face gives a 20 icon and the
            // large image; a 20 face gives 16 and the small one. Under 6, no icon is drawn.
            double side = Math.Floor(Math.Min(button.Width, button.Height) - 4);
            if (side < 6)
            {
                return;
            }
            // Either image stands in for the other when one is missing.
            ImageSource source = side > 17 ? large ?? small : small ?? large;
            if (source == null)
            {
                return;
            }

            double left = Math.Round(button.X + (button.Width - side) / 2);
            double top = Math.Round(button.Y + (button.Height - side) / 2);
            bool ghosted = mark == SchemeMark.Ghost;
            // PushOpacity and Pop must stay paired, or the fade would spill onto everything drawn
            // afterwards in this context.
            if (ghosted)
            {
                dc.PushOpacity(GhostOpacity);
            }
            dc.DrawImage(source, new Rect(left, top, side, side));
            if (ghosted)
            {
                dc.Pop();
            }
        }
    }
}
