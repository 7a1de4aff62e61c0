/*
 * Draws a small worksheet window, 8 columns by 7 rows, showing cells around a corner cell, with
 * column letters, row numbers, cell texts, a hover outline, and step arrows with position tracks.
 * Show takes the cells and the typed and found corners. On the first call or a new source,
 * PlaceFragment positions the window; otherwise Follow moves it only along an axis whose typed
 * value changed. Scroll, GoHome and GoToCorner move the window through MoveTo, and a move or a
 * Show call redraws and raises ViewChanged. CellAt and StepZone map points and arrow areas against
 * the same layout constants Draw uses.
 */
using AlraDex.Core.Views;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace AlraDex.ModelExport.Views
{
    public sealed class MatrixCornerScheme : SchemeElement
    {
        public const int Columns = 8, Rows = 7;
        /// <summary>
        /// The grid spans x 22..222 and y 18..144, leaving the left and top bands for row numbers
        /// and column letters.
        /// </summary>
        private const double Left = 22, Top = 18, CellW = 25, CellH = 18;
        /// <summary>
        /// Bar and Gap size the arrow zones and the tracks placed to the right of and below the
        /// grid.
        /// </summary>
        private const double Bar = 14, Gap = 2;
        private const double GridRight = Left + Columns * CellW;
        private const double GridBottom = Top + Rows * CellH;

        /// <summary>
        /// Cells keyed by row number and column letters; when this is null or empty, only a bare
        /// grid is drawn.
        /// </summary>
        private Dictionary<(int Row, string Col), string> _cells;
        /// <summary>
        /// A found coordinate of 0 or less means no found corner.
        /// </summary>
        private int _foundCol, _foundRow;
        /// <summary>
        /// _read gates the corner tints and the found corner, while _dim turns the grid, header,
        /// tint and text roles Muted through DimmedRole.
        /// </summary>
        private bool _read, _dim;
        /// <summary>
        /// Hovered cell in worksheet coordinates, with 0 meaning none.
        /// </summary>
        private int _hoverCol, _hoverRow;
        /// <summary>
        /// _placed and _source tell Show whether to reposition the window from scratch.
        /// </summary>
        private bool _placed;
        private string _source;

        public event EventHandler ViewChanged;

        /// <summary>
        /// Where the window stands. These say which corner range is on screen, not which
        /// cell the worksheet was asked for.
        /// </summary>
        public int FirstCol { get { return _col0; } }
        public int FirstRow { get { return _row0; } }

        public MatrixCornerScheme() { Width = 240; Height = 160; }

        // what the worksheet asks for
        private int _typedCol = 3, _typedRow = 2;
        // the viewport state underneath Show
        private int _col0 = 1, _row0 = 1, _lastCol = 1, _lastRow = 1;

        public void Show(Dictionary<(int Row, string Col), string> cells,
            int typedCol, int typedRow, int foundCol, int foundRow,
            bool read, bool dim, string source = null)
        {
            // The previous typed corner is kept so that only an axis whose typed value changed is
            // followed below.
            int typed0Col = _typedCol, typed0Row = _typedRow;
            _cells = cells;
            // Typed coordinates are held at 1 or more.
            _typedCol = Math.Max(1, typedCol);
            _typedRow = Math.Max(1, typedRow);
            _foundCol = foundCol;
            _foundRow = foundRow;
            _read = read;
            _dim = dim;
            // bounds of the fragment itself
            _lastCol = _lastRow = 1;
            // _lastCol and _lastRow are the cells' right and bottom edges, or 1 without cells, and
            // they feed MaxCol0 and MaxRow0.
            if (_cells != null && _cells.Count > 0)
            {
                _lastCol = _cells.Keys.Max(k => AlraDex.Core.Xlsx.XlsxReader.ColToIndex(k.Col));
                _lastRow = _cells.Keys.Max(k => k.Row);
            }
            int was0 = _col0, was1 = _row0;
            // A first call, or a source differing ignoring case (with null matching empty), places
            // the window afresh; otherwise the scroll position stays and only a changed typed axis
            // is followed.
            if (!_placed || !string.Equals(source ?? string.Empty, _source ?? string.Empty,
                StringComparison.OrdinalIgnoreCase)) PlaceFragment();
            else
            {
                if (_typedCol != typed0Col) _col0 = Follow(_col0, _typedCol, Columns);
                if (_typedRow != typed0Row) _row0 = Follow(_row0, _typedRow, Rows);
            }
            _placed = true;
            _source = source;
            // the hovered cell lives in the old window and would be drawn on the new one
            if (was0 != _col0 || was1 != _row0) _hoverCol = _hoverRow = 0;
            InvalidateVisual();
            // Raised even when the window did not move.
            ViewChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Hover(int col, int row)
        {
            // The same cell again causes no redraw.
            if (col == _hoverCol && row == _hoverRow) return;
            _hoverCol = col; _hoverRow = row; InvalidateVisual();
        }

        /// <summary>
        /// The worksheet cell under a point on screen, or false where the point is outside
        /// the grid.
        /// </summary>
        public bool CellAt(Point p, out int col, out int row)
        {
            col = row = 0;
            // Points outside the grid's outer bounds return false.
            if (p.X < 0 || p.Y < 0 || p.X >= GridRight || p.Y >= GridBottom) return false;
            // With _col0 = 3, x = 80 lies (80 - 22) / 25 = 2.3 cells in, so col = 5. A point in
            // the row-number band keeps col at 0 while its row is still computed.
            if (p.X >= Left) col = _col0 + (int)((p.X - Left) / CellW);
            if (p.Y >= Top) row = _row0 + (int)((p.Y - Top) / CellH);
            // Header bands return true with one coordinate at 0, but the top-left header corner
            // returns false.
            return col > 0 || row > 0;
        }

        /// <summary>
        /// Excel's spelling for the column above the grid: 1 A .. 26 Z, 27 AA .. 52 AZ, 53 BA.
        /// </summary>
        public static string ColumnName(int index)
        {
            string name = string.Empty;
            // Bijective base 26, where decrementing before each digit maps 26 to Z. For 28: 27 %
            // 26 = 1 gives B, then 27 / 26 = 1 becomes 0 and gives A, making AB. Zero or less
            // gives an empty string.
            for (; index > 0; index /= 26)
            {
                index--;
                name = ((char)('A' + index % 26)) + name;
            }
            return name;
        }

        private void PlaceFragment()
        {
            // Starts from the leftmost of the typed corner, the found corner when there is one and
            // the first cell, then backs off one so a margin cell shows before it.
            int col = Math.Min(_typedCol, _foundCol > 0 ? _foundCol : _typedCol);
            int row = Math.Min(_typedRow, _foundRow > 0 ? _foundRow : _typedRow);
            if (_cells != null && _cells.Count > 0)
            {
                col = Math.Min(col, _cells.Keys.Min(k => AlraDex.Core.Xlsx.XlsxReader.ColToIndex(k.Col)));
                row = Math.Min(row, _cells.Keys.Min(k => k.Row));
            }
            col = Math.Max(1, col - 1);
            row = Math.Max(1, row - 1);
            // If the typed corner then sits past the second-to-last column (more than 6 in), the
            // window restarts one before it; typed 12 with cells from column 1 gives 1, and 12 - 1
            // = 11 > 6, so 11. Rows use 5.
            if (_typedCol - col > Columns - 2) col = Math.Max(1, _typedCol - 1);
            if (_typedRow - row > Rows - 2) row = Math.Max(1, _typedRow - 1);
            _col0 = col;
            _row0 = row;
        }

        public static int Follow(int first, int corner, int count)
        {
            // Keeps the window while the corner is strictly inside it. At or just past the left
            // edge the corner becomes second, at or just past the right edge second to last, and
            // farther away second. With count 8 and first 1, corner 5 keeps 1, corner 9 gives 3
            // (window 3..10) and corner 20 gives 19.
            int last = first + count - 1;
            if (corner > first && corner < last) return first;
            if (corner == first || corner == first - 1) return Math.Max(1, corner - 1);
            if (corner == last || corner == last + 1) return corner - count + 2;
            return Math.Max(1, corner - 1);
        }

        /// <summary>
        /// The largest first column that still shows the farthest of the fragment edge and the
        /// typed and found corners as second to last, never below 1: farthest 12 gives 12 + 2 - 8 =
        /// 6, for window 6..13.
        /// </summary>
        private int MaxCol0 { get { return Math.Max(1, Math.Max(_lastCol, Math.Max(_typedCol, _foundCol)) + 2 - Columns); } }
        private int MaxRow0 { get { return Math.Max(1, Math.Max(_lastRow, Math.Max(_typedRow, _foundRow)) + 2 - Rows); } }

        public bool CanScroll(SchemeDirection arrow)
        {
            switch (arrow)
            {
                case SchemeDirection.Left: return _col0 > 1;
                case SchemeDirection.Up: return _row0 > 1;
                case SchemeDirection.Right: return _col0 < MaxCol0;
                // The default case covers Down.
                default: return _row0 < MaxRow0;
            }
        }

        public bool Scroll(int dCol, int dRow) { return MoveTo(Step(_col0, dCol, MaxCol0), Step(_row0, dRow, MaxRow0)); }

        private static int Step(int first, int by, int max)
        {
            // Backward steps stop at 1; forward steps stop at the maximum and do nothing from a
            // start already at or beyond it.
            if (by < 0) return Math.Max(1, first + by);
            if (by > 0 && first < max) return Math.Min(max, first + by);
            return first;
        }

        public bool AtHome { get { return _col0 == 1 && _row0 == 1; } }
        public bool GoHome() { return MoveTo(1, 1); }

        /// <summary>
        /// The found corner counts only once read, with both coordinates positive and differing
        /// from the typed corner.
        /// </summary>
        private bool Moved { get { return _read && _foundCol > 0 && _foundRow > 0 && (_foundCol != _typedCol || _foundRow != _typedRow); } }
        private (int Col, int Row) Corner { get { return Moved ? (_foundCol, _foundRow) : (_typedCol, _typedRow); } }
        public bool CornerVisible { get { return Inside(Corner.Col, Corner.Row); } }
        /// <summary>
        /// Puts the corner second in both directions, or first when it lies in column or row 1.
        /// </summary>
        public bool GoToCorner() { return MoveTo(Math.Max(1, Corner.Col - 1), Math.Max(1, Corner.Row - 1)); }

        private bool MoveTo(int col0, int row0)
        {
            // With no change this returns false without redrawing or raising ViewChanged; a change
            // clears the hover, which belonged to the old window.
            if (col0 == _col0 && row0 == _row0) return false;
            _col0 = col0;
            _row0 = row0;
            _hoverCol = _hoverRow = 0;
            InvalidateVisual();
            ViewChanged?.Invoke(this, EventArgs.Empty);
            return true;
        }

        public static Rect StepZone(SchemeDirection arrow)
        {
            switch (arrow)
            {
                // Up and Down sit right of the grid at its top and bottom ends, and Left and Right
                // sit below it at its left and right ends; Up, for example, is x 224, y 18, 14 by
                // 16.
                case SchemeDirection.Up: return new Rect(GridRight + Gap, Top, Bar, Bar + Gap);
                case SchemeDirection.Down: return new Rect(GridRight + Gap, GridBottom - (Bar + Gap), Bar, Bar + Gap);
                case SchemeDirection.Left: return new Rect(Left, GridBottom + Gap, Bar + Gap * 2, Bar);
                default: return new Rect(GridRight - (Bar + Gap * 2), GridBottom + Gap, Bar + Gap * 2, Bar);
            }
        }

        /// <summary>
        /// Places a worksheet cell relative to the window's first cell, so cells outside the window
        /// land outside the grid.
        /// </summary>
        private Rect Cell(int col, int row)
        { return new Rect(Left + (col - _col0) * CellW, Top + (row - _row0) * CellH, CellW, CellH); }

        private bool Inside(int col, int row)
        { return col >= _col0 && col < _col0 + Columns && row >= _row0 && row < _row0 + Rows; }

        /// <summary>
        /// The grid with its column letters and row numbers, the project's own corner and the
        /// found corner tinted, the cells' texts, the hovered cell outlined, then the bars.
        /// </summary>
        protected override void Draw(DrawingContext dc, SchemeInk ink)
        {
            Pen grid = ink.Pen(DimmedRole(SchemeRole.Thin), 0.5);
            for (int i = 0; i < Columns; i++)
            {
                Rect cell = Cell(_col0 + i, _row0);
                // Column letters are centred over each column in the top band, and row numbers in
                // the left band.
                SchemeDraw.Text(dc, ink, ColumnName(_col0 + i), new Point(cell.X + CellW / 2, Top / 2), ink.Of(DimmedRole(SchemeRole.Muted)), 8);
            }
            for (int j = 0; j < Rows; j++)
            {
                Rect cell = Cell(_col0, _row0 + j);
                SchemeDraw.Text(dc, ink, (_row0 + j).ToString(), new Point(Left / 2, cell.Y + CellH / 2), ink.Of(DimmedRole(SchemeRole.Muted)), 8);
            }
            for (int i = 0; i < Columns; i++)
                for (int j = 0; j < Rows; j++)
                {
                    int c = _col0 + i, r = _row0 + j;
                    Rect cell = Cell(c, r);
                    // The project's own corner and the found corner are tinted.
                    if (_read && c == Corner.Col && r == Corner.Row) dc.DrawRectangle(ink.Tint(DimmedRole(SchemeRole.New), 0.25), null, cell);
                    else if (_read && c == _foundCol && r == _foundRow) dc.DrawRectangle(ink.Tint(DimmedRole(SchemeRole.Kept), 0.25), null, cell);
                    // The outline is drawn after the tint so the line stays on top.
                    dc.DrawRectangle(null, grid, cell);
                    // The matrix reader keys its cells by row number and column letter.
                    if (_cells != null && _cells.TryGetValue((r, ColumnName(c)), out string name) && !string.IsNullOrEmpty(name))
                    {
                        // Text is clipped to the cell shrunk by 1 so long names do not spill into
                        // neighbours, and each PushClip is paired with the Pop below.
                        dc.PushClip(new RectangleGeometry(Shrink(cell, 1)));
                        SchemeDraw.Text(dc, ink, name, new Point(cell.X + CellW / 2, cell.Y + CellH / 2), ink.Of(DimmedRole(SchemeRole.Text)), 8);
                        dc.Pop();
                    }
                }
            // Drawn after all cells so it lies over them, using the New role directly so dimming
            // does not mute it.
            if (_hoverCol > 0 && _hoverRow > 0 && Inside(_hoverCol, _hoverRow))
                dc.DrawRectangle(null, ink.Pen(SchemeRole.New, 1.5), Shrink(Cell(_hoverCol, _hoverRow), 0.5));
            DrawBars(dc, ink);
        }

        // The bars, and the tracks that say where the window stands.
        private void DrawBars(DrawingContext dc, SchemeInk ink)
        {
            // One arrow per direction value, each enabled or not through CanScroll.
            foreach (SchemeDirection arrow in Enum.GetValues(typeof(SchemeDirection)))
                SchemeDraw.Step(dc, ink, StepZone(arrow), arrow, CanScroll(arrow));

            Rect left = StepZone(SchemeDirection.Left);
            Rect right = StepZone(SchemeDirection.Right);
            Rect up = StepZone(SchemeDirection.Up);
            Rect down = StepZone(SchemeDirection.Down);

            // The extent is the last reachable column, and the thumb runs from (_col0 - 1) / cols
            // to (_col0 - 1 + Columns) / cols. With MaxCol0 6 and _col0 1, cols = 13 and the thumb
            // covers 0 to 8/13, while at _col0 6 it covers 5/13 to 1.
            double cols = Math.Max(MaxCol0, _col0) + Columns - 1;
            double rows = Math.Max(MaxRow0, _row0) + Rows - 1;
            // The vertical track fills the strip between the Up and Down zones, 2 units clear at
            // each end: y 36, height 90.
            SchemeDraw.Track(dc, ink,
                new Rect(up.X, up.Bottom + 2.0d, Bar, down.Y - up.Bottom - 4.0d),
                ((double)_row0 - 1.0d) / rows, ((double)_row0 - 1.0d + Rows) / rows);
            SchemeDraw.Track(dc, ink,
                new Rect(left.Right + 2.0d, left.Y, right.X - left.Right - 4.0d, Bar),
                ((double)_col0 - 1.0d) / cols, ((double)_col0 - 1.0d + Columns) / cols);
        }

        /// <summary>
        /// Width and height never go below 0.
        /// </summary>
        private static Rect Shrink(Rect r, double by)
        { return new Rect(r.X + by, r.Y + by, Math.Max(0, r.Width - 2.0d * by), Math.Max(0, r.Height - 2.0d * by)); }

        private SchemeRole DimmedRole(SchemeRole role) { return _dim ? SchemeRole.Muted : role; }
    }
}
