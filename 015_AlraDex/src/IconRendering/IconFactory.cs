/*
 * Draws a ribbon icon on a 32-unit grid, scales it to the requested pixel size and hands it to
 * RibbonIcons. GetIcon passes the assembly, a key from StringTable and a drawing callback.
 * MakeIcon builds frozen brushes and pens from colour strings in StringTable, draws on a
 * DrawingVisual and renders that into a frozen bitmap.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AlraDex.Core.Ribbon;
using ResourceStrings;

namespace IconRendering
{
    /// <summary>
    /// Иконка команды: лист со строками и лупа поверх него.
    /// </summary>
    public static class IconFactory
    {
        public static BitmapSource GetIcon(int size)
        {
            return RibbonIcons.Get(typeof(IconFactory).Assembly, StringTable.Text25(), size, () => MakeIcon(size));
        }

        private static BitmapSource MakeIcon(int size)
        {
            var line = (Color)ColorConverter.ConvertFromString(StringTable.Text26());
            var accent = (Color)ColorConverter.ConvertFromString(StringTable.Text27());

            var paperBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(StringTable.Text28()));
            paperBrush.Freeze();
            var stripBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(StringTable.Text29()));
            stripBrush.Freeze();
            // The lens fill reuses the accent colour at alpha 0x33, which is about 20% opacity.
            var glassBrush = new SolidColorBrush(Color.FromArgb(0x33, accent.R, accent.G, accent.B));
            glassBrush.Freeze();

            var documentPen = new Pen(new SolidColorBrush(line), 1.6) { LineJoin = PenLineJoin.Round };
            documentPen.Freeze();
            var magnifierPen = new Pen(new SolidColorBrush(accent), 2.4)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round
            };
            magnifierPen.Freeze();

            var visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                // The coordinates below use a 32-unit grid. For size 16, s is 0.5, so the sheet
                // rectangle (4,4,18,24) lands at (2,2,9,12) pixels.
                double s = size / 32.0;
                dc.PushTransform(new ScaleTransform(s, s));
                dc.DrawRoundedRectangle(paperBrush, documentPen, new Rect(4, 4, 18, 24), 2, 2);

                // The strips start at y 8.5, 13, 17.5 and 22, which are 4.5 units apart.
                for (int i = 0; i < 4; i++)
                {
                    dc.DrawRectangle(stripBrush, null,
                        new Rect(7.5, 8.5 + i * 4.5, 11, 1.8));
                }

                dc.DrawEllipse(glassBrush, magnifierPen, new Point(20.5, 19.5), 6.5, 6.5);
                dc.DrawLine(magnifierPen, new Point(25.2, 24.2), new Point(29, 28));
                dc.Pop();
            }

            // At 96 DPI one unit is one pixel, so the bitmap is exactly size by size.
            var bmp = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(visual);
            bmp.Freeze();
            return bmp;
        }
    }
}
