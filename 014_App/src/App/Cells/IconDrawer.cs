/*
 * Builds the ribbon icons for the two CellFillMode tools at a requested pixel size. CreateIcon
 * gives RibbonIcons.Get this assembly, an embedded resource name chosen by mode, and a delegate
 * that draws the icon in code. RenderIcon makes frozen brushes and a pen from stored colour
 * strings, draws on a 32-unit grid scaled to the size, and renders the drawing into a frozen
 * bitmap. Split draws two boxes around a dashed line; fill draws three stacked bars and a pointer
 * shape.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Localization;
using AlraDex.Core.Ribbon;

namespace App.Cells;

public static class IconDrawer
{
    public static BitmapSource CreateIcon(CellFillMode tool, int size) =>
        RibbonIcons.Get(
            typeof(IconDrawer).Assembly,
            EmbeddedIconResourceName(tool),
            size,
            () => RenderIcon(tool, size));

    /// <summary>
    /// Fill maps to one stored name, and every other mode, Split included, maps to the other.
    /// </summary>
    private static string EmbeddedIconResourceName(CellFillMode tool) =>
        tool == CellFillMode.Fill
            ? StringTable.StoredText143()
            : StringTable.StoredText142();

    private static BitmapSource RenderIcon(CellFillMode tool, int size)
    {
        var stroke = (Color)ColorConverter.ConvertFromString(StringTable.StoredText144());
        var levelFill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(StringTable.StoredText145()));
        // Freezing makes each brush immutable, so WPF skips change tracking and the objects can be
        // used from other threads.
        levelFill.Freeze();
        var levelStrong = new SolidColorBrush(
            (Color)ColorConverter.ConvertFromString(StringTable.StoredText146()));
        levelStrong.Freeze();
        var accentFill = new SolidColorBrush(
            (Color)ColorConverter.ConvertFromString(StringTable.StoredText147()));
        accentFill.Freeze();

        var pen = new Pen(new SolidColorBrush(stroke), 1.6)
        {
            LineJoin = PenLineJoin.Round,
        };
        pen.Freeze();

        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // Shapes are laid out for a 32 by 32 canvas; for size 16 the scale is 0.5, so Rect(9,
            // 3, 14, 11) lands at (4.5, 1.5) with size 7 by 5.5.
            var scale = size / 32d;
            dc.PushTransform(new ScaleTransform(scale, scale));

            if (tool == CellFillMode.Fill)
                DrawFill(dc, pen, levelStrong, accentFill, levelFill);
            else
                DrawSplit(dc, pen, levelStrong, levelFill);

            // Pops the scale before the context closes so that pushes and pops stay balanced.
            dc.Pop();
        }
        // At 96 DPI one device-independent unit is one pixel, so the bitmap is exactly size by
        // size pixels.
        var bitmap = new RenderTargetBitmap(size, size, 96d, 96d,
            PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Both boxes use the brush passed as upper and the dashed line uses lower; RenderIcon passes
    /// levelStrong and levelFill.
    /// </summary>
    private static void DrawSplit(DrawingContext dc, Pen pen, Brush upper, Brush lower)
    {
        dc.DrawRectangle(upper, pen, new Rect(9, 3, 14, 11));
        dc.DrawRectangle(upper, pen, new Rect(9, 18, 14, 11));

        var dash = new Pen(lower, 2.2)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            DashStyle = new DashStyle(new[] { 3.0, 2.0 }, 0),
        };
        dash.Freeze();
        // At y = 16 the line crosses the gap between the boxes, which end at y = 14 and start at y
        // = 18.
        dc.DrawLine(dash, new Point(3, 16), new Point(29, 16));
    }

    /// <summary>
    /// RenderIcon passes levelStrong as upper, accentFill as lower and levelFill as accent, so the
    /// outer bars take the accent colour and the pointer takes the level fill.
    /// </summary>
    private static void DrawFill(DrawingContext dc, Pen pen, Brush upper, Brush lower, Brush accent)
    {
        dc.DrawRectangle(lower, pen, new Rect(3, 4, 17, 6));
        dc.DrawRectangle(upper, pen, new Rect(3, 12, 17, 6));
        dc.DrawRectangle(lower, pen, new Rect(3, 20, 17, 6));

        // A closed five-point figure: a box from x 21 to 29 and y 12 to 22 whose left edge points
        // to (17, 17), inside the middle bar that spans x 3 to 20.
        var arrow = new PathFigure { StartPoint = new Point(21, 12), IsClosed = true };
        arrow.Segments.Add(new LineSegment(new Point(29, 12), true));
        arrow.Segments.Add(new LineSegment(new Point(29, 22), true));
        arrow.Segments.Add(new LineSegment(new Point(21, 22), true));
        arrow.Segments.Add(new LineSegment(new Point(17, 17), true));

        var geometry = new PathGeometry();
        geometry.Figures.Add(arrow);
        geometry.Freeze();
        dc.DrawGeometry(accent, pen, geometry);
    }
}
