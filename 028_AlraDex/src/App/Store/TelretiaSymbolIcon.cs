/*
 * Holds three independent pieces: an ICommand backed by delegates, a renderer that draws a clock
 * face into a size-by-size bitmap on the same 32-unit scaled canvas as the other icons, and a
 * plain name-and-flag node.
 */
using System;
using System.Windows.Input;
using la;

namespace App.Store
{
    /// <summary>
    /// Runs the given action on Execute, gated by an optional predicate.
    /// </summary>
    internal class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Predicate<object> _canExecute;

        public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        /// <summary>
        /// A null predicate makes the command executable for any parameter.
        /// </summary>
        public bool CanExecute(object parameter) => _canExecute == null || _canExecute(parameter);
        public void Execute(object parameter) => _execute(parameter);
        public event EventHandler CanExecuteChanged
        {
            // Re-evaluation follows WPF's CommandManager, which raises RequerySuggested on its own
            // schedule; this class never raises the event itself.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }
    }

    // A clock face with two hands.
    public static class ClockIconRenderer
    {
        public static System.Windows.Media.Imaging.BitmapSource RenderClockIcon(int size)
        {
            // Both colors are parsed from Messages strings on every call. Ink is used for the rim
            // and both hands.
            var ink = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(Messages.hr());
            var face = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(Messages.hS()));
            face.Freeze();
            var rim = new System.Windows.Media.Pen(new System.Windows.Media.SolidColorBrush(ink), 1.8);
            rim.Freeze();
            var hand = new System.Windows.Media.Pen(new System.Windows.Media.SolidColorBrush(ink), 1.8)
            {
                StartLineCap = System.Windows.Media.PenLineCap.Round,
                EndLineCap = System.Windows.Media.PenLineCap.Round,
            };
            hand.Freeze();

            var visual = new System.Windows.Media.DrawingVisual();
            using (var context = visual.RenderOpen())
            {
                var ratio = size / 32d;
                context.PushTransform(new System.Windows.Media.ScaleTransform(ratio, ratio));
                // The face has radius 11 around the center. The hand to (16,9) is 7 long, pointing
                // straight up. The hand to (21,18) is about 5.4 long (√(5²+2²)), so it is the
                // shorter one.
                context.DrawEllipse(face, rim, new System.Windows.Point(16, 16), 11, 11);
                context.DrawLine(hand, new System.Windows.Point(16, 16), new System.Windows.Point(16, 9));
                context.DrawLine(hand, new System.Windows.Point(16, 16), new System.Windows.Point(21, 18));
                context.Pop();
            }

            var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
                size, size, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            bitmap.Render(visual);
            bitmap.Freeze();
            return bitmap;
        }
    }

    /// <summary>
    /// Only data: a name plus a flag telling folders from other entries.
    /// </summary>
    public class FolderNode
    {
        public string Name { get; set; }
        public bool IsFolder { get; set; }
    }
}
