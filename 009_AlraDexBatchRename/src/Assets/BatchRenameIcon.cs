using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AlraDex.BatchRename.Assets
{
    /// <summary>The button's pictogram: two name fields, the old one above the new one, and a cursor.</summary>
    public static class BatchRenameIcon
    {
        public static BitmapSource Create(int size)
        {
            var fill = new SolidColorBrush(Colors.White);
            var pen = new Pen(new SolidColorBrush(Color.FromRgb(0x44, 0x55, 0x66)), 1.6) { LineJoin = PenLineJoin.Round };
            var accent = new Pen(new SolidColorBrush(Color.FromRgb(0x1E, 0x88, 0xE5)), 2.0)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round
            };
            var visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                // Drawn on a 32-unit grid and scaled to the requested size.
                dc.PushTransform(new ScaleTransform(size / 32.0, size / 32.0));
                dc.DrawRoundedRectangle(fill, pen, new Rect(3, 4, 22, 9), 2, 2);
                dc.DrawRoundedRectangle(fill, pen, new Rect(7, 19, 22, 9), 2, 2);
                dc.DrawLine(pen, new Point(6.5, 8.5), new Point(16, 8.5));
                dc.DrawLine(accent, new Point(10.5, 23.5), new Point(20, 23.5));
                dc.DrawLine(accent, new Point(23, 17), new Point(23, 30));
                dc.Pop();
            }
            var bitmap = new RenderTargetBitmap(size, size, 96.0, 96.0, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            bitmap.Freeze();
            return bitmap;
        }
    }
}
