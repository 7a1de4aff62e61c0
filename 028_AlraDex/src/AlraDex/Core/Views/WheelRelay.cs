using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace AlraDex.Core.Views
{
    /// <summary>
    /// Sends the mouse wheel turned anywhere over a window to one scroll viewer in it, so a short
    /// dialog's list scrolls without the pointer having to be over the list itself.
    /// </summary>
    internal static class WheelRelay
    {
        /// <summary>Relays the window's wheel to the viewer that <paramref name="target"/> gives
        /// at the time (null: nothing is relayed).</summary>
        public static void Attach(Window window, Func<ScrollViewer> target)
        {
            if (window == null || target == null) return;
            window.PreviewMouseWheel += (sender, e) =>
            {
                ScrollViewer viewer = target();
                if (e.Handled || viewer == null || viewer.ScrollableHeight <= 0) return;
                // Over the viewer itself the wheel already scrolls it.
                if (e.OriginalSource is DependencyObject source && IsWithin(source, viewer)) return;
                viewer.ScrollToVerticalOffset(viewer.VerticalOffset - e.Delta / 3.0);
                e.Handled = true;
            };
        }

        private static bool IsWithin(DependencyObject node, DependencyObject ancestor)
        {
            while (node != null)
            {
                if (ReferenceEquals(node, ancestor)) return true;
                node = node is Visual ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node);
            }
            return false;
        }
    }
}
