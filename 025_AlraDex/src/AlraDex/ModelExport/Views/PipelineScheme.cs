/*
 * Draws a fixed 240 by 160 diagram of a model export from its dependency properties: a stack of
 * model pages on the left, an arrow through a cleanup funnel, an optional report sheet, and a
 * column of folder frames on the right that lists the files each selected format writes. Draw runs
 * four painters in order. DrawFolder rebuilds the folder groups with Layout on every pass, picks a
 * squeeze level that lets the column fit, and records each icon and text rectangle it draws in
 * _boxes. Squeeze, Boxes and Overlaps expose the results of the last pass after a render. Formats
 * fixes the order Revit, Navisworks, IFC used by both FileLabels and Layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using App;
using App.Strings;
using AlraDex.Core.Views;

namespace AlraDex.ModelExport.Views
{
    /// <summary>
    /// Diagram of an export run: the source models, the optional cleanup, the report and the output folder
    /// tree with the files each selected format produces.
    /// </summary>
    public sealed class PipelineScheme : SchemeElement
    {
        /// <summary>
        /// Font sizes passed to SchemeDraw.Text: Label for main text such as counts and the picked
        /// folder's title, Small for captions and tree rows.
        /// </summary>
        public const double Label = 10, Small = 9;

        /// <summary>
        /// Each property is registered under a name from the string table with a default; the bools
        /// default to false except the three subfolder flags further down, which default to true.
        /// </summary>
        public static readonly DependencyProperty RvtProperty = Register<bool>(StringTable.StringAt166(), false, typeof(PipelineScheme));
        public static readonly DependencyProperty NwcProperty = Register<bool>(StringTable.StringAt167(), false, typeof(PipelineScheme));
        public static readonly DependencyProperty IfcProperty = Register<bool>(StringTable.StringAt168(), false, typeof(PipelineScheme));
        public static readonly DependencyProperty CleanupProperty = Register<bool>(StringTable.StringAt169(), false, typeof(PipelineScheme));
        public static readonly DependencyProperty ReportOnProperty = Register<bool>(StringTable.StringAt170(), false, typeof(PipelineScheme));
        /// <summary>
        /// Number of checked models; it sets the page count, the count caption, the file base name
        /// and the extra count rows, and values below one are treated as none.
        /// </summary>
        public static readonly DependencyProperty CheckedProperty = Register<int>(StringTable.StringAt171(), 0, typeof(PipelineScheme));
        public static readonly DependencyProperty ModelNameProperty = Register<string>(StringTable.StringAt172(), null, typeof(PipelineScheme));
        public static readonly DependencyProperty ServerProperty = Register<bool>(StringTable.StringAt173(), false, typeof(PipelineScheme));
        public static readonly DependencyProperty FolderProperty = Register<string>(StringTable.StringAt174(), null, typeof(PipelineScheme));
        public static readonly DependencyProperty ArmedProperty = Register<bool>(StringTable.StringAt175(), false, typeof(PipelineScheme));
        public static readonly DependencyProperty ForeignProperty = Register<bool>(StringTable.StringAt176(), false, typeof(PipelineScheme));
        public static readonly DependencyProperty RvtSubProperty = Register<bool>(StringTable.StringAt177(), true, typeof(PipelineScheme));
        public static readonly DependencyProperty NwcSubProperty = Register<bool>(StringTable.StringAt178(), true, typeof(PipelineScheme));
        public static readonly DependencyProperty IfcSubProperty = Register<bool>(StringTable.StringAt179(), true, typeof(PipelineScheme));
        public static readonly DependencyProperty RvtOwnProperty = Register<string>(StringTable.StringAt180(), null, typeof(PipelineScheme));
        public static readonly DependencyProperty NwcOwnProperty = Register<string>(StringTable.StringAt181(), null, typeof(PipelineScheme));
        public static readonly DependencyProperty IfcOwnProperty = Register<string>(StringTable.StringAt182(), null, typeof(PipelineScheme));

        /// <summary>
        /// Regions of the diagram in its 240 by 160 coordinate space; the folder column takes its X
        /// and width from OutFolder.
        /// </summary>
        public static readonly Rect Models = new Rect(2, 2, 54, 96);
        public static readonly Rect Funnel = new Rect(74, 18, 26, 26);
        public static readonly Rect Report = new Rect(60, 100, 58, 56);
        public static readonly Rect OutFolder = new Rect(122, 18, 116, 138);

        /// <summary>
        /// Y of the main arrow that runs from the model pages into the folder column.
        /// </summary>
        private const double FlowY = 44;
        /// <summary>
        /// Folder column spacing: top of the first frame, height of a frame's title band, height of
        /// one tree row, gap between frames and indent per path level.
        /// </summary>
        private const double GroupTop = 18, Header = 17, RowStep = 14, GroupGap = 5, Indent = 10;
        /// <summary>
        /// X where titles and tree rows start; InnerRight is the right limit that Left fits text
        /// to.
        /// </summary>
        private const double Inner = 128;
        private const double InnerRight = 234;

        /// <summary>
        /// Rectangles of every icon and text in the folder column, cleared and refilled by each
        /// DrawFolder; the other painters add nothing, so Overlaps checks only that column.
        /// </summary>
        private readonly List<Rect> _boxes = new List<Rect>();

        /// <summary>
        /// The size matches the hard-coded coordinates used by every painter.
        /// </summary>
        public PipelineScheme() { Width = 240; Height = 160; }

        /// <summary>
        /// When true the first frame grows by 34 units to hold two hint lines instead of files.
        /// </summary>
        public bool NoFormats => !ExportRevit && !ExportNavisworks && !ExportIfc;

        public bool ExportRevit
        {
            get { return (bool)GetValue(RvtProperty); }
            set { SetValue(RvtProperty, value); }
        }

        public bool ExportNavisworks
        {
            get { return (bool)GetValue(NwcProperty); }
            set { SetValue(NwcProperty, value); }
        }

        public bool ExportIfc
        {
            get { return (bool)GetValue(IfcProperty); }
            set { SetValue(IfcProperty, value); }
        }

        public bool Cleanup
        {
            get { return (bool)GetValue(CleanupProperty); }
            set { SetValue(CleanupProperty, value); }
        }

        public bool ReportOn
        {
            get { return (bool)GetValue(ReportOnProperty); }
            set { SetValue(ReportOnProperty, value); }
        }

        public int Checked
        {
            get { return (int)GetValue(CheckedProperty); }
            set { SetValue(CheckedProperty, value); }
        }

        public string ModelName
        {
            get { return (string)GetValue(ModelNameProperty); }
            set { SetValue(ModelNameProperty, value); }
        }

        public bool Server
        {
            get { return (bool)GetValue(ServerProperty); }
            set { SetValue(ServerProperty, value); }
        }

        public string Folder
        {
            get { return (string)GetValue(FolderProperty); }
            set { SetValue(FolderProperty, value); }
        }

        public bool Armed
        {
            get { return (bool)GetValue(ArmedProperty); }
            set { SetValue(ArmedProperty, value); }
        }

        public bool Foreign
        {
            get { return (bool)GetValue(ForeignProperty); }
            set { SetValue(ForeignProperty, value); }
        }

        /// <summary>
        /// Whether a format's files go into a subfolder named after its format label; see SubOf and
        /// Layout.
        /// </summary>
        public bool RvtSub
        {
            get { return (bool)GetValue(RvtSubProperty); }
            set { SetValue(RvtSubProperty, value); }
        }

        public bool NavisworksNested
        {
            get { return (bool)GetValue(NwcSubProperty); }
            set { SetValue(NwcSubProperty, value); }
        }

        public bool IfcSub
        {
            get { return (bool)GetValue(IfcSubProperty); }
            set { SetValue(IfcSubProperty, value); }
        }

        /// <summary>
        /// A separate folder for one format; blank means the format writes to the picked folder.
        /// </summary>
        public string RevitOwnFolder
        {
            get { return (string)GetValue(RvtOwnProperty); }
            set { SetValue(RvtOwnProperty, value); }
        }

        public string NavisworksOwnFolder
        {
            get { return (string)GetValue(NwcOwnProperty); }
            set { SetValue(NwcOwnProperty, value); }
        }

        public string IfcOwnFolder
        {
            get { return (string)GetValue(IfcOwnProperty); }
            set { SetValue(IfcOwnProperty, value); }
        }

        /// <summary>The last segment of a path; null if the path is empty.</summary>
        public static string FolderName(string path)
        {
            // Surrounding spaces and trailing separators are dropped first, so " C:\Exports\Site\
            // " becomes "C:\Exports\Site" and yields "Site".
            string trimmed = (path ?? string.Empty).Trim().TrimEnd('\\', '/');
            if (trimmed.Length == 0) return null;
            int i = trimmed.LastIndexOfAny(new[] { '\\', '/' });
            // Without a separator the whole trimmed text is the name, so "Exports" returns
            // "Exports".
            return i < 0 || i == trimmed.Length - 1 ? trimmed : trimmed.Substring(i + 1);
        }

        /// <summary>A count followed by its noun in one of three forms; 11 to 14 take the same form as 0 and 5 to 9.</summary>
        public static string CountText(int n)
        {
            // Negative counts are shown as zero.
            n = Math.Max(0, n);
            // Traced: 21 gives deci 21 and unit 1, taking the StringAt140 form; 23 takes
            // StringAt139; 12 and 111 fall in 11 to 14 and take StringAt138.
            int deci = n % 100, unit = n % 10;
            string noun = deci >= 11 && deci <= 14 ? StringTable.StringAt138()
                : unit == 1 ? StringTable.StringAt140()
                : unit >= 2 && unit <= 4 ? StringTable.StringAt139()
                : StringTable.StringAt138();
            return n + StringTable.StringAt141() + noun;
        }

        /// <summary>The file names of the selected formats, in a fixed order.</summary>
        public IList<string> FileLabels()
        {
            // One name per selected format, in the order Formats yields them.
            var list = new List<string>();
            foreach (var f in Formats())
                list.Add(FileName(f));
            return list;
        }

        /// <summary>
        /// Lazy iterator that re-reads the three properties on each enumeration, always yielding in
        /// the order Rvt, Nwc, Ifc.
        /// </summary>
        private IEnumerable<SourceFormat> Formats()
        {
            if (ExportRevit) yield return SourceFormat.Rvt;
            if (ExportNavisworks) yield return SourceFormat.Nwc;
            if (ExportIfc) yield return SourceFormat.Ifc;
        }

        private string Base
        {
            get
            {
                // The trimmed model name is used only when at least one model is checked and the
                // name is not blank; otherwise a placeholder from the string table stands in.
                return Checked > 0 && !string.IsNullOrWhiteSpace(ModelName) ? ModelName.Trim() : StringTable.StringAt142();
            }
        }

        private string FileName(SourceFormat f)
        {
            // Base name, a joining string, then the format label from IconPainter in lower case.
            return Base + StringTable.StringAt143() + IconPainter.GetFormatLabel(f).ToLowerInvariant();
        }

        private bool SubOf(SourceFormat f)
        {
            // Ifc and any other format value both read IfcSub.
            switch (f)
            {
                case SourceFormat.Nwc: return NavisworksNested;
                case SourceFormat.Rvt: return RvtSub;
                default: return IfcSub;
            }
        }

        private string OwnOf(SourceFormat f)
        {
            // Picks the per-format folder setting.
            string own = f == SourceFormat.Nwc ? NavisworksOwnFolder : f == SourceFormat.Rvt ? RevitOwnFolder : IfcOwnFolder;
            // Blank maps to null, meaning no own folder; otherwise trailing separators are cut so
            // that Layout compares "D:\Out\" and "D:\Out" as equal to the root.
            return string.IsNullOrWhiteSpace(own) ? null : own.Trim().TrimEnd('\\', '/');
        }

        protected override void Draw(DrawingContext dc, SchemeInk ink)
        {
            // Order is paint order, so later parts cover earlier ones; DrawFolder runs last and is
            // the only painter that fills _boxes.
            DrawModels(dc, ink);
            DrawCleanup(dc, ink);
            DrawReport(dc, ink);
            DrawFolder(dc, ink);
        }

        private void DrawModels(DrawingContext dc, SchemeInk ink)
        {
            SchemeDraw.Text(dc, ink, StringTable.StringAt144(), new Point(30, 9), ink.Of(SchemeRole.Muted), Small);
            // At most three pages are drawn however many models are checked, and none when the
            // count is zero or negative.
            int pages = Math.Max(0, Math.Min(3, Checked));
            Rect top;
            // With no models a single dashed, unfilled page is drawn in the middle instead of a
            // stack.
            if (pages == 0)
            {
                top = new Rect(17, 22, 26, 34);
                Page(dc, ink, top, false);
            }
            else
            {
                top = Rect.Empty;
                for (int i = 0; i < pages; i++)
                {
                    // Each page sits 4 right and 4 up from the one before, so three pages land at
                    // (13,30), (17,26) and (21,22), and top ends as the frontmost page.
                    top = new Rect(13 + i * 4, 30 - i * 4, 26, 34);
                    Page(dc, ink, top, true);
                }
                // The two stripes go on the frontmost page only.
                if (Server)
                {
                    Brush stripe = ink.Of(SchemeRole.New);
                    dc.DrawRectangle(stripe, null, new Rect(top.X + 5, top.Y + 15, top.Width - 11, 4));
                    dc.DrawRectangle(stripe, null, new Rect(top.X + 5, top.Y + 22, top.Width - 11, 4));
                }
            }
            // A circle at (50,22) with two strokes from its centre; Armed wins the colour over
            // Foreign when both are set.
            if (Armed || Foreign)
            {
                Pen pen = ink.Pen(Armed ? SchemeRole.New : SchemeRole.Hint, 1.4);
                var center = new Point(50, 22);
                dc.DrawEllipse(ink.Card, pen, center, 6, 6);
                dc.DrawLine(pen, center, new Point(center.X, center.Y - 4));
                dc.DrawLine(pen, center, new Point(center.X + 3, center.Y + 1));
            }
            // Without models only a hint caption is drawn and the count lines are skipped.
            if (Checked <= 0)
            {
                SchemeDraw.Text(dc, ink, StringTable.StringAt145(), new Point(30, 70), ink.Of(SchemeRole.Hint), Small);
                return;
            }
            SchemeDraw.Text(dc, ink, CountText(Checked), new Point(30, 70), ink.Text, Label);
            // The second caption takes one form for exactly one model and another for any larger
            // count.
            SchemeDraw.Text(dc, ink, Checked == 1 ? StringTable.StringAt147() : StringTable.StringAt146(), new Point(30, 84), ink.Of(SchemeRole.Hint), Small);
        }

        private static void Page(DrawingContext dc, SchemeInk ink, Rect r, bool solid)
        {
            var outline = new StreamGeometry();
            using (StreamGeometryContext g = outline.Open())
            {
                // The outline runs clockwise with the top-right corner cut 7 units; it is filled
                // only for a solid page.
                g.BeginFigure(r.TopLeft, solid, true);
                g.LineTo(new Point(r.Right - 7, r.Top), true, false);
                g.LineTo(new Point(r.Right, r.Top + 7), true, false);
                g.LineTo(r.BottomRight, true, false);
                g.LineTo(r.BottomLeft, true, false);
            }
            outline.Freeze();
            // Solid pages get a filled body and a plain outline; the ghost page is dashed and
            // unfilled.
            Pen pen = solid ? ink.Outline(1.5) : ink.Pen(SchemeRole.Hint, 1.2, SchemeDraw.GhostDash);
            dc.DrawGeometry(solid ? ink.Fill : null, pen, outline);
            // These two lines draw the folded corner inside the cut.
            dc.DrawLine(pen, new Point(r.Right - 7, r.Top), new Point(r.Right - 7, r.Top + 7));
            dc.DrawLine(pen, new Point(r.Right - 7, r.Top + 7), new Point(r.Right, r.Top + 7));
        }

        private void DrawCleanup(DrawingContext dc, SchemeInk ink)
        {
            // The flow arrow is drawn whether or not cleanup is on.
            SchemeDraw.Arrow(dc, ink, new Point(58, FlowY), new Point(120, FlowY), SchemeRole.New);
            bool on = Cleanup;
            // Off means a thin dashed muted outline with no fill; on means a heavier pen and a
            // card fill.
            Pen pen = on ? ink.Pen(SchemeRole.New, 1.5) : ink.Pen(SchemeRole.Muted, 1, SchemeDraw.GhostDash);
            var funnel = new StreamGeometry();
            using (StreamGeometryContext g = funnel.Open())
            {
                // Funnel outline: a wide top edge at y 26 narrowing to a spout from x 85 to 89
                // that ends at y 41.
                g.BeginFigure(new Point(78, 26), true, true);
                g.LineTo(new Point(96, 26), true, false);
                g.LineTo(new Point(89, 35), true, false);
                g.LineTo(new Point(89, 41), true, false);
                g.LineTo(new Point(85, 41), true, false);
                g.LineTo(new Point(85, 35), true, false);
            }
            funnel.Freeze();
            dc.DrawGeometry(on ? ink.Card : null, pen, funnel);
            if (on)
                dc.DrawLine(ink.Pen(SchemeRole.Danger, 2), new Point(80, 21), new Point(94, 21));
            Brush brush = on ? ink.Text : ink.Of(SchemeRole.Muted);
            // Both caption lines switch text with the cleanup state, and the brush is muted when
            // off.
            SchemeDraw.Text(dc, ink, on ? StringTable.StringAt149() : StringTable.StringAt148(), new Point(88, 56), brush, Small);
            SchemeDraw.Text(dc, ink, on ? StringTable.StringAt151() : StringTable.StringAt150(), new Point(88, 68), brush, Small);
        }

        private void DrawReport(DrawingContext dc, SchemeInk ink)
        {
            // Nothing, not even the arrow, is drawn when the report is off.
            if (!ReportOn) return;
            // The arrow runs down from under the cleanup captions to the sheet.
            SchemeDraw.Arrow(dc, ink, new Point(88, 78), new Point(88, 102), SchemeRole.New);
            var sheet = new Rect(79, 106, 18, 22);
            dc.DrawRectangle(ink.AccentLight, ink.Pen(SchemeRole.New, 1.5), sheet);
            Pen grid = ink.Pen(SchemeRole.New, 1);
            // Two horizontal lines and one vertical line give the sheet a grid.
            dc.DrawLine(grid, new Point(sheet.X, sheet.Y + 7), new Point(sheet.Right, sheet.Y + 7));
            dc.DrawLine(grid, new Point(sheet.X, sheet.Y + 14), new Point(sheet.Right, sheet.Y + 14));
            dc.DrawLine(grid, new Point(sheet.X + 7, sheet.Y), new Point(sheet.X + 7, sheet.Bottom));
            SchemeDraw.Text(dc, ink, StringTable.StringAt152(), new Point(88, 140), ink.Text, Small);
        }

        /// <summary>The folder groups to draw: the picked folder first, then each separate folder a format writes to.</summary>
        public IList<FolderGroup> Layout()
        {
            // The root is normalised the same way as OwnOf, so the equality and prefix checks
            // below compare like with like.
            string root = (Folder ?? string.Empty).Trim().TrimEnd('\\', '/');
            // With no folder picked the main group is marked Missing and its title is null.
            var main = new FolderGroup { Title = FolderName(root), Missing = root.Length == 0 };
            var groups = new List<FolderGroup> { main };
            // Separate folders are keyed case-insensitively, so two formats whose own folders
            // differ only in case share one group.
            var others = new Dictionary<string, FolderGroup>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in Formats())
            {
                var file = new FileEntry { Format = f };
                string own = OwnOf(f);
                FolderGroup group = main;
                // An own folder equal to the root leaves the file in the main group with no own
                // segments.
                if (own != null && !string.Equals(own, root, StringComparison.OrdinalIgnoreCase))
                {
                    // An own folder inside the root stays in the main group; the part after the
                    // root and one more character becomes Own path segments, one per folder level.
                    if (root.Length > 0 && own.StartsWith(root + StringTable.StringAt153(), StringComparison.OrdinalIgnoreCase))
                    {
                        foreach (string name in own.Substring(root.Length + 1).Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries))
                            file.Path.Add(new PathSegment { Name = name, Own = true, Format = f });
                    }
                    else if (!others.TryGetValue(own, out group))
                    {
                        group = new FolderGroup { Title = FolderName(own), Own = true };
                        others[own] = group;
                        groups.Add(group);
                    }
                }
                // The format subfolder is added after any own segments and is not marked Own.
                if (SubOf(f))
                    file.Path.Add(new PathSegment { Name = IconPainter.GetFormatLabel(f), Format = f });
                group.Files.Add(file);
            }
            return groups;
        }

        private bool CountLine(FileEntry file)
        {
            // The extra count row is only for several models and only when the file is not inside
            // a format subfolder, since that subfolder's row already carries the count.
            return Checked > 1 && !UnderSub(file);
        }

        private static bool UnderSub(FileEntry file)
        {
            // A file is under a subfolder when the last segment of its path is the generated,
            // non-Own one.
            return file.Path.Count > 0 && !file.Path[file.Path.Count - 1].Own;
        }

        private static bool FileShown(FileEntry file, int squeeze)
        {
            // From squeeze 1 up, file rows under a subfolder are dropped, leaving the subfolder
            // row with its count.
            return squeeze == 0 || !UnderSub(file);
        }

        private bool CountShown(FileEntry file, int squeeze)
        {
            // At squeeze 2 all count rows are dropped as well.
            return squeeze < 2 && CountLine(file);
        }

        private int Rows(FolderGroup group, int squeeze)
        {
            int rows = 0;
            List<PathSegment> previous = null;
            foreach (var file in group.Files)
            {
                // Counts the segments not shared with the previous file's path, plus the file row
                // and the count row when shown; with a previous path [A], a current path [A, sub],
                // squeeze 0 and three models, this gives 1 + 1 + 0 = 2 rows.
                rows += file.Path.Count - Shared(previous, file.Path) + (FileShown(file, squeeze) ? 1 : 0) + (CountShown(file, squeeze) ? 1 : 0);
                previous = file.Path;
            }
            return rows;
        }

        private static int Shared(List<PathSegment> previous, List<PathSegment> current)
        {
            if (previous == null) return 0;
            int i = 0;
            // Only leading Own segments with equal names, ignoring case, are shared; generated
            // subfolder segments are always drawn again.
            while (i < previous.Count && i < current.Count && previous[i].Own && current[i].Own
                && string.Equals(previous[i].Name, current[i].Name, StringComparison.OrdinalIgnoreCase))
                i++;
            return i;
        }

        public static string FilesText(int n)
        {
            // Same form rules as CountText but without the clamp, so a negative n takes the
            // StringAt154 form.
            int deci = n % 100, unit = n % 10;
            return n + (deci >= 11 && deci <= 14 ? StringTable.StringAt154()
                : unit == 1 ? StringTable.StringAt156()
                : unit >= 2 && unit <= 4 ? StringTable.StringAt155()
                : StringTable.StringAt154());
        }

        /// <summary>
        /// Rectangles recorded by the last DrawFolder.
        /// </summary>
        public IList<Rect> Boxes => _boxes;

        /// <summary>
        /// Level chosen by the last DrawFolder: 0 shows everything, 1 hides file rows under
        /// subfolders, 2 also hides count rows.
        /// </summary>
        public int Squeeze { get; private set; }

        private double ColumnHeight(IList<FolderGroup> groups, int squeeze)
        {
            double height = 0;
            for (int i = 0; i < groups.Count; i++)
                height += 20 + Rows(groups[i], squeeze) * RowStep + (i == 0 && NoFormats ? 34 : 0) + (i < groups.Count - 1 ? GroupGap : 0);
            return height;
        }

        private void DrawFolder(DrawingContext dc, SchemeInk ink)
        {
            // Cleared first so Boxes and Overlaps reflect only this pass.
            _boxes.Clear();
            IList<FolderGroup> groups = Layout();
            SchemeDraw.Text(dc, ink, StringTable.StringAt157(), new Point(OutFolder.X + OutFolder.Width / 2, 9), ink.Of(SchemeRole.Muted), Small);
            // The room equals the height of OutFolder.
            double room = 138;
            int squeeze = 0;
            // Squeeze rises until the column fits or reaches 2; at 2 the column is drawn even if
            // it still overflows.
            while (squeeze < 2 && ColumnHeight(groups, squeeze) > room)
                squeeze++;
            Squeeze = squeeze;
            double top = GroupTop;
            for (int i = 0; i < groups.Count; i++)
            {
                FolderGroup group = groups[i];
                double extra = i == 0 && NoFormats ? 34 : 0;
                // Uses the same row count as ColumnHeight, so drawn frames match the measured
                // height.
                double height = 20 + Rows(group, squeeze) * RowStep + extra;
                if (i == groups.Count - 1)
                    height = Math.Max(height, 156 - top);
                var frame = new Rect(OutFolder.X, top, OutFolder.Width, height);
                // Separate folders use the Kept role, a missing folder a dashed Hint frame, and
                // the picked folder the New role.
                SchemeRole role = group.Own ? SchemeRole.Kept : group.Missing ? SchemeRole.Hint : SchemeRole.New;
                IconPainter.DrawTabbedFrame(dc, group.Missing ? ink.Pen(role, 1.5, SchemeDraw.GhostDash) : ink.Pen(role, 1.5), null, frame);
                double titleY = top + 11.5;
                // A missing folder shows a hint instead of a title, and a separate folder's title
                // carries the same prefix used for own path segments.
                if (group.Missing)
                    Left(dc, ink, StringTable.StringAt158(), Inner, titleY, ink.Of(SchemeRole.Hint), Small, InnerRight);
                else if (group.Own)
                    Left(dc, ink, StringTable.StringAt159() + group.Title, Inner, titleY, ink.Of(SchemeRole.Kept), Small, InnerRight);
                else
                    Left(dc, ink, group.Title, Inner, titleY, ink.Text, Label, InnerRight);
                // Divider under the title band.
                dc.DrawLine(ink.Pen(SchemeRole.Thin, 1), new Point(frame.Left + 4, top + Header + 1.5), new Point(frame.Right - 4, top + Header + 1.5));
                double y = top + Header + 3;
                if (i == 0 && NoFormats)
                {
                    // The two hint lines sit 14 and 28 units down, inside the 34 units added for
                    // this case.
                    _boxes.Add(SchemeDraw.Text(dc, ink, StringTable.StringAt160(), new Point(frame.X + frame.Width / 2, y + RowStep), ink.Of(SchemeRole.Hint), Small));
                    _boxes.Add(SchemeDraw.Text(dc, ink, StringTable.StringAt161(), new Point(frame.X + frame.Width / 2, y + 28), ink.Of(SchemeRole.Hint), Small));
                }
                List<PathSegment> previous = null;
                foreach (FileEntry file in group.Files)
                {
                    // Starting at the shared level draws common parent folders once; each level is
                    // indented 10 units more.
                    for (int level = Shared(previous, file.Path); level < file.Path.Count; level++)
                    {
                        PathSegment segment = file.Path[level];
                        double x = Inner + level * Indent;
                        SchemeRole segmentRole = segment.Own ? SchemeRole.Kept : SchemeRole.New;
                        var icon = new Rect(x, y + 1, 13, 9);
                        IconPainter.DrawTabbedFrame(dc, ink.Pen(segmentRole, 1.2), null, icon);
                        _boxes.Add(icon);
                        string text = segment.Own ? StringTable.StringAt159() + segment.Name : segment.Name;
                        // With several models a generated subfolder row also shows how many files
                        // it holds.
                        if (!segment.Own && Checked > 1)
                            text = text + StringTable.StringAt162() + FilesText(Checked);
                        Left(dc, ink, text, x + 17, y + 6, ink.Of(segmentRole), Small, InnerRight);
                        y += RowStep;
                    }
                    // The file row is indented one level deeper than the last path segment.
                    double fileX = Inner + file.Path.Count * Indent;
                    if (FileShown(file, squeeze))
                    {
                        FileRow(dc, ink, file.Format, fileX, y);
                        y += RowStep;
                    }
                    if (CountShown(file, squeeze))
                    {
                        // The count row shows the files beyond the one drawn, so four models give
                        // FilesText(3).
                        Left(dc, ink, StringTable.StringAt163() + FilesText(Checked - 1), fileX + 16, y + 5, ink.Of(SchemeRole.Muted), Small, InnerRight);
                        y += RowStep;
                    }
                    previous = file.Path;
                }
                // The next frame starts after this one's possibly stretched height plus the gap.
                top += height + GroupGap;
            }
        }

        private void FileRow(DrawingContext dc, SchemeInk ink, SourceFormat f, double x, double y)
        {
            var bounds = new Rect(x, y, 10, 12);
            // With several models a second outline is drawn offset behind the front one, and the
            // recorded bounds cover both.
            if (Checked > 1)
            {
                var behind = new Rect(x + 2.5, y - 1, 10, 12);
                IconPainter.DrawFolderOutline(dc, ink, behind, f, true);
                bounds.Union(behind);
            }
            // The front outline is drawn after the one behind, so it lies on top.
            IconPainter.DrawFolderOutline(dc, ink, new Rect(x, y, 10, 12), f, true);
            _boxes.Add(bounds);
            Left(dc, ink, FileName(f), x + 16, y + 6, ink.Text, Small, InnerRight);
        }

        /// <summary>Every pair of drawn boxes that overlap by more than half a unit.</summary>
        public IList<string> Overlaps()
        {
            var found = new List<string>();
            for (int i = 0; i < _boxes.Count; i++)
            {
                for (int j = i + 1; j < _boxes.Count; j++)
                {
                    Rect first = _boxes[i];
                    Rect second = _boxes[j];
                    // Rect is a value type, so only the local copies shrink by half a unit per
                    // side; boxes that merely touch, or overlap by less than that, are not
                    // reported.
                    first.Inflate(-0.5, -0.5);
                    second.Inflate(-0.5, -0.5);
                    if (first.IntersectsWith(second))
                        found.Add(_boxes[i].ToString() + StringTable.StringAt164() + _boxes[j].ToString());
                }
            }
            return found;
        }

        private void Left(DrawingContext dc, SchemeInk ink, string text, double x, double y, Brush brush, double size, double right)
        {
            // The text is fitted to the space between x and the right limit.
            string fitted = Fit(ink, text, size, right - x);
            double width = SchemeDraw.Measure(ink, fitted, size).Width;
            // Half the measured width is added to x because SchemeDraw.Text is given the text's
            // horizontal centre elsewhere in this class, which left-aligns the text at x.
            _boxes.Add(SchemeDraw.Text(dc, ink, fitted, new Point(x + width / 2, y), brush, size));
        }

        /// <summary>Shortens text to the width, keeping a short extension at the end.</summary>
        public static string Fit(SchemeInk ink, string text, double size, double width)
        {
            // Null, empty or already fitting text is returned unchanged.
            if (string.IsNullOrEmpty(text) || SchemeDraw.Measure(ink, text, size).Width <= width)
                return text;
            int dot = text.LastIndexOf('.');
            // The extension is kept only when the dot is not the first character and the extension
            // with its dot is at most 5 characters, so "model.nwc" keeps ".nwc" and "a.backup"
            // keeps none.
            string ext = dot > 0 && text.Length - dot <= 5 ? text.Substring(dot) : string.Empty;
            string stem = text.Substring(0, text.Length - ext.Length);
            // The stem is cut one character at a time from the longest prefix down, with trailing
            // spaces trimmed before the marker, and the first candidate that fits wins.
            for (int n = stem.Length - 1; n > 0; n--)
            {
                string candidate = stem.Substring(0, n).TrimEnd() + StringTable.StringAt165() + ext;
                if (SchemeDraw.Measure(ink, candidate, size).Width <= width)
                    return candidate;
            }
            // When even one character does not fit, the result is the marker plus the extension,
            // which may still be wider than the limit.
            return StringTable.StringAt165() + ext;
        }

        /// <summary>
        /// One folder level in a file's path: Own is true for levels taken from a format's own
        /// folder and false for the generated format subfolder.
        /// </summary>
        public sealed class PathSegment
        {
            public string Name;
            public bool Own;
            public SourceFormat Format;
        }

        /// <summary>
        /// One output file and the folder path leading to it inside its group.
        /// </summary>
        public sealed class FileEntry
        {
            public SourceFormat Format;
            public List<PathSegment> Path = new List<PathSegment>();
        }

        /// <summary>
        /// One drawn frame: Title is null when Missing, Own marks a separate folder and Missing
        /// means no folder was picked.
        /// </summary>
        public sealed class FolderGroup
        {
            public string Title;
            public bool Own;
            public bool Missing;
            public List<FileEntry> Files = new List<FileEntry>();
        }
    }
}
