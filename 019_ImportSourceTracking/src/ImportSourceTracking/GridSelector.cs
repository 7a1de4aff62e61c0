/*
 * A minimap control that draws a grid's regions as scaled rectangles inside a 2-pixel inset: the
 * sheet's used range is filled, the selection is dashed, the visible rectangle is framed and the
 * highlight is drawn in the accent brush. Setters store their state and invalidate, and OnRender
 * redraws everything from those fields. A left click is turned back into a 1-based row and column
 * and raised through Jump. Theme changes trigger a repaint, and the subscription is managed across
 * load and unload.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using App.Strings;
using AlraDex.Core.Themes;

namespace ImportSourceTracking
{
    internal sealed partial class GridSelector : FrameworkElement
    {
        /// <summary>
        /// The selection corners are 1-based rows and columns, as CellRect expects, and are drawn
        /// as given without reordering.
        /// </summary>
        private int _br1;
        private int _bc1;
        private int _br2;
        private int _bc2;
        private CellRange _area;

        public event Action<int, int> Jump;

        /// <summary>
        /// These start at 1, so the cell-size divisions in CellRect and the click handler never
        /// divide by zero.
        /// </summary>
        private int _rows = 1;
        private int _cols = 1;
        /// <summary>
        /// X and Y hold the 1-based first column and row, and Width and Height hold the counts;
        /// Empty means no view frame is drawn.
        /// </summary>
        private Int32Rect _view = Int32Rect.Empty;

        public GridSelector()
        {
            Width = 120;
            Height = 80;
            Cursor = Cursors.Hand;
            ToolTip = StringTable.LoadString25();
            // This handler is removed again on unload and re-added on load.
            ThemeManager.ThemeChanged += OnThemeChanged;
            Unloaded += OnUnloaded;
            Loaded += OnLoaded;
        }

        private void OnThemeChanged(object sender, EventArgs e)
        {
            InvalidateVisual();
        }

        public void SetSelection(
            int firstRow,
            int firstCol,
            int lastRow,
            int lastCol)
        {
            _br1 = firstRow;
            _bc1 = firstCol;
            _br2 = lastRow;
            _bc2 = lastCol;
            InvalidateVisual();
        }

        public void SetHighlight(
            CellRange range)
        {
            _area = range;
            InvalidateVisual();
        }

        public void SetVisibleRect(
            Int32Rect rect)
        {
            // An unchanged rectangle is ignored, which avoids redundant repaints.
            if (rect.Equals(_view))
            {
                return;
            }

            _view = rect;
            // A collapsed control still stores the new rectangle, so the next render uses it. It just
            // isn't repainted now.
            if (Visibility != Visibility.Collapsed)
            {
                InvalidateVisual();
            }
        }

        private Rect CellRect(
            int firstRow,
            int firstCol,
            int lastRow,
            int lastCol)
        {
            // Each row and column gets an equal share of the inset area. For example, with Width
            // 120 and 4 columns, cellWidth is 29, and column 3 starts at x = 2 + 2 * 29 = 60.
            var cellWidth = (Width - 4) / _cols;
            var cellHeight = (Height - 4) / _rows;
            // Math.Max keeps each side at least 1 pixel, so an inverted or zero-sized range still
            // produces a drawable rectangle.
            return new Rect(
                2 + ((firstCol - 1) * cellWidth),
                2 + ((firstRow - 1) * cellHeight),
                Math.Max(1, (lastCol - firstCol + 1) * cellWidth),
                Math.Max(1, (lastRow - firstRow + 1) * cellHeight));
        }

        protected override void OnRender(
            DrawingContext dc)
        {
            var background = TryFindResource(StringTable.LoadString6()) as Brush ?? Brushes.White;
            var fill = TryFindResource(StringTable.LoadString7()) as Brush ?? Brushes.LightGray;
            var border = TryFindResource(StringTable.LoadString8()) as Brush ?? Brushes.Gray;
            var frame = TryFindResource(StringTable.LoadString26()) as Brush ?? Brushes.Gray;
            var accent = TryFindResource(StringTable.LoadString16()) as Brush ?? Brushes.DodgerBlue;

            // The half-pixel offset lines the 1-pixel border up with device pixels.
            var bounds = new Rect(0.5, 0.5, Width - 1, Height - 1);
            dc.DrawRoundedRectangle(
                background,
                new Pen(border, 1),
                bounds,
                4,
                4);

            // Without a sheet, only the frame is drawn; returning before PushClip keeps the push
            // and pop balanced.
            if (_sheet == null)
            {
                return;
            }

            dc.PushClip(new RectangleGeometry(bounds));

            // The last row and column are clamped to at least the first, so an empty sheet still
            // fills one cell.
            dc.DrawRectangle(
                fill,
                null,
                CellRect(
                    _sheet.FirstRow,
                    _sheet.FirstCol,
                    Math.Max(_sheet.FirstRow, _sheet.LastRow),
                    Math.Max(_sheet.FirstCol, _sheet.LastCol)));

            dc.DrawRectangle(
                null,
                new Pen(frame, 1)
                {
                    DashStyle = DashStyles.Dash
                },
                CellRect(
                    _br1,
                    _bc1,
                    _br2,
                    _bc2));

            if (!_view.IsEmpty)
            {
                dc.DrawRectangle(
                    null,
                    new Pen(frame, 1),
                    CellRect(
                        _view.Y,
                        _view.X,
                        _view.Y + _view.Height - 1,
                        _view.X + _view.Width - 1));
            }

            if (_area != null && !_area.IsEmpty)
            {
                dc.DrawRectangle(
                    null,
                    new Pen(accent, 2),
                    CellRect(
                        _area.RowFrom,
                        _area.ColFrom,
                        _area.RowTo,
                        _area.ColTo));
            }

            // This pops the clip pushed above.
            dc.Pop();
        }

        protected override void OnMouseLeftButtonDown(
            MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            var position = e.GetPosition(this);
            var cellWidth = (Width - 4) / _cols;
            var cellHeight = (Height - 4) / _rows;
            // This inverts the CellRect mapping and clamps to the grid. For example, x = 65 with
            // cellWidth 29 gives (int)(63 / 29) + 1 = 3.
            var col = Math.Max(1, Math.Min(_cols, (int)((position.X - 2) / cellWidth) + 1));
            var row = Math.Max(1, Math.Min(_rows, (int)((position.Y - 2) / cellHeight) + 1));
            Jump?.Invoke(row, col);
            e.Handled = true;
        }

        private void OnUnloaded(
            object sender,
            RoutedEventArgs e)
        {
            ThemeManager.ThemeChanged -= OnThemeChanged;
        }

        private void OnLoaded(
            object sender,
            RoutedEventArgs e)
        {
            // Removing before adding keeps one subscription, both for the constructor's handler
            // and after an unload and reload.
            ThemeManager.ThemeChanged -= OnThemeChanged;
            ThemeManager.ThemeChanged += OnThemeChanged;
        }
    }
}
