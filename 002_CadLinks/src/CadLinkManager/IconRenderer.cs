/*
 * Draws the add-in icon as vector shapes on a 32-unit design grid and renders it into a square
 * bitmap of the requested pixel size. Colours are parsed from StringTable strings, so an
 * unparsable colour string makes ColorConverter throw before anything is drawn. Brushes, pens and
 * the final bitmap are frozen, which makes them immutable and usable from threads other than the
 * one that created them.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Strings;

namespace AlraDex.CadManager.Assets
{
    /// <summary>
    /// Vector add-in icon drawn at the requested pixel size.
    /// </summary>
    public static class CadManagerIcon
    {
        public static BitmapSource Create(int size)
        {
            // Pen and fill colours are parsed from StringTable strings, and the results are cast
            // to Color.
            Color color = (Color)ColorConverter.ConvertFromString(StringTable.GetString103());
            Color color2 = (Color)ColorConverter.ConvertFromString(StringTable.GetString104());
            Color color3 = (Color)ColorConverter.ConvertFromString(StringTable.GetString105());
            SolidColorBrush brush = new SolidColorBrush(Colors.White);
            brush.Freeze();
            SolidColorBrush solidColorBrush = new SolidColorBrush(color2);
            solidColorBrush.Freeze();
            Pen pen = new Pen(new SolidColorBrush(color), 1.6)
            {
                LineJoin = PenLineJoin.Round,
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round
            };
            Pen pen2 = new Pen(new SolidColorBrush(color3), 1.3)
            {
                LineJoin = PenLineJoin.Round
            };
            Pen pen3 = new Pen(solidColorBrush, 1.5)
            {
                LineJoin = PenLineJoin.Round,
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round
            };
            Pen pen4 = new Pen(solidColorBrush, 1.7)
            {
                LineJoin = PenLineJoin.Round,
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round
            };
            // Freezing a pen also freezes the brush it holds, so the unfrozen inline brushes of
            // pen and pen2 become read-only here as well.
            pen.Freeze();
            pen2.Freeze();
            pen3.Freeze();
            pen4.Freeze();
            DrawingVisual drawingVisual = new DrawingVisual();
            using (DrawingContext drawingContext = drawingVisual.RenderOpen())
            {
                // Maps the 32-unit design grid onto the output; for example, size 64 gives a scale
                // of 2, and size 16 gives 0.5.
                double num = (double)size / 32.0;
                drawingContext.PushTransform(new ScaleTransform(num, num));
                // These children apply in order: the design point (14.75, 14.25) moves to the
                // origin, everything grows by 20% around it, and the result moves to the canvas
                // centre (16, 16). For example, the corner (11, 3.5) ends up at (11.5, 3.1).
                TransformGroup transformGroup = new TransformGroup();
                transformGroup.Children.Add(new TranslateTransform(-14.75, -14.25));
                transformGroup.Children.Add(new ScaleTransform(1.2, 1.2));
                transformGroup.Children.Add(new TranslateTransform(16.0, 16.0));
                drawingContext.PushTransform(transformGroup);
                // Draw order sets the layering. The white fill of the second sheet covers the part
                // of the first sheet it overlaps, and the later shapes sit on top of both.
                drawingContext.DrawRoundedRectangle(brush, pen, new System.Windows.Rect(11.0, 3.5, 13.0, 17.0), 2.0, 2.0);
                drawingContext.DrawRoundedRectangle(brush, pen, new System.Windows.Rect(5.5, 8.0, 13.0, 17.0), 2.0, 2.0);
                drawingContext.DrawRectangle(null, pen3, new System.Windows.Rect(8.5, 12.0, 5.5, 5.5));
                drawingContext.DrawRoundedRectangle(brush, pen4, new System.Windows.Rect(15.5, 18.5, 6.0, 3.4), 1.7, 1.7);
                drawingContext.DrawRoundedRectangle(brush, pen4, new System.Windows.Rect(18.0, 20.8, 6.0, 3.4), 1.7, 1.7);
                // Each Pop undoes one PushTransform, innermost first; the two calls match the two
                // pushes above.
                drawingContext.Pop();
                drawingContext.Pop();
            }
            // Rendering at 96 DPI makes one device-independent unit equal one pixel, so the bitmap
            // is exactly size by size pixels.
            RenderTargetBitmap renderTargetBitmap = new RenderTargetBitmap(size, size, 96.0, 96.0, PixelFormats.Pbgra32);
            renderTargetBitmap.Render(drawingVisual);
            renderTargetBitmap.Freeze();
            return renderTargetBitmap;
        }
    }
}
