using System;
using System.Collections.Generic;
using System.Linq;
using AlraDex.Core.Themes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using App.Strings;
using ExportCore;
using AlraDex.Core.Views;
using AlraDex.ModelExport.Models;
using Window = System.Windows.Window;

namespace AlraDex.ModelExport.Views
{
    /// <summary>
    /// The IFC parameter dialog. Confirming copies the working values back into the
    /// caller's object; cancelling discards them.
    /// </summary>
    public partial class IfcSettingsWindow
    {
        private readonly IfcSettings _orig;
        private readonly IfcSettings _s;

        public IfcSettingsWindow(IfcSettings s)
        {
            ThemeManager.EnsureInitialized();
            InitializeComponent();
            _orig = s;
            // The dialog edits a copy so that Cancel leaves the caller's object untouched; the
            // bindings only ever write into this copy.
            _s = PropertyCopier.CreateCopy(s);
            DataContext = _s;

            VersionCombo.ItemsSource = new[]
            {
                new { V = StringTable.TextEntry65(), L = StringTable.TextEntry66() },
                new { V = StringTable.TextEntry67(), L = StringTable.TextEntry68() },
                new { V = StringTable.TextEntry69(), L = StringTable.TextEntry70() },
                new { V = StringTable.TextEntry71(), L = StringTable.TextEntry72() },
                new { V = StringTable.TextEntry73(), L = StringTable.TextEntry74() },
                new { V = StringTable.TextEntry75(), L = StringTable.TextEntry76() },
                new { V = StringTable.TextEntry77(), L = StringTable.TextEntry78() },
                new { V = StringTable.TextEntry79(), L = StringTable.TextEntry80() },
                new { V = StringTable.TextEntry81(), L = StringTable.TextEntry82() },
                new { V = StringTable.TextEntry83(), L = StringTable.TextEntry84() },
                new { V = StringTable.TextEntry85(), L = StringTable.TextEntry86() },
                new { V = StringTable.TextEntry87(), L = StringTable.TextEntry88() }
            };
            VersionCombo.SelectedValuePath = "V";
            // A blank stored version selects the first entry in the list instead of leaving the
            // combo empty.
            VersionCombo.SelectedValue = string.IsNullOrWhiteSpace(s.Version) ? StringTable.TextEntry65() : s.Version;

            BoundsCombo.ItemsSource = new[]
            {
                new { V = 0, L = StringTable.TextEntry90() },
                new { V = 1, L = StringTable.TextEntry91() },
                new { V = 2, L = StringTable.TextEntry92() }
            };
            BoundsCombo.SelectedValuePath = "V";
            // The value is clamped into 0..2 so that an out-of-range stored value still selects an
            // item. For example, 5 becomes 2 and -1 becomes 0.
            BoundsCombo.SelectedValue = Math.Max(0, Math.Min(2, s.SpaceBoundaries));

            SiteCombo.ItemsSource = new[]
            {
                new { V = StringTable.TextEntry55(), L = StringTable.TextEntry93() },
                new { V = StringTable.TextEntry56(), L = StringTable.TextEntry94() },
                new { V = StringTable.TextEntry57(), L = StringTable.TextEntry95() },
                new { V = StringTable.TextEntry58(), L = StringTable.TextEntry96() }
            };
            SiteCombo.SelectedValuePath = "V";
            SiteCombo.SelectedValue = string.IsNullOrWhiteSpace(s.SitePlacement) ? StringTable.TextEntry55() : s.SitePlacement;

            DetailCombo.ItemsSource = new[]
            {
                new { V = 0.25, L = StringTable.TextEntry97() },
                new { V = 0.5, L = StringTable.TextEntry98() },
                new { V = 0.75, L = StringTable.TextEntry99() },
                new { V = 1.0, L = StringTable.TextEntry100() }
            };
            DetailCombo.SelectedValuePath = "V";
            // SelectedValue matches doubles exactly, so an off-list value such as 0.6 would select
            // nothing. Snapping it first turns 0.6 into 0.5.
            DetailCombo.SelectedValue = SnapDetail(s.TessellationLevelOfDetail);
            // This runs on Loaded so the note matches the initial selection once the window is
            // shown.
            Loaded += (sender, args) => ShowRoomsNote();

            // A failed icon load is ignored, and the window opens without an icon.
            try { Icon = IconLoader.Load(32); } catch { }
        }

