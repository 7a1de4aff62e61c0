/*
 * Builds the icons for the work-stage tools at a requested pixel size. GetIcon asks IconPath for
 * embedded artwork: Cleanup, Phase and Join each map to a resource, and other stages get null and
 * go straight to Draw. When a path exists, RibbonIcons.Get receives it along with a delegate that
 * calls Draw. Draw lays out each glyph in a 32-unit square, scales it to the requested size and
 * renders it into a frozen bitmap.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AlraDex.Core.Ribbon;
using App.Text;

namespace App.Ribbon
{
    /// <summary>The icons of the model tools: embedded artwork where there
    /// is some, a drawn glyph otherwise.</summary>
    public static class ToolIconFactory
    {
        /// <summary>The icon for a tool at a pixel size.</summary>
        public static BitmapSource GetIcon(WorkStage tool, int size)
        {
            var path = IconPath(tool);
            // The lambda defers drawing, so Draw runs here only if RibbonIcons.Get invokes it.
            if (path != null)
                return RibbonIcons.Get(typeof(ToolIconFactory).Assembly, path, size,
                    () => Draw(tool, size));
            return Draw(tool, size);
        }

        /// <summary>The embedded artwork a tool shows, or null.</summary>
        static string IconPath(WorkStage tool)
        {
            switch (tool)
            {
            case WorkStage.Cleanup: return TextResources.StringResource189();
            case WorkStage.Phase: return TextResources.StringResource190();
            case WorkStage.Join: return TextResources.StringResource191();
            }
            return null;
        }

        /// <summary>Draws a tool's glyph.</summary>
        static BitmapSource Draw(WorkStage tool, int size)
        {
            // The glyph colour stays a Color: the pen below wraps it in a new brush, and FixGlyph
            // builds its own brush from the same resource.
            var glyph = (Color)ColorConverter.ConvertFromString(TextResources.StringResource192());
            var backing = new SolidColorBrush(Colors.White);
            backing.Freeze();
            var tileBrush = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString(TextResources.StringResource193()));
            tileBrush.Freeze();
            var tileLine = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString(TextResources.StringResource194()));
            tileLine.Freeze();
            var stroke = new Pen(new SolidColorBrush(glyph), 1.6) { LineJoin = PenLineJoin.Round };
            stroke.Freeze();

            var drawing = new DrawingVisual();
            using (var dc = drawing.RenderOpen())
            {
                // Glyph coordinates assume a 32-unit square. For size 16 the scale is 0.5, so the
                // broom stick's top point (16, 3) lands at pixel (8, 1.5), and the 1.6-wide pen
                // draws 0.8 pixels wide.
                double scale = size / 32d;
                dc.PushTransform(new ScaleTransform(scale, scale));
                // Phase and Join have their own glyphs, and Cleanup and every other stage fall
                // through to the broom.
                switch (tool)
                {
                case WorkStage.Phase:
                    ExportGlyph(dc, backing, tileLine, tileBrush, stroke);
                    break;
                case WorkStage.Join:
                    JoinGlyph(dc, backing, tileLine, stroke);
                    break;
                default:
                    FixGlyph(dc, backing, tileLine, stroke);
                    break;
                }
                // Pop removes the scale transform before the using block closes the context.
                dc.Pop();
            }

            // At 96 dpi one device-independent unit is one pixel, so the bitmap is exactly size by
            // size pixels and matches the scale above.
            var bmp = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(drawing);
            bmp.Freeze();
            return bmp;
        }

        /// <summary>The clean-up glyph: a broom.</summary>
        static void FixGlyph(DrawingContext dc, Brush backing, Brush tileBrush, Pen stroke)
        {
            var glyph = new SolidColorBrush((Color)ColorConverter.ConvertFromString(TextResources.StringResource192()));
            glyph.Freeze();

            // The stick.
            var shine = new Pen(glyph, 3.2) { StartLineCap = PenLineCap.Round,
                                              EndLineCap = PenLineCap.Round };
            shine.Freeze();
            dc.DrawLine(shine, new Point(16, 3), new Point(16, 14));

            // The band where the stick meets the head.
            dc.DrawRectangle(backing, stroke, new Rect(12, 13, 8, 3.5));

            // Head: a trapezoid broadening toward the bottom.
            var handle = new StreamGeometry();
            using (var g = handle.Open())
            {
                // The figure is filled and closed, so the four points form the trapezoid without a
                // final LineTo back to the start.
                g.BeginFigure(new Point(11.5, 16.5), true, true);
                g.LineTo(new Point(20.5, 16.5), true, true);
                g.LineTo(new Point(24.5, 28), true, true);
                g.LineTo(new Point(7.5, 28), true, true);
            }
            handle.Freeze();
            dc.DrawGeometry(tileBrush, stroke, handle);

            // Bristles: three lines fanning out toward the bottom of the head.
            var rake = new Pen(glyph, 1.3) { StartLineCap = PenLineCap.Round,
                                             EndLineCap = PenLineCap.Round };
            rake.Freeze();
            dc.DrawLine(rake, new Point(14, 17.5), new Point(12, 27));
            dc.DrawLine(rake, new Point(16, 17.5), new Point(16, 27));
            dc.DrawLine(rake, new Point(18, 17.5), new Point(20, 27));
        }

        /// <summary>
        /// Draw passes the white backing as unitBrush, the tile-line brush as stick and the tile
        /// fill as unit, so the middle block and the stroke use stick and the outer blocks use
        /// unit.
        /// </summary>
        static void ExportGlyph(DrawingContext dc, Brush unitBrush, Brush stick, Brush unit, Pen line)
        {
            // A bar of three blocks, with a stroke above it.
            dc.DrawGeometry(unitBrush, line, Rect(2.5, 11, 27, 10, 2));
            dc.DrawGeometry(unit, null, Rect(6, 14, 6, 4, 1));
            dc.DrawGeometry(stick, null, Rect(14, 14, 6, 4, 1));
            dc.DrawGeometry(unit, null, Rect(22, 14, 5, 4, 1));

            var arrow = new Pen(stick, 2.2) { StartLineCap = PenLineCap.Round,
                                              EndLineCap = PenLineCap.Round };
            arrow.Freeze();
            // The stroke runs from y 6 to y 10, ending one unit above the bar's top edge at y 11.
            dc.DrawLine(arrow, new Point(17, 6), new Point(17, 10));
        }

        static void JoinGlyph(DrawingContext dc, Brush unitBrush, Brush stick, Pen line)
        {
            dc.DrawGeometry(unitBrush, line, Rect(2.5, 7, 14, 18, 2));
            dc.DrawGeometry(unitBrush, line, Rect(15.5, 7, 14, 18, 2));
            // The small block spans x 12 to 20, across the overlap of the left tile (2.5 to 16.5)
            // and the right tile (15.5 to 29.5), and it is drawn last so it sits on top of both.
            dc.DrawGeometry(stick, line, Rect(12, 12.5, 8, 7, 1.6));
        }

        /// <summary>A rounded rectangle geometry, frozen for the caller.</summary>
        static Geometry Rect(double x, double y, double w, double h, double r)
        {
            var g = new RectangleGeometry(new Rect(x, y, w, h), r, r);
            g.Freeze();
            return g;
        }
    }
}
