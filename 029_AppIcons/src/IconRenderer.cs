/*
 * Draws a fixed two-shape icon, a rounded body and a circular lens, on a 32-unit design grid and
 * rasterizes it into a frozen square bitmap of the requested pixel size. Both stroke colors are
 * parsed from string-table entries, and both shapes are filled white.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Resources;

namespace App.Icons
{
    public static class IconRenderer
    {
        public static BitmapSource RenderIcon(int size)
        {
            var bodyColor = (Color)ColorConverter.ConvertFromString(StringTable.GetString109());    // base
            var lensColor = (Color)ColorConverter.ConvertFromString(StringTable.GetString110()); // accent

            var white = new SolidColorBrush(Colors.White);
            white.Freeze();
            var accent = new SolidColorBrush(lensColor); accent.Freeze();
            var stroke = new Pen(new SolidColorBrush(bodyColor), 1.6) { LineJoin = PenLineJoin.Round };
            var lens = new Pen(accent, 1.6) { LineJoin = PenLineJoin.Round };
            stroke.Freeze(); lens.Freeze();

            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                // Maps the 32-unit grid to pixels; a size of 64 gives a scale of 2.
                double scale = size / 32.0;
                dc.PushTransform(new ScaleTransform(scale, scale));

                // Enlarges the drawing by 6% around grid point (16,17) and moves that point to
                // (16,16), nudging the shapes up one unit.
                var tg = new TransformGroup();
                tg.Children.Add(new TranslateTransform(-16, -17));
                tg.Children.Add(new ScaleTransform(1.06, 1.06));
                tg.Children.Add(new TranslateTransform(16, 16));
                dc.PushTransform(tg);

                dc.DrawRoundedRectangle(white, stroke, new System.Windows.Rect(8, 18.5, 16, 11), 6, 6);
                dc.DrawEllipse(white, lens, new System.Windows.Point(16, 11), 4.6, 4.6);

                // Pops the grouped transform, then the outer scale, in reverse push order.
                dc.Pop();
                dc.Pop();
            }

            // At 96 DPI one drawing unit is one pixel, so the output is size by size pixels.
            var rtb = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(dv);
            rtb.Freeze();
            return rtb;
        }
    }
}
