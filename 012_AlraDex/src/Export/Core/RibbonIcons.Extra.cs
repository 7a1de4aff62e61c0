/*
 * Supplies the ribbon icon for sheet export at a requested pixel size. CreateIcon passes the
 * assembly, a pooled key, the size and a drawing callback to RibbonIcons.Get, and that call
 * decides whether DrawExportSheets runs; the drawing needs no state beyond the size.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AlraDex.Core.Ribbon;
using StringResources;

namespace Export.Core
{
    public static class ThumbnailFactory
    {
        public static BitmapSource CreateIcon(int size)
        {
            return AlraDex.Core.Ribbon.RibbonIcons.Get(typeof(ThumbnailFactory).Assembly, StringPool.GetString402(), size, () => DrawExportSheets(size));
        }

        /// <summary>
        /// Three colours from pooled strings feed an outline pen, a thinner pen for the two back
        /// rectangles, and an accent brush for the dot and the three lines; all are frozen before
        /// drawing.
        /// </summary>
        private static BitmapSource DrawExportSheets(int size)
        {
            Color color = (Color)ColorConverter.ConvertFromString(StringPool.GetString403());
            Color color2 = (Color)ColorConverter.ConvertFromString(StringPool.GetString404());
            Color color3 = (Color)ColorConverter.ConvertFromString(StringPool.GetString405());
            var fill = new SolidColorBrush(Colors.White);
            fill.Freeze();
            var freeze = new SolidColorBrush(color2);
            freeze.Freeze();
            var pen = new Pen(new SolidColorBrush(color), 1.6)
            {
                LineJoin = PenLineJoin.Round,
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round
            };
            var pen2 = new Pen(new SolidColorBrush(color3), 1.3)
            {
                LineJoin = PenLineJoin.Round
            };
            var pen3 = new Pen(freeze, 1.5)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round
            };
            pen.Freeze();
            pen2.Freeze();
            pen3.Freeze();
            DrawingVisual drawingVisual = new DrawingVisual();
            using (DrawingContext dc = drawingVisual.RenderOpen())
            {
                // Shapes are laid out on a 32-unit grid and scaled by size/32, so a size of 16
                // halves every coordinate and stroke.
                double num = (double)size / 32.0;
                dc.PushTransform(new ScaleTransform(num, num));
                dc.DrawRoundedRectangle(fill, pen2, new Rect(12.0, 2.5, 13.0, 8.5), 1.5, 1.5);
                dc.DrawRoundedRectangle(fill, pen2, new Rect(9.0, 4.5, 13.0, 8.5), 1.5, 1.5);
                dc.DrawRoundedRectangle(fill, pen, new Rect(4.5, 11.0, 23.0, 10.0), 2.5, 2.5);
                dc.DrawEllipse(freeze, null, new Point(23.5, 15.0), 1.1, 1.1);
                dc.DrawRoundedRectangle(fill, pen, new Rect(8.0, 17.5, 16.0, 12.0), 1.5, 1.5);
                dc.DrawLine(pen3, new Point(11.0, 21.0), new Point(21.0, 21.0));
                dc.DrawLine(pen3, new Point(11.0, 24.0), new Point(21.0, 24.0));
                dc.DrawLine(pen3, new Point(11.0, 27.0), new Point(18.0, 27.0));
                dc.Pop();
            }
            // At 96 DPI one device-independent unit is one pixel, so the bitmap is exactly size by
            // size; freezing makes it read-only and usable across threads.
            RenderTargetBitmap renderTargetBitmap = new RenderTargetBitmap(size, size, 96.0, 96.0, PixelFormats.Pbgra32);
            renderTargetBitmap.Render(drawingVisual);
            renderTargetBitmap.Freeze();
            return renderTargetBitmap;
        }
    }
}
