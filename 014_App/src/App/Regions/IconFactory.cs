/*
 * Renders a square bitmap icon for a RegionAction. The Fill action gets three stacked bars with a
 * left-pointing arrow, and every other action gets two boxes split by a dashed line. RenderIcon
 * builds frozen brushes and a pen from color strings, draws one shape in a 32-unit design grid
 * scaled to the requested size, and rasterizes the result.
 */
using App.Strings;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace App.Regions
{
	public static class IconFactory
    {
        public static BitmapSource RenderIcon(RegionAction action, int size)
        {
            // Colors are parsed from the strings StringTable returns, and ConvertFromString throws
            // if a string is not a recognized color.
            Color outlineColor = (Color)ColorConverter.ConvertFromString(StringTable.GetText131());
            SolidColorBrush accentBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(StringTable.GetText132()));
            accentBrush.Freeze();
            SolidColorBrush boxBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(StringTable.GetText133()));
            boxBrush.Freeze();
            SolidColorBrush arrowBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(StringTable.GetText134()));
            arrowBrush.Freeze();
            Pen outlinePen = new Pen(new SolidColorBrush(outlineColor), 1.6d){LineJoin = PenLineJoin.Round};
            outlinePen.Freeze();
            DrawingVisual visual = new DrawingVisual();
            using (DrawingContext context = visual.RenderOpen())
            {
                // Drawing coordinates use a 32x32 grid. For example, size 16 gives scale 0.5, so a
                // box spanning x 9 to 23 lands at 4.5 to 11.5 pixels.
                double scale = size / 32d;
                context.PushTransform(new ScaleTransform(scale, scale));
                if (action == RegionAction.Fill)
                {
                    // Arguments bind by position: boxBrush fills the middle bar, arrowBrush fills
                    // the outer bars, and accentBrush fills the arrow.
                    DrawFillIcon(context, outlinePen, boxBrush, arrowBrush, accentBrush);
                }
                else
                {
                    DrawSplitIcon(context, outlinePen, boxBrush, accentBrush);
                }
                context.Pop();
            }
            // At 96 DPI one unit is one pixel, so the bitmap is exactly size by size pixels.
            // Freezing it lets other threads use it.
            RenderTargetBitmap bitmap = new RenderTargetBitmap(size, size, 96d, 96d, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            bitmap.Freeze();
            return bitmap;
        }
        private static void DrawSplitIcon(DrawingContext context, Pen outlinePen, Brush boxBrush, Brush lineBrush)
        {
            // The boxes span y 3 to 14 and 18 to 29, which leaves a gap centered on y 16, where
            // the dashed line runs.
            context.DrawRectangle(boxBrush, outlinePen, new System.Windows.Rect(9d, 3d, 14d, 11d));
            context.DrawRectangle(boxBrush, outlinePen, new System.Windows.Rect(9d, 18d, 14d, 11d));
            Pen dashPen;
            Pen pen = new Pen(lineBrush, 2.2d);
            pen.StartLineCap = PenLineCap.Round;
            pen.EndLineCap = PenLineCap.Round;
            // WPF dash lengths are multiples of the pen thickness, so this gives 6.6-unit dashes
            // with 4.4-unit gaps.
            pen.DashStyle = new DashStyle(new double[2]{3d, 2d}, 0d);
            dashPen = pen;
            dashPen.Freeze();
            context.DrawLine(dashPen, new System.Windows.Point(3d, 16d), new System.Windows.Point(29d, 16d));
        }
        private static void DrawFillIcon(DrawingContext context, Pen outlinePen, Brush middleBrush, Brush outerBrush, Brush arrowBrush)
        {
            // The bars span x 3 to 20 at y 4, 12 and 20, each 6 units high with 2-unit gaps
            // between them.
            context.DrawRectangle(outerBrush, outlinePen, new System.Windows.Rect(3d, 4d, 17d, 6d));
            context.DrawRectangle(middleBrush, outlinePen, new System.Windows.Rect(3d, 12d, 17d, 6d));
            context.DrawRectangle(outerBrush, outlinePen, new System.Windows.Rect(3d, 20d, 17d, 6d));
            // This closed pentagon is a rectangle from x 21 to 29 and y 12 to 22, with its left
            // side drawn to a point at (17, 17) that overlaps the bars' right edge at x 20.
            PathFigure figure = new PathFigure
            {
                StartPoint = new System.Windows.Point(21d, 12d),
                IsClosed = true
            };
            figure.Segments.Add(new LineSegment(new System.Windows.Point(29d, 12d), true));
            figure.Segments.Add(new LineSegment(new System.Windows.Point(29d, 22d), true));
            figure.Segments.Add(new LineSegment(new System.Windows.Point(21d, 22d), true));
            figure.Segments.Add(new LineSegment(new System.Windows.Point(17d, 17d), true));
            PathGeometry geometry = new PathGeometry();
            geometry.Figures.Add(figure);
            geometry.Freeze();
            context.DrawGeometry(arrowBrush, outlinePen, geometry);
        }
    }
}
