namespace AlraDex.Core.Views
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Media;

    /// <summary>
    /// A schematic rendering of a ribbon: a body, a row of tabs and a row of panels,
    /// each panel divided into the squares of its buttons, with the buttons' icons
    /// drawn in them.
    /// </summary>
    public static class SchemeRibbon
    {
        /// <summary>
        /// The other sizes follow this body, whose left edge and width of 236 the tab strip
        /// repeats.
        /// </summary>
        public static readonly Rect Body = new Rect(2, 30, 236, 126);
        private const double TabTop = 4;
        private const double TabHeight = 20;
        private const double TabGap = 4;
        private const double TabMaxWidth = 44;
        private const double PanelGap = 4;
        private const double PanelPad = 3;
        private const double CellGap = 3;
        private const double ButtonMax = 24;
        public const double PanelLabel = 9;
        private const double GhostOpacity = 0.3;

        /// <summary>The laid-out panels: a frame and one square per button each.</summary>
        public sealed class Layout
        {
            public readonly List<Rect> Panels = new List<Rect>();
            public readonly List<List<Rect>> Cells = new List<List<Rect>>();
            public readonly List<List<Rect>> Buttons = new List<List<Rect>>();
        }

        /// <summary>The panels of one group, in its order: fitted into the body and
        /// centred, with square cells of the largest size that fits on up to eight rows.</summary>
        public static Layout Panels(IList<int> buttons)
        {
            Layout plan = new Layout();
            int panels = buttons != null ? buttons.Count : 0;
            if (panels < 1)
                return plan;

            // The band is the body less four units on every side.
            Rect band = new Rect(Body.X + 4, Body.Y + 4, Body.Width - 8,
                                 Body.Height - 8);
            // The height left for buttons once the padding and the caption band are taken off.
            double within = band.Height - 2 * PanelPad - PanelLabel;

            double cell = 0;
            int rows = 1;
            // Each row count from one to eight is tried, and the one with the largest square wins;
            // a gain under 0.01 does not displace a smaller row count.
            for (int r = 1; r <= 8; r++)
            {
                // The width left for squares after the gaps between panels and the gaps inside
                // each.
                double across = band.Width - (panels - 1) * PanelGap - panels * 2 * CellGap;
                int squares = buttons.Sum(b => Columns(b, r));
                // The square is limited by both width and height; for example 214 across over 10
                // squares gives 21.4, against 79 over two rows giving 39.5, so 21.4 wins.
                double size = System.Math.Min(across / System.Math.Max(1, squares), within / r);
                if (size > cell + 0.01)
                {
                    cell = size;
                    rows = r;
                }
            }
            // Squares are capped at 27 units, however much room there is.
            cell = System.Math.Min(cell, 27);

            List<double> widths = new List<double>();
            foreach (int b in buttons)
                widths.Add(Columns(b, rows) * cell + 2 * CellGap);
            // Whatever width remains is split equally on both sides, centring the row of panels.
            double x = band.X + (band.Width - widths.Sum() - (panels - 1) * PanelGap) / 2;
            for (int i = 0; i < panels; i++)
            {
                int b = buttons[i];
                // The buttons run down each column first; for example 5 buttons on 2 rows fill 3
                // columns.
                int down = System.Math.Max(1, (b + Columns(b, rows) - 1) / Columns(b, rows));
                // The column of squares is centred vertically in the height above the caption.
                double top = band.Y + PanelPad + (within - down * cell) / 2;
                plan.Panels.Add(new Rect(x, band.Y, widths[i], band.Height));
                List<Rect> squaresOfPanel = new List<Rect>();
                List<Rect> buttonsOfPanel = new List<Rect>();
                for (int s = 0; s < b; s++)
                {
                    // Square s sits in column s / down and row s % down.
                    Rect square = new Rect(x + CellGap + (s / down) * cell, top + (s % down) * cell, cell, cell);
                    squaresOfPanel.Add(square);
                    // The button sits 1.5 units inside its square.
                    buttonsOfPanel.Add(Inflate(square, -1.5));
                }
                plan.Cells.Add(squaresOfPanel);
                plan.Buttons.Add(buttonsOfPanel);
                x += widths[i] + PanelGap;
            }
            return plan;
        }

        /// <summary>How many squares a panel spends across, given its rows.</summary>
        private static int Columns(int buttons, int rows)
        {
            // Ceiling division, at least one: 5 buttons on 2 rows take 3 columns, and no buttons
            // still take one.
            return System.Math.Max(1, (buttons + rows - 1) / rows);
        }

        /// <summary>The tab strip: as many tabs as asked for, fitted and centred
        /// across the body's width.</summary>
        public static IList<Rect> Tabs(int count)
        {
            List<Rect> strip = new List<Rect>();
            if (count <= 0)
                return strip;

            // Tabs shrink to fit; with up to five tabs they keep their full 44 units.
            double width = System.Math.Min(TabMaxWidth, (236 - (count - 1) * TabGap) / count);
            // The strip is centred inside the body's horizontal extent, which starts at x 2.
            double x = 2 + (236 - count * width - (count - 1) * TabGap) / 2;
            for (int i = 0; i < count; i++)
                strip.Add(new Rect(x + i * (width + TabGap), TabTop, width, TabHeight));
            return strip;
        }

        /// <summary>A rectangle grown in all directions.</summary>
        public static Rect Inflate(Rect rect, double by)
        {
            // A negative amount shrinks the rectangle, never below zero size.
            return new Rect(rect.X - by, rect.Y - by, System.Math.Max(0, rect.Width + 2 * by), System.Math.Max(0, rect.Height + 2 * by));
        }

        /// <summary>The outline of the ribbon's body.</summary>
        public static void DrawBody(DrawingContext dc, SchemeInk ink)
        {
            dc.DrawRectangle(null, ink.Pen(SchemeRole.Thin, 1), Body);
        }

        /// <summary>
        /// One tab: a flat box with the title in the middle, and a role-coloured line
        /// under the current one.
        /// </summary>
        public static void DrawTab(DrawingContext dc, SchemeInk ink, Rect tab, string title, bool off, SchemeRole? current, bool currentDashed = false)
        {
            // A tab switched off is drawn as expected rather than present, and its title in the
            // hint colour.
            SchemeDraw.Box(dc, ink, tab, off ? SchemeMark.Expected : SchemeMark.Body, false);
            SchemeDraw.Text(dc, ink, title, new Point(tab.X + tab.Width / 2, tab.Y + tab.Height / 2), off ? ink.Of(SchemeRole.Hint) : ink.Text, 9.5);
            if (current == null)
                return;

            Pen line = currentDashed ? ink.Pen(current.Value, 2, SchemeDraw.GhostDash) : ink.Pen(current.Value, 2);
            // The current tab's line runs three units below the tab, across its full width.
            dc.DrawLine(line, new Point(tab.Left, tab.Bottom + 3), new Point(tab.Right, tab.Bottom + 3));
        }

        /// <summary>An empty panel frame with its caption band line, drawn in the
        /// caller's pen.</summary>
        public static void DrawPanel(DrawingContext dc, Pen frame, Rect panel)
        {
            dc.DrawRectangle(null, frame, panel);
            // The caption band is the bottom nine units, the same as PanelLabel.
            double bands = panel.Bottom - 9;
            dc.DrawLine(frame, new Point(panel.Left, bands), new Point(panel.Right, bands));
        }

        /// <summary>One button: its box with its icon, the small one up to
        /// seventeen pixels and the large one above that.</summary>
        public static void DrawButton(DrawingContext dc, SchemeInk ink, Rect button, SchemeMark mark, ImageSource small, ImageSource large)
        {
            SchemeDraw.Box(dc, ink, button, mark, false);

            // Two units of margin on each side; the side is whole so the icon lands on pixels.
            double side = System.Math.Floor(System.Math.Min(button.Width, button.Height) - 4);
            // Below six units there is no room for a legible icon and only the box is drawn.
            if (side < 6)
                return;

            // Each size falls back to the other when it is missing.
            ImageSource source = side <= 17 ? (small ?? large) : (large ?? small);
            if (source == null)
                return;

            // Rounded so the icon is not drawn across pixel boundaries and blurred.
            double x = System.Math.Round(button.X + (button.Width - side) / 2);
            double y = System.Math.Round(button.Y + (button.Height - side) / 2);
            // The flag records the push so that exactly one Pop matches it.
            bool pushed = mark == SchemeMark.Ghost;
            if (mark == SchemeMark.Ghost)
                dc.PushOpacity(GhostOpacity);
            dc.DrawImage(source, new Rect(x, y, side, side));
            if (pushed)
                dc.Pop();
        }
    }
}
