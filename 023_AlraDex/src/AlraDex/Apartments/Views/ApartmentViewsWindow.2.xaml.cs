/*
 * Code-behind for a window that builds an ApartmentViewsViewModel from the Revit document and
 * reports its opening and closing to ApartmentsSession. It inserts parameters into the name mask
 * at the caret. It also turns mouse presses on the four crop-edge hit areas into drags or clicks.
 * A press captures the mouse and records its canvas point. Movement of 3 units or more becomes a
 * drag that sends an offset to the view model, while a release without a drag toggles ShowCropBox.
 */
using AlraDex.Apartments.Services;
using Apartments.Icons;
using AlraDex.Apartments.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.Revit.UI;

namespace AlraDex.Apartments.Views
{
    /// <summary>
    /// Settings window for view crop masks: the name mask with parameter insertion and a crop
    /// preview whose edges can be dragged or clicked.
    /// </summary>
    public partial class ApartmentViewsWindow : Window
    {
        private readonly ApartmentViewsViewModel _vm;
        /// <summary>
        /// Makes sure WindowOpened is reported at most once even if Loaded fires again, and that
        /// WindowClosed is reported only after an opening was counted.
        /// </summary>
        private bool _counted;

        public ApartmentViewsWindow(UIDocument uidoc)
        {
            AlraDex.Core.Themes.ThemeManager.EnsureInitialized();
            InitializeComponent();
            _vm = new ApartmentViewsViewModel(uidoc) { OwnerWindow = this };
            _vm.Presets.OwnerWindow = this;
            DataContext = _vm;

            Loaded += (s, e) =>
            {
                if (_counted) return;
                _counted = true;
                ApartmentsSession.WindowOpened();
            };
            Closed += (s, e) =>
            {
                if (_counted) ApartmentsSession.WindowClosed();
                _counted = false;
                _vm.OnWindowClosed();
            };

            try
            {
                Icon = PinIconFactory.CreatePinIcon(32);
            }
            catch
            {
                // The settings work without an icon; only the title bar is left plain.
            }
        }

        private void InsertParameter_Click(object sender, RoutedEventArgs e)
        {
            // The view model inserts at the caret and returns where the caret goes next.
            var caret = _vm.InsertParameter(MaskBox.CaretIndex);
            // A negative result means nothing was inserted, so focus and caret stay as they were.
            if (caret < 0)
            {
                return;
            }

            MaskBox.Focus();
            // Clamped to the text length so the caret is never set past the end of the text.
            MaskBox.CaretIndex = Math.Min(caret, MaskBox.Text.Length);
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private FrameworkElement _cropHit;
        private Point _cropDownAt;
        private bool _cropDragging;

        private void CropHit_Down(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is FrameworkElement element)) return;
            _cropHit = element;
            _cropDownAt = e.GetPosition(CropCanvas);
            _cropDragging = false;
            element.CaptureMouse();
            e.Handled = true;
        }

        private void CropHit_Move(object sender, MouseEventArgs e)
        {
            if (_cropHit == null || sender != _cropHit) return;
            var at = e.GetPosition(CropCanvas);
            // Movement under 3 canvas units from the press point is ignored so a slightly shaky
            // click still toggles; once dragging starts the threshold no longer applies.
            if (!_cropDragging && (at - _cropDownAt).Length < 3)
            {
                return;
            }
            _cropDragging = true;
            double offsetMm;
            // Each edge measures outward from a fixed canvas position: top 30, right 180, bottom
            // 130, left 60. For example, dragging the top edge to Y 20 gives 10 and to Y 40 gives
            // -10; any other hit element is treated as the left edge.
            if (_cropHit == CropTopHit) offsetMm = 30 - at.Y;
            else if (_cropHit == CropRightHit) offsetMm = at.X - 180;
            else if (_cropHit == CropBottomHit) offsetMm = at.Y - 130;
            else offsetMm = 60 - at.X;
            _vm.DragCrop(offsetMm);
        }

        private void CropHit_Up(object sender, MouseButtonEventArgs e)
        {
            if (_cropHit == null) return;
            var element = _cropHit;
            // Cleared first so any Move event arriving after the release is ignored.
            _cropHit = null;
            element.ReleaseMouseCapture();
            if (!_cropDragging)
            {
                // A press that never moved is a click and toggles the outline.
                _vm.ShowCropBox = !_vm.ShowCropBox;
            }
            _cropDragging = false;
            e.Handled = true;
        }
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            AlraDex.Core.Themes.ThemeManager.TitleBar(this);
        }
    }
}
