/*
 * Draws the command's icon in code, so no image file is needed at any size. CreateIcon parses
 * three colours from the string table. It builds frozen brushes and pens, then draws onto a
 * DrawingVisual on a 32-unit grid scaled to the requested size. The drawing is a tag-shaped card
 * from BuildCard, a filled dot and two short lines. The picture is then rendered into a frozen
 * bitmap. Freezing makes the brushes, pens, geometry and bitmap immutable, so the result can be
 * shared or cached without further copying.
 */
namespace App.Navigation
{
    using System.Windows;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using Resources;

    public static class IconFactory
    {
        // Draws the command's pictogram at the requested pixel size and returns it frozen.
        public static BitmapSource CreateIcon(int size)
        {
            // These strings must parse as colours, or ColorConverter throws and no icon is made.
            Color outline = (Color)ColorConverter.ConvertFromString(StringTable.Text102());
            Color dot = (Color)ColorConverter.ConvertFromString(StringTable.Text103());
            Color lines = (Color)ColorConverter.ConvertFromString(StringTable.Text104());
            SolidColorBrush solidColorBrush = new SolidColorBrush(Colors.White);
            solidColorBrush.Freeze();
            SolidColorBrush solidColorBrush2 = new SolidColorBrush(dot);
            solidColorBrush2.Freeze();
            Pen pen = new Pen(new SolidColorBrush(outline), 1.6)
            {
                LineJoin = PenLineJoin.Round
            };
            // Freezing the pen also freezes the brush it was given inline.
            pen.Freeze();
            Pen pen2 = new Pen(new SolidColorBrush(lines), 2.0)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round
            };
            pen2.Freeze();
            DrawingVisual drawingVisual = new DrawingVisual();
            using (DrawingContext drawingContext = drawingVisual.RenderOpen())
            {
                // The division is in double, so sizes below 32 still scale. For example, size 16
                // gives 0.5, size 32 gives 1.0 and size 64 gives 2.0.
                double num = size / 32.0;
                // Every coordinate below is on the 32×32 design grid. The transform is popped
                // again after the last shape.
                drawingContext.PushTransform(new ScaleTransform(num, num));
                drawingContext.DrawGeometry(solidColorBrush, pen, BuildCard());
                drawingContext.DrawEllipse(solidColorBrush2, pen, new Point(13.5, 16.0), 2.3, 2.3);
                drawingContext.DrawLine(pen2, new Point(19.0, 13.0), new Point(26.0, 13.0));
                drawingContext.DrawLine(pen2, new Point(19.0, 19.0), new Point(26.0, 19.0));
                drawingContext.Pop();
            }
            // At 96 DPI one device-independent unit equals one pixel, so the bitmap is exactly
            // size by size pixels.
            RenderTargetBitmap renderTargetBitmap = new RenderTargetBitmap(size, size, 96.0, 96.0, PixelFormats.Pbgra32);
            renderTargetBitmap.Render(drawingVisual);
            renderTargetBitmap.Freeze();
            return renderTargetBitmap;
        }

        // The tag-shaped outline, as one closed, filled figure.
        private static Geometry BuildCard()
        {
            // The figure starts at the point on the left and runs up the slanted edge to the top.
            // It continues along the top, round a 2.5-unit corner, down the right side and round a
            // second corner, then back along the bottom. isClosed draws the last slanted edge back
            // to the start.
            StreamGeometry streamGeometry = new StreamGeometry();
            using (StreamGeometryContext streamGeometryContext = streamGeometry.Open())
            {
                streamGeometryContext.BeginFigure(new Point(3.5, 16.0), isFilled: true, isClosed: true);
                streamGeometryContext.LineTo(new Point(11.0, 6.5), isStroked: true, isSmoothJoin: true);
                streamGeometryContext.LineTo(new Point(26.5, 6.5), isStroked: true, isSmoothJoin: true);
                streamGeometryContext.ArcTo(new Point(29.0, 9.0), new Size(2.5, 2.5), 0.0, isLargeArc: false, SweepDirection.Clockwise, isStroked: true, isSmoothJoin: true);
                streamGeometryContext.LineTo(new Point(29.0, 23.0), isStroked: true, isSmoothJoin: true);
                streamGeometryContext.ArcTo(new Point(26.5, 25.5), new Size(2.5, 2.5), 0.0, isLargeArc: false, SweepDirection.Clockwise, isStroked: true, isSmoothJoin: true);
                streamGeometryContext.LineTo(new Point(11.0, 25.5), isStroked: true, isSmoothJoin: true);
            }
            streamGeometry.Freeze();
            return streamGeometry;
        }
    }
}
