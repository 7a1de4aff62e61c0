using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AlraDex.TableImport.ViewModels;

namespace AlraDex.TableImport.Views
{
    /// <summary>
    /// The target page scheme; its right side can be dragged to change the page width.
    /// </summary>
    public partial class TargetPanel : UserControl
    {
        private bool _dragging;
        private double _startX;
        private double _startMm;
        private double _mmPerPoint;

        public TargetPanel()
        {
            InitializeComponent();
            // Capture is lost on a normal release as well as a forced one. The drag therefore ends
            // in this one place either way.
            WidthHandle.LostMouseCapture += OnHandleLost;
        }

        private SheetPlan Plan => DataContext is TableImportViewModel vm ? vm.Plan : null;

        private void OnHandleDown(object sender, MouseButtonEventArgs e)
        {
            var plan = Plan;
            // Without a size and a positive scale, pointer movement cannot be turned into
            // millimetres.
            if (plan == null || !plan.HasSize || plan.BookMmPerPoint <= 0) return;

            _startX = e.GetPosition(SchemeCanvas).X;
            _startMm = plan.BookWidthMm;
            _mmPerPoint = plan.BookMmPerPoint;

            // The drag counts only if capture was actually taken.
            _dragging = WidthHandle.CaptureMouse();
            if (_dragging) plan.Hold(true);
            e.Handled = true;
        }

        private void OnHandleMove(object sender, MouseEventArgs e)
        {
            if (!_dragging) return;

            // The cursor moved right, so the page got wider.
            double dx = e.GetPosition(SchemeCanvas).X - _startX;
            // Example: start at 210 mm with 0.5 mm per point, then move 40 points right, giving
            // 230 mm. Moving left gives a negative dx.
            Plan?.DragTo(_startMm + dx * _mmPerPoint);
            e.Handled = true;
        }

        private void OnHandleUp(object sender, MouseButtonEventArgs e)
        {
            if (!_dragging) return;
            // Releasing capture raises LostMouseCapture, and OnHandleLost then ends the drag.
            WidthHandle.ReleaseMouseCapture();
            e.Handled = true;
        }

        /// <summary>Alt+Tab, a dialog over the window — anything that takes the mouse away. The
        /// drag cannot wait for the button, which might never come back.</summary>
        private void OnHandleLost(object sender, MouseEventArgs e)
        {
            if (!_dragging) return;
            _dragging = false;
            Plan?.Hold(false);
        }
    }
}
