/*
 * Draws a magnifier into a size-by-size bitmap: a translucent accent disc ringed in the accent
 * color, plus a round-capped handle, laid out on a 32-unit canvas scaled by size/32.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using la;

namespace App.Store
{
    // A magnifier in the accent color.
    public static class SearchIconRenderer
    {
        private static readonly Color Accent = (Color)ColorConverter.ConvertFromString(Messages.CC());

        public static BitmapSource RenderSearchIcon(int size)
        {
            var fill = new SolidColorBrush(Accent);
            fill.Freeze();
            // Same accent RGB at alpha 0x40 (64 of 255, about a quarter opaque).
            var halo = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x40, Accent.R, Accent.G, Accent.B));
            halo.Freeze();
            var ring = new Pen(fill, 3.4);
            ring.Freeze();
            var handle = new Pen(fill, 5) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            handle.Freeze();

            var visual = new DrawingVisual();
            using (var context = visual.RenderOpen())
            {
                // At size 16 the ratio is 0.5, so the ring's center (13,13) lands at pixel
                // (6.5,6.5).
                var ratio = size / 32d;
                context.PushTransform(new ScaleTransform(ratio, ratio));
                context.DrawEllipse(halo, ring, new Point(13, 13), 8.5, 8.5);
                context.DrawLine(handle, new Point(19.5, 19.5), new Point(27, 27));
                context.Pop();
            }

            // At 96 DPI one drawing unit is one pixel.
            var bitmap = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            bitmap.Freeze();
            return bitmap;
        }
    }
}
