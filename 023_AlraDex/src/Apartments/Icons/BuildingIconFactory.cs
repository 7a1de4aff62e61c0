/*
 * Draws a building with a pointer over it as a square bitmap. A highlighted rounded rectangle is
 * split into rooms by white divider lines, and a white, outlined arrow cursor is drawn over its
 * lower right. Shapes are laid out on a 32-unit grid, scaled to the requested size, and rendered
 * into a frozen 96 DPI bitmap. Colours come from StringTable strings parsed by ColorConverter.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using App.Localization;

namespace Apartments.Icons
{
    public static class BuildingIconFactory
    {
        public static BitmapSource CreateBuildingIcon(int size)
        {
            SolidColorBrush outlineBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(StringTable.GetOutlineColor()));
            outlineBrush.Freeze();
            SolidColorBrush whiteBrush = new SolidColorBrush(Colors.White);
            SolidColorBrush highlightBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(StringTable.GetHighlightColor()));
            highlightBrush.Freeze();
            whiteBrush.Freeze();
            Pen outlinePen = new Pen(outlineBrush, 1.8) { LineJoin = PenLineJoin.Round };
            outlinePen.Freeze();
            // Flat caps stop the dividers at their end points, so they end at the inner edge of
            // the outline stroke instead of painting over it.
            Pen dividerPen = new Pen(whiteBrush, 1.6) { StartLineCap = PenLineCap.Flat, EndLineCap = PenLineCap.Flat };
            dividerPen.Freeze();
            Pen pointerPen = new Pen(outlineBrush, 1.5) { LineJoin = PenLineJoin.Round };
            pointerPen.Freeze();

            DrawingVisual visual = new DrawingVisual();
            using (DrawingContext context = visual.RenderOpen())
            {
                double scale = size / 32.0;
                context.PushTransform(new ScaleTransform(scale, scale));
                context.DrawRoundedRectangle(highlightBrush, outlinePen, new System.Windows.Rect(2.5, 2.5, 22, 20), 1.5, 1.5);
                // The outline pen is 1.8 wide and centred on the rectangle edges, so its inner
                // edge lies at 2.5 + 0.9 = 3.4 at the top and at 22.5 − 0.9 = 21.6 at the bottom.
                // That is why the divider runs between those two values.
                context.DrawLine(dividerPen, new System.Windows.Point(13.5, 3.4), new System.Windows.Point(13.5, 21.6));
                // The horizontal divider spans only the left part, from the outline's inner edge
                // to the vertical divider at x 13.5.
                context.DrawLine(dividerPen, new System.Windows.Point(3.4, 12.5), new System.Windows.Point(13.5, 12.5));
                // A wider stroke in the highlight colour covers the vertical divider from y 15.5
                // to 19.5, which leaves a gap in it.
                context.DrawLine(new Pen(highlightBrush, 2.4), new System.Windows.Point(13.5, 15.5), new System.Windows.Point(13.5, 19.5));

                // The pointer is a filled, closed figure traced point by point. Closing it joins
                // the last point (27.5, 23.5) back to the start at (15, 12).
                StreamGeometry pointer = new StreamGeometry();
                using (StreamGeometryContext pointerContext = pointer.Open())
                {
                    pointerContext.BeginFigure(new System.Windows.Point(15, 12), true, true);
                    pointerContext.LineTo(new System.Windows.Point(15, 29), true, true);
                    pointerContext.LineTo(new System.Windows.Point(19, 25), true, true);
                    pointerContext.LineTo(new System.Windows.Point(22, 30.5), true, true);
                    pointerContext.LineTo(new System.Windows.Point(25, 29), true, true);
                    pointerContext.LineTo(new System.Windows.Point(22, 23.5), true, true);
                    pointerContext.LineTo(new System.Windows.Point(27.5, 23.5), true, true);
                }
                pointer.Freeze();
                // The pointer is drawn after the building, so its white fill hides the dividers
                // and the outline where the two overlap.
                context.DrawGeometry(whiteBrush, pointerPen, pointer);
                context.Pop();
            }

            RenderTargetBitmap bitmap = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            bitmap.Freeze();
            return bitmap;
        }
    }
}
