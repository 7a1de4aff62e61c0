/*
 * Opens the scheme window for a Revit document with a new view model as its DataContext, and turns
 * drags on FrameGrip into MoveFrameTo calls on that view model. Grip_Down stores how far the
 * pointer sits from the frame's screen x and captures the mouse. Grip_Move sends the pointer x
 * minus that offset, and Grip_Up or a released button ends the drag.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using App.Isometry;
using AlraDex.Core.Themes;

namespace AlraDex.SystemSchemes.Views
{
    public partial class SystemSchemesWindow : Window
    {
        bool _dragging;
        /// <summary>
        /// Pointer offset from the frame edge, kept so the frame does not jump to the cursor when a
        /// drag starts.
        /// </summary>
        double _grab;

        public SystemSchemesWindow(Autodesk.Revit.UI.UIDocument uidoc)
        {
            ThemeManager.EnsureInitialized();
            InitializeComponent();
            var vm = new SystemSchemesViewModel(uidoc);
            DataContext = vm;
            vm.OwnerWindow = this;
            // If the icon cannot be created, the window keeps its default icon.
            try { Icon = IconRenderer.CreateIcon(32); } catch { }

            FrameGrip.MouseLeftButtonDown += Grip_Down;
            FrameGrip.MouseMove += Grip_Move;
            FrameGrip.MouseLeftButtonUp += Grip_Up;
        }

        void Grip_Down(object sender, MouseButtonEventArgs e)
        {
            double gap = (DataContext as SystemSchemesViewModel)?.SchemeMargin ?? 0;
            // The frame's screen x comes from the view model's margin; with no view model a margin
            // of 0 is used.
            _grab = e.GetPosition(SchemeCanvas).X - IsometricGeometry.ScreenXAt(IsometricGeometry.ComputeGap(gap));
            _dragging = true;
            FrameGrip.CaptureMouse();
            e.Handled = true;
        }

        void Grip_Move(object sender, MouseEventArgs e)
        {
            if (!_dragging) return;
            // Ends the drag if the button was released without a MouseUp reaching the grip.
            if (e.LeftButton != MouseButtonState.Pressed) { _dragging = false; FrameGrip.ReleaseMouseCapture(); return; }
            (DataContext as SystemSchemesViewModel)?.MoveFrameTo(e.GetPosition(SchemeCanvas).X - _grab);
        }

        void Grip_Up(object sender, MouseButtonEventArgs e)
        {
            if (!_dragging) return;
            _dragging = false;
            FrameGrip.ReleaseMouseCapture();
            e.Handled = true;
        }

        protected override void OnSourceInitialized(System.EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The title bar is styled here because the native window exists only once the source
            // is initialised.
            ThemeManager.TitleBar(this);
        }
    }
}
