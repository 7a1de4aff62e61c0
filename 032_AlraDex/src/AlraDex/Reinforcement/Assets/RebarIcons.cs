/*
 * Renders a square icon bitmap of `size` pixels for a reinforcement option. Drawing happens in a
 * 32-unit design grid that is scaled to the requested size. When `target` is
 * `InterpolationMode.Linear` it draws a column section: a concrete square, an inner tie outline
 * and six bar dots. Any other value draws a slab or wall rectangle crossed by a grid of bar lines.
 */
using App.Rebar;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AlraDex.Reinforcement.Models;

namespace AlraDex.Reinforcement.Assets
{
    /// <summary>
    /// Иконки вариантов армирования: контур сечения колонны с продольными
    /// стержнями по углам и сетка перекрещивающейся арматуры для плиты и стены.
    /// </summary>
    public static class RebarIcons
    {
        public static BitmapSource Create(InterpolationMode target, int size)
        {
            var outline = (Color)ColorConverter.ConvertFromString("#16202B");
            var bar = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0696D7"));
            // Frozen brushes and pens cannot be changed afterwards, and WPF can use them without
            // change tracking.
            bar.Freeze();
            var concreteBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EDEFF2"));
            concreteBrush.Freeze();

            var outlinePen = new Pen(new SolidColorBrush(outline), 1.6) { LineJoin = PenLineJoin.Round };
            outlinePen.Freeze();
            var reinforcementPen = new Pen(bar, 1.8);
            reinforcementPen.Freeze();

            var visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                // Maps the 32-unit design grid onto the requested pixel size. For example, size 16
                // gives scale 0.5, so the 24-unit outer square becomes 12 pixels.
                double scale = size / 32.0;
                dc.PushTransform(new ScaleTransform(scale, scale));

                if (target == InterpolationMode.Linear)
                {
                    dc.DrawRectangle(concreteBrush, outlinePen, new Rect(4, 4, 24, 24));
                    dc.DrawRectangle(null, reinforcementPen, new Rect(8, 8, 16, 16));
                    // Four bars sit on the corners of the 16-unit tie square and two on the
                    // midpoints of its top and bottom sides, so the dots are centred on the tie
                    // line.
                    var bars = new[]
                    {
                        new Point(8, 8), new Point(24, 8), new Point(8, 24), new Point(24, 24),
                        new Point(16, 8), new Point(16, 24)
                    };
                    foreach (var point in bars)
                    {
                        dc.DrawEllipse(bar, null, point, 2.1, 2.1);
                    }
                }
                else
                {
                    dc.DrawRectangle(concreteBrush, outlinePen, new Rect(3, 6, 26, 20));
                    // The loop draws x = 8, 13, 18, 23, giving four vertical bars; the next value,
                    // 28, exceeds 24 and stops it.
                    for (double x = 8; x <= 24; x += 5)
                    {
                        dc.DrawLine(reinforcementPen, new Point(x, 8), new Point(x, 24));
                    }

                    // The loop draws y = 10, 16, 22, giving three horizontal bars.
                    for (double y = 10; y <= 22; y += 6)
                    {
                        dc.DrawLine(reinforcementPen, new Point(5, y), new Point(27, y));
                    }
                }

                // Removes the scale pushed above, so each push has a matching pop.
                dc.Pop();
            }

            // At 96 DPI one device-independent unit equals one pixel, so the scaled drawing fills
            // exactly `size` by `size` pixels.
            var bitmap = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            // Once frozen, the bitmap can be read from any thread.
            bitmap.Freeze();
            return bitmap;
        }
    }
}
