/*
 * Draws the ribbon icon as vector shapes in a 32-unit square and rasterizes it at the requested
 * pixel size. Colours come from string table entries, and brushes, pens and the final bitmap are
 * frozen so they can be shared across threads.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AlraDex.ProjectParams.Assets
{
  public static class ProjectParamsIcon
  {
    /*
     * A sheet with three rows and an arrow pointing right.
     */
    public static BitmapSource Create(int size)
    {
      Color outline = (Color)ColorConverter.ConvertFromString(Localization.StringTable.GetString131());
      SolidColorBrush accent = new SolidColorBrush((Color)ColorConverter.ConvertFromString(Localization.StringTable.GetString132()));
      accent.Freeze();
      SolidColorBrush fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(Localization.StringTable.GetString133()));
      fill.Freeze();
      Pen framePen = new Pen(new SolidColorBrush(outline), 1.6)
      {
        LineJoin = PenLineJoin.Round
      };
      framePen.Freeze();
      Pen rowPen = new Pen(new SolidColorBrush(outline), 1.4);
      rowPen.Freeze();
      Pen arrowPen = new Pen(accent, 2.4)
      {
        StartLineCap = PenLineCap.Round,
        EndLineCap = PenLineCap.Round
      };
      arrowPen.Freeze();
      DrawingVisual drawingVisual = new DrawingVisual();
      using (DrawingContext drawingContext = drawingVisual.RenderOpen())
      {
        // Coordinates are in 32-unit space: size 16 gives scale 0.5, so the 16×22 sheet becomes
        // 8×11 pixels.
        double scale = size / 32.0;
        drawingContext.PushTransform(new ScaleTransform(scale, scale));
        drawingContext.DrawRectangle(fill, framePen, new Rect(3.0, 3.0, 16.0, 22.0));
        double[] rows = new double[3] { 8.0, 12.0, 16.0 };
        foreach (double rowY in rows)
        {
          drawingContext.DrawLine(rowPen, new Point(6.0, rowY), new Point(16.0, rowY));
        }
        // The shaft runs right along y 21, and the two short strokes meet its tip at (29, 21) to
        // form the head.
        drawingContext.DrawLine(arrowPen, new Point(19.0, 21.0), new Point(29.0, 21.0));
        drawingContext.DrawLine(arrowPen, new Point(25.0, 17.0), new Point(29.0, 21.0));
        drawingContext.DrawLine(arrowPen, new Point(25.0, 25.0), new Point(29.0, 21.0));
        drawingContext.Pop();
      }
      // 96 DPI makes one device-independent unit one pixel, so the bitmap is exactly size by size
      // pixels.
      RenderTargetBitmap renderTargetBitmap = new RenderTargetBitmap(size, size, 96.0, 96.0, PixelFormats.Pbgra32);
      renderTargetBitmap.Render(drawingVisual);
      renderTargetBitmap.Freeze();
      return renderTargetBitmap;
    }
  }
}
