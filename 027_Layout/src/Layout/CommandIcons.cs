/*
 * Supplies ribbon button bitmaps for the layout tools. GetToolIcon asks RibbonIcons for a named
 * image from this assembly and passes a callback that draws the icon in code. FileNameFor chooses
 * that name. DrawTemplate draws each icon on a 32-unit design grid, scales it to the requested
 * pixel size and rasterises it. DrawRotationArrow adds the curved stroke for the rotate icon.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using App.Strings;
using AlraDex.Core.Ribbon;
using App.Layout;

namespace Layout;

/// <summary>Ribbon icons for the layout tools.</summary>
public static class CommandIcons
{
  public static BitmapSource GetToolIcon(TileOperation tool, int size)
  {
    return RibbonIcons.Get(typeof(CommandIcons).Assembly, FileNameFor(tool), size, () => DrawTemplate(tool, size));
  }

  /// <summary>
  /// The default arm covers Align and any other operation value, so they share one icon name.
  /// </summary>
  private static string FileNameFor(TileOperation tool) =>
    tool switch
    {
      TileOperation.Split => StringTable.GetString143(),
      TileOperation.Rotate => StringTable.GetString144(),
      _ => StringTable.GetString145()
    };

  /// <summary>The ribbon icon for the tool, at the button's own pixel size.</summary>
  private static BitmapSource DrawTemplate(TileOperation tool, int size)
  {
    Color stroke = (Color)ColorConverter.ConvertFromString(StringTable.GetString146());
    var fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(StringTable.GetString147()));
    // Freezing makes each brush and pen immutable, so WPF can skip change tracking when it renders
    // them.
    fill.Freeze();
    var lightFill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(StringTable.GetString148()));
    lightFill.Freeze();
    var pen = new Pen(new SolidColorBrush(stroke), 1.6) { LineJoin = PenLineJoin.Round };
    pen.Freeze();
    var arrow = new Pen(fill, 2) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
    arrow.Freeze();

    var visual = new DrawingVisual();
    using (DrawingContext dc = visual.RenderOpen())
    {
      // Coordinates below are on a 32×32 grid. At size 16 the scale is 0.5, so Rect(2, 12, 11, 8)
      // lands at (1, 6) with a size of 5.5×4 pixels.
      double scale = size / 32.0;
      dc.PushTransform(new ScaleTransform(scale, scale));
      switch (tool)
      {
        case TileOperation.Split:
          dc.DrawRectangle(lightFill, pen, new Rect(2, 12, 11, 8));
          dc.DrawRectangle(lightFill, pen, new Rect(19, 12, 11, 8));
          dc.DrawLine(arrow, new Point(16, 7), new Point(16, 25));
          break;
        case TileOperation.Rotate:
          dc.DrawEllipse(lightFill, pen, new Point(16, 17), 6, 6);
          DrawRotationArrow(dc, fill, new Point(16, 17), 10.5);
          dc.DrawLine(arrow, new Point(24, 8), new Point(27, 12));
          dc.DrawLine(arrow, new Point(24, 8), new Point(20, 9));
          break;
        // Align and any unlisted tool draw two offset boxes on either side of a horizontal line at
        // y = 17.
        default:
          dc.DrawRectangle(lightFill, pen, new Rect(3, 7, 12, 7));
          dc.DrawRectangle(lightFill, pen, new Rect(17, 20, 12, 7));
          dc.DrawLine(arrow, new Point(2, 17), new Point(30, 17));
          break;
      }

      // Pop must match the PushTransform above, or the scale would still be on the stack when the
      // context closes.
      dc.Pop();
    }

    // At 96 DPI one device-independent unit equals one pixel, so the bitmap is exactly size×size
    // pixels.
    var bitmap = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
    bitmap.Render(visual);
    bitmap.Freeze();
    return bitmap;
  }

  /// <summary>A quarter-circle arc, clockwise from the top of the circle to its right.</summary>
  private static void DrawRotationArrow(DrawingContext dc, Brush stroke, Point center, double radius)
  {
    // WPF's y axis points down, so center.Y − radius is the visual top of the circle.
    var from = new Point(center.X, center.Y - radius);
    var to = new Point(center.X + radius, center.Y);
    var figure = new PathFigure { StartPoint = from };
    // isLargeArc false chooses the short 90° arc between the two points.
    figure.Segments.Add(new ArcSegment(to, new Size(radius, radius), 0, false, SweepDirection.Clockwise, true));
    var path = new PathGeometry();
    path.Figures.Add(figure);
    path.Freeze();
    var pen = new Pen(stroke, 2.0) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
    pen.Freeze();
    // A null brush strokes the arc without filling it.
    dc.DrawGeometry(null, pen, path);
  }
}
