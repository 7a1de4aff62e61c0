/*
 * Code-behind for the view-crop window. The constructor builds a ViewCropViewModel from the Revit
 * UIDocument, binds it as DataContext, and registers the window with UpdaterHost once between
 * Loaded and Closed. The mask field inserts a parameter at the caret through the view model. The
 * crop-edge hit elements share one press, move and release cycle: press captures the mouse, move
 * turns the pointer position into an offset for the grabbed edge once it passes a small threshold,
 * and a release without dragging toggles the crop box instead.
 */
using System;
using System.Windows;
using System.Windows.Input;
using ApartmentImport;
using ApartmentRooms;
using Autodesk.Revit.UI;
using AlraDex.Apartments.Services;
using AlraDex.Core.Themes;

namespace AlraDex.Apartments.Views
{
    public partial class ApartmentViewsWindow : Window
    {
        private readonly ViewCropViewModel _vm;
        /// <summary>
        /// Pairs BeginWindow with EndWindow: it is set on the first Loaded and checked and cleared
        /// on Closed, so EndWindow runs only after BeginWindow did.
        /// </summary>
        private bool _counted;

        // Перетаскивание рамки области по одному ребру: запоминается точка захвата и ребро под мышью.
        private FrameworkElement? _cropHit;
        private Point _cropDownAt;
        private bool _cropDragging;

        public ApartmentViewsWindow(UIDocument uidoc)
        {
            ThemeManager.EnsureInitialized();
            InitializeComponent();
            _vm = new ViewCropViewModel(uidoc) { OwnerWindow = this };
            _vm.Presets.OwnerWindow = this;
            DataContext = _vm;

            Loaded += (_, _) =>
            {
                if (_counted) return;
                _counted = true;
                UpdaterHost.BeginWindow();
            };
            Closed += (_, _) =>
            {
                if (_counted) UpdaterHost.EndWindow();
                _counted = false;
                // The preview is torn down on every close, whether or not BeginWindow ran.
                _vm.TeardownPreview();
            };

            try { Icon = CropIconLoader.Load(32); } catch { /* иконка окна не обязательна */ }
        }

        #region Название вида

        /// <summary>Вставляет параметр в шаблон в позиции каретки.</summary>
        private void InsertParameter_Click(object sender, RoutedEventArgs e)
        {
            // A negative result means nothing was inserted. Otherwise the value is the caret
            // position to restore, clamped below in case the text is shorter.
            int caretBefore = _vm.InsertParameter(MaskBox.CaretIndex);
            if (caretBefore < 0) return;
            // Фокус уходит на кнопки — вернуть его и каретку после вставки.
            MaskBox.Focus();
            MaskBox.CaretIndex = System.Math.Min(caretBefore, MaskBox.Text.Length);
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
        #endregion

        #region Перетаскивание области

        private void CropHit_Down(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement hit) return;
            _cropHit = hit;
            _cropDownAt = e.GetPosition(CropCanvas);
            _cropDragging = false;
            // Capture keeps Move and Up events coming to this element even when the pointer leaves
            // its thin hit area. Handled stops the press from reaching elements underneath.
            hit.CaptureMouse();
            e.Handled = true;
        }

        private void CropHit_Move(object sender, MouseEventArgs e)
        {
            // Ignores moves with no active press, and moves raised by any element other than the
            // one that was pressed.
            if (_cropHit is null || !ReferenceEquals(sender, _cropHit)) return;
            Point p = e.GetPosition(CropCanvas);
            if (!_cropDragging)
            {
                // Защита от дрожания: сдвиг считаем только от порога.
                if ((p - _cropDownAt).Length < 3) return;
            }
            // Once the threshold is passed, the flag stays set until release, so small later moves
            // still resize.
            _cropDragging = true;

            // Смещение считается от того ребра, за которое тянут.
            double d;
            // The offset is measured from that edge's fixed canvas position, not from the press
            // point. With the top edge and the pointer at Y=20, d is 10; with the right edge at
            // X=170, d is -10. Any hit that is not top, right or bottom is treated as the left
            // edge.
            if (ReferenceEquals(_cropHit, CropTopHit)) d = 30 - p.Y;
            else if (ReferenceEquals(_cropHit, CropRightHit)) d = p.X - 180;
            else if (ReferenceEquals(_cropHit, CropBottomHit)) d = p.Y - 130;
            else d = 60 - p.X;
            _vm.ResizeCrop(d);
        }

        private void CropHit_Up(object sender, MouseButtonEventArgs e)
        {
            if (_cropHit is null) return;
            FrameworkElement hit = _cropHit;
            // The field is cleared before the capture is released, so later Move events are
            // ignored by the check in CropHit_Move.
            _cropHit = null;
            hit.ReleaseMouseCapture();
            // Без протаскивания — просто переключение области целиком.
            if (!_cropDragging) _vm.ShowCropBox = !_vm.ShowCropBox;
            // Reset so the next press starts below the threshold again.
            _cropDragging = false;
            e.Handled = true;
        }

        #endregion

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // Runs here because the window handle exists by OnSourceInitialized, which the title
            // bar styling needs.
            ThemeManager.TitleBar(this);
        }
    }
}
