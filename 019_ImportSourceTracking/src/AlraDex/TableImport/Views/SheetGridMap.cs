/*
 * Draws a fixed 120 × 80 map of a spreadsheet grid. The used range is shown as a filled block,
 * SetBlock's range as a dashed frame, the visible window as a thin frame and the selected area as
 * an accent frame, all mapped through Scale. A left click converts the point back to a 1-based row
 * and column, clamped to the grid, and raises Jump. The setters only store state and request a
 * redraw. Colours come from theme resources with fixed fallbacks and are redrawn whenever the
 * theme changes.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using AlraDex.Core.Themes;
using AlraDex.Core.Xlsx;
using AlraDex.TableImport.Services;

namespace AlraDex.TableImport.Views
{
    /// <summary>Миниатюрная карта листа. Щелчок переводит таблицу туда, рамка показывает выбранную область.</summary>
    internal sealed class SheetGridMap : FrameworkElement
    {
        private int _rows = 1;
        private int _cols = 1;
        private XlsxSheet _sheet;
        /// <summary>
        /// Corners of the dashed block, 1-based and inclusive; they stay 0 until SetBlock.
        /// </summary>
        private int _br1, _bc1, _br2, _bc2;
        private TableArea _area;
        /// <summary>
        /// Empty means no visible-window frame is drawn.
        /// </summary>
        private Int32Rect _view = Int32Rect.Empty;

        public event Action<int, int> Jump;

        public SheetGridMap()
        {
            Width = 120;
            Height = 80;
            Cursor = Cursors.Hand;
            ToolTip = "Карта листа. Щелчок показывает это место";
            ThemeManager.ThemeChanged += OnThemeChanged;
            Unloaded += delegate { ThemeManager.ThemeChanged -= OnThemeChanged; };
            // Removes the handler before adding it, so a reload after unload never attaches it
            // twice.
            Loaded += delegate { ThemeManager.ThemeChanged -= OnThemeChanged; ThemeManager.ThemeChanged += OnThemeChanged; };
        }

        private void OnThemeChanged(object sender, EventArgs e) { InvalidateVisual(); }

        public void SetSheet(XlsxSheet sheet, int rows, int cols)
        {
            _sheet = sheet;
            // At least 1, so the cell size in Scale and in the click handler never divides by
            // zero.
            _rows = Math.Max(1, rows);
            _cols = Math.Max(1, cols);
            InvalidateVisual();
        }

        public void SetBlock(int r1, int c1, int r2, int c2)
        {
            _br1 = r1;
            _bc1 = c1;
            _br2 = r2;
            _bc2 = c2;
            InvalidateVisual();
        }

        public void SetArea(TableArea area)
        {
            _area = area;
            InvalidateVisual();
        }

        public void SetView(Int32Rect view)
        {
            if (view.Equals(_view)) return;
            _view = view;
            // While collapsed the view is only stored, and the next render picks it up.
            if (Visibility != Visibility.Collapsed) InvalidateVisual();
        }

        private Rect Scale(int r1, int c1, int r2, int c2)
        {
            // Cells are 1-based and inclusive inside a 2-point border; with 10 columns cw = 11.6,
            // and columns 3–4 map to x 25.2 and width 23.2. Each size is at least 1 point.
            double cw = (Width - 4) / _cols;
            double ch = (Height - 4) / _rows;
            return new Rect(2 + (c1 - 1) * cw, 2 + (r1 - 1) * ch,
                Math.Max(1, (c2 - c1 + 1) * cw), Math.Max(1, (r2 - r1 + 1) * ch));
        }

        protected override void OnRender(DrawingContext dc)
        {
            // Missing theme resources fall back to fixed brushes.
            Brush bg = TryFindResource("CardBrush") as Brush ?? Brushes.White;
            Brush line = TryFindResource("LineBrush") as Brush ?? Brushes.LightGray;
            Brush strong = TryFindResource("LineStrongBrush") as Brush ?? Brushes.Gray;
            Brush muted = TryFindResource("MutedBrush") as Brush ?? Brushes.Gray;
            Brush accent = TryFindResource("AccentBrush") as Brush ?? Brushes.DodgerBlue;

            var outline = new Rect(0.5, 0.5, Width - 1, Height - 1);
            dc.DrawRoundedRectangle(bg, new Pen(strong, 1), outline, 4, 4);
            if (_sheet == null) return;

            // Clipping to the outline cuts frames that reach beyond the grid size.
            dc.PushClip(new RectangleGeometry(outline));
            // Max keeps a sheet whose last index is below its first at one cell.
            dc.DrawRectangle(line, null, Scale(_sheet.FirstRow, _sheet.FirstCol,
                Math.Max(_sheet.FirstRow, _sheet.LastRow), Math.Max(_sheet.FirstCol, _sheet.LastCol)));
            dc.DrawRectangle(null, new Pen(muted, 1) { DashStyle = DashStyles.Dash }, Scale(_br1, _bc1, _br2, _bc2));
            if (!_view.IsEmpty)
                dc.DrawRectangle(null, new Pen(muted, 1), Scale(_view.Y, _view.X, _view.Y + _view.Height - 1, _view.X + _view.Width - 1));
            if (_area != null && !_area.IsEmpty)
                dc.DrawRectangle(null, new Pen(accent, 2), Scale(_area.RowFrom, _area.ColFrom, _area.RowTo, _area.ColTo));
            dc.Pop();                                     // RectangleGeometry
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            Point p = e.GetPosition(this);
            double cw = (Width - 4) / _cols;
            double ch = (Height - 4) / _rows;
            // Inverse of Scale: p.X 30 with cw 11.6 gives floor(28 / 11.6) + 1 = column 3, clamped
            // to 1.._cols.
            int col = Math.Max(1, Math.Min(_cols, (int)((p.X - 2) / cw) + 1));
            int row = Math.Max(1, Math.Min(_rows, (int)((p.Y - 2) / ch) + 1));
            Jump?.Invoke(row, col);
            e.Handled = true;
        }
    }
}
