/*
 * Draws the module icon, a page with four text lines and a magnifier lens, on a 32-unit grid. It
 * scales that grid to the requested pixel size and returns a square bitmap. Colours come from
 * TelretiaModuleColors strings. Brushes and pens are frozen before drawing, and the finished
 * bitmap is frozen before it is returned.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AlraDex;
using AlraDex.CommandSearch;

namespace Icons
{
    /// <summary>
    /// Иконка модуля «Поиск команд»: лист со строками текста и линза лупы —
    /// отсылка к списку команд палитры и к его фильтрации.
    /// </summary>
    public static class SearchIconFactory
    {
        public static BitmapSource CreateIcon(int size)
        {
            Color stroke = (Color)ColorConverter.ConvertFromString(TelretiaModuleColors.MutedBlue);
            Color lens = (Color)ColorConverter.ConvertFromString(TelretiaModuleColors.LightBlue);

            SolidColorBrush page = new SolidColorBrush((Color)ColorConverter.ConvertFromString(TelretiaModuleColors.DarkBlue));
            page.Freeze();
            SolidColorBrush ink = new SolidColorBrush((Color)ColorConverter.ConvertFromString(TelretiaModuleColors.GhostWhite));
            ink.Freeze();
            // An alpha of 51 out of 255 is about 20% opacity, so the lens shows the page through a
            // light tint of the lens colour.
            SolidColorBrush glass = new SolidColorBrush(Color.FromArgb(51, lens.R, lens.G, lens.B));
            glass.Freeze();

            Pen pagePen = new Pen(new SolidColorBrush(stroke), 1.6) { LineJoin = PenLineJoin.Round };
            pagePen.Freeze();
            Pen handlePen = new Pen(new SolidColorBrush(lens), 2.4)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round
            };
            handlePen.Freeze();

            DrawingVisual visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                // For example, size 16 gives a scale of 0.5, so the page rectangle (4, 4, 18, 24)
                // lands at (2, 2, 9, 12) in pixels.
                double scale = size / 32.0;
                dc.PushTransform(new ScaleTransform(scale, scale));

                dc.DrawRoundedRectangle(page, pagePen, new Rect(4, 4, 18, 24), 2, 2);
                // The four bars sit at y = 8.5, 13, 17.5 and 22. The last one ends at 23.8, inside
                // the page's bottom edge at 28.
                for (int i = 0; i < 4; i++)
                {
                    dc.DrawRectangle(ink, null, new Rect(7.5, 8.5 + i * 4.5, 11, 1.8));
                }

                // The lens is drawn after the page, so it overlaps and covers the page's lower
                // right corner.
                dc.DrawEllipse(glass, handlePen, new Point(20.5, 19.5), 6.5, 6.5);
                // The handle starts about 6.65 units from the lens centre along the diagonal
                // (4.7·√2). That is just past the 6.5 radius, so the handle begins at the rim.
                dc.DrawLine(handlePen, new Point(25.2, 24.2), new Point(29, 28));
                dc.Pop();
            }

            // At 96 DPI one drawing unit equals one pixel, so the scaled 32-unit grid fills
            // exactly size × size pixels.
            RenderTargetBitmap bmp = new RenderTargetBitmap(size, size, 96d, 96d, PixelFormats.Pbgra32);
            bmp.Render(visual);
            bmp.Freeze();
            return bmp;
        }
    }
}
