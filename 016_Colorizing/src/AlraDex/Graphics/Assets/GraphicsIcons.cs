/*
 * Renders paint-tool icons as frozen bitmaps of a requested pixel size. Create first asks
 * CustomFileName for an image file name. Tools that have one go through RibbonIcons.Get with the
 * assembly, the name, the size and a fallback delegate; all other tools are drawn directly. Draw
 * builds shared brushes and a pen, scales a 32-unit design space to the target size, and hands off
 * to one of three shape routines that share the RectGeometry helper. The result is rendered into a
 * RenderTargetBitmap.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AlraDex.Core.Ribbon;

namespace AlraDex.Graphics.Assets
{
    /// <summary>Paint-tool icons (path-drawn, size-parameterised).</summary>
    public static class GraphicsIcons
    {
        public static BitmapSource Create(GraphicsTool tool, int size)
        {
            var custom = CustomFileName(tool);
            if (custom != null)
                return RibbonIcons.Get(typeof(GraphicsIcons).Assembly, custom, size,
                    () => Draw(tool, size));
            return Draw(tool, size);
        }

        /// <summary>File name of a custom icon for a tool, or null to draw it.</summary>
        private static string CustomFileName(GraphicsTool tool)
        {
            // Tools without a case fall through to the null return below, which makes Create draw
            // them instead.
            switch (tool)
            {
                case GraphicsTool.Colorize: return "colorize.png";
                case GraphicsTool.Select: return "select.png";
                case GraphicsTool.Hatch: return "hatch.png";
            }
            return null;
        }

        private static BitmapSource Draw(GraphicsTool tool, int size)
        {
            var color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#3D3D3D");
            var fill = new SolidColorBrush(Colors.White); fill.Freeze();
            var accent = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF3A00"));
            accent.Freeze();
            var pen = new Pen(new SolidColorBrush(color), 1.6) { LineJoin = PenLineJoin.Round };
            pen.Freeze();

            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                // Shapes are authored in 32×32 units. For size 16 the scale is 0.5, so the point
                // (29, 5) lands at (14.5, 2.5) pixels, and pen widths shrink by the same factor.
                var scale = size / 32.0;
                dc.PushTransform(new ScaleTransform(scale, scale));
                // Any tool other than Select or Hatch gets the swatch grid.
                if (tool == GraphicsTool.Select)
                    DrawSelect(dc, fill, accent, pen);
                else if (tool == GraphicsTool.Hatch)
                    DrawHatch(dc, fill, accent, pen);
                else
                    DrawColorize(dc, fill, pen);
                // Pops the scale pushed above, so each push is matched by a pop before the context
                // closes.
                dc.Pop();
            }
            // At 96 DPI one device-independent unit equals one pixel, so the bitmap is exactly
            // size×size pixels.
            var bmp = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(visual);
            // Freezing makes the bitmap unmodifiable and usable from other threads.
            bmp.Freeze();
            return bmp;
        }

        // 2×2 grid of paint swatches on a white plate.
        private static void DrawColorize(DrawingContext dc, Brush fill, Pen pen)
        {
            dc.DrawGeometry(fill, pen, RectGeometry(2.5, 2.5, 27, 27, 3));

            // Paint swatch per quadrant, top-left → bottom-right.
            string[] swatch = { "#E8453C", "#4CC04C", "#4C7AE8", "#2E2E2E" };
            // With 9-unit swatches, origins at 6 and 17 leave a 2-unit gap between columns and
            // between rows, all inside the plate, which spans 2.5 to 29.5.
            var origins = new[] { new Point(6, 6), new Point(17, 6), new Point(6, 17), new Point(17, 17) };
            for (int i = 0; i < 4; i++)
            {
                var brush = new SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(swatch[i]));
                brush.Freeze();
                dc.DrawGeometry(brush, pen, RectGeometry(origins[i].X, origins[i].Y, 9, 9, 1.8));
            }
        }

        // The drape (a horizontal bar with two arms folding down), filled white with an accent bar center.
        private static void DrawSelect(DrawingContext dc, Brush fill, Brush accent, Pen pen)
        {
            var drape = new StreamGeometry();
            using (var g = drape.Open())
            {
                // The figure is filled and closed, so the last point (13,16) joins back to (3,5).
                g.BeginFigure(new Point(3, 5), true, true); // bar, left end top
                g.LineTo(new Point(29, 5), true, true);     // bar, right end top
                g.LineTo(new Point(19, 16), true, true);    // right arm down-left
                g.LineTo(new Point(19, 28), true, true);    // right arm bottom
                g.LineTo(new Point(13, 24), true, true);    // left arm bottom, slanted in
                g.LineTo(new Point(13, 16), true, true);    // left arm up
            }
            drape.Freeze();
            dc.DrawGeometry(fill, pen, drape);
            // Drawn after the drape with no pen, so the accent bar sits on top without an outline.
            dc.DrawGeometry(accent, null, RectGeometry(6, 7.5, 20, 3.2, 1.6)); // bar center
        }

        // A white box crossed by diagonal accent hatch lines, clipped to its inside.
        private static void DrawHatch(DrawingContext dc, Brush fill, Brush accent, Pen pen)
        {
            var box = new Rect(4, 6, 24, 20);
            dc.DrawRectangle(fill, pen, box);
            // The clip is inset by 1 so hatch lines stop short of the box outline.
            var clip = new RectangleGeometry(new Rect(box.X + 1, box.Y + 1, box.Width - 2, box.Height - 2));
            clip.Freeze();
            var hatchPen = new Pen(accent, 1.4);
            hatchPen.Freeze();
            dc.PushClip(clip);
            // x runs −18, −13, … 27, giving ten lines, each rising 20 units over 20. Starting left
            // of the box lets the diagonals cover its lower-left area, and the clip trims every
            // overhang.
            for (double x = -18; x < 30; x += 5)
                dc.DrawLine(hatchPen, new Point(x, 26), new Point(x + 20, 6));
            dc.Pop();
        }

        /// <summary>
        /// The same radius r rounds the corners on both axes, and the geometry is frozen before it
        /// is returned.
        /// </summary>
        private static Geometry RectGeometry(double x, double y, double w, double h, double r)
        {
            var g = new RectangleGeometry(new Rect(x, y, w, h), r, r);
            g.Freeze();
            return g;
        }
    }

}
