namespace AlraDex.Core.Views
{
    using System;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Threading;

    /// <summary>
    /// Press and hold after the fashion of a spin button: the action repeats while the
    /// mouse is held down over the element, after a pause, at a pace.
    /// </summary>
    public static class SchemeRepeat
    {
        /// <summary>The hold before the repeating begins.</summary>
        public static readonly TimeSpan Delay = TimeSpan.FromMilliseconds(400);

        /// <summary>The pace once it has.</summary>
        public static readonly TimeSpan Interval = TimeSpan.FromMilliseconds(70);

        /// <summary>
        /// Runs <paramref name="step"/> once at once and then repeats it while the mouse is
        /// held down on <paramref name="zone"/>, pausing while the pointer is away and
        /// stopping when it is released, the capture is lost or the element is disabled.
        /// </summary>
        public static void Attach(UIElement zone, Action step)
        {
            if (zone == null || step == null)
                return;

            // Input priority so ticks keep pace with the mouse; one timer per attached element.
            DispatcherTimer timer = new DispatcherTimer(DispatcherPriority.Input, zone.Dispatcher);
            // The first tick comes after the delay; each one then switches to the faster interval.
            timer.Tick += (s, e) =>
            {
                timer.Interval = Interval;
                // The button state is read live, since a release outside the window may never
                // raise an up event here.
                if (!zone.IsEnabled || Mouse.LeftButton != MouseButtonState.Pressed)
                {
                    StopRepeating();
                    return;
                }

                // While the pointer is away the timer keeps running but does nothing, so the hold
                // resumes on return.
                if (Over(zone))
                    step();
            };

            // Stops the timer and gives back the capture, so a later press starts fresh.
            void StopRepeating()
            {
                timer.Stop();
                if (zone.IsMouseCaptured)
                    zone.ReleaseMouseCapture();
            }

            zone.MouseLeftButtonDown += (s, e) =>
            {
                // Handled even while disabled, so the press does not reach the elements beneath.
                e.Handled = true;
                if (!zone.IsEnabled)
                    return;
                // Capture keeps the up event coming here when the release happens off the element.
                zone.CaptureMouse();
                step();
                timer.Interval = Delay;
                timer.Start();
            };

            zone.MouseLeftButtonUp += (s, e) =>
            {
                // A release that ends a hold is not passed on as a click.
                if (timer.IsEnabled || zone.IsMouseCaptured)
                    e.Handled = true;
                StopRepeating();
            };
            // Only the timer stops here; the capture is already gone.
            zone.LostMouseCapture += (s, e) => timer.Stop();
            zone.IsEnabledChanged += (s, e) =>
            {
                if (!(bool)e.NewValue)
                    StopRepeating();
            };
        }

        private static bool Over(UIElement zone)
        {
            Point at = Mouse.GetPosition(zone);
            // Bounds are inclusive, so a pointer on the very edge still counts as over.
            return at.X >= 0 && at.Y >= 0 && at.X <= zone.RenderSize.Width && at.Y <= zone.RenderSize.Height;
        }
    }
}
