/*
 * Hosts the schedule export window and draws two small diagram controls for it. The window binds
 * to the view model, gives it a reference to itself and saves its settings when closing.
 * ScheduleFilesScheme pictures where the selected schedules go: a stack of schedule pages with a
 * count, then either one workbook holding a tab per schedule, or one file per schedule named
 * prefix + name + extension. ScheduleSheetScheme pictures a single exported table with its title
 * row, header formatting and merged cells, or plain delimited rows in CSV mode. Both draw at fixed
 * coordinates inside a 240 by 160 area.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AlraDex.Core.Themes;
using AlraDex.Core.Views;
using static global::ScheduleExport.ScheduleExportViewModel;
using Drawing = System.Drawing;

namespace AlraDex.ScheduleExport.Views
{
    public partial class ScheduleExportWindow : Window
    {
        public ScheduleExportWindow(global::ScheduleExport.ScheduleExportViewModel vm)
        {
            // Theme setup runs before InitializeComponent, so it comes before the XAML loads; the
            // title bar is themed later, in OnSourceInitialized, once the native window exists.
            ThemeManager.EnsureInitialized();
            InitializeComponent();
            DataContext = vm;
            vm.OwnerWindow = this;
            // If the icon cannot be built, the error is swallowed and the window keeps its default
            // icon.
            try { Icon = global::ScheduleExport.IconFactory.CreateIcon(32); } catch { }
            // The view model saves its settings each time the window raises Closing.
            Closing += (s, e) => vm.SaveSettings();
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            ThemeManager.TitleBar(this);
        }
    }

    public sealed class ScheduleFilesScheme : SchemeElement
    {
        /// <summary>
        /// Mode defaults to the Excel book layout. Normalize maps any other string when the control
        /// draws.
        /// </summary>
        public static readonly DependencyProperty ModeProperty = Register(nameof(Mode), ModeExcelBook, typeof(ScheduleFilesScheme));
        public static readonly DependencyProperty NamesProperty = Register<IList<string>>(nameof(Names), null, typeof(ScheduleFilesScheme));
        public static readonly DependencyProperty PrefixProperty = Register<string>(nameof(Prefix), null, typeof(ScheduleFilesScheme));
        public static readonly DependencyProperty BookNameProperty = Register<string>(nameof(BookName), null, typeof(ScheduleFilesScheme));

        public string Mode { get => (string)GetValue(ModeProperty); set => SetValue(ModeProperty, value); }
        public IList<string> Names { get => (IList<string>)GetValue(NamesProperty); set => SetValue(NamesProperty, value); }
        public string Prefix { get => (string)GetValue(PrefixProperty); set => SetValue(PrefixProperty, value); }
        public string BookName { get => (string)GetValue(BookNameProperty); set => SetValue(BookNameProperty, value); }

        public ScheduleFilesScheme() { Width = 240; Height = 160; }

        /// <summary>
        /// Matches the two other modes without regard to case. Null, unknown or book-mode strings
        /// all fall back to ModeExcelBook, so every helper below treats bad input as the
        /// single-workbook layout.
        /// </summary>
        public static string Normalize(string mode)
        {
            if (string.Equals(mode, ModeExcelSheets, StringComparison.OrdinalIgnoreCase))
                return ModeExcelSheets;
            if (string.Equals(mode, ModeCsvFiles, StringComparison.OrdinalIgnoreCase))
                return ModeCsvFiles;
            return ModeExcelBook;
        }

        public static string Heading(string mode)
        {
            switch (Normalize(mode))
            {
                case ModeExcelSheets: return "Excel листы";
                case ModeCsvFiles: return "CSV файлы";
                default: return "Excel книга";
            }
        }

        /// <summary>
        /// A null prefix or name counts as empty. Only CSV mode gets .csv and both Excel modes get
        /// .xlsx; for example, prefix "S_" with name "Doors" in sheets mode gives S_Doors.xlsx.
        /// </summary>
        public static string FileOf(string mode, string prefix, string name) =>
            (prefix ?? string.Empty) + (name ?? string.Empty) + (Normalize(mode) == ModeCsvFiles ? ".csv" : ".xlsx");

        public static string More(string mode, int n)
        {
            switch (Normalize(mode))
            {
                case ModeExcelSheets: return "ещё " + n + " " + Plural(n, "лист", "листа", "листов");
                case ModeCsvFiles: return "ещё " + n + " " + Plural(n, "файл", "файла", "файлов");
                default: return "ещё " + n + " " + Plural(n, "спецификация", "спецификации", "спецификаций");
            }
        }

        /// <summary>
        /// Noun agreement: a remainder of 11 to 14 modulo 100 takes the many form first; after
        /// that, an ending of 1 takes one and an ending of 2 to 4 takes few. So 21 gives one, 23
        /// gives few, and 12, 111 and 25 give many. A negative n leaves a negative remainder and
        /// always gives many.
        /// </summary>
        public static string Plural(int n, string one, string few, string many)
        {
            if (n % 100 >= 11 && n % 100 <= 14)
                return many;
            if (n % 10 == 1)
                return one;
            if (n % 10 >= 2 && n % 10 <= 4)
                return few;
            return many;
        }

        /// <summary>
        /// Layout constants in control coordinates. Stack is the page stack, From is the arrow
        /// start at the middle of its right edge (56 + 4, 52 + 17), and only Shown rows are drawn
        /// before the rest are summed up.
        /// </summary>
        public static readonly Rect Stack = new Rect(12, 52, 44, 34);
        public static readonly Point From = new Point(60, 69);
        public const int Shown = 3;
        public const double Font = 9.5;

        /// <summary>
        /// Row i of the target column. Rows are 26 apart, so rows 0 to 2 start at y 48, 74 and 100,
        /// and the third ends at 120, just above the overflow text at y 126.
        /// </summary>
        public static Rect Target(int i) => new Rect(84, 48 + i * 26, 152, 20);

        public const double MoreY = 133;

        /// <summary>
        /// The workbook frame starts at y 22 and reaches just past the last row, or past MoreY when
        /// there is an overflow line. With 3 rows and no overflow the bottom is 120 + 4 = 124,
        /// giving height 102; with overflow it is 133 + 9 = 142, giving height 120. rows must be at
        /// least 1, which Draw ensures by returning early on an empty list.
        /// </summary>
        public static Rect BookFrame(int rows, bool more) => new Rect(80, 22,
            158, (more ? MoreY + 9 : Target(rows - 1).Bottom + 4) - 22);

        protected override void Draw(DrawingContext dc, SchemeInk ink)
        {
            // Blank names show as the calculated placeholder and the rest are trimmed; a null or
            // empty list draws nothing at all.
            var names = (Names ?? Array.Empty<string>()).Select(a =>
                string.IsNullOrWhiteSpace(a) ? AlraDex.ScheduleExport.I18n.CalculatedPlaceholder : a.Trim()).ToList();
            if (names.Count == 0) return;
            var mode = Normalize(Mode);
            // With 5 names, rows = 3 and more = 2: three rows are drawn and the overflow line
            // carries the count 2.
            var rows = Math.Min(Shown, names.Count);
            var more = names.Count - rows;
            var dim = ink.Of(SchemeRole.Hint);

            Left(dc, ink, AlraDex.ScheduleExport.I18n.Revit, new Rect(4, 4, 70, 14), dim);
            Left(dc, ink, Heading(mode), new Rect(Target(0).X, 4, Target(0).Width, 14), dim);

            // Pages are drawn back to front, from i = 2 down to i = 0, each shifted 6 down and to
            // the right, so the front page at the Stack origin overlaps the others. There is one
            // page per drawn row, up to three.
            for (var i = Math.Min(Shown, names.Count) - 1; i >= 0; i--)
            {
                var page = new Rect(Stack.X + i * 6, Stack.Y + i * 6, 32, 22);
                dc.DrawRoundedRectangle(ink.Card, ink.Outline(1), page, 2, 2);
                Table(dc, ink, new Rect(page.X + 5, page.Y + 4, page.Width - 10, page.Height - 8));
            }
            var cx = Stack.X + Stack.Width / 2;
            SchemeDraw.Text(dc, ink, names.Count.ToString(), new Point(cx, Stack.Bottom + 12), ink.Text, 12);
            var unit = Plural(names.Count, AlraDex.ScheduleExport.I18n.ScheduleOne, AlraDex.ScheduleExport.I18n.ScheduleFew, AlraDex.ScheduleExport.I18n.ScheduleMany);
            var halfUnit = SchemeDraw.Measure(ink, unit, Font).Width / 2;
            // The unit word is centred under the stack, but its centre moves right when half its
            // width exceeds cx, so a long word keeps a margin of 2 from the left edge.
            SchemeDraw.Text(dc, ink, unit, new Point(Math.Max(cx, halfUnit + 2), Stack.Bottom + 26), ink.Text, Font);

            // In book mode a single arrow leads to one framed workbook with its name at the top
            // and a rule at y + 21 beneath it; the rows below become sheet tabs.
            if (mode == ModeExcelBook)
            {
                var frame = BookFrame(rows, more > 0);
                SchemeDraw.Arrow(dc, ink, From, new Point(frame.X - 2, From.Y), SchemeRole.New);
                dc.DrawRoundedRectangle(ink.Card, ink.Pen(SchemeRole.New, 1.5), frame, 4, 4);
                SchemeDraw.File(dc, ink, new Rect(frame.X + 5, frame.Y + 4, 11, 14), SchemeRole.New);
                // A blank BookName shows the new-book placeholder instead of an empty file name.
                var book = string.IsNullOrWhiteSpace(BookName) ? AlraDex.ScheduleExport.I18n.NewBook : BookName.Trim();
                FileName(dc, ink, string.Empty, book, ".xlsx", new Rect(frame.X + 20, frame.Y + 4, frame.Width - 24, 14));
                dc.DrawLine(ink.Pen(SchemeRole.Text, 1), new Point(frame.X + 4, frame.Y + 21), new Point(frame.Right - 4, frame.Y + 21));
            }

            for (var i = 0; i < rows; i++)
            {
                var row = Target(i);
                // In book mode each row is a tab plus a sheet name, and only the first tab is
                // filled as active. The other modes draw one arrow and one file icon per row.
                if (mode == ModeExcelBook)
                {
                    Tab(dc, ink, new Rect(row.X + 2, row.Y + 4, 14, 12), i == 0);
                    Left(dc, ink, names[i], new Rect(row.X + 20, row.Y, row.Width - 22, row.Height), ink.Text);
                    continue;
                }
                SchemeDraw.Arrow(dc, ink, From, new Point(row.X - 2, row.Y + row.Height / 2), SchemeRole.New);
                SchemeDraw.File(dc, ink, new Rect(row.X + 1, row.Y + 1, 14, 18), SchemeRole.New);
                // Sheets mode gives each file .xlsx and CSV mode gives .csv, matching FileOf.
                FileName(dc, ink, Prefix ?? string.Empty, names[i], mode == ModeExcelSheets ? ".xlsx" : ".csv", new Rect(row.X + 19, row.Y, row.Width - 19, row.Height));
            }
            // The overflow text lines up with the row text: 20 past the row start after a tab, 19
            // after a file icon.
            if (more > 0)
                Left(dc, ink, More(mode, more), new Rect(Target(0).X + (mode == ModeExcelBook ? 20 : 19), 126, 120, 14), dim);
        }

        private static void Table(DrawingContext dc, SchemeInk ink, Rect r)
        {
            var pen = ink.Outline(1);
            dc.DrawRectangle(null, pen, r);
            dc.DrawRectangle(ink.Of(SchemeRole.New), null, new Rect(r.X, r.Y, r.Width, 3));
            dc.DrawLine(pen, new Point(r.X, r.Y + 7.5), new Point(r.Right, r.Y + 7.5));
            dc.DrawLine(pen, new Point(r.X + r.Width / 2, r.Y + 3), new Point(r.X + r.Width / 2, r.Bottom));
        }

        private static void Tab(DrawingContext dc, SchemeInk ink, Rect r, bool active)
        {
            var g = new StreamGeometry();
            using (var c = g.Open())
            {
                c.BeginFigure(new Point(r.X, r.Y), true, true);
                c.LineTo(new Point(r.Right, r.Y), true, true);
                c.LineTo(new Point(r.Right - 3, r.Bottom), true, true);
                c.LineTo(new Point(r.X + 3, r.Bottom), true, true);
            }
            g.Freeze();
            dc.DrawGeometry(active ? ink.Of(SchemeRole.New) : ink.Card, ink.Pen(SchemeRole.New, 1), g);
        }

        /// <summary>
        /// Shares the box among three parts. The prefix gets at most half the width and the
        /// extension is never shortened. The name gets the remainder, but at least 12, so a long
        /// prefix or extension can push the name past the box. Each part starts where the previous
        /// one ended.
        /// </summary>
        private static void FileName(DrawingContext dc, SchemeInk ink, string prefix, string name, string extension, Rect box)
        {
            var left = box.Width;
            var shownPrefix = Fit(ink, prefix, left * 0.5);
            left -= TextWidth(ink, shownPrefix) + TextWidth(ink, extension);
            var shownName = Fit(ink, name, Math.Max(12, left));
            var x = box.X;
            x = Run(dc, ink, shownPrefix, x, box, ink.Of(SchemeRole.New));
            x = Run(dc, ink, shownName, x, box, ink.Text);
            Run(dc, ink, extension, x, box, ink.Of(SchemeRole.Hint));
        }

        /// <summary>
        /// Draws the text at the midpoint of its measured span starting at x and returns the x
        /// where the next run starts. Empty text draws nothing and leaves x unchanged.
        /// </summary>
        private static double Run(DrawingContext dc, SchemeInk ink, string text, double x, Rect box, Brush brush)
        {
            if (string.IsNullOrEmpty(text)) return x;
            var width = TextWidth(ink, text);
            SchemeDraw.Text(dc, ink, text, new Point(x + width / 2, box.Y + box.Height / 2), brush, Font);
            return x + width;
        }

        private static void Left(DrawingContext dc, SchemeInk ink, string text, Rect box, Brush brush) =>
            Run(dc, ink, Fit(ink, text, box.Width), box.X, box, brush);

        private static double TextWidth(SchemeInk ink, string text) => SchemeDraw.Measure(ink, text, Font).Width;

        /// <summary>
        /// Returns the text unchanged if it fits. Otherwise it drops trailing characters one at a
        /// time, trimming trailing spaces, until the shortened text plus three dots fits, and falls
        /// back to three dots alone. Null text gives an empty string.
        /// </summary>
        private static string Fit(SchemeInk ink, string text, double width)
        {
            if (string.IsNullOrEmpty(text) || TextWidth(ink, text) <= width) return text ?? string.Empty;
            for (var i = text.Length - 1; i > 0; i--)
            {
                var shown = text.Substring(0, i).TrimEnd() + "...";
                if (TextWidth(ink, shown) <= width) return shown;
            }
            return "...";
        }
    }

    public sealed class ScheduleSheetScheme : SchemeElement
    {
        public static readonly DependencyProperty TitleProperty = Register(nameof(Title), true, typeof(ScheduleSheetScheme));
        public static readonly DependencyProperty FormattingProperty = Register(nameof(Formatting), true, typeof(ScheduleSheetScheme));
        public static readonly DependencyProperty CsvProperty = Register(nameof(Csv), false, typeof(ScheduleSheetScheme));

        public bool Title { get => (bool)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
        public bool Formatting { get => (bool)GetValue(FormattingProperty); set => SetValue(FormattingProperty, value); }
        public bool Csv { get => (bool)GetValue(CsvProperty); set => SetValue(CsvProperty, value); }

        public ScheduleSheetScheme() { Width = 240; Height = 160; }

        private const double Left = 11.5;
        private const double Top = 12;
        private const double RowHeight = 22;
        /// <summary>
        /// The five column widths add up to 217, the same width the title row spells out; the table
        /// below it is five rows of 22.
        /// </summary>
        private static readonly double[] Columns = { 53, 34, 34, 43, 53 };
        public static readonly Rect TitleRow = new Rect(Left, Top, 50 + 34 + 34 + 43 + 56, RowHeight);
        public static readonly Rect Table = new Rect(Left, Top + RowHeight, TitleRow.Width, RowHeight * 5);

        protected override void Draw(DrawingContext dc, SchemeInk ink)
        {
            var csv = Csv;
            // The formatted look applies only when Formatting is on and CSV is off.
            var look = Formatting && !csv;
            var brush = ink.Of(SchemeRole.New);
            // The caption is a 68 by 3 bar centred in the title row. In CSV mode the same bar is
            // drawn left-aligned at x + 4 with no frame.
            var caption = new Rect(TitleRow.X + TitleRow.Width / 2 - 34, TitleRow.Y + 11 - 1.5, 68, 3);
            if (Title)
            {
                if (!csv) dc.DrawRectangle(null, ink.Pen(SchemeRole.New, 1.5), Inner(TitleRow));
                dc.DrawRectangle(ink.Text, null, csv ? new Rect(TitleRow.X + 4, caption.Y, 68, 3) : caption);
            }
            else
            {
                // Without a title, the row and the caption appear only as dashed outlines.
                dc.DrawRectangle(null, ink.Pen(SchemeRole.Hint, 1, SchemeDraw.GhostDash), Inner(TitleRow));
                dc.DrawRectangle(null, ink.Pen(SchemeRole.Hint, 0.8, SchemeDraw.GhostDash), caption);
            }

            for (var row = 0; row < 5; row++)
            {
                var y = Top + RowHeight * (row + 1);
                var top = row == 0;
                // With formatting, the header row gets a background fill and thicker text bars (3
                // instead of 1.5).
                if (top && look)
                    dc.DrawRectangle(ink.Fill, null, new Rect(Left, y, Table.Width, RowHeight));

                var x = Left;
                for (var col = 0; col < Columns.Length; col++)
                {
                    var w = Columns[col];
                    // Row 1 merges the first three columns into one cell 121 wide (53 + 34 + 34).
                    // Columns 1 and 2 are skipped there, and x moves past them when column 0 is
                    // drawn.
                    var merged = row == 1 && col < 3;
                    if (merged && col > 0) continue;
                    var span = merged ? Columns[0] + Columns[1] + Columns[2] : w;
                    var cy = y + RowHeight / 2;
                    var l = top && look ? 3.0 : 1.5;
                    // The bar length stands for text: 40 in the merged cell, 60% of the span in
                    // the header, and otherwise 35%, 45% or 55% by (row + col) mod 3. For example,
                    // row 2, column 0 gives 0.55 × 53 ≈ 29.
                    var mergedText = merged ? 40.0 : (top ? span * 0.6 : span * (0.35 + 0.10 * ((row + col) % 3)));
                    // Body cells of the last column are right-aligned with bars cut to 60% length;
                    // CSV keeps every bar left-aligned.
                    var tx = col == Columns.Length - 1 && !top && !csv ? x + span - 5 - mergedText * 0.6 : x + 5;
                    if (col == Columns.Length - 1 && !top) mergedText *= 0.6;
                    if (csv) tx = x + 5;

                    dc.DrawRectangle(brush, null, new Rect(tx, cy - l / 2, mergedText, l));
                    // CSV draws short separator ticks after every field except the last, including
                    // the inner boundaries of the merged span, since CSV has no merged cells. The
                    // other modes draw cell borders, solid when formatted and faint dashed
                    // otherwise.
                    if (csv && col < Columns.Length - 1)
                    {
                        var sep = ink.Pen(SchemeRole.New, 1);
                        dc.DrawLine(sep, new Point(x + span - 2, cy - 4), new Point(x + span - 2, cy + 4));
                        if (merged)
                        {
                            dc.DrawLine(sep, new Point(x + Columns[0] - 2, cy - 4), new Point(x + Columns[0] - 2, cy + 4));
                            dc.DrawLine(sep, new Point(x + Columns[0] + Columns[1] - 2, cy - 4), new Point(x + Columns[0] + Columns[1] - 2, cy + 4));
                        }
                    }
                    else if (!csv)
                    {
                        var cell = new Rect(x, y, span, RowHeight);
                        var pen = look ? ink.Pen(SchemeRole.Text, 1) : ink.Pen(SchemeRole.Hint, 0.7, 1, 2);
                        dc.DrawRectangle(null, pen, cell);
                    }
                    x += merged ? span : w;
                }
            }
        }

        /// <summary>
        /// Shrinks the rectangle by 0.75 on each side so a stroke 1.5 wide stays inside the
        /// original bounds; Rect is a struct, so the caller's value is unchanged.
        /// </summary>
        private static Rect Inner(Rect r) { r.Inflate(-0.75, -0.75); return r; }
    }
}
