/*
 * Renders a square section icon for the ribbon launcher as a frozen bitmap, drawn in vector form
 * on a 32-unit grid. Create builds one brush and two pens, then scales the drawing context by
 * size/32 so that every Draw helper works in the same 0–32 coordinates. It picks a helper by
 * RibbonSection, falling back to stacked bars for any other value, and rasterizes the visual at 96
 * DPI. Brushes, pens, geometries and the bitmap are frozen, which makes them read-only and usable
 * from any thread.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AlraDex.Core.Ribbon.Assets
{
    /// <summary>
    /// Пиктограммы-маркеры секций AlraDex в окне-лаунчере Ribbon: линейный геометрический
    /// стиль, акцентный синий #0696D7. Рисуются векторно
    /// (DrawingVisual → RenderTargetBitmap), без внешних файлов ресурсов.
    /// </summary>
    public static class SectionIcons
    {
        /// <summary>
        /// Parsed once for the class; every shape below uses this single colour.
        /// </summary>
        static readonly Color Accent = (Color)ColorConverter.ConvertFromString("#0696D7");

        public static BitmapSource Create(RibbonSection section, int size)
        {
            var brush = new SolidColorBrush(Accent);
            brush.Freeze();
            // Widths are in grid units and scale with the icon. Example: size 16 gives scale 0.5,
            // so this 2.4-unit pen draws 1.2 px and the thin 1.8-unit pen draws 0.9 px.
            var stroke = new Pen(brush, 2.4)
            {
                LineJoin = PenLineJoin.Round,
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
            };
            stroke.Freeze();
            var thin = new Pen(brush, 1.8)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
            };
            thin.Freeze();

            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                // Example: size 16 gives scale 0.5, so point (28, 10) lands at pixel (14, 5); size
                // 32 draws one to one.
                double scale = size / 32.0;
                dc.PushTransform(new ScaleTransform(scale, scale));

                switch (section)
                {
                    case RibbonSection.Common:
                        DrawSheet(dc, brush, stroke, thin);
                        break;
                    case RibbonSection.Bim:
                        DrawCube(dc, stroke, thin);
                        break;
                    case RibbonSection.Ar:
                        DrawHouse(dc, brush, stroke);
                        break;
                    case RibbonSection.Kr:
                        DrawBeam(dc, brush);
                        break;
                    case RibbonSection.Ios:
                        DrawPipe(dc, brush, stroke);
                        break;
                    // Any section value not listed above gets the stacked-bars icon.
                    default:
                        DrawStack(dc, brush, stroke);
                        break;
                }

                // Pop removes the scale pushed above; disposing the context then commits the
                // drawing to the visual.
                dc.Pop();
            }

            // At 96 DPI one device-independent unit is one pixel, so the bitmap is exactly size ×
            // size pixels. Pbgra32 keeps the area around the strokes transparent.
            var bitmap = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            bitmap.Freeze();
            return bitmap;
        }

        /// <summary>
        /// Draws a sheet of paper with its top-right corner folded. The outline runs (7,4) → (19,4)
        /// → (25,10) down and back to the start. Two lines meeting at (19,10) draw the fold, and
        /// three thin lines stand for text, the last one shorter.
        /// </summary>
        static void DrawSheet(DrawingContext dc, Brush brush, Pen pen, Pen thin)
        {
            var geometry = new StreamGeometry();
            using (var g = geometry.Open())
            {
                // The figure is closed by the final LineTo back to (7,4), not by isClosed.
                g.BeginFigure(new Point(7, 4), isFilled: false, isClosed: false);
                g.LineTo(new Point(19, 4), isStroked: true, isSmoothJoin: true);
                g.LineTo(new Point(25, 10), isStroked: true, isSmoothJoin: true);
                g.LineTo(new Point(25, 28), isStroked: true, isSmoothJoin: true);
                g.LineTo(new Point(7, 28), isStroked: true, isSmoothJoin: true);
                g.LineTo(new Point(7, 4), isStroked: true, isSmoothJoin: true);
            }
            geometry.Freeze();

            dc.DrawGeometry(null, pen, geometry);
            dc.DrawLine(pen, new Point(19, 4), new Point(19, 10));
            dc.DrawLine(pen, new Point(19, 10), new Point(25, 10));
            dc.DrawLine(thin, new Point(11, 16), new Point(21, 16));
            dc.DrawLine(thin, new Point(11, 20), new Point(21, 20));
            dc.DrawLine(thin, new Point(11, 24), new Point(17, 24));
        }

        /// <summary>
        /// Draws a hexagon outline with three thin edges from its centre (16,16) to the bottom
        /// vertex and the two upper side vertices, which reads as a cube seen at an angle.
        /// </summary>
        static void DrawCube(DrawingContext dc, Pen pen, Pen thin)
        {
            var geometry = new StreamGeometry();
            using (var g = geometry.Open())
            {
                g.BeginFigure(new Point(16, 3), isFilled: false, isClosed: true);
                g.LineTo(new Point(28, 10), isStroked: true, isSmoothJoin: true);
                g.LineTo(new Point(28, 22), isStroked: true, isSmoothJoin: true);
                g.LineTo(new Point(16, 29), isStroked: true, isSmoothJoin: true);
                g.LineTo(new Point(4, 22), isStroked: true, isSmoothJoin: true);
                g.LineTo(new Point(4, 10), isStroked: true, isSmoothJoin: true);
            }
            geometry.Freeze();

            dc.DrawGeometry(null, pen, geometry);
            dc.DrawLine(thin, new Point(16, 16), new Point(16, 29));
            dc.DrawLine(thin, new Point(16, 16), new Point(4, 10));
            dc.DrawLine(thin, new Point(16, 16), new Point(28, 10));
        }

        /// <summary>
        /// The open roof ends at y = 15, exactly on the top edge of the 16 × 13 body. The filled
        /// door runs from y = 20 down to the body's bottom edge at y = 28.
        /// </summary>
        static void DrawHouse(DrawingContext dc, Brush brush, Pen pen)
        {
            var roof = new StreamGeometry();
            using (var g = roof.Open())
            {
                g.BeginFigure(new Point(4, 15), isFilled: false, isClosed: false);
                g.LineTo(new Point(16, 5), isStroked: true, isSmoothJoin: true);
                g.LineTo(new Point(28, 15), isStroked: true, isSmoothJoin: true);
            }
            roof.Freeze();

            dc.DrawGeometry(null, pen, roof);
            dc.DrawRectangle(null, pen, new Rect(8, 15, 16, 13));
            dc.DrawRectangle(brush, null, new Rect(14, 20, 4, 8));
        }

        static void DrawBeam(DrawingContext dc, Brush brush)
        {
            // символ «двутавр»: верхняя полка, стенка и нижняя полка
            dc.DrawRectangle(brush, null, new Rect(5, 5, 22, 4.5));
            // The web runs from y = 9.5 to 22.5, so it meets the top flange (5 to 9.5) and the
            // bottom flange (22.5 to 27) edge to edge.
            dc.DrawRectangle(brush, null, new Rect(13.5, 9.5, 5, 13));
            dc.DrawRectangle(brush, null, new Rect(5, 22.5, 22, 4.5));
        }

        /// <summary>
        /// The flat-capped thick stroke forms a diagonal pipe from (8,24) to (24,8). Each rounded
        /// stroke is centred on one pipe end and runs at right angles to it, for example
        /// (4.5,20.5)–(11.5,27.5) around (8,24), so each reads as a flange.
        /// </summary>
        static void DrawPipe(DrawingContext dc, Brush brush, Pen pen)
        {
            var thick = new Pen(brush, 5.5)
            {
                StartLineCap = PenLineCap.Flat,
                EndLineCap = PenLineCap.Flat,
            };
            thick.Freeze();

            var rounded = new Pen(brush, 3.2)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
            };
            rounded.Freeze();

            dc.DrawLine(thick, new Point(8, 24), new Point(24, 8));
            dc.DrawLine(rounded, new Point(4.5, 20.5), new Point(11.5, 27.5));
            dc.DrawLine(rounded, new Point(20.5, 4.5), new Point(27.5, 11.5));
        }

        /// <summary>
        /// Three filled 20 × 6 bars start at y = 6, 14 and 22, each outlined with the same-coloured
        /// pen.
        /// </summary>
        static void DrawStack(DrawingContext dc, Brush brush, Pen pen)
        {
            dc.DrawRectangle(brush, pen, new Rect(5, 6, 20, 6));
            dc.DrawRectangle(brush, pen, new Rect(5, 14, 20, 6));
            dc.DrawRectangle(brush, pen, new Rect(5, 22, 20, 6));
        }
    }
}
