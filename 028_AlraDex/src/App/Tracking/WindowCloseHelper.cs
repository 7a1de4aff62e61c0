/*
 * Marks a window, then closes it, dropping the mark only if a Closing handler cancels; IsMarked
 * reports the mark, which is held weakly and disappears when the window is collected.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace App.Tracking
{
    // Tracks windows that have been asked to close. A window stays marked unless
    // its closing was cancelled.
    public static class WindowCloseHelper
    {
        private static readonly ConditionalWeakTable<Window, object> Marked = new ConditionalWeakTable<Window, object>();
        private static readonly object Mark = new object();

        public static void CloseMarkedWindow(Window window)
        {
            if (window == null)
                return;
            lock (Marked)
            {
                // Add throws on an existing key, so removing first lets a window be re-marked.
                Marked.Remove(window);
                Marked.Add(window, Mark);
            }

            bool cancelled = false;
            // Subscribed last, this handler sees the Cancel value left by earlier Closing
            // handlers.
            CancelEventHandler h = (s, e) => { cancelled = e.Cancel; };
            window.Closing += h;
            try { window.Close(); }
            finally
            {
                window.Closing -= h;
                if (cancelled)
                {
                    lock (Marked) { Marked.Remove(window); }
                }
            }
        }

        public static bool IsMarked(Window window)
        {
            if (window == null)
                return false;
            lock (Marked)
            {
                return Marked.TryGetValue(window, out _);
            }
        }
    }
}
