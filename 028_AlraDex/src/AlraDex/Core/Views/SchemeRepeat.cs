using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace AlraDex.Core.Views
{
    /// <summary>
    /// Repeat as long as the button is held, for a stepper: step at once on
    /// press, auto-repeat after a pause while the pointer is over the control,
    /// and stop when the button lets go, the capture is lost or the control is
    /// disabled.
    /// </summary>
    public static class SchemeRepeat
    {
        /// <summary>Holding this long before the repeat begins.</summary>
        public static readonly TimeSpan Delay = TimeSpan.FromMilliseconds(400);

        /// <summary>Time between repeats once it begins.</summary>
        public static readonly TimeSpan Interval = TimeSpan.FromMilliseconds(70);

        /// <summary>Make `zone` repeat `step` while held. Called once per control.</summary>
        public static void Attach(UIElement zone, Action step)
        {
            // Null arguments attach nothing, silently.
            if (zone == null || step == null)
            {
                return;
            }

            // One timer per control, shared by the handlers below. Each further Attach on the same
            // control adds another timer and another step per press.
            DispatcherTimer timer =
                new DispatcherTimer(DispatcherPriority.Input, zone.Dispatcher);

            zone.MouseLeftButtonDown += (s, e) =>
            {
                e.Handled = true;
                if (!zone.IsEnabled)
                {
                    return;
                }
                // Captured so the release is seen even when it happens off the control.
                zone.CaptureMouse();
                step();
                // The first tick waits Delay, then shortens itself to Interval. Held one second,
                // the control steps at 0 and about every 70 ms from 400: ten steps.
                timer.Interval = Delay;
                timer.Start();
            };

            timer.Tick += (s, e) =>
            {
                timer.Interval = Interval;
                // Reads the button directly in case the release never arrived here.
                if (!zone.IsEnabled || Mouse.LeftButton != MouseButtonState.Pressed)
                {
                    StopRepeat();
                    return;
                }
                // Off the control the timer keeps running without stepping; moving back resumes.
                if (Over(zone))
                {
                    step();
                }
            };

            // A press that starts a repeat does not also reach whatever holds
            // the button, or the button would step once more on letting go.
            zone.MouseLeftButtonUp += (s, e) =>
            {
                if (timer.IsEnabled || zone.IsMouseCaptured)
                {
                    e.Handled = true;
                }
                StopRepeat();
            };

            // Capture lost or the control disabled: the repeat ends.
            zone.LostMouseCapture += (s, e) => timer.Stop();
            zone.IsEnabledChanged += (s, e) =>
            {
                if (!(bool)e.NewValue)
                {
                    StopRepeat();
                }
            };

            void StopRepeat()
            {
                timer.Stop();
                if (zone.IsMouseCaptured)
                {
                    zone.ReleaseMouseCapture();
                }
            }
        }

        private static bool Over(UIElement zone)
        {
            Point p = Mouse.GetPosition(zone);
            return p.X >= 0 && p.Y >= 0 && p.X <= zone.RenderSize.Width
                && p.Y <= zone.RenderSize.Height;
        }
    }
}