        /// <summary>
        /// TessellationLevelOfDetail can only be one of the four values the combo
        /// offers; anything else snaps to the nearest of them.
        /// </summary>
        private static double SnapDetail(double v)
        {
            // The thresholds are the midpoints between neighbouring values, and a midpoint snaps
            // down. So 0.375 gives 0.25, 0.6 gives 0.5, negatives give 0.25, and anything above
            // 0.875 gives 1.0.
            if (v <= 0.375) return 0.25;
            if (v <= 0.625) return 0.5;
            if (v <= 0.875) return 0.75;
            return 1.0;
        }

        public string Basis
        {
            get { return SiteCombo.SelectedValue as string; }
            set { SiteCombo.SelectedValue = value; }
        }

        public bool BoundsNext
        {
            get { return false; }
            // The getter is always false, so setting true acts as a trigger. Each trigger cycles
            // 0, 1, 2 and back to 0, and no selection counts as 0.
            set { if (value) BoundsCombo.SelectedValue = ((BoundsCombo.SelectedValue is int v ? v : 0) + 1) % 3; }
        }

        public bool DetailNext
        {
            get { return false; }
            set
            {
                if (!value) return;
                double v = DetailCombo.SelectedValue is double d ? d : .25;
                // Each step goes 0.25, 0.5, 0.75, 1.0 and back to 0.25. Snapping absorbs any
                // floating-point drift in the sum.
                DetailCombo.SelectedValue = v >= 1.0 ? .25 : SnapDetail(v + .25);
            }
        }

        /// <summary>
        /// The rooms note shows only while space boundaries are exported and the
        /// rooms option is off.
        /// </summary>
        private void Bounds_SelectionChanged(object sender, SelectionChangedEventArgs e) => ShowRoomsNote();
        private void Rooms_Click(object sender, System.Windows.RoutedEventArgs e) => ShowRoomsNote();

        private void ShowRoomsNote()
        {
            // Returns quietly if called before the named elements exist.
            if (RoomsNote == null || RoomsCheck == null) return;
            // No selection counts as 0, which means no space boundaries.
            int b = BoundsCombo.SelectedValue is int v ? v : 0;
            RoomsNote.Visibility = (b > 0 && RoomsCheck.IsChecked != true) ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Ok_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The combos are not bound, so their choices are written into the copy here before it
            // is copied back. An empty selection keeps the copied value.
            if (VersionCombo.SelectedValue is string v) _s.Version = v;
            if (BoundsCombo.SelectedValue is int b) _s.SpaceBoundaries = b;
            if (SiteCombo.SelectedValue is string sp) _s.SitePlacement = sp;
            if (DetailCombo.SelectedValue is double d) _s.TessellationLevelOfDetail = d;

            // The caller's object changes only on OK.
            PropertyCopier.CopyProperties(_s, _orig);
            DialogResult = true;
        }

        private void BrowseOwnFolder_Click(object sender, RoutedEventArgs e)
        {
            var chosen = FolderPicker.Pick(StringTable.TextEntry101(), _s.OwnFolder);
            // Null means the picker was cancelled, so the current folder stays.
            if (chosen == null) return;
            _s.OwnFolder = chosen;
            RefreshBindings();
        }

