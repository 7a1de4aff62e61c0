/*
 * Renders a square bitmap icon for a paint tool by drawing vector shapes on a 32-unit design grid,
 * scaling them to the requested size and rasterizing the result. RenderIcon builds the shared
 * frozen brushes and pen, then sends them to one of three drawing helpers. Select and Hatch get
 * their own shapes, and every other tool falls through to the four-swatch icon. RoundedRect
 * supplies frozen rounded rectangles to the helpers.
 */
namespace Colorizing
{
    using System.Windows;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;

    /// <summary>
    /// Small WPF-drawn icons for the paint tools, kept visually distinguishable in the selector.
    /// </summary>
    public static class IconRenderer
    {
        public static BitmapSource RenderIcon(PaintTool tool, int size)
        {
            var outlineColor = (Color)ColorConverter.ConvertFromString(Strings.StringTable.StringEntry222());
            var fill = new SolidColorBrush(Colors.White);
            // Freezing makes these brushes and the pen immutable; the final bitmap is frozen as
            // well, so it can be used from other threads.
            fill.Freeze();
            var accent = new SolidColorBrush((Color)ColorConverter.ConvertFromString(Strings.StringTable.StringEntry223()));
            accent.Freeze();
            var outline = new Pen(new SolidColorBrush(outlineColor), 1.6)
            {
                LineJoin = PenLineJoin.Round
            };
            outline.Freeze();

            var visual = new DrawingVisual();
            using (var context = visual.RenderOpen())
            {
                // The helpers all use coordinates on a 32x32 canvas, so this factor maps them to
                // the output size; for size 16 the scale is 0.5 and the point (29,5) lands at
                // (14.5,2.5).
                var scale = size / 32d;
                context.PushTransform(new ScaleTransform(scale, scale));
                if (tool == PaintTool.Select)
                {
                    DrawSelectIcon(context, fill, accent, outline);
                }
                else if (tool == PaintTool.Hatch)
                {
                    DrawHatchIcon(context, fill, accent, outline);
                }
                else
                {
                    DrawSwatchIcon(context, fill, outline);
                }
                // Pops the scale transform so the push and pop stay balanced before the context
                // closes.
                context.Pop();
            }

            // At 96 DPI one device-independent unit equals one pixel, so the bitmap is exactly
            // size pixels square.
            var bitmap = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            bitmap.Freeze();
            return bitmap;
        }

        private static void DrawSwatchIcon(DrawingContext context, Brush fill, Pen outline)
        {
            context.DrawGeometry(fill, outline, RoundedRect(2.5, 2.5, 27, 27, 3));
            var colors = new[] { Strings.StringTable.StringEntry224(), Strings.StringTable.StringEntry225(), Strings.StringTable.StringEntry226(), Strings.StringTable.StringEntry227() };
            var origins = new[]
            {
                new Point(6, 6), new Point(17, 6),
                new Point(6, 17), new Point(17, 17)
            };
            // Draws a 2x2 grid of 9-unit squares with a 2-unit gap, spanning 6 to 26 inside the
            // 2.5 to 29.5 frame.
            for (var i = 0; i < 4; i++)
            {
                var swatch = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colors[i]));
                swatch.Freeze();
                context.DrawGeometry(swatch, outline, RoundedRect(origins[i].X, origins[i].Y, 9, 9, 1.8));
            }
        }

        private static void DrawSelectIcon(DrawingContext context, Brush fill, Brush accent, Pen outline)
        {
            var funnel = new StreamGeometry();
            using (var figure = funnel.Open())
            {
                // The figure is filled and closed, so the outline returns from (13,16) to the
                // start at (3,5).
                figure.BeginFigure(new Point(3, 5), true, true);
                figure.LineTo(new Point(29, 5), true, true);
                figure.LineTo(new Point(19, 16), true, true);
                figure.LineTo(new Point(19, 28), true, true);
                figure.LineTo(new Point(13, 24), true, true);
                figure.LineTo(new Point(13, 16), true, true);
            }
            funnel.Freeze();
            context.DrawGeometry(fill, outline, funnel);
            // The accent bar is drawn after the funnel so it sits on top, and it has no outline.
            context.DrawGeometry(accent, null, RoundedRect(6, 7.5, 20, 3.2, 1.6));
        }

        private static Geometry RoundedRect(double x, double y, double width, double height, double radius)
        {
            var geometry = new RectangleGeometry(new Rect(x, y, width, height), radius, radius);
            geometry.Freeze();
            return geometry;
        }

        private static void DrawHatchIcon(DrawingContext context, Brush fill, Brush accent, Pen outline)
        {
            var frame = new Rect(4, 6, 24, 20);
            context.DrawRectangle(fill, outline, frame);
            // The clip is inset by one unit so the hatch strokes never cover the frame's outline.
            var clip = new RectangleGeometry(new Rect(frame.X + 1, frame.Y + 1, frame.Width - 2, frame.Height - 2));
            clip.Freeze();
            var hatchPen = new Pen(accent, 1.4);
            hatchPen.Freeze();
            context.PushClip(clip);
            // Each stroke rises 20 units over 20 across, spanning the frame from y=26 to y=6; x
            // runs -18, -13, ..., 27 (ten strokes), and the clip trims the ends that fall outside
            // the frame.
            for (double x = -18; x < 30; x += 5)
            {
                context.DrawLine(hatchPen, new Point(x, 26), new Point(x + 20, 6));
            }
            // Removes the clip so anything drawn later on this context is not cut to the frame.
            context.Pop();
        }
    }
}
