/*
 * Draws a document icon: a page with a cut, folded corner, three text lines and a tick-shaped
 * stroke, all laid out in 32-unit coordinates. RenderIcon builds frozen pens and brushes, scales
 * the drawing to the requested size, and renders it into a square bitmap. createPolyline supplies
 * the filled, closed page outline.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using App.Strings;

namespace App;

/// <summary>
///     Document icon drawn as vector shapes on a 32x32 grid and rendered to a
///     bitmap of the requested size.
/// </summary>
public static class DocumentIcon
{
    /// <summary>
    /// v is the output width and height in pixels; the scale is v/32, so v=64 gives 2 and the page
    /// corner (24,28) lands at (48,56).
    /// </summary>
    public static BitmapSource RenderIcon(int v)
    {
        // Both pen colors come from string-table entries, and the casts assume those strings parse
        // as colors.
        var color = (Color) ColorConverter.ConvertFromString(StringTable.GetString836());
        var color2 = (Color) ColorConverter.ConvertFromString(StringTable.GetString837());
        var brush = new SolidColorBrush(Colors.White);
        brush.Freeze();
        var item = new Pen(new SolidColorBrush(color), 1.6)
            { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        var item2 = new Pen(new SolidColorBrush(color), 1.4)
            { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        var item3 = new Pen(new SolidColorBrush(color2), 3.0)
            { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        item.Freeze();
        item2.Freeze();
        item3.Freeze();
        var drawingVisual = new DrawingVisual();
        using (var drawingContext = drawingVisual.RenderOpen())
        {
            var num = v / 32.0;
            drawingContext.PushTransform(new ScaleTransform(num, num));
            // The outline skips the corner between (19,4) and (24,9), leaving a cut corner that
            // the next two lines edge as the fold.
            drawingContext.DrawGeometry(brush, item, createPolyline(new Point(6.0, 4.0), new Point(19.0, 4.0),
                new Point(24.0, 9.0), new Point(24.0, 28.0), new Point(6.0, 28.0)));
            drawingContext.DrawLine(item, new Point(19.0, 4.0), new Point(19.0, 9.0));
            drawingContext.DrawLine(item, new Point(19.0, 9.0), new Point(24.0, 9.0));
            drawingContext.DrawLine(item2, new Point(9.5, 13.0), new Point(20.5, 13.0));
            drawingContext.DrawLine(item2, new Point(9.5, 17.0), new Point(20.5, 17.0));
            drawingContext.DrawLine(item2, new Point(9.5, 21.0), new Point(15.0, 21.0));
            // This wider white pen is drawn under the tick first, masking the page edge and text
            // beneath it so the 3.0-wide tick shows a white halo; swapping the order would hide
            // the tick.
            var item4 = new Pen(brush.Clone(), 5.5)
                { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            item4.Freeze();
            drawingContext.DrawLine(item4, new Point(16.0, 24.5), new Point(19.5, 28.0));
            drawingContext.DrawLine(item4, new Point(19.5, 28.0), new Point(27.0, 19.5));
            drawingContext.DrawLine(item3, new Point(16.0, 24.5), new Point(19.5, 28.0));
            drawingContext.DrawLine(item3, new Point(19.5, 28.0), new Point(27.0, 19.5));
            drawingContext.Pop();
        }

        // At 96 DPI one unit equals one pixel, so the 32-unit drawing fills exactly v pixels.
        var renderTargetBitmap = new RenderTargetBitmap(v, v, 96.0, 96.0, PixelFormats.Pbgra32);
        renderTargetBitmap.Render(drawingVisual);
        renderTargetBitmap.Freeze();
        return renderTargetBitmap;
    }

    /// <summary>
    /// Needs at least one point, since pts[0] is read unchecked. Closing the figure joins the last
    /// point to the first, e.g. (6,28) back to (6,4).
    /// </summary>
    private static Geometry createPolyline(params Point[] pts)
    {
        var streamGeometry = new StreamGeometry();
        using (var streamGeometryContext = streamGeometry.Open())
        {
            streamGeometryContext.BeginFigure(pts[0], true, true);
            for (var i = 1; i < pts.Length; i++) streamGeometryContext.LineTo(pts[i], true, false);
        }

        streamGeometry.Freeze();
        return streamGeometry;
    }
}
