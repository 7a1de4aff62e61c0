using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AlraDex.Core.Xlsx;
using AlraDex.TableImport.ViewModels;
using SheetGridPart = ImportSourceTracking.HeaderRegion;

namespace AlraDex.TableImport.Views
{
    /// <summary>
    /// The chosen sheet of the window's view model as a grid with its column and row headers; the area
    /// to import is drawn over it, and dragging over the cells picks a new one. The corner asks for
    /// the used cells.
    /// </summary>
    public sealed class SheetGridView : Grid
    {
        public event EventHandler<SheetRangeEventArgs> RangePicked;
        public event EventHandler UsedCellsRequested;

        private readonly SheetGridRenderer _cells = new SheetGridRenderer { Part = SheetGridPart.Data, Cursor = Cursors.Cross };
        private readonly SheetGridRenderer _columns = new SheetGridRenderer { Part = SheetGridPart.ColumnHeaders };
        private readonly SheetGridRenderer _rows = new SheetGridRenderer { Part = SheetGridPart.RowHeaders };
        private TableImportViewModel _vm;
        private bool _dragging;

        public SheetGridView()
        {
            var inner = new Grid();
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            inner.ColumnDefinitions.Add(new ColumnDefinition());
            inner.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            inner.RowDefinitions.Add(new RowDefinition());
            var corner = new Button { Content = "⌗", ToolTip = "Используемые ячейки" };
            corner.Click += delegate { UsedCellsRequested?.Invoke(this, EventArgs.Empty); };
            Place(inner, corner, 0, 0);
            Place(inner, _columns, 0, 1);
            Place(inner, _rows, 1, 0);
            Place(inner, _cells, 1, 1);
            Children.Add(new ScrollViewer { Content = inner, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto });
            _cells.MouseLeftButtonDown += OnCellsDown;
            _cells.MouseMove += delegate { if (_dragging) Extend(); };
            _cells.MouseLeftButtonUp += delegate { if (_dragging) { _dragging = false; _cells.ReleaseMouseCapture(); Picked(); } };
            DataContextChanged += delegate
            {
                if (_vm != null) _vm.PropertyChanged -= OnModelChanged;
                _vm = DataContext as TableImportViewModel;
                if (_vm != null) _vm.PropertyChanged += OnModelChanged;
                Show();
            };
        }

        private static void Place(Grid grid, UIElement element, int row, int col)
        {
            SetRow(element, row);
            SetColumn(element, col);
            grid.Children.Add(element);
        }

        private void OnModelChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == null || e.PropertyName == "SheetData" || e.PropertyName == "PreviewArea"
                || e.PropertyName == "KeepFormatting" || e.PropertyName == "DrawGrid") Show();
        }

        /// <summary>The sheet's used cells, and the area if it reaches past them.</summary>
        private void Show()
        {
            XlsxSheet sheet = _vm == null ? null : _vm.SheetData;
            var area = _vm == null ? null : _vm.PreviewArea;
            foreach (SheetGridRenderer part in new[] { _cells, _columns, _rows })
            {
                part.Sheet = sheet;
                part.Built = true;
                part.KeepFormatting = _vm == null || _vm.KeepFormatting;
                part.DrawGrid = _vm != null && _vm.DrawGrid;
                part.LastRow = Math.Max(sheet == null ? 1 : sheet.LastRow, area == null ? 1 : area.RowTo);
                part.LastCol = Math.Max(sheet == null ? 1 : sheet.LastCol, area == null ? 1 : area.ColTo);
                part.Recompute();
            }
            if (!_dragging)
            {
                _cells.SelFirstRow = area == null ? 0 : area.RowFrom;
                _cells.SelFirstCol = area == null ? 0 : area.ColFrom;
                _cells.SelLastRow = area == null ? 0 : area.RowTo;
                _cells.SelLastCol = area == null ? 0 : area.ColTo;
                _cells.InvalidateVisual();
            }
        }

        private void OnCellsDown(object sender, MouseButtonEventArgs e)
        {
            Point p = e.GetPosition(_cells);
            int row = _cells.RowAt(p.Y), col = _cells.ColAt(p.X);
            if (row < 0 || col < 0) return;
            _dragging = _cells.CaptureMouse();
            _cells.SelFirstRow = _cells.SelLastRow = row;
            _cells.SelFirstCol = _cells.SelLastCol = col;
            _cells.InvalidateVisual();
            e.Handled = true;
        }

        private void Extend()
        {
            Point p = Mouse.GetPosition(_cells);
            int row = _cells.RowAtClamped(p.Y), col = _cells.ColAtClamped(p.X);
            if (row < 0 || col < 0) return;
            _cells.SelLastRow = row;
            _cells.SelLastCol = col;
            _cells.InvalidateVisual();
        }

        private void Picked()
        {
            RangePicked?.Invoke(this, new SheetRangeEventArgs(_cells.SelFirstRow, _cells.SelFirstCol, _cells.SelLastRow, _cells.SelLastCol));
        }
    }
}
