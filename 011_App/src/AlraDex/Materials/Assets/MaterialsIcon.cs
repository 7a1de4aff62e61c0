/*
 * Builds a square ribbon icon bitmap at a requested pixel size. Create asks RibbonIcons.Get for a
 * PNG embedded in this assembly and passes a drawing routine as the fallback. BuildFallback draws
 * three overlapping tinted cards, fanned out by rotation, on a 32-unit canvas scaled to the size,
 * and renders them into a frozen bitmap.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AlraDex.Core.Ribbon;

namespace AlraDex.Materials.Assets
{
    public static class MaterialsIcon
    {
        public static BitmapSource Create(int size)
        {
            // The fallback is a lambda, so drawing runs only if RibbonIcons.Get invokes it.
            return RibbonIcons.Get(
                typeof(MaterialsIcon).Assembly,
                "AlraDex.Materials.icons.b_materials.png",
                size,
                () => BuildFallback(size));
        }

        private static BitmapSource BuildFallback(int size)
        {
            Color brown = (Color)ColorConverter.ConvertFromString("#8D6E63");
            SolidColorBrush swatch = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#C4A582"));
            // Frozen brushes and pens are immutable and cheaper for WPF to render.
            swatch.Freeze();
            SolidColorBrush swatch2 = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#A89B91"));
            swatch2.Freeze();
            SolidColorBrush swatch3 = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#8B9DC3"));
            swatch3.Freeze();
            Pen pen = new Pen(new SolidColorBrush(brown), 1.6) { LineJoin = PenLineJoin.Round };
            pen.Freeze();

            DrawingVisual visual = new DrawingVisual();
            using (DrawingContext ctx = visual.RenderOpen())
            {
                // drawn on a 32-unit canvas, then scaled down.
                double k = size / 32.0;
                // The rotations below are pushed inside this scale, so their centres are in canvas
                // units; for size 16, k is 0.5 and the first card at (3,6) lands at (1.5,3) in
                // pixels.
                ctx.PushTransform(new ScaleTransform(k, k));
                ctx.PushTransform(new RotateTransform(-14, 12, 18));
                ctx.DrawRectangle(swatch, pen, new Rect(3, 6, 14, 18));
                // Each Pop removes only that card's rotation, and the scale stays until the final
                // Pop.
                ctx.Pop();
                ctx.PushTransform(new RotateTransform(0, 16, 18));
                ctx.DrawRectangle(swatch3, pen, new Rect(9, 5, 14, 19));
                ctx.Pop();
                ctx.PushTransform(new RotateTransform(14, 20, 18));
                // Later cards are drawn over earlier ones, so this right-hand card sits on top.
                ctx.DrawRectangle(swatch2, pen, new Rect(15, 6, 14, 18));
                ctx.Pop();
                ctx.Pop();
            }

            // At 96 DPI one unit is one pixel, so the bitmap is exactly size by size pixels.
            RenderTargetBitmap bitmap = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            bitmap.Freeze();
            return bitmap;
        }
    }
}
