/*
 * Draws the history icon on a 32-unit design grid scaled by px/32, then renders it into a square
 * Pbgra32 bitmap. The picture is a white clock face with two hands and a back arrow at the top
 * left. All brushes, pens, geometry and the bitmap are frozen, so the result can be shared across
 * threads.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AlraDex.Core.Ui;

namespace Helpers
{
    /// <summary>Change-history icon: a clock with a back arrow in the product colour.</summary>
    public static class HistoryIcon
    {
        public static BitmapSource CreateIcon(int px)
        {
            var accent = (Color)ColorConverter.ConvertFromString("#3AA7B8");
            var teal = new SolidColorBrush((Color)ColorConverter.ConvertFromString(UiColors.ProductPrimary));
            teal.Freeze();
            var white = new SolidColorBrush(Colors.White); white.Freeze();
            var cream = new Pen(new SolidColorBrush(accent), 1.8) { LineJoin = PenLineJoin.Round }; cream.Freeze();
            var stroke = new Pen(new SolidColorBrush(accent), 2) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }; stroke.Freeze();
            var teal2 = new Pen(teal, 2.4) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round }; teal2.Freeze();
            var v = new DrawingVisual();
            using (var dc = v.RenderOpen())
            {
                // For example, px = 16 gives z = 0.5, so the clock centred at (18,17) with radius
                // 11 lands at (9, 8.5) with radius 5.5.
                double z = px / 32.0;
                dc.PushTransform(new ScaleTransform(z, z));
                dc.DrawEllipse(white, cream, new Point(18, 17), 11, 11);
                // The hands start at the clock centre: one points straight up, the other down and
                // to the right.
                dc.DrawLine(stroke, new Point(18, 17), new Point(18, 10));
                dc.DrawLine(stroke, new Point(18, 17), new Point(23, 19));
                var counter = new StreamGeometry();
                using (var gc = counter.Open())
                {
                    // Open, unfilled figure: a chevron whose tip is at (3,8), stroked but not
                    // closed.
                    gc.BeginFigure(new Point(9, 4), false, false);
                    gc.LineTo(new Point(3, 8), true, true);
                    gc.LineTo(new Point(9, 12), true, true);
                }
                counter.Freeze();
                dc.DrawGeometry(null, teal2, counter);
                // The arrow shaft runs from the chevron tip to the right, toward the clock face.
                dc.DrawLine(teal2, new Point(3, 8), new Point(13, 8));
                dc.Pop();
            }
            // At 96 dpi one drawing unit equals one pixel, so the scaled drawing fills exactly px
            // × px.
            var bmp = new RenderTargetBitmap(px, px, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(v);
            bmp.Freeze();
            return bmp;
        }
    }
}
