using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AlraDex.ViewFilters.ViewModels;

namespace AlraDex.ViewFilters.Assets
{
    /// <summary>
    /// The buttons' and the window's pictograms: a funnel for the filters, an element with a
    /// coloured outline for the overrides, a struck-through eye for the hidden elements.
    /// </summary>
    public static class ViewFilterIcons
    {
        public static BitmapSource Create(FilterTool tool, int size)
        {
            var fill = new SolidColorBrush(Colors.White);
            var pen = new Pen(new SolidColorBrush(Color.FromRgb(0x44, 0x55, 0x66)), 1.6) { LineJoin = PenLineJoin.Round };
            var accent = new Pen(new SolidColorBrush(Color.FromRgb(0x1E, 0x88, 0xE5)), 2.0) { LineJoin = PenLineJoin.Round };
            var visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                // Drawn on a 32-unit grid and scaled to the requested size.
                dc.PushTransform(new ScaleTransform(size / 32.0, size / 32.0));
                if (tool == FilterTool.Filters)
                {
                    dc.DrawGeometry(fill, pen, Geometry.Parse("M4,5 L28,5 L19,16 L19,26 L13,29 L13,16 Z"));
                    dc.DrawLine(accent, new Point(8, 9), new Point(24, 9));
                }
                else if (tool == FilterTool.Overrides)
                {
                    dc.DrawRectangle(fill, pen, new Rect(4, 4, 16, 16));
                    dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(0xBB, 0xDE, 0xFB)), accent, new Rect(12, 12, 16, 16));
                }
                else
                {
                    dc.DrawGeometry(fill, pen, Geometry.Parse("M3,16 Q16,3 29,16 Q16,29 3,16 Z"));
                    dc.DrawEllipse(null, pen, new Point(16, 16), 4, 4);
                    dc.DrawLine(accent, new Point(6, 27), new Point(26, 5));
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
