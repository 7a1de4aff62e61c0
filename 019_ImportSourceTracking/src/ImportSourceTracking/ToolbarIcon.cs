/*
 * Draws a table with an arrow beside it on a 32-unit design grid, scaled to the requested pixel
 * size. The result is rasterized into a square bitmap. Brushes, pens and the bitmap are frozen,
 * which makes these WPF objects immutable and usable from other threads.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ImportSourceTracking;

/// <summary>
/// Draws the import button icon: a table with an arrow beside it, rendered at a given pixel size.
/// </summary>
public static class ToolbarIcon
{
    /// <summary>Renders the icon as a square bitmap of the given size.</summary>
    public static BitmapSource RenderIcon(int pixels)
    {
        Color outline = (Color)ColorConverter.ConvertFromString("#4A6175");
        Color accent = (Color)ColorConverter.ConvertFromString("#14B894");

        SolidColorBrush fill = new SolidColorBrush(Colors.White);
        fill.Freeze();
        SolidColorBrush motif = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F2EFEA"));
        motif.Freeze();
        SolidColorBrush accentBrush = new SolidColorBrush(accent);
        accentBrush.Freeze();

        Pen border = new Pen(new SolidColorBrush(outline), 1.6) { LineJoin = PenLineJoin.Round };
        Pen detail = new Pen(new SolidColorBrush(outline), 1.1);
        Pen arrow = new Pen(accentBrush, 2.2) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        border.Freeze();
        detail.Freeze();
        arrow.Freeze();

        DrawingVisual visual = new DrawingVisual();
        using (DrawingContext context = visual.RenderOpen())
        {
            // The scale maps the 32-unit grid to the target: with 16 pixels, s is 0.5, so the
            // table at (11,6) sized 17 lands at (5.5,3) sized 8.5.
            double s = pixels / 32.0;
            context.PushTransform(new ScaleTransform(s, s));
            context.DrawRectangle(fill, border, new Rect(11, 6, 17, 17));
            // The header strip is drawn over the top of the table body.
            context.DrawRectangle(motif, border, new Rect(11, 6, 17, 4.5));
            // One horizontal and one vertical divider split the body into a two-by-two grid.
            context.DrawLine(detail, new Point(11, 15), new Point(28, 15));
            context.DrawLine(detail, new Point(19.5, 6), new Point(19.5, 23));
            // The shaft runs up-right to (9,19), and the next two strokes meet there to form the
            // arrowhead.
            context.DrawLine(arrow, new Point(2, 26), new Point(9, 19));
            context.DrawLine(arrow, new Point(9, 19), new Point(4.5, 19));
            context.DrawLine(arrow, new Point(9, 19), new Point(9, 23.5));
            // Pop removes the scale before the context closes.
            context.Pop();
        }

        // At 96 DPI one device-independent unit equals one pixel, so the bitmap is exactly pixels
        // square.
        RenderTargetBitmap target = new RenderTargetBitmap(pixels, pixels, 96, 96, PixelFormats.Pbgra32);
        target.Render(visual);
        target.Freeze();
        return target;
    }
}
