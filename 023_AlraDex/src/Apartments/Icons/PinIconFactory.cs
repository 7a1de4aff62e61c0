/*
 * Draws a map pin that holds a tiny floor plan, as a square bitmap. The halo and the pin body come
 * from path strings in StringTable, parsed by Geometry.Parse, while the inner walls are fixed
 * lines on the 32-unit grid. The result is scaled to the requested size and rendered into a frozen
 * 96 DPI bitmap. A colour or path string that can't be parsed makes the method throw.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;
using App.Localization;

namespace Apartments.Icons
{
    public static class PinIconFactory
    {
        public static BitmapSource CreatePinIcon(int size)
        {
            SolidColorBrush outlineBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(StringTable.GetOutlineColor()));
            outlineBrush.Freeze();
            SolidColorBrush highlightBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(StringTable.GetHighlightColor()));
            highlightBrush.Freeze();
            SolidColorBrush fillBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(StringTable.GetFillColor()));
            fillBrush.Freeze();
            Pen haloPen = new Pen(highlightBrush, 2.4) { LineJoin = PenLineJoin.Round };
            haloPen.Freeze();
            Pen outlinePen = new Pen(outlineBrush, 1.8) { LineJoin = PenLineJoin.Round };
            outlinePen.Freeze();
            Pen wallPen = new Pen(outlineBrush, 1.3);
            wallPen.Freeze();
            Pen gapPen = new Pen(fillBrush, 2.6);
            gapPen.Freeze();

            DrawingVisual visual = new DrawingVisual();
            using (DrawingContext context = visual.RenderOpen())
            {
                // For example, a size of 24 gives a scale of 0.75, so the wall corner at (15.5,
                // 15.5) lands near pixel (11.6, 11.6).
                double scale = size / 32.0;
                context.PushTransform(new ScaleTransform(scale, scale));
                // The halo has no fill, only a stroke in the highlight colour. It is drawn first,
                // so the body and walls paint over it wherever they overlap.
                context.DrawGeometry(null, haloPen, Geometry.Parse(StringTable.GetPinHaloPath()));
                context.DrawGeometry(fillBrush, outlinePen, Geometry.Parse(StringTable.GetPinBodyPath()));
                // The two walls meet at (15.5, 15.5) and form an L. The gap pen then covers x 10
                // to 13 of the horizontal wall in the fill colour, which leaves an opening.
                context.DrawLine(wallPen, new System.Windows.Point(15.5, 7.5), new System.Windows.Point(15.5, 15.5));
                context.DrawLine(wallPen, new System.Windows.Point(7.5, 15.5), new System.Windows.Point(15.5, 15.5));
                context.DrawLine(gapPen, new System.Windows.Point(10, 15.5), new System.Windows.Point(13, 15.5));
                context.Pop();
            }

            RenderTargetBitmap bitmap = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            bitmap.Freeze();
            return bitmap;
        }
    }
}
