using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AlraDex.Worksets.Assets
{
    /// <summary>The button's pictogram: three stacked sets, the top one active.</summary>
    public static class WorksetsIcon
    {
        public static BitmapSource Create(int size)
        {
            var fill = new SolidColorBrush(Colors.White);
            var active = new SolidColorBrush(Color.FromRgb(0x1E, 0x88, 0xE5));
            var pen = new Pen(new SolidColorBrush(Color.FromRgb(0x44, 0x55, 0x66)), 1.6) { LineJoin = PenLineJoin.Round };
            var visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                // Drawn on a 32-unit grid and scaled to the requested size; the lowest sheet first.
                dc.PushTransform(new ScaleTransform(size / 32.0, size / 32.0));
                dc.DrawRoundedRectangle(fill, pen, new Rect(9, 17, 20, 11), 2, 2);
                dc.DrawRoundedRectangle(fill, pen, new Rect(6, 11, 20, 11), 2, 2);
                dc.DrawRoundedRectangle(active, pen, new Rect(3, 5, 20, 11), 2, 2);
                dc.Pop();
            }
            var bitmap = new RenderTargetBitmap(size, size, 96.0, 96.0, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            bitmap.Freeze();
            return bitmap;
        }
    }
}
