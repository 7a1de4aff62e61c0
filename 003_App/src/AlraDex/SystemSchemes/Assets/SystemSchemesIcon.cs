using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AlraDex.Core.Ribbon;

namespace AlraDex.SystemSchemes.Assets
{
    /// <summary>Иконка «Схемы систем»: из ресурса сборки, а без него рисуется изометрический ход трубы.</summary>
    public static class SystemSchemesIcon
    {
        public static BitmapSource Create(int size)
        {
            return RibbonIcons.Get(
                typeof(SystemSchemesIcon).Assembly,
                "AlraDex.SystemSchemes.icons.b_system_schemes.png",
                size,
                () => BuildFallback(size));
        }

        private static BitmapSource BuildFallback(int size)
        {
            Pen pipe = new Pen(new SolidColorBrush(Color.FromRgb(0x1E, 0x88, 0xE5)), 3) { LineJoin = PenLineJoin.Round };
            pipe.Freeze();
            Brush node = new SolidColorBrush(Color.FromRgb(0x43, 0xA0, 0x47));
            node.Freeze();

            DrawingVisual visual = new DrawingVisual();
            using (DrawingContext ctx = visual.RenderOpen())
            {
                // Drawn on a 32-unit canvas, then scaled: a run along the two isometric axes and up.
                double k = size / 32.0;
                ctx.PushTransform(new ScaleTransform(k, k));
                StreamGeometry run = new StreamGeometry();
                using (StreamGeometryContext g = run.Open())
                {
                    g.BeginFigure(new Point(4, 24), false, false);
                    g.PolyLineTo(new[] { new Point(14, 29), new Point(27, 22), new Point(27, 8), new Point(17, 3) }, true, true);
                }
                ctx.DrawGeometry(null, pipe, run);
                ctx.DrawEllipse(node, null, new Point(4, 24), 3, 3);
                ctx.DrawEllipse(node, null, new Point(17, 3), 3, 3);
                ctx.Pop();
            }

            RenderTargetBitmap bitmap = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            bitmap.Freeze();
            return bitmap;
        }
    }
}
