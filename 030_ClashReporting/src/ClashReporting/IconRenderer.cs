/*
 * Draws the button icon into a square bitmap of the requested pixel size: two overlapping rounded
 * squares with a tinted overlap, laid out on a 32-unit grid that is scaled to fit.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using Strings;

namespace ClashReporting
{
    // Ikona tlačítka vykreslená v požadované velikosti ze zaoblených obdélníků.
    public static class IconRenderer
    {
        public static BitmapSource RenderIcon(int size)
        {
            // Brushes, pens and geometries are frozen, which makes them read-only and usable
            // across threads.
            var strokeColor = (Color)ColorConverter.ConvertFromString(StringTable.GetString527());
            var backBrush = new SolidColorBrush(Colors.White);
            backBrush.Freeze();
            var frontBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(StringTable.GetString528()));
            frontBrush.Freeze();
            var overlapBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(StringTable.GetString529()));
            overlapBrush.Freeze();
            var outerPen = new Pen(new SolidColorBrush(strokeColor), 1.6) { LineJoin = PenLineJoin.Round };
            outerPen.Freeze();
            var innerPen = new Pen(new SolidColorBrush(strokeColor), 1.2) { LineJoin = PenLineJoin.Round };
            innerPen.Freeze();
            var visual = new DrawingVisual();
            using (var context = visual.RenderOpen())
            {
                // Coordinates are laid out for 32 by 32. Size 16 gives scale 0.5, so the back
                // square at (2.5, 11) with side 17 lands at (1.25, 5.5) with side 8.5.
                var scale = size / 32.0;
                context.PushTransform(new ScaleTransform(scale, scale));
                context.DrawGeometry(backBrush, outerPen, CreateRoundedRect(2.5, 11, 17, 17, 2.5));
                context.DrawGeometry(frontBrush, outerPen, CreateRoundedRect(12.5, 4, 17, 17, 2.5));
                // Spans x 12.5 to 19.5 and y 11 to 21, exactly where the back square (x 2.5 to
                // 19.5, y 11 to 28) meets the front one (x 12.5 to 29.5, y 4 to 21). It is drawn
                // last so it sits on top.
                context.DrawGeometry(overlapBrush, innerPen, CreateRoundedRect(12.5, 11, 7, 10, 1.5));
                context.Pop();
            }
            // At 96 DPI one unit is one pixel, so the bitmap is exactly size by size pixels.
            var bitmap = new RenderTargetBitmap(size, size, 96.0, 96.0, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            bitmap.Freeze();
            return bitmap;
        }

        private static Geometry CreateRoundedRect(double x, double y, double width, double height, double radius)
        {
            var geometry = new RectangleGeometry(new Rect(x, y, width, height), radius, radius);
            geometry.Freeze();
            return geometry;
        }
    }
}
