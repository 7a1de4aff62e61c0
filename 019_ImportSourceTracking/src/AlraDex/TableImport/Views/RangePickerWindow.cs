/*
 * A WPF dialog for picking a cell range on one sheet, with three input paths: a preset list, a
 * text box, and a mouse drag over a preview grid. All three paths meet in the range text and in
 * the grid's SelFirst/SelLast properties. The data grid sits inside the GridHost scroll viewer,
 * and two separate header renderers follow its scroll offsets through translate transforms. While
 * a drag is in progress, a dispatcher timer scrolls the viewer whenever the mouse nears an edge
 * and extends the selection. Select_Click parses the text again and stores the range in a
 * normalized form.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using AlraDex.Core.Themes;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using AlraDex.Core.Views;
using AlraDex.Core.Xlsx;
using TableImportIcon = ImportSourceTracking.ToolbarIcon;
using SheetGridPart = ImportSourceTracking.HeaderRegion;

namespace AlraDex.TableImport.Views
{
    /// <summary>
    /// Окно выбора диапазона на конкретном листе. Слева список готовых диапазонов, справа
    /// предпросмотр фрагмента листа с закреплёнными заголовками колонок и строк.
    /// Выделение можно рамкой мышью, список диапазонов заполняет поле, координаты A1:D20 вбиваются
    /// вручную. При перетаскивании за границу видимой области окно прокручивает лист само.
    /// </summary>
    public partial class RangePickerWindow : Window
    {
        private const string Title_ = "AlraDex: Выбор диапазона";
        /// <summary>
        /// These caps bound the preview size; cells beyond them can only be reached by typing the
        /// range.
        /// </summary>
        private const int LimitRows = 200, LimitCols = 100;
        /// <summary>
        /// Every 45 ms during a drag, a mouse within 24 px of a viewport edge scrolls the view by
        /// 10 px in that direction.
        /// </summary>
        private static readonly TimeSpan AutoScrollInterval = TimeSpan.FromMilliseconds(45);
        private const double AutoScrollMargin = 24;
        private const double AutoScrollStep = 10;

        private readonly XlsxSheet _sheet;
        /// <summary>
        /// These are the 1-based bounds of the previewed block after clamping to at least 1 and to
        /// the row and column limits.
        /// </summary>
        private readonly int _firstRow, _firstCol, _lastRow, _lastCol;
        private readonly SheetGridRenderer _grid;
        private readonly DispatcherTimer _autoScrollTimer;
        /// <summary>
        /// This is true from a mouse-down on a cell until the button is released, and the
        /// auto-scroll timer stops itself once it sees false.
        /// </summary>
        private bool _dragging;
        /// <summary>
        /// This guard is set while the code writes the range text itself, so RangeText_TextChanged
        /// does not parse the text back into the selection.
        /// </summary>
        private bool _settingRangeText;

        /// <summary>
        /// This is assigned only in Select_Click, in the form produced by XlsxRange.Format, and
        /// stays null if the dialog is cancelled.
        /// </summary>
        public string SelectedRange { get; private set; }

        [DllImport("dwmapi.dll", PreserveSig = true)]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd,
            int attr, ref int value, int size);

        // --- строки заголовков ---
        private readonly TranslateTransform _colScrollTransform = new TranslateTransform();
        private readonly TranslateTransform _rowScrollTransform = new TranslateTransform();

        public RangePickerWindow(XlsxSheet sheet, XlsxWorkbookInfo workbook, string currentRange)
        {
            ThemeManager.EnsureInitialized();
            InitializeComponent();
            _sheet = sheet ?? new XlsxSheet();
            // A null sheet becomes an empty XlsxSheet, so every later member access has an object
            // to work on.
            _firstRow = Math.Max(1, _sheet.FirstRow);
            _firstCol = Math.Max(1, _sheet.FirstCol);
            int lastRow = Math.Max(_firstRow, _sheet.LastRow);
            int lastCol = Math.Max(_firstCol, _sheet.LastCol);
            // For example, FirstRow 3 and LastRow 500 give _lastRow = min(500, 3 + 200 - 1) = 202.
            _lastRow = Math.Min(lastRow, _firstRow + LimitRows - 1);
            _lastCol = Math.Min(lastCol, _firstCol + LimitCols - 1);
            // The note appears only when either dimension was cut by the limits.
            if (lastRow > _lastRow || lastCol > _lastCol)
            {
                LimitNote.Text = "Лист больше предпросмотра, показаны первые "
                    + LimitRows + " строк и " + LimitCols + " колонок. Остальное можно указать "
                    + "в поле диапазона вручную.";
                LimitNote.Visibility = Visibility.Visible;
            }

            _grid = new SheetGridRenderer
            {
                Sheet = _sheet, Part = SheetGridPart.Data,
                FirstRow = _firstRow, FirstCol = _firstCol, LastRow = _lastRow, LastCol = _lastCol,
                ColPxMin = 40, ColPxMax = 180, RowPxMin = 18, RowPxMax = 44,
                Cursor = Cursors.Cross
            };
            // Recompute runs before the header strips are built, because those strips copy the
            // grid's sizing and header dimensions.
            _grid.Recompute();
            _grid.MouseLeftButtonDown += Grid_MouseLeftButtonDown;
            _grid.MouseMove += Grid_MouseMove;
            _grid.MouseLeftButtonUp += Grid_MouseLeftButtonUp;

            // GridHost is the scroll viewer whose offsets drive both the header transforms and the
            // auto-scroll.
            GridHost.Content = _grid;
            BuildHeaderStrips();

            _autoScrollTimer = new DispatcherTimer { Interval = AutoScrollInterval };
            _autoScrollTimer.Tick += AutoScrollTimer_Tick;

            BuildPresetList(workbook);
            RangeText.Text = currentRange ?? string.Empty;
            // This call highlights the initial range, and invalid or empty text leaves no
            // selection.
            ApplySelectionFromText();
            // A failure while rendering the icon is ignored and the window keeps its default icon.
            try { Icon = TableImportIcon.RenderIcon(32); } catch { }
        }

        // Заголовки колонок и строк всегда видно, они двигаются вместе с сеткой
        private void BuildHeaderStrips()
        {
            // Shifting the scroll viewer right and down leaves the top and left bands free for the
            // header strips and the corner cell.
            GridHost.Margin = new Thickness(_grid.HeaderColWidth,
                _grid.HeaderRowHeight, 0, 0);
            // Горизонтальная линия заголовков колонок
            var colHeaders = new SheetGridRenderer
            {
                Sheet = _sheet, Part = SheetGridPart.ColumnHeaders,
                FirstRow = _firstRow, FirstCol = _firstCol, LastRow = _lastRow, LastCol = _lastCol,
                ColPxMin = _grid.ColPxMin, ColPxMax = _grid.ColPxMax,
                RowPxMin = _grid.RowPxMin, RowPxMax = _grid.RowPxMax,
                HeaderColWidth = _grid.HeaderColWidth, HeaderRowHeight = _grid.HeaderRowHeight,
                RenderTransform = _colScrollTransform
            };
            colHeaders.Recompute();
            // Линия заголовков строк
            var rowHeaders = new SheetGridRenderer
            {
                Sheet = _sheet, Part = SheetGridPart.RowHeaders,
                FirstRow = _firstRow, FirstCol = _firstCol, LastRow = _lastRow, LastCol = _lastCol,
                ColPxMin = _grid.ColPxMin, ColPxMax = _grid.ColPxMax,
                RowPxMin = _grid.RowPxMin, RowPxMax = _grid.RowPxMax,
                HeaderColWidth = _grid.HeaderColWidth, HeaderRowHeight = _grid.HeaderRowHeight,
                RenderTransform = _rowScrollTransform
            };
            rowHeaders.Recompute();
            var colHost = new Border
            {
                Child = colHeaders, ClipToBounds = true, Height = _grid.HeaderRowHeight,
                HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Top,
                // Справа место под вертикальную полосу прокрутки
                Margin = new Thickness(_grid.HeaderColWidth, 0, AutoScrollStep, 0)
            };
            var rowHost = new Border
            {
                Child = rowHeaders, ClipToBounds = true, Width = _grid.HeaderColWidth,
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Stretch,
                // Снизу место под горизонтальную полосу прокрутки
                Margin = new Thickness(0, _grid.HeaderRowHeight, 0, AutoScrollStep)
            };
            var corner = new Border
            {
                Width = _grid.HeaderColWidth, Height = _grid.HeaderRowHeight,
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                BorderThickness = new Thickness(0, 0, 1, 1)
            };
            corner.SetResourceReference(Border.BackgroundProperty, "InputBrush");
            corner.SetResourceReference(Border.BorderBrushProperty, "LineStrongBrush");
            GridArea.Children.Add(colHost);
            GridArea.Children.Add(rowHost);
            GridArea.Children.Add(corner);
        }

        private void GridHost_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // The offsets are negated so the headers move opposite to the scroll and stay aligned
            // with the visible cells.
            _colScrollTransform.X = -e.HorizontalOffset;
            _rowScrollTransform.Y = -e.VerticalOffset;
        }

        /// <summary>
        /// This is one preset entry; when Range is empty, the display text alone is shown.
        /// </summary>
        private sealed class RangeOption
        {
            public RangeOption(string display, string range)
            {
                Display = display; Range = range;
            }

            public string Display { get; }
            public string Range { get; }
            public string Hint
            {
                get
                {
                    // This is tooltip text, with the range on a second line when one exists.
                    return !string.IsNullOrEmpty(Range) ? Display + Environment.NewLine + "Диапазон: " + Range : Display;
                }
            }

            public override string ToString()
            {
                // ToString is used as the list item text, for example "Print area  ·  A1:F20".
                return !string.IsNullOrEmpty(Range) ? Display + "  ·  " + Range : Display;
            }
        }

        private void BuildPresetList(XlsxWorkbookInfo workbook)
        {
            var options = new List<RangeOption>();
            // Presets are added in a fixed order: used cells, then the print area, then the
            // workbook's named ranges for this sheet; entries with an empty reference are skipped.
            if (!string.IsNullOrEmpty(_sheet.UsedRangeRef))
                options.Add(new RangeOption("Используемые ячейки", _sheet.UsedRangeRef));
            if (!string.IsNullOrEmpty(_sheet.PrintArea))
                options.Add(new RangeOption("Область печати", _sheet.PrintArea));
            List<XlsxDefinedRange> named = workbook != null ? workbook.RangesOf(_sheet.Name) : null;
            if (named != null)
                foreach (XlsxDefinedRange dr in named)
                    if (!string.IsNullOrEmpty(dr.Ref))
                        options.Add(new RangeOption(dr.Name, dr.Ref));
            PresetList.ItemsSource = options;
        }

        private void PresetList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selected = PresetList.SelectedItem as RangeOption;
            // Writing the text here is not guarded, so the change handler reparses the text and
            // updates the grid selection.
            if (selected != null && !string.IsNullOrEmpty(selected.Range))
                RangeText.Text = selected.Range;
        }

        private void RangeText_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_settingRangeText) return;
            ApplySelectionFromText();
        }

        private void ApplySelectionFromText()
        {
            int r1, c1, r2, c2;
            // Unparseable text leaves the previous selection on the grid unchanged.
            if (!XlsxRange.TryParse(RangeText.Text, out r1, out c1, out r2, out c2)) return;
            _grid.SelFirstRow = r1; _grid.SelFirstCol = c1;
            _grid.SelLastRow = r2; _grid.SelLastCol = c2;
            _grid.InvalidateVisual();
            Rect rect = _grid.RangeRect(r1, c1, r2, c2);
            // The view scrolls only when the range maps to a non-empty rectangle, and any
            // exception from BringIntoView is ignored.
            if (rect != Rect.Empty)
            {
                try { _grid.BringIntoView(rect); } catch { }
            }
        }

        private void SetRangeText(string value)
        {
            // The flag is raised around the assignment so the synchronous TextChanged event
            // returns early.
            _settingRangeText = true;
            RangeText.Text = value;
            _settingRangeText = false;
        }

        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Point p = e.GetPosition(_grid);
            int row = _grid.RowAt(p.Y), col = _grid.ColAt(p.X);
            // A click outside the cells, where RowAt or ColAt returns a negative value, does not
            // start a drag.
            if (row < 0 || col < 0) return;
            _dragging = true;
            // Capturing the mouse keeps move and up events arriving when the pointer leaves the
            // grid.
            _grid.CaptureMouse();
            _grid.SelFirstRow = _grid.SelLastRow = row;
            _grid.SelFirstCol = _grid.SelLastCol = col;
            _grid.InvalidateVisual();
            // The drag starts as a single cell: row 3, column 2 is formatted through Format(3, 2,
            // 3, 2).
            SetRangeText(XlsxRange.Format(row, col, row, col));
            // The timer starts with every drag, and its tick does nothing while the mouse is away
            // from the edges.
            _autoScrollTimer.Start();
        }

        private void Grid_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_dragging) return;
            ExtendSelectionFromCurrentMouse();
        }

        private void Grid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_dragging) return;
            _dragging = false;
            _grid.ReleaseMouseCapture();
            _autoScrollTimer.Stop();
        }

        private void ExtendSelectionFromCurrentMouse()
        {
            // Позиция берётся относительно всей сетки и прижимается к её краям,
            // поэтому выделение продолжается и за границей видимой части.
            Point p = Mouse.GetPosition(_grid);
            // The clamped lookup maps a point beyond the grid to the nearest edge row or column,
            // so the selection keeps growing past the visible area.
            int row = _grid.RowAtClamped(p.Y), col = _grid.ColAtClamped(p.X);
            if (row < 0 || col < 0) return;
            // SelFirst stays the anchor, and SelLast can lie above or left of it while only the
            // text is normalized.
            _grid.SelLastRow = row; _grid.SelLastCol = col;
            _grid.InvalidateVisual();
            // With anchor row 10, column 4 and the mouse at row 3, column 2, the text becomes rows
            // 3–10 and columns 2–4.
            int r1 = Math.Min(_grid.SelFirstRow, row), r2 = Math.Max(_grid.SelFirstRow, row);
            int c1 = Math.Min(_grid.SelFirstCol, col), c2 = Math.Max(_grid.SelFirstCol, col);
            SetRangeText(XlsxRange.Format(r1, c1, r2, c2));
        }

        private void AutoScrollTimer_Tick(object sender, EventArgs e)
        {
            if (!_dragging)
            {
                _autoScrollTimer.Stop();
                return;
            }
            // Координаты мыши ищем относительно видимой части сетки.
            Point p = Mouse.GetPosition(GridHost);
            // With a viewport 400 px wide and the mouse at X = 390, 390 > 376 gives dx = 1, which
            // scrolls 10 px right.
            double dx = p.X < AutoScrollMargin ? -1 : (p.X > GridHost.ViewportWidth - AutoScrollMargin ? 1 : 0);
            double dy = p.Y < AutoScrollMargin ? -1 : (p.Y > GridHost.ViewportHeight - AutoScrollMargin ? 1 : 0);
            if (dx == 0 && dy == 0) return;
            if (dx != 0) GridHost.ScrollToHorizontalOffset(GridHost.HorizontalOffset + dx * AutoScrollStep);
            if (dy != 0) GridHost.ScrollToVerticalOffset(GridHost.VerticalOffset + dy * AutoScrollStep);
            // After scrolling, the cell under a still mouse has changed, so the selection is
            // extended again.
            ExtendSelectionFromCurrentMouse();
        }

        private void Select_Click(object sender, RoutedEventArgs e)
        {
            int r1, c1, r2, c2;
            // The text is validated only here, since typing invalid text is allowed while the
            // dialog is open.
            if (!XlsxRange.TryParse(RangeText.Text, out r1, out c1, out r2, out c2))
            {
                TelretiaDialog.Message(this, "Не понят диапазон, ожидается вид A1:F20.", Title_);
                return;
            }
            // Storing the formatted parse result instead of the raw text gives callers one
            // consistent notation.
            SelectedRange = XlsxRange.Format(r1, c1, r2, c2);
            // Setting DialogResult to true closes the modal dialog and reports success.
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Closing without setting DialogResult leaves SelectedRange null.
            Close();
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            try
            {
                // The window handle first exists at this point, which is why the DWM call is made
                // here and not in the constructor.
                IntPtr hwnd = new WindowInteropHelper(this).Handle;
                int dark = ThemeManager.IsDark ? 1 : 0;
                // The flag is passed as a 4-byte int, 1 for the dark theme and 0 otherwise, and
                // any failure is ignored.
                DwmSetWindowAttribute(hwnd, 20, ref dark, 4);
            }
            catch { }
        }
    }
}
