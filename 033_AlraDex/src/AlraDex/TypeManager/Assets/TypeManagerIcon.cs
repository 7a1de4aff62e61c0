using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AlraDex.TypeManager.Assets
{
    /// <summary>The button's pictogram: three type cards, the front one marked as chosen.</summary>
    public static class TypeManagerIcon
    {
        public static BitmapSource Create(int size)
        {
            var fill = new SolidColorBrush(Colors.White);
            var pen = new Pen(new SolidColorBrush(Color.FromRgb(0x44, 0x55, 0x66)), 1.6) { LineJoin = PenLineJoin.Round };
            var accent = new Pen(new SolidColorBrush(Color.FromRgb(0x1E, 0x88, 0xE5)), 2.0) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            var visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                // Drawn on a 32-unit grid and scaled to the requested size.
                dc.PushTransform(new ScaleTransform(size / 32.0, size / 32.0));
                dc.DrawRoundedRectangle(fill, pen, new Rect(3, 3, 16, 20), 2, 2);
                dc.DrawRoundedRectangle(fill, pen, new Rect(8, 6, 16, 20), 2, 2);
                dc.DrawRoundedRectangle(fill, pen, new Rect(13, 9, 16, 20), 2, 2);
                dc.DrawLine(accent, new Point(17, 15), new Point(25, 15));
                dc.DrawLine(accent, new Point(17, 20), new Point(22, 20));
                dc.Pop();
            }
            var bitmap = new RenderTargetBitmap(size, size, 96.0, 96.0, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            bitmap.Freeze();
            return bitmap;
        }
    }
}
