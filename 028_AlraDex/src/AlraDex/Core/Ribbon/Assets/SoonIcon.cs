/*
 * Renders the "soon" clock badge as a frozen bitmap, the same way SectionIcons does: shapes are
 * drawn on a 32-unit grid scaled by size/32 and rasterized at 96 DPI. A light-filled gray circle
 * of radius 11 is centred on the grid, and two round-capped hands start from its centre.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AlraDex.Core.Ribbon.Assets
{
    /// <summary>
    /// Бейдж «скоро» для заглушек плитки: круг-часы. Собственная векторная фигура
    /// (как у <see cref="SectionIcons"/>): серый контур и лёгкая подложка.
    /// </summary>
    public static class SoonIcon
    {
        public static BitmapSource Create(int size)
        {
            Color gray = (Color)ColorConverter.ConvertFromString("#8A96A3");
            var fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EDEFF2"));
            fill.Freeze();
            var pen = new Pen(new SolidColorBrush(gray), 1.8);
            pen.Freeze();
            var hand = new Pen(new SolidColorBrush(gray), 1.8)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
            };
            hand.Freeze();

            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                double scale = size / 32.0;
                dc.PushTransform(new ScaleTransform(scale, scale));
                dc.DrawEllipse(fill, pen, new Point(16, 16), 11, 11);
                // The long hand is 7 units, pointing straight up to (16,9); the short one goes to
                // (21,18), about 5.4 units, so both stay inside the circle.
                dc.DrawLine(hand, new Point(16, 16), new Point(16, 9));
                dc.DrawLine(hand, new Point(16, 16), new Point(21, 18));
                dc.Pop();
            }

            var bitmap = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            bitmap.Freeze();
            return bitmap;
        }
    }
}
