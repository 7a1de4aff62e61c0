/*
 * Makes the ribbon icon for each FillMode: CreateIcon hands RibbonIcons a PNG resource name for
 * the tool along with a callback that draws the icon in code. Render scales a 32-unit grid to the
 * requested size, draws the tool's picture with frozen brushes and pens, and returns a frozen
 * bitmap. Any tool other than Copy, Replace or Numbering gets the Sum resource and the sigma
 * picture.
 */
using System.Windows;
using System.Windows.Media;
using AlraDex.Core.Ribbon;

namespace ParamsCore;

/// <summary>Flat vector icons of the ribbon buttons: the sigma sign, two sheets for copying, a magnifier for replacing, rows for numbering.</summary>
public static class ToolIconFactory
{
    public static System.Windows.Media.Imaging.BitmapSource CreateIcon(FillMode tool, int pixelSize)
    {
        return RibbonIcons.Get(typeof(ToolIconFactory).Assembly, ResourceName(tool), pixelSize, () => Render(tool, pixelSize));
    }

    private static string ResourceName(FillMode tool)
    {
        switch (tool)
        {
            case FillMode.Copy:
                return "AlraDex.Params.Ribbon.Icons.Copy.png";
            case FillMode.Replace:
                return "AlraDex.Params.Ribbon.Icons.Replace.png";
            case FillMode.Numbering:
                return "AlraDex.Params.Ribbon.Icons.Numbering.png";
            // Sum and any other value land here, as in Render's default branch, so the resource
            // name and the drawing agree.
            default:
                return "AlraDex.Params.Ribbon.Icons.Sum.png";
        }
    }

    private static System.Windows.Media.Imaging.BitmapSource Render(FillMode tool, int pixelSize)
    {
        var fill = (Color)ColorConverter.ConvertFromString("#2186B3");

        var white = new SolidColorBrush(Colors.White);
        // Frozen brushes and pens are read-only and can be shared across threads.
        white.Freeze();
        var dark = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#374151"));
        dark.Freeze();
        var light = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#9CA3AF"));
        light.Freeze();

        // Outline pen in the accent colour; round joins soften the corners where segments meet.
        var edge = new Pen(new SolidColorBrush(fill), 1.6) { LineJoin = PenLineJoin.Round };
        edge.Freeze();
        var arrow = new Pen(light, 2.6) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        arrow.Freeze();

        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // All drawing code uses a 32×32 grid; for a 16-pixel icon the scale is 0.5, so a point
            // at (24, 5) lands at (12, 2.5).
            var scale = pixelSize / 32.0;
            dc.PushTransform(new ScaleTransform(scale, scale));
            switch (tool)
            {
                case FillMode.Copy:
                    DrawCopy(dc, white, dark, light, edge);
                    break;
                case FillMode.Replace:
                    // The argument order maps onto DrawReplace's parameters: the edge pen outlines
                    // the lens, and the thick light pen draws the two text lines.
                    DrawReplace(dc, white, light, edge, arrow);
                    break;
                case FillMode.Numbering:
                    DrawNumbering(dc, white, light, edge);
                    break;
                default:
                    DrawSum(dc, arrow);
                    break;
            }

            dc.Pop();
        }

        // At 96 DPI one device-independent unit is one pixel, so the bitmap is exactly pixelSize
        // square and matches the scaled grid.
        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
            pixelSize, pixelSize, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>The sigma sign filling the whole button.</summary>
    private static void DrawSum(DrawingContext dc, Pen line)
    {
        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            // An open, unfilled figure: the path runs from the top right along the top bar, down
            // to the middle point, and back out along the bottom bar.
            ctx.BeginFigure(new Point(24, 5), false, false);
            ctx.LineTo(new Point(7, 5), true, true);
            ctx.LineTo(new Point(17, 16), true, true);
            ctx.LineTo(new Point(7, 27), true, true);
            ctx.LineTo(new Point(24, 27), true, true);
        }

        geometry.Freeze();
        dc.DrawGeometry(null, line, geometry);
    }

    /// <summary>Two sheets side by side (a dark one and a white one) and an arrow taking a value from one to the other.</summary>
    private static void DrawCopy(DrawingContext dc, Brush paper, Brush frontPaper, Brush arrow, Pen line)
    {
        dc.DrawGeometry(frontPaper, line, RoundRect(3, 6, 12, 20, 2));
        dc.DrawGeometry(paper, line, RoundRect(17, 6, 12, 20, 2));

        var head = new StreamGeometry();
        using (var ctx = head.Open())
        {
            // A closed, filled arrow: a shaft from x 12 to 20 between y 16 and 19, then a head
            // reaching x 25 on its centre line at y 17.5, so it overlaps both sheets.
            ctx.BeginFigure(new Point(12, 16), true, true);
            ctx.LineTo(new Point(20, 16), true, true);
            ctx.LineTo(new Point(20, 12.5), true, true);
            ctx.LineTo(new Point(25, 17.5), true, true);
            ctx.LineTo(new Point(20, 22.5), true, true);
            ctx.LineTo(new Point(20, 19), true, true);
            ctx.LineTo(new Point(12, 19), true, true);
        }

        head.Freeze();
        dc.DrawGeometry(arrow, null, head);
    }

    /// <summary>A magnifier with a handle over two lines of text.</summary>
    private static void DrawReplace(DrawingContext dc, Brush lens, Brush arrow, Pen handle, Pen text)
    {
        dc.DrawEllipse(lens, handle, new Point(13.5, 13.5), 9.5, 9.5);
        // The handle uses a new 3.4-wide pen in the light brush's colour, running from just
        // outside the lens's lower right toward the corner; the cast needs a SolidColorBrush.
        dc.DrawLine(new Pen(new SolidColorBrush(((SolidColorBrush)arrow).Color), 3.4)
        {
            EndLineCap = PenLineCap.Round,
            StartLineCap = PenLineCap.Round,
        }, new Point(20.5, 20.5), new Point(28, 28));

        dc.DrawLine(text, new Point(9, 11.5), new Point(18, 11.5));
        dc.DrawLine(text, new Point(9, 16.5), new Point(15, 16.5));
    }

    /// <summary>A sheet with three rows, each a short marker and a line, standing for a list of values to be numbered.</summary>
    private static void DrawNumbering(DrawingContext dc, Brush sheet, Brush arrow, Pen line)
    {
        dc.DrawGeometry(sheet, line, RoundRect(3, 4, 26, 24, 2.5));

        for (var i = 0; i < 3; i++)
        {
            // Rows sit at 9.5, 16 and 22.5; each marker and bar is centred on its row by moving
            // its top up by half its height.
            var top = 9.5 + i * 6.5;
            dc.DrawGeometry(arrow, null, RoundRect(6.5, top - 1.4, 3.4, 2.8, 1.2));
            dc.DrawGeometry(arrow, null, RoundRect(13, top - 1.1, 12, 2.2, 1.1));
        }
    }

    private static Geometry RoundRect(double left, double top, double width, double height, double radius)
    {
        var geometry = new RectangleGeometry(new Rect(left, top, width, height), radius, radius);
        geometry.Freeze();
        return geometry;
    }
}
