/*
 * Draws a small table-sheet icon with an arrow into a WPF DrawingVisual and returns it as a frozen
 * bitmap that is size by size pixels. Colors come from resource strings parsed by ColorConverter,
 * so a malformed color string throws before any drawing happens. All coordinates lie on a 32-unit
 * grid, and one ScaleTransform maps that grid onto the requested size. Brushes and pens are frozen
 * before use, and the visual is rendered once into a RenderTargetBitmap at 96 DPI.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ScheduleExport
{
    /// <summary>
    /// Icon generated in code as a DrawingVisual and rendered to a bitmap.
    /// No image resources to bundle or replace.
    /// </summary>
    public static class IconFactory
    {
        /// <summary>
        /// An icon of a sheet with rows and columns and an arrow, drawn on a 32x32 grid
        /// and scaled to the requested size.
        /// </summary>
        public static BitmapSource CreateIcon(int size)
        {
            var wall = (Color) ColorConverter.ConvertFromString(Resources.Strings.IconEdgeColor());
            var wallLine = (Color) ColorConverter.ConvertFromString(Resources.Strings.IconAccentColor());

            var white = new SolidColorBrush(Colors.White); white.Freeze();
            var shadow = new SolidColorBrush((Color) ColorConverter.ConvertFromString(Resources.Strings.IconShadowColor()));
            shadow.Freeze();
            var wallBrush = new SolidColorBrush(wallLine); wallBrush.Freeze();

            var edgePen = new Pen(new SolidColorBrush(wall), 1.6)
            {
                LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round
            };
            var gridPen = new Pen(new SolidColorBrush(wall), 1.1)
            {
                LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round
            };
            var suctionPen = new Pen(wallBrush, 2.0)
            {
                LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round
            };

            edgePen.Freeze();
            gridPen.Freeze();
            suctionPen.Freeze();

            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                // Size 16 gives scale 0.5, so the 17-unit sheet becomes 8.5 pixels wide, while
                // size 32 draws at 1:1.
                var scale = size / 32.0;
                dc.PushTransform(new ScaleTransform(scale, scale));

                // Sheet.
                var sheet = new System.Windows.Rect(4, 6, 17, 17);
                dc.DrawRectangle(white, edgePen, sheet);
                // The top 4.5 units of the sheet are filled again with the shadow brush to form a
                // header band, and it keeps the same outline as the white body.
                dc.DrawRectangle(shadow, edgePen, new System.Windows.Rect(4, 6, 17, 4.5));

                // Grid lines.
                dc.DrawLine(gridPen, new Point(4, 15), new Point(21, 15));
                dc.DrawLine(gridPen, new Point(4, 19), new Point(21, 19));
                // The lines at y 15 and 19 and at x 11 and 16.5 split the body below the header
                // into three row bands and three columns.
                dc.DrawLine(gridPen, new Point(11, 6), new Point(11, 23));
                dc.DrawLine(gridPen, new Point(16.5, 6), new Point(16.5, 23));

                // Arrow.
                dc.DrawLine(suctionPen, new Point(22, 20), new Point(27.5, 25.5));
                // Both short strokes end at the shaft's tip (27.5, 25.5) and form the arrowhead.
                dc.DrawLine(suctionPen, new Point(23, 25.8), new Point(27.5, 25.5));
                dc.DrawLine(suctionPen, new Point(27.2, 21.0), new Point(27.5, 25.5));

                dc.Pop();
            }

            // At 96 DPI one device-independent unit equals one pixel, so the bitmap is exactly
            // size pixels square.
            var bmp = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(visual);
            // Freezing makes the bitmap read-only, and other threads can then use it.
            bmp.Freeze();
            return bmp;
        }
    }
}