        /// <summary>
        /// The code sets properties on _s directly. Clearing and restoring DataContext makes the
        /// bound text boxes and checkboxes read the new values.
        /// </summary>
        private void RefreshBindings()
        {
            // The combo selections are put aside and restored so the rebind leaves them as the
            // user set them.
            var v = VersionCombo.SelectedValue;
            var b = BoundsCombo.SelectedValue;
            var sp = SiteCombo.SelectedValue;
            var d = DetailCombo.SelectedValue;
            DataContext = null;
            DataContext = _s;
            VersionCombo.SelectedValue = v;
            BoundsCombo.SelectedValue = b;
            SiteCombo.SelectedValue = sp;
            DetailCombo.SelectedValue = d;
            ShowRoomsNote();
        }

        private void BrowsePsets_Click(object sender, RoutedEventArgs e)
        {
            string f = PickFile(StringTable.TextEntry102());
            if (f == null) return;
            _s.ExportUserDefinedPsetsFileName = f;
            RefreshBindings();
        }

        private void BrowseMapping_Click(object sender, RoutedEventArgs e)
        {
            string f = PickFile(StringTable.TextEntry103());
            if (f == null) return;
            _s.ExportUserDefinedParameterMappingFileName = f;
            RefreshBindings();
        }

        private static string PickFile(string filter)
        {
            // Returns null when the user cancels. The filter uses the Windows Forms
            // "label|pattern" format.
            using (var d = new System.Windows.Forms.OpenFileDialog { Filter = filter })
                return d.ShowDialog() == System.Windows.Forms.DialogResult.OK ? d.FileName : null;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // This runs here because the window handle exists from this point on.
            ThemeManager.TitleBar(this);
        }
    }

    /// <summary>
    /// A view of 8 columns by 7 rows onto the cell matrix, with the project's own
    /// corner marked and scroll bars below and beside it. Styling and drawing live on
    /// <see cref="SchemeElement"/>.
    /// </summary>
    public sealed class MatrixCornerScheme : SchemeElement
    {
        public const int Columns = 8, Rows = 7;
        private const double Left = 22, Top = 18, CellW = 25, CellH = 18, Bar = 14, Gap = 2;
        /// <summary>
        /// GridRight = 22 + 8 * 25 = 222 and GridBottom = 18 + 7 * 18 = 144.
        /// </summary>
        private const double GridRight = Left + Columns * CellW, GridBottom = Top + Rows * CellH;

        private Dictionary<(int, string), string> _cells;
        private int _typedCol = 3, _typedRow = 2, _foundCol, _foundRow, _col0 = 1, _row0 = 1, _lastCol = 1, _lastRow = 1;
        private bool _read, _dim, _placed;
        private string _source;
        private int _hoverCol, _hoverRow;

        /// <summary>The view moved or was laid out afresh.</summary>
        public event EventHandler ViewChanged;

        public int FirstCol => _col0;

        public int FirstRow => _row0;

        public MatrixCornerScheme()
        {
            Width = 240; // the window plus its two bars
            // 144 + 2 + 14 = 160, which leaves room for the horizontal bar below the grid.
            Height = GridBottom + Gap + Bar;
        }

