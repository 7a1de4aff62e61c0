using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace App.GridDimensioning
{
    /// <summary>
    /// The tools' pictograms: a dimension line with its ticks, and the tool's own mark over it (grid bubbles, a wall
    /// with an opening, a plan outline, merge and split arrows, a move arrow, spot triangles, a gear dot).
    /// </summary>
    public static class ToolIcons
    {
        public static BitmapSource Render(ToolKind tool, int size)
        {
            var ink = new Pen(new SolidColorBrush(Color.FromRgb(0x44, 0x55, 0x66)), 1.6) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            var accent = new Pen(new SolidColorBrush(Color.FromRgb(0x1E, 0x88, 0xE5)), 2.0) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            var visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                // Drawn on a 32-unit grid and scaled to the requested size.
                dc.PushTransform(new ScaleTransform(size / 32.0, size / 32.0));
                // The dimension line with its two ticks, common to every tool.
                dc.DrawLine(accent, new Point(4, 24), new Point(28, 24));
                dc.DrawLine(accent, new Point(3, 27), new Point(7, 21));
                dc.DrawLine(accent, new Point(25, 27), new Point(29, 21));
                switch (tool)
                {
                    case ToolKind.Grids:
                        foreach (double x in new[] { 6.0, 16.0, 26.0 })
                        {
                            dc.DrawEllipse(null, ink, new Point(x, 6), 3, 3);
                            dc.DrawLine(ink, new Point(x, 9), new Point(x, 20));
                        }
                        break;
                    case ToolKind.Wall:
                    case ToolKind.Outer:
                        dc.DrawRectangle(null, ink, new Rect(4, 8, 24, 8));
                        dc.DrawLine(ink, new Point(13, 8), new Point(13, 16));
                        dc.DrawLine(ink, new Point(19, 8), new Point(19, 16));
                        if (tool == ToolKind.Outer) dc.DrawLine(accent, new Point(4, 4), new Point(28, 4));
                        break;
                    case ToolKind.Plan:
                        dc.DrawRectangle(null, ink, new Rect(5, 4, 22, 14));
                        dc.DrawLine(ink, new Point(16, 4), new Point(16, 18));
                        break;
                    case ToolKind.Merge:
                    case ToolKind.Split:
                        dc.DrawLine(ink, new Point(16, 6), new Point(16, 18));
                        dc.DrawLine(ink, new Point(tool == ToolKind.Merge ? 10 : 22, 8), new Point(tool == ToolKind.Merge ? 14 : 18, 12));
                        dc.DrawLine(ink, new Point(tool == ToolKind.Merge ? 22 : 10, 8), new Point(tool == ToolKind.Merge ? 18 : 14, 12));
                        break;
                    case ToolKind.Move:
                        dc.DrawLine(ink, new Point(16, 18), new Point(16, 5));
                        dc.DrawLine(ink, new Point(12, 9), new Point(16, 5));
                        dc.DrawLine(ink, new Point(20, 9), new Point(16, 5));
                        break;
                    case ToolKind.Spot:
                    case ToolKind.Openings:
                        dc.DrawLine(ink, new Point(6, 8), new Point(26, 8));
                        dc.DrawLine(ink, new Point(10, 8), new Point(14, 14));
                        dc.DrawLine(ink, new Point(14, 14), new Point(18, 8));
                        if (tool == ToolKind.Openings) dc.DrawRectangle(null, ink, new Rect(20, 11, 6, 8));
                        break;
                    default:
                        dc.DrawEllipse(null, ink, new Point(16, 11), 6, 6);
                        dc.DrawEllipse(accent.Brush, null, new Point(16, 11), 2, 2);
                        break;
                }

                dc.Pop();
            }

            var bitmap = new RenderTargetBitmap(size, size, 96.0, 96.0, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            bitmap.Freeze();
            return bitmap;
        }
    }
}
