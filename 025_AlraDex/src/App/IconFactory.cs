/*
 * Draws the application icon as vector shapes into a square bitmap of the requested pixel size:
 * three filled quadrilaterals forming a box, plus three orange strokes, laid out on a 32-unit grid
 * and scaled. Brushes, pens, geometries and the finished bitmap are all frozen, which makes them
 * read-only and usable from other threads.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace App
{
    public static class IconFactory
    {
        public static BitmapSource CreateIcon(int size)
        {
            Color magentaEdge = (Color)ColorConverter.ConvertFromString("#FFC7349F");
            Color orangeCrease = (Color)ColorConverter.ConvertFromString("#FFF57F20");
            var fillWhite = new SolidColorBrush(Colors.White);
            fillWhite.Freeze();
            var fillMagenta = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFEC008C"));
            fillMagenta.Freeze();
            var strokeOrange = new SolidColorBrush(orangeCrease);
            strokeOrange.Freeze();
            var outline = new Pen(new SolidColorBrush(magentaEdge), 1.6)
            {
                LineJoin = PenLineJoin.Round,
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round
            };
            var crease = new Pen(strokeOrange, 2) { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            outline.Freeze();
            crease.Freeze();

            var drawing = new DrawingVisual();
            using (DrawingContext dc = drawing.RenderOpen())
            {
                // Shapes are laid out for 32 units, so a size of 16 gives a scale of 0.5 and a
                // size of 64 gives 2.
                double scale = size / 32.0;
                dc.PushTransform(new ScaleTransform(scale, scale));

                // Moves (15, 16.5) to the origin, enlarges by 15% about it, then moves it to (16,
                // 16); for example (5, 14) lands at (4.5, 13.125).
                var tr = new TransformGroup();
                tr.Children.Add(new TranslateTransform(-15, -16.5));
                tr.Children.Add(new ScaleTransform(1.15, 1.15));
                tr.Children.Add(new TranslateTransform(16, 16));
                dc.PushTransform(tr);

                // White front face first, then the magenta top and side faces, which share its
                // edges at y = 14 and x = 14.
                dc.DrawGeometry(fillWhite, outline, Geom(new Point(5, 14), new Point(14, 14), new Point(14, 25), new Point(5, 25)));
                dc.DrawGeometry(fillMagenta, outline, Geom(new Point(5, 14), new Point(9.5, 9.5), new Point(18.5, 9.5), new Point(14, 14)));
                dc.DrawGeometry(fillMagenta, outline, Geom(new Point(14, 14), new Point(18.5, 9.5), new Point(18.5, 20.5), new Point(14, 25)));
                // Three strokes that all end at (26, 14), a shaft and two short barbs.
                dc.DrawLine(crease, new Point(20, 20), new Point(26, 14));
                dc.DrawLine(crease, new Point(21.5, 13.6), new Point(26, 14));
                dc.DrawLine(crease, new Point(26.4, 18.5), new Point(26, 14));

                // Two pops undo the two pushes in reverse order, the inner group first.
                dc.Pop();
                dc.Pop();
            }

            // At 96 DPI one device-independent unit is one pixel, so the scaled 32-unit grid fills
            // exactly size by size pixels.
            var bitmap = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(drawing);
            bitmap.Freeze();
            return bitmap;
        }

        private static Geometry Geom(params Point[] pts)
        {
            var g = new StreamGeometry();
            using (StreamGeometryContext sc = g.Open())
            {
                // The first point starts a closed, filled figure and the rest are joined by
                // stroked straight segments; pts needs at least one point.
                sc.BeginFigure(pts[0], true, true);
                for (int i = 1; i < pts.Length; i++) sc.LineTo(pts[i], true, false);
            }
            g.Freeze();
            return g;
        }
    }
}
