/*
 * Draws a fixed 240 by 160 picture of a report sheet: a page with a title band and an open sign,
 * numbered rows that pair a section label with a status mark, and tabs beneath the page.
 * Dependency properties switch rows and tabs on or off and supply the ReportBookResult whose
 * per-section statuses choose each mark. When Stale is set and a result is present, the drawing
 * fades and gains a folded corner. The static rects expose the geometry Draw uses, while tab rects
 * are measured again at each draw.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using Wpf = System.Windows;
using AlraDex.Core.Views;
using App;
using App.Strings;

namespace AlraDex.ModelExport.Views
{
    /// <summary>
    /// The report page: a titled band, a numbered row per check with its mark,
    /// and a row of tabs below the page.
    /// </summary>
    public sealed class ReportBookScheme : SchemeElement
    {
        /// <summary>
        /// HeadTop is the band's bottom edge (Band.Y 4 plus height 16), where the header row
        /// starts. NumberRight and MarkLeft are the x positions of the number column's edge and the
        /// mark column's edge.
        /// </summary>
        private const double HeadTop = 20;
        private const double RowHeight = 17;
        private const double NumberRight = 20;
        private const double MarkLeft = 196;

        public static readonly DependencyProperty CoordinatesProperty = Register<bool>(StringTable.StringAt198(), false, typeof(ReportBookScheme));
        public static readonly DependencyProperty FamiliesProperty = Register<bool>(StringTable.StringAt199(), false, typeof(ReportBookScheme));
        public static readonly DependencyProperty MatrixProperty = Register<bool>(StringTable.StringAt200(), false, typeof(ReportBookScheme));
        public static readonly DependencyProperty MatrixBrokenProperty = Register<bool>(StringTable.StringAt201(), false, typeof(ReportBookScheme));
        public static readonly DependencyProperty OpenReportProperty = Register<bool>(StringTable.StringAt202(), true, typeof(ReportBookScheme));
        public static readonly DependencyProperty FileRowProperty = Register<bool>(StringTable.StringAt203(), true, typeof(ReportBookScheme));
        public static readonly DependencyProperty ResultProperty = Register<ReportBookResult>(StringTable.StringAt204(), null, typeof(ReportBookScheme));
        public static readonly DependencyProperty StaleProperty = Register<bool>(StringTable.StringAt205(), false, typeof(ReportBookScheme));

        public bool Coordinates
        {
            get => (bool)GetValue(CoordinatesProperty);
            set => SetValue(CoordinatesProperty, value);
        }
        public bool Families
        {
            get => (bool)GetValue(FamiliesProperty);
            set => SetValue(FamiliesProperty, value);
        }
        public bool Matrix
        {
            get => (bool)GetValue(MatrixProperty);
            set => SetValue(MatrixProperty, value);
        }
        public bool MatrixBroken
        {
            get => (bool)GetValue(MatrixBrokenProperty);
            set => SetValue(MatrixBrokenProperty, value);
        }
        public bool OpenReport
        {
            get => (bool)GetValue(OpenReportProperty);
            set => SetValue(OpenReportProperty, value);
        }
        public bool FileRow
        {
            get => (bool)GetValue(FileRowProperty);
            set => SetValue(FileRowProperty, value);
        }
        /// <summary>The marks shown in the rows.</summary>
        public ReportBookResult Result
        {
            get => (ReportBookResult)GetValue(ResultProperty);
            set => SetValue(ResultProperty, value);
        }
        public bool Stale
        {
            get => (bool)GetValue(StaleProperty);
            set => SetValue(StaleProperty, value);
        }

        /// <summary>
        /// Maps a section to its row caption; Matrix and any value not listed fall to the default
        /// entry.
        /// </summary>
        public static string Label(ExportSection row)
        {
            switch (row)
            {
                case ExportSection.File: return StringTable.StringAt184();
                case ExportSection.Warnings: return StringTable.StringAt185();
                case ExportSection.Coordinates: return StringTable.StringAt191();
                case ExportSection.Families: return StringTable.StringAt187();
                default: return StringTable.StringAt192();
            }
        }

        /// <summary>One row across the page, below the header row.</summary>
        public static Rect CheckRow(ExportSection row)
        {
            // Adding one to the index in Rows skips the header row. File (index 0) starts at 20 +
            // 17 = 37 and Matrix (index 4) at 20 + 85 = 105. A section absent from Rows gets index
            // -1 and lands on the header row at 20.
            return new Rect(Page.X, HeadTop + RowHeight * (Array.IndexOf(Rows, row) + 1), Page.Width, RowHeight);
        }

        public static Rect LabelCell(ExportSection row)
        {
            Rect strip = CheckRow(row);
            // The label cell spans from the number column's edge at 20 to the mark column's edge
            // at 196, so it is 176 wide.
            return new Rect(NumberRight, strip.Y, MarkLeft - NumberRight, strip.Height);
        }

        public static Rect MarkCell(ExportSection row)
        {
            Rect strip = CheckRow(row);
            // The mark cell runs from 196 to the page's right edge at 234, so it is 38 wide.
            return new Rect(MarkLeft, strip.Y, Page.Right - MarkLeft, strip.Height);
        }

        /// <summary>
        /// The page is 228 by 132 and starts at (6, 4), so its right edge is 234 and its bottom
        /// 136, where the tabs begin.
        /// </summary>
        public static readonly Rect Page = new Rect(6, 4, 228, 132);
        /// <summary>The band behind the page's name.</summary>
        public static readonly Rect Band = new Rect(6, 4, 228, 16);
        /// <summary>The open sign at the band's right.</summary>
        public static readonly Rect Open = new Rect(Page.Right - 16, Band.Y + 3, 10, 10);
        public static readonly ExportSection[] Rows = new[] { ExportSection.File, ExportSection.Warnings, ExportSection.Coordinates, ExportSection.Families, ExportSection.Matrix };
        public static readonly string[] Tabs = new[] { StringTable.StringAt206(), StringTable.StringAt207(), StringTable.StringAt208(), StringTable.StringAt209() };

        /// <summary>
        /// Returns the rect from the last LayTabs call; before the first draw every entry is an
        /// empty rect at the origin.
        /// </summary>
        public Rect Tab(int i) => _tabs[i];

        /// <summary>Laid out when the sheet is drawn.</summary>
        private readonly Rect[] _tabs = new Rect[4];

        public ReportBookScheme()
        {
            Width = 240;
            Height = 160;
            IsHitTestVisible = false;
        }

        /// <summary>
        /// Decides whether a section's row is active. The Warnings row is always on, the others
        /// follow their flags, and Matrix takes the default case.
        /// </summary>
        private bool On(ExportSection row)
        {
            switch (row)
            {
                case ExportSection.File: return FileRow;
                case ExportSection.Warnings: return true;
                case ExportSection.Coordinates: return Coordinates;
                case ExportSection.Families: return Families;
                default: return Matrix;
            }
        }

        protected override void Draw(DrawingContext dc, SchemeInk ink)
        {
            ReportBookResult result = Result;
            // Fading needs a result to fade; Stale with a null Result draws normally.
            bool ghosted = Stale && result != null;

            Pen tabLine = ink.Pen(SchemeRole.Thin, 0.75);
            // Tabs are laid out before any drawing because TabSign, called near the end, reads
            // _tabs.
            LayTabs(ink);

            // Everything up to the Pop below is drawn at 45 percent opacity; the folded corner
            // after it comes at full strength.
            if (ghosted) dc.PushOpacity(0.45);

            dc.DrawRectangle(ink.Card, null, Page);
            dc.DrawRectangle(ink.AccentLight, null, Band);
            Left(dc, ink, StringTable.StringAt193(), Page.X + 9, Band.Y + Band.Height / 2, ink.Of(SchemeRole.New));
            OpenSign(dc, ink);

            Rect file = new Rect(Page.X, HeadTop, Page.Width, RowHeight);
            dc.DrawRectangle(ink.Fill, null, file);
            dc.DrawRectangle(ink.Fill, null, new Rect(Page.X, HeadTop, NumberRight - Page.X, Page.Bottom - HeadTop));
            Left(dc, ink, StringTable.StringAt6(), 25, file.Y + file.Height / 2, ink.Text);
            SchemeDraw.Text(dc, ink, StringTable.StringAt194(), new Point((MarkLeft + Page.Right) / 2, file.Y + file.Height / 2), ink.Text, 10);

            // A rule under every row, then the number column's and the mark column's edges.
            for (double y = HeadTop + RowHeight; y < Page.Bottom - 0.5; y += RowHeight)
                dc.DrawLine(tabLine, new Point(Page.X, y), new Point(Page.Right, y));
            // The loop above drew rules at y 37, 54, 71, 88, 105 and 122, leaving a 14-high strip
            // under the last one. These two vertical lines run from the header row to the page
            // bottom.
            dc.DrawLine(tabLine, new Point(NumberRight, HeadTop), new Point(NumberRight, Page.Bottom));
            dc.DrawLine(tabLine, new Point(MarkLeft, HeadTop), new Point(MarkLeft, Page.Bottom));

            // A number for every full row that fits on the page.
            int number = 1;
            // y runs 37, 54, 71, 88, 105. At 122 the row would end at 139, beyond the 136.5
            // allowance, so numbers 1 to 5 appear, one per entry in Rows, centred 8.5 below each
            // row top.
            for (double y = HeadTop + RowHeight; y + RowHeight <= Page.Bottom + 0.5; y += RowHeight, number++)
                SchemeDraw.Text(dc, ink, number.ToString(CultureInfo.InvariantCulture),
                    new Point((Page.X + NumberRight) / 2, y + 8.5), ink.Of(SchemeRole.Body), 9);

            foreach (ExportSection row in Rows)
                Row(dc, ink, row, result);

            dc.DrawRectangle(null, ink.Outline(1.2), Page);
            for (int i = 0; i < Tabs.Length; i++) TabSign(dc, ink, i);

            if (ghosted)
            {
                dc.Pop();
                // A folded corner marks the shown result as out of date.
                StreamGeometry dog = new StreamGeometry();
                using (StreamGeometryContext ctx = dog.Open())
                {
                    ctx.BeginFigure(new Point(Page.Left, Page.Top), true, true);
                    ctx.LineTo(new Point(Page.Left + 14, Page.Top), true, false);
                    ctx.LineTo(new Point(Page.Left, Page.Top + 14), true, false);
                }
                dog.Freeze();
                dc.DrawGeometry(ink.Of(SchemeRole.Was), null, dog);
            }
        }

        private void Row(DrawingContext dc, SchemeInk ink, ExportSection row, ReportBookResult result)
        {
            Rect cell = LabelCell(row);
            double midY = cell.Y + cell.Height / 2;
            bool on = On(row);
            // Inactive rows draw their label in the muted body colour with a line through it, one
            // unit wider on each side, and get no mark.
            Rect label = Left(dc, ink, Label(row), cell.X + 5, midY, on ? ink.Text : ink.Of(SchemeRole.Body));
            if (!on)
            {
                dc.DrawLine(ink.Pen(SchemeRole.Body, 1), new Point(label.Left - 1, midY + 0.5), new Point(label.Right + 1, midY + 0.5));
                return;
            }

            Rect mark = MarkCell(row);
            Point at = new Point(mark.X + mark.Width / 2, midY);
            // A broken matrix shows its own text mark whatever the result holds.
            if (row == ExportSection.Matrix && MatrixBroken)
            {
                SchemeDraw.Text(dc, ink, StringTable.StringAt195(), at, ink.Of(SchemeRole.Was), 12);
                return;
            }
            // A null result counts as None. None and any status not listed get a thin muted tick,
            // while Good gets a heavier tick in the kept colour.
            switch (result?.Row(row) ?? CheckStatus.None)
            {
                case CheckStatus.Good: Tick(dc, ink.Pen(SchemeRole.Kept, 1.8), at); break;
                case CheckStatus.Warn: SchemeDraw.Text(dc, ink, StringTable.StringAt196(), at, ink.Of(SchemeRole.Was), 12); break;
                case CheckStatus.Bad: Cross(dc, ink.Pen(SchemeRole.Danger, 1.8), at); break;
                default: Tick(dc, ink.Pen(SchemeRole.Body, 1.4), at); break;
            }
        }

        private static void Tick(DrawingContext dc, Pen pen, Point c)
        {
            StreamGeometry hook = new StreamGeometry();
            using (StreamGeometryContext ctx = hook.Open())
            {
                // An open two-segment hook: from the left end down 3 to just left of centre, then
                // up to the right end 3.5 above centre.
                ctx.BeginFigure(new Point(c.X - 4, c.Y), false, false);
                ctx.LineTo(new Point(c.X - 1.2, c.Y + 3), true, true);
                ctx.LineTo(new Point(c.X + 4.5, c.Y - 3.5), true, true);
            }
            hook.Freeze();
            dc.DrawGeometry(null, pen, hook);
        }

        private static void Cross(DrawingContext dc, Pen pen, Point c)
        {
            dc.DrawLine(pen, new Point(c.X - 3.5, c.Y - 3.5), new Point(c.X + 3.5, c.Y + 3.5));
            dc.DrawLine(pen, new Point(c.X - 3.5, c.Y + 3.5), new Point(c.X + 3.5, c.Y - 3.5));
        }

        /// <summary>Each tab as wide as its name, the free width shared out between the gaps.</summary>
        private void LayTabs(SchemeInk ink)
        {
            double[] widths = new double[Tabs.Length];
            double total = 0;
            for (int i = 0; i < Tabs.Length; i++) { widths[i] = SchemeDraw.Measure(ink, Tabs[i], 10).Width; total += widths[i]; }
            // The free width is what remains after the three 2-unit spaces; it is split into one
            // gap per tab and clamped to 4..10. Text widths summing to 200 give (228 - 200 - 6) /
            // 4 = 5.5, and the tabs exactly fill 228. A sum of 160 gives 15.5, cut to 10. A sum of
            // 220 gives 0.5, raised to 4, and the tabs run to 242, past the page's right edge.
            double gap = Math.Max(4, Math.Min(10, (Page.Width - total - 2 * (Tabs.Length - 1)) / Tabs.Length));
            double x = Page.X;
            for (int i = 0; i < Tabs.Length; i++)
            {
                _tabs[i] = new Rect(x, Page.Bottom, widths[i] + gap, 15);
                x += widths[i] + gap + 2;
            }
        }

        private void TabSign(DrawingContext dc, SchemeInk ink, int i)
        {
            Rect tab = _tabs[i];
            Point c = new Point(tab.X + tab.Width / 2, tab.Y + tab.Height / 2 - 0.5);
            // The first tab is always drawn as the current one: card fill, outline, a 2-unit strip
            // along its bottom and text in the new colour.
            if (i == 0)
            {
                dc.DrawRectangle(ink.Card, ink.Outline(1), tab);
                dc.DrawRectangle(ink.Of(SchemeRole.New), null, new Rect(tab.X, tab.Bottom - 2, tab.Width, 2));
                SchemeDraw.Text(dc, ink, Tabs[i], c, ink.Of(SchemeRole.New), 10);
                return;
            }

            // Tab 1 is always on, tab 2 follows Matrix and tab 3 follows Families. Only tab 2 can
            // be broken, and only while Matrix is on.
            bool dependent = ShowsDependent(i);
            bool broken = i == 2 && Matrix && MatrixBroken;
            if (!dependent || broken)
            {
                // Dashed outline: the tab is off, or its matrix is broken.
                SchemeRole roleG = broken ? SchemeRole.Was : SchemeRole.Body;
                dc.DrawRectangle(null, ink.Pen(roleG, 1, SchemeDraw.GhostDash), tab);
                SchemeDraw.Text(dc, ink, Tabs[i], c, ink.Of(roleG), 10);
                return;
            }
            dc.DrawRectangle(ink.Fill, ink.Outline(1), tab);
            SchemeDraw.Text(dc, ink, Tabs[i], c, ink.Text, 10);
        }

        private bool ShowsDependent(int i)
        {
            switch (i)
            {
                case 1:
                    return true;
                case 2:
                    return Matrix;
                default:
                    return Families;
            }
        }

        /// <summary>
        /// A square with an arrow to its upper right, solid when the report opens, dashed and muted when not;
        /// when it opens, its caption stands beside it.
        /// </summary>
        private void OpenSign(DrawingContext dc, SchemeInk ink)
        {
            Pen pen = OpenReport
                ? ink.Pen(SchemeRole.New, 1.3)
                : ink.Pen(SchemeRole.Body, 1, SchemeDraw.GhostDash);
            // Open is (218, 7, 10, 10), so the square is 8 by 8 at (218, 9), and the arrow tip is
            // Open's top-right corner at (228, 7).
            Rect head = new Rect(Open.X, Open.Y + 2, 8, 8);
            dc.DrawRectangle(null, pen, head);
            Point eye = new Point(Open.Right, Open.Top);
            // A shaft runs from inside the square to the tip, then two 4-unit arms, left and down,
            // form the arrowhead.
            dc.DrawLine(pen, new Point(head.X + 3.5, head.Bottom - 3.5), eye);
            dc.DrawLine(pen, eye, new Point(eye.X - 4, eye.Y));
            dc.DrawLine(pen, eye, new Point(eye.X, eye.Y + 4));

            if (!OpenReport) return;
            Size text = SchemeDraw.Measure(ink, StringTable.StringAt197(), 10);
            // Centred so the caption's right edge sits 5 units left of the sign, at x 213, on the
            // band's middle line at y 12.
            SchemeDraw.Text(dc, ink, StringTable.StringAt197(),
                new Point(Open.X - 5 - text.Width / 2, Band.Y + Band.Height / 2),
                ink.Of(SchemeRole.New), 10);
        }

        /// <summary>
        /// Draws size-10 text starting at x and centred on y, and passes back the rect from
        /// SchemeDraw.Text, which Row uses to place the strike line.
        /// </summary>
        private static Rect Left(DrawingContext dc, SchemeInk ink, string text, double x, double y, Brush brush)
        {
            Size size = SchemeDraw.Measure(ink, text, 10);
            // Text draws from its middle, so shift it right by half its width to start at x.
            return SchemeDraw.Text(dc, ink, text, new Point(x + size.Width / 2, y), brush, 10);
        }
    }
}
