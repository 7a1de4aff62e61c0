using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Strings;

namespace Imaging
{
    public static class ToolIcons
    {
        /// <summary>
        /// Build is passed as a factory, so drawing happens only when RibbonIcons invokes it.
        /// </summary>
        public static BitmapSource CreateIcon(int size) =>
            AlraDex.Core.Ribbon.RibbonIcons.Get(typeof(ToolIcons).Assembly, StringTable.GetCachedString937(), size, () => Build(size));
        static BitmapSource Build(int size)
        {
            var stroke = (Color)ColorConverter.ConvertFromString(StringTable.GetCachedString938());
            var fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(StringTable.GetCachedString939()));
            // Frozen brushes, pens and bitmaps cannot be changed and can be used from threads
            // other than the one that created them.
            fill.Freeze();
            var bg = new SolidColorBrush((Color)ColorConverter.ConvertFromString(StringTable.GetCachedString940()));
            bg.Freeze();
            var white = new SolidColorBrush(Colors.White);
            white.Freeze();
            var pen = new Pen(new SolidColorBrush(stroke), 1.6) { LineJoin = PenLineJoin.Round };
            pen.Freeze();
            var pipe = new Pen(fill, 4.2) { StartLineCap = PenLineCap.Flat, EndLineCap = PenLineCap.Flat };
            pipe.Freeze();
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                // Shapes are laid out on a 32-unit grid. A size of 16 gives a scale of 0.5, so the
                // 28-unit rectangle is drawn 14 px tall.
                var scale = size / 32.0;
                dc.PushTransform(new ScaleTransform(scale, scale));
                dc.DrawRectangle(bg, pen, new Rect(9, 2, 14, 28));
                dc.DrawRectangle(white, pen, new Rect(12, 11, 8, 10));
                dc.DrawLine(pipe, new Point(1, 21), new Point(31, 11));
                dc.Pop();
            }
            // At 96 DPI, one drawing unit equals one pixel.
            var bmp = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(visual);
            bmp.Freeze();
            return bmp;
        }
    }
}
