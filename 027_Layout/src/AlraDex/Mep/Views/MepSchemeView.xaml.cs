/*
 * Turns mouse drags on three canvas hit strips into calls on the MepScheme view model: an
 * elevation slider driven by vertical position, a section-cut ruler driven by horizontal position,
 * and a rotation dial driven by both coordinates. Each gesture follows the same pattern: press
 * begins it and captures the mouse, moves forward the point measured against SchemeCanvas, and
 * release or lost capture ends it. Elevation and rotation keep their in-progress state in the
 * model, while the cut ruler keeps its own in this view.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AlraDex.Mep.ViewModels;

namespace AlraDex.Mep.Views
{
    public partial class MepSchemeView : UserControl
    {
        // True while the section-cut ruler is being dragged.
        private bool _cutDragging;

        public MepSchemeView() { InitializeComponent(); }

        /// <summary>
        /// Null whenever the DataContext is not a MepScheme; every handler then does nothing.
        /// </summary>
        private MepScheme Model => DataContext as MepScheme;

        // Grab the drag-handle strips begin/extend/end the elevation slider.
        private void ElevationHit_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var m = Model;
            if (m == null) return;
            m.BeginElevationDrag(e.GetPosition(SchemeCanvas).Y);
            Capture(sender, e);
        }

        private void ElevationHit_MouseMove(object sender, MouseEventArgs e)
        {
            var m = Model;
            // Checking ElevationDragging makes moves that arrive before a begin, or after an end,
            // do nothing.
            if (m == null || !m.ElevationDragging) return;
            // If the button came up without an up event reaching this strip, the next move ends
            // the drag and drops capture instead of moving the slider.
            if (e.LeftButton != MouseButtonState.Pressed) { m.EndElevationDrag(); Release(sender); return; }
            m.DragElevation(e.GetPosition(SchemeCanvas).Y);
        }

        private void ElevationHit_MouseUp(object sender, MouseButtonEventArgs e)
        {
            var m = Model;
            if (m == null || !m.ElevationDragging) return;
            m.EndElevationDrag();
            Release(sender);
            // Marking the release handled keeps it from bubbling on to parent elements.
            e.Handled = true;
        }

        // Capture lost elsewhere (alt-tab, dialog) still ends the drag.
        private void ElevationHit_LostCapture(object sender, MouseEventArgs e)
        { Model?.EndElevationDrag(); }

        // ---- section-cut ruler ----

        private void CutHit_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (Model == null) return;
            // No begin call goes to the model, so it only learns the cut position from the X of
            // later moves.
            _cutDragging = true;
            Capture(sender, e);
        }

        private void CutHit_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_cutDragging) return;
            if (e.LeftButton != MouseButtonState.Pressed) { _cutDragging = false; Release(sender); return; }
            // Model is read again on every move, so a DataContext that stops being a MepScheme
            // mid-drag just skips the update.
            Model?.DragCut(e.GetPosition(SchemeCanvas).X);
        }

        private void CutHit_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!_cutDragging) return;
            _cutDragging = false;
            Release(sender);
            e.Handled = true;
        }

        private void CutHit_LostCapture(object sender, MouseEventArgs e)
        { _cutDragging = false; }

        // ---- rotation dial ----

        private void RotateHit_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var m = Model;
            if (m == null) return;
            var p = e.GetPosition(SchemeCanvas);
            // Rotation starts from the pressed point; DragRotate then receives each later point.
            m.BeginRotate(p.X, p.Y);
            Capture(sender, e);
        }

        private void RotateHit_MouseMove(object sender, MouseEventArgs e)
        {
            var m = Model;
            if (m == null || !m.Rotating) return;
            if (e.LeftButton != MouseButtonState.Pressed) { m.EndRotate(); Release(sender); return; }
            var p = e.GetPosition(SchemeCanvas);
            m.DragRotate(p.X, p.Y);
        }

        private void RotateHit_MouseUp(object sender, MouseButtonEventArgs e)
        {
            var m = Model;
            if (m == null || !m.Rotating) return;
            m.EndRotate();
            Release(sender);
            e.Handled = true;
        }

        private void RotateHit_LostCapture(object sender, MouseEventArgs e)
        { Model?.EndRotate(); }

        // ---- capture helpers ----

        // Keep receiving moves while the button is held even outside the handle.
        private static void Capture(object sender, MouseButtonEventArgs e)
        {
            // Senders that are not a FrameworkElement get no capture, but the press is still
            // marked handled.
            if (sender is FrameworkElement fe) fe.CaptureMouse();
            e.Handled = true;
        }

        private static void Release(object sender)
        {
            // Release only happens when this element actually holds the capture.
            if (sender is FrameworkElement fe && fe.IsMouseCaptured) fe.ReleaseMouseCapture();
        }
    }
}
