/*
 * Hosts the system schemes view for a Revit document: it creates the view model, makes it the
 * DataContext and gives it this window as owner. A grip on the scheme's frame changes the margin
 * by dragging: Grip_Down records an offset and captures the mouse, Grip_Move passes each position
 * less that offset to DragMargin, and Grip_Up or a released button ends capture. The two fields
 * hold that drag state between events.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.UI;
using AlraDex.Core.Themes;
using AlraDex.SystemSchemes.Assets;
using AlraDex.SystemSchemes.ViewModels;

namespace AlraDex.SystemSchemes.Views
{
    public partial class SystemSchemesWindow : Window
    {
        private bool _dragging;
        private double _grab;

        public SystemSchemesWindow(UIDocument uidoc)
        {
            ThemeManager.EnsureInitialized();
            InitializeComponent();

            SystemSchemesViewModel vm = new SystemSchemesViewModel(uidoc);
            DataContext = vm;
            vm.OwnerWindow = this;
            // A failure to build the icon is swallowed, leaving the window's default icon.
            try { Icon = SystemSchemesIcon.Create(32); } catch { }

            // The frame's grip sets the margin by dragging it along the canvas.
            FrameGrip.MouseLeftButtonDown += Grip_Down;
            FrameGrip.MouseMove += Grip_Move;
            FrameGrip.MouseLeftButtonUp += Grip_Up;
        }

        /// <summary>
        /// The handle on the scheme's frame: the mouse's offset from the frame's current end is kept
        /// while dragging, and the rest of the position becomes the new margin.
        /// </summary>
        private void Grip_Down(object sender, MouseButtonEventArgs e)
        {
            double gap = (DataContext as SystemSchemesViewModel)?.SchemeMargin ?? 0.0;
            // Keeping the press point's offset from the frame's current end means the first move
            // does not jump the frame to the cursor.
            _grab = e.GetPosition(SchemeCanvas).X - SystemSchemeLayout.FaceX(SystemSchemeLayout.Gap(gap));
            _dragging = true;
            FrameGrip.CaptureMouse();
            e.Handled = true;
        }

        private void Grip_Move(object sender, MouseEventArgs e)
        {
            if (!_dragging)
            {
                return;
            }
            
            // A move arriving without the left button pressed ends the drag without changing the
            // margin, so a missed button-up cannot leave the grip captured.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                _dragging = false;
                FrameGrip.ReleaseMouseCapture();
                return;
            }

            (DataContext as SystemSchemesViewModel)?.DragMargin(e.GetPosition(SchemeCanvas).X - _grab);
        }

        private void Grip_Up(object sender, MouseButtonEventArgs e)
        {
            if (!_dragging)
            {
                return;
            }

            _dragging = false;
            FrameGrip.ReleaseMouseCapture();
            e.Handled = true;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The title bar is themed here, after the base call, once the window's native handle
            // exists.
            ThemeManager.TitleBar(this);
        }
    }
}
