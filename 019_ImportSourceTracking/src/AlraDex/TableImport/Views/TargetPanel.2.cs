/*
 * Lets the user drag WidthHandle across SchemeCanvas to set the table width in millimetres on the
 * SheetLayout that the IImportOwner data context exposes as Plan. A press records the start point,
 * width and scale, captures the mouse and holds the plan. Each move sets the width measured from
 * that start. Release only drops capture, and losing capture is what ends the drag.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ImportSourceTracking;

namespace AlraDex.TableImport.Views
{
    public partial class TargetPanel : UserControl
    {
        private bool _dragging;
        private double _startX;
        private double _startMm;
        private double _mmPerPoint;

        public TargetPanel()
        {
            InitializeComponent();
            WidthHandle.LostMouseCapture += OnHandleLost;
        }

        private SheetLayout Plan { get { return (DataContext as IImportOwner)?.Plan; } }

        private void OnHandleDown(object sender, MouseButtonEventArgs e)
        {
            SheetLayout plan = Plan;
            if (plan == null || !plan.HasSize || plan.BookMmPerPoint <= 0) return;
            _startX = e.GetPosition(SchemeCanvas).X;
            _startMm = plan.BookWidthMm;
            _mmPerPoint = plan.BookMmPerPoint;
            // If capture fails the drag never starts, so moves are ignored and no hold is set.
            _dragging = WidthHandle.CaptureMouse();
            if (_dragging) plan.SetHold(true);
            e.Handled = true;
        }

        private void OnHandleMove(object sender, MouseEventArgs e)
        {
            if (!_dragging) return;
            // The width is measured from the press, not the last move. Example: a 100 mm start at
            // 0.5 mm per point, moved 40 points right, gives 120 mm.
            double dx = e.GetPosition(SchemeCanvas).X - _startX;
            Plan?.SetTableWidthMm(_startMm + dx * _mmPerPoint);
            e.Handled = true;
        }

        private void OnHandleUp(object sender, MouseButtonEventArgs e)
        {
            if (!_dragging) return;
            WidthHandle.ReleaseMouseCapture();                   // ends below
            e.Handled = true;
        }

        /// <summary>Must turn the flag off even when capture is taken elsewhere.</summary>
        private void OnHandleLost(object sender, MouseEventArgs e)
        {
            if (!_dragging) return;
            _dragging = false;
            Plan?.SetHold(false);
        }
    }
}
