/*
 * Draws the view range ribbon icon at a requested pixel size. Create hands RibbonIcons.Get a
 * callback that runs DrawIcon for that size. DrawIcon lays out rounded rectangles on a 32-unit
 * grid, scales the grid to the size, and renders the result into a frozen 96 DPI bitmap.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AlraDex.Core.Localization;
using AlraDex.Core.Ribbon;

namespace AlraDex.ViewRange.Assets
{
    /// <summary>Ribbon icon: two slabs, two posts between them and a cut band across, drawn per size
    /// through RibbonIcons. Every brush, pen and geometry is frozen.</summary>
    public static class ViewRangeIcon
    {
        public static BitmapSource Create(int size)
        {
            return RibbonIcons.Get(typeof(ViewRangeIcon).Assembly, RB.Label("icon.ribbon.file"), size, () => DrawIcon(size));
        }

        private static BitmapSource DrawIcon(int size)
        {
            Color strokeColor = (Color)ColorConverter.ConvertFromString(RB.Label("color.blue"));
            SolidColorBrush whiteBrush = new SolidColorBrush(Colors.White);
            SolidColorBrush slabBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(RB.Label("color.white.top")));
            SolidColorBrush cutBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(RB.Label("color.white.bottom")));
            whiteBrush.Freeze(); slabBrush.Freeze(); cutBrush.Freeze();
            // The pen width is in grid units, so it shrinks or grows with the scale transform
            // pushed below.
            Pen strokePen = new Pen(new SolidColorBrush(strokeColor), 1.6)
            {
                LineJoin = PenLineJoin.Round
            };
            strokePen.Freeze();

            DrawingVisual drawing = new DrawingVisual();
            using (DrawingContext dc = drawing.RenderOpen())
            {
                // The shapes are laid out on a 32 by 32 grid. For size 16 the unit is 0.5, so the
                // 27-wide slabs cover 13.5 pixels.
                double unit = size / 32d;
                dc.PushTransform(new ScaleTransform(unit, unit));
                // Upper and lower slab.
                dc.DrawGeometry(slabBrush, null, Slab(2.5, 4.2, 27d, 1.9, 0.9));
                // The lower slab spans y 25.9 to 27.8. The upper slab ends at 6.1, so the gap
                // between them runs from 6.1 to 25.9.
                dc.DrawGeometry(slabBrush, null, Slab(2.5, 25.9, 27d, 1.9, 0.9));
                // Two posts between the slabs.
                dc.DrawGeometry(whiteBrush, strokePen, Slab(7.5, 7.4, 6.5, 17.2, 1.5));
                // Both posts run from y 7.4 to 24.6, which keeps them inside the gap between the
                // slabs.
                dc.DrawGeometry(whiteBrush, strokePen, Slab(18d, 7.4, 6.5, 17.2, 1.5));
                // The cut plane is the icon's subject and sits on top of everything.
                dc.DrawGeometry(cutBrush, strokePen, Slab(2.5, 14.2, 27d, 3.8, 1.6));
                // This Pop removes the scale pushed above, so each Push must keep a matching Pop.
                dc.Pop();
            }
            // The bitmap is size by size pixels at 96 DPI, so one drawing unit after scaling
            // equals one pixel.
            RenderTargetBitmap rtb = new RenderTargetBitmap(size, size, 96d, 96d, PixelFormats.Pbgra32);
            rtb.Render(drawing);
            rtb.Freeze();
            return rtb;
        }

        /// <summary>
        /// Builds a frozen rounded rectangle. The radius is used for both the X and Y corner radii.
        /// </summary>
        private static Geometry Slab(double x, double y, double width, double height, double radius)
        {
            RectangleGeometry geometry = new RectangleGeometry(new Rect(x, y, width, height), radius, radius);
            geometry.Freeze();
            return geometry;
        }
    }
}