        /// <summary>
        /// Lay the view out from new cells. For the same source only a corner that
        /// moved scrolls the view along; a different source places it afresh.
        /// </summary>
        public void Show(Dictionary<(int, string), string> cells, int typedCol, int typedRow,
                         int foundCol, int foundRow, bool read, bool dim, string source = null)
        {
            // The previous corner is kept to tell whether the typed corner moved.
            int oldTypedCol = _typedCol, oldTypedRow = _typedRow;
            _cells = cells;
            // Cell indices are 1-based, so the typed corner is never below 1.
            _typedCol = Math.Max(1, typedCol);
            _typedRow = Math.Max(1, typedRow);
            _foundCol = foundCol;
            _foundRow = foundRow;
            _read = read;
            _dim = dim;
            // With no cells, the last column and row stay at 1.
            _lastCol = _lastRow = 1;
            if (_cells != null && _cells.Count > 0)
            {
                _lastCol = _cells.Keys.Max(k => k.Item1);
                _lastRow = _cells.Keys.Max(k => k.Item1);
            }

            int oldCol = _col0, oldRow = _row0;
            // A null source and an empty source count as the same, and the comparison ignores
            // case.
            if (_placed && string.Equals(source ?? string.Empty, _source ?? string.Empty, StringComparison.OrdinalIgnoreCase))
            {
                // The same file again - only moved when the corner did, each axis on its own.
                if (_typedCol != oldTypedCol) _col0 = Follow(_col0, _typedCol, Columns);
                if (_typedRow != oldTypedRow) _row0 = Follow(_row0, _typedRow, Rows);
            }
            else PlaceFragment();
            // After the first Show, later calls with the same source only follow the corner.
            _placed = true;
            _source = source;

            // The hover is dropped only when the view moved.
            if (oldCol != _col0 || oldRow != _row0) _hoverCol = _hoverRow = 0;
            InvalidateVisual();
            ViewChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Light the cell under the pointer; 0, 0 back out.</summary>
        public void Hover(int col, int row)
        {
            if (col == _hoverCol && row == _hoverRow) return;
            _hoverCol = col; _hoverRow = row;
            InvalidateVisual();
        }

        /// <summary>The cell at a point, if it is one.</summary>
        public bool CellAt(Point p, out int col, out int row)
        {
            col = row = 0;
            // A point in the header band left of Left or above Top gives 0 for that axis. For
            // example, (60, 10) gives column _col0 + 1 and row 0, and the method returns true
            // because one axis is positive.
            if (p.X < 0 || p.Y < 0 || p.X >= GridRight || p.Y >= GridBottom) return false;
            if (p.X >= Left) col = _col0 + (int)((p.X - Left) / CellW);
            if (p.Y >= Top) row = _row0 + (int)((p.Y - Top) / CellH);
            return col > 0 || row > 0;
        }

        /// <summary>1, 2, 27 -> "A", "B", "AA" - the panel's column letters.</summary>
        public static string ColumnName(int index)
        {
            string s = string.Empty;
            // This is bijective base 26, so the value is decremented before each digit. For 27: 26
            // gives 'A', then 1 becomes 0 and gives another 'A', so the result is "AA". For 26 the
            // result is "Z", and 0 or less gives an empty string.
            for (; index > 0; index /= 26)
            {
                index--;
                s = (char)('A' + index % 26) + s;
            }
            return s;
        }

        /// <summary>
        /// The opening layout: take in the typed corner, the found corner and the
        /// cells, and put the view back by a cell so the first of them is not on its edge.
        /// </summary>
        private void PlaceFragment()
        {
            // A found corner of 0 or less is ignored.
            int col0 = Math.Min(_typedCol, _foundCol > 0 ? _foundCol : _typedCol);
            int row0 = Math.Min(_typedRow, _foundRow > 0 ? _foundRow : _typedRow);
            if (_cells != null && _cells.Count > 0)
            {
                col0 = Math.Min(col0, _cells.Keys.Min(k => k.Item1));
                row0 = Math.Min(row0, _cells.Keys.Min(k => k.Item1));
            }

            // This leaves one cell of margin before the first item, but never goes below 1.
            col0 = Math.Max(1, col0 - 1);
            row0 = Math.Max(1, row0 - 1);

            // A typed corner too far from the rest to share the view with it: frame
            // the typed corner instead.
            if (_typedCol - col0 > Columns - 2) col0 = Math.Max(1, _typedCol - 1);
            if (_typedRow - row0 > Rows - 2) row0 = Math.Max(1, _typedRow - 1);

            _col0 = col0;
            _row0 = row0;
        }

        /// <summary>
        /// Where a view of <paramref name="count"/> cells starting at
        /// <paramref name="first"/> goes when the corner moves: a corner well inside
        /// leaves it alone; one on or just past an edge takes the view along so that
        /// edge keeps a cell of margin; one further off recentres on it.
        /// </summary>
        public static int Follow(int first, int corner, int count)
        {
            // For example, first 3 with count 8 gives last 10. A corner at 5 keeps 3. A corner at
            // 10 or 11 gives corner - 6, so 10 puts the view at 4..11. A corner at 20 gives 19.
            int last = first + count - 1;
            if (corner > first && corner < last) return first;
            if (corner == first || corner == first - 1) return Math.Max(1, corner - 1);
            if (corner == last || corner == last + 1) return corner - count + 2;
            return Math.Max(1, corner - 1);
        }

        /// <summary>
        /// This is the furthest first column that still leaves one spare cell past the last column
        /// in use. For example, last 20 gives 20 + 2 - 8 = 14, a view of 14..21.
        /// </summary>
        private int MaxCol0 => Math.Max(1, Math.Max(_lastCol, Math.Max(_typedCol, _foundCol)) + 2 - Columns);
        private int MaxRow0 => Math.Max(1, Math.Max(_lastRow, Math.Max(_typedRow, _foundRow)) + 2 - Rows);

        /// <summary>
        /// The scroll arrows: the vertical ones right of the grid, the horizontal ones
        /// below it.
        /// </summary>
        public static Rect StepZone(SchemeDirection arrow)
        {
            switch (arrow)
            {
                case SchemeDirection.Up: return new Rect(GridRight + Gap, Top, Bar, 16);
                case SchemeDirection.Down: return new Rect(GridRight + Gap, GridBottom - 16, Bar, 16);
                case SchemeDirection.Left: return new Rect(Left, GridBottom + Gap, 18, Bar);
                // The right arrow ends at 222, which is GridRight, so it lines up with the grid's
                // right edge.
                default: return new Rect(222 - 18, GridBottom + Gap, 18, Bar);
            }
        }

        public bool CanScroll(SchemeDirection arrow)
        {
            switch (arrow)
            {
                case SchemeDirection.Left: return _col0 > 1;
                case SchemeDirection.Up: return _row0 > 1;
                case SchemeDirection.Right: return _col0 < MaxCol0;
                default: return _row0 < MaxRow0;
            }
        }

        /// <summary>One step the window can take; true when the page moved at all.</summary>
        public bool Scroll(int dCol, int dRow) => MoveTo(Step(_col0, dCol, MaxCol0), Step(_row0, dRow, MaxRow0));

        private static int Step(int first, int by, int max)
        {
            // Backward steps stop at 1. Forward steps never pass max, and none is taken when the
            // view already sits at or past max after Follow.
            if (by < 0) return Math.Max(1, first + by);
            if (by > 0 && first < max) return Math.Min(max, first + by);
            return first;
        }

        public bool AtHome => _col0 == 1 && _row0 == 1;

        public bool GoHome() => MoveTo(1, 1);

        /// <summary>
        /// The found corner replaces the typed one only once it has been read, both of its indices
        /// are positive, and it differs from the typed corner.
        /// </summary>
        private bool Moved => _read && _foundCol > 0 && _foundRow > 0 && (_foundCol != _typedCol || _foundRow != _typedRow);

        private (int Col, int Row) Corner => Moved ? (_foundCol, _foundRow) : (_typedCol, _typedRow);

        /// <summary>Whether the project's own corner is in view.</summary>
        public bool CornerVisible => Inside(Corner.Col, Corner.Row);

        /// <summary>Scroll so the corner shows with a cell before it.</summary>
        public bool GoToCorner() => MoveTo(Math.Max(1, Corner.Col - 1), Math.Max(1, Corner.Row - 1));

        private bool MoveTo(int col0, int row0)
        {
            // Returns false without raising ViewChanged when nothing moved.
            if (col0 == _col0 && row0 == _row0) return false;
            _col0 = col0;
            _row0 = row0;
            // A hover from before the move would point at a different cell now, so it is cleared.
            _hoverCol = _hoverRow = 0;
            InvalidateVisual();
            ViewChanged?.Invoke(this, EventArgs.Empty);
            return true;
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            AlraDex.Core.Views.SchemeDraw.Window(dc, Ink,
                new Rect(Left, Top, GridRight - Left, GridBottom - Top),
                "C1", "C1", _col0, _row0, Columns, Rows, _dim, (c, r) =>
                {
                    var cell = Cell(c, r);
                    // The project's own corner and the found corner are tinted.
                    bool corner = _read && c == Corner.Col && r == Corner.Row;
                    if (corner)
                        dc.DrawRectangle(new SolidColorBrush(Ink.Tint(AlraDex.Core.Views.SchemeRole.Extent, 0.10)), null, cell);
                    else if (_read && c == _foundCol && r == _foundRow)
                        dc.DrawRectangle(new SolidColorBrush(Ink.Tint(AlraDex.Core.Views.SchemeRole.Found, 0.10)), null, cell);
                    // Cells are keyed by column number and the row's formatted text.
                    if (_cells != null && _cells.TryGetValue((c, CellRef.FormatRow(r)), out string name) && !string.IsNullOrEmpty(name))
                        SchemeDraw.Caption(dc, Ink, new Rect(cell.X + 1, cell.Y + 3, cell.Width - 2, cell.Height - 6),
                            name, DimRole(SchemeRole.Text), null, 8, true);
                    dc.DrawLine(new Pen(Ink.Secondary, 1), new Point(cell.X, cell.Bottom), new Point(cell.Right, cell.Bottom));
                },
                $"C{_hoverCol}", $"R{_hoverRow}", _hoverCol > 0 && _hoverRow > 0);
            // The scroll bars, drawn outside the grid.
            DrawBars(dc, Ink);
        }

        private void DrawBars(DrawingContext dc, SchemeInk ink)
        {
            foreach (var arrow in (SchemeDirection[])Enum.GetValues(typeof(SchemeDirection)))
                AlraDex.Core.Views.SchemeDraw.Step(dc, ink, StepZone(arrow), arrow, CanScroll(arrow));
            var up = StepZone(SchemeDirection.Up);
            var down = StepZone(SchemeDirection.Down);
            var left = StepZone(SchemeDirection.Left);
            var right = StepZone(SchemeDirection.Right);
            // This takes the larger of MaxRow0 and _row0 so the thumb stays inside the track when
            // Follow has moved the view past the maximum. At _row0 = 1 with MaxRow0 = 1, vMax is 7
            // and the thumb covers the whole track.
            double vMax = Math.Max(MaxRow0, _row0) + Rows - 1;
            double hMax = Math.Max(MaxCol0, _col0) + Columns - 1;
            AlraDex.Core.Views.SchemeDraw.Track(dc, ink,
                new Rect(up.X, up.Bottom + 2, Bar, down.Y - up.Bottom - 4), (_row0 - 1) / vMax, (_row0 - 1 + Rows) / vMax);
            AlraDex.Core.Views.SchemeDraw.Track(dc, ink,
                new Rect(left.Right + 2, left.Y, right.X - left.Right - 4, Bar), (_col0 - 1) / hMax, (_col0 - 1 + Columns) / hMax);
        }

        /// <summary>
        /// Cells outside the view give rectangles outside the grid area.
        /// </summary>
        private Rect Cell(int col, int row) => new Rect(Left + (col - _col0) * CellW, Top + (row - _row0) * CellH, CellW, CellH);

        private bool Inside(int col, int row) => col >= _col0 && col < _col0 + Columns && row >= _row0 && row < _row0 + Rows;

        /// <summary>Shrink a rectangle on every side - keeps strokes off the edge they lie on.</summary>
        private static Rect Shrink(Rect r, double by) =>
            new Rect(r.X + by, r.Y + by, Math.Max(0, r.Width - 2 * by), Math.Max(0, r.Height - 2 * by));

        /// <summary>Grey when the scheme is dimmed.</summary>
        private AlraDex.Core.Views.SchemeRole DimRole(AlraDex.Core.Views.SchemeRole role) =>
            _dim ? AlraDex.Core.Views.SchemeRole.Dim : role;
    }
}
