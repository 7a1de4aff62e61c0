/*
 * Draws a small floor plan as a square bitmap: a filled outer rectangle, a highlighted upper-left
 * room, and two crossing walls, one of which has a gap painted into it. Shapes are laid out on a
 * 32-unit grid and scaled to the requested pixel size. Colours come from StringTable strings
 * parsed by ColorConverter, so a string it can't parse throws before anything is drawn.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;
using App.Localization;

namespace Apartments.Core
{
    public static class PlanIconFactory
    {
        public static BitmapSource CreatePlanIcon(int size)
        {
            Color outlineColor = (Color)ColorConverter.ConvertFromString(StringTable.GetOutlineColor());
            SolidColorBrush highlightBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(StringTable.GetHighlightColor()));
            highlightBrush.Freeze();
            SolidColorBrush fillBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(StringTable.GetFillColor()));
            fillBrush.Freeze();
            Pen outlinePen = new Pen(new SolidColorBrush(outlineColor), 1.8) { LineJoin = PenLineJoin.Round };
            outlinePen.Freeze();
            Pen wallPen = new Pen(new SolidColorBrush(outlineColor), 1.4);
            wallPen.Freeze();
            DrawingVisual visual = new DrawingVisual();
            using (DrawingContext context = visual.RenderOpen())
            {
                // For example, a size of 16 gives a scale of 0.5, so the 26 by 24 outer rectangle
                // becomes 13 by 12 pixels.
                double scale = size / 32.0;
                context.PushTransform(new ScaleTransform(scale, scale));
                // The draw order matters: the highlighted room goes over the fill, and the walls
                // go over both.
                context.DrawRectangle(fillBrush, outlinePen, new System.Windows.Rect(3, 4, 26, 24));
                context.DrawRectangle(highlightBrush, wallPen, new System.Windows.Rect(3, 4, 13, 13));
                context.DrawLine(wallPen, new System.Windows.Point(16, 4), new System.Windows.Point(16, 28));
                context.DrawLine(wallPen, new System.Windows.Point(3, 17), new System.Windows.Point(29, 17));
                // A thicker stroke in the fill colour covers the vertical wall from y 20 to 25,
                // which leaves an opening in it.
                context.DrawLine(new Pen(fillBrush, 2.6), new System.Windows.Point(16, 20), new System.Windows.Point(16, 25));
                context.Pop();
            }
            // At 96 DPI one device-independent unit is one pixel, so the scaled 32-unit drawing
            // fills exactly size by size pixels. Freezing the bitmap lets it be shared across
            // threads.
            RenderTargetBitmap bitmap = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            bitmap.Freeze();
            return bitmap;
        }
    }
}
