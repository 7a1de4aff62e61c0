/*
 * Renders a ribbon section's glyph into a square bitmap. Both colors are parsed once per class.
 * Each call builds frozen accent brush and pens, pushes a size/32 scale, and lets the switch pick
 * one Draw helper, all of which share the 32-unit coordinate space. An optional check badge goes
 * on top, then the scale is popped and the visual is rasterized at 96 DPI.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AlraDex.Core.Ribbon;
using la;

namespace App.Store
{
    // Draws a section's ribbon glyph in the accent color on a 32-unit canvas scaled to the requested size.
    public static class SectionIconRenderer
    {
        private static readonly Color Accent = (Color)ColorConverter.ConvertFromString(Messages.CC());
        /// <summary>
        /// Used only as the fill of the check badge.
        /// </summary>
        private static readonly Color Check = (Color)ColorConverter.ConvertFromString(Messages.hR());

        public static BitmapSource RenderSectionIcon(RibbonSection section, int size)
        {
            // Renders the glyph without the badge.
            return RenderSectionIcon(section, size, false);
        }

        // Renders the section's glyph, with a check badge when validated.
        public static BitmapSource RenderSectionIcon(RibbonSection section, int size, bool validated)
        {
            var fill = new SolidColorBrush(Accent);
            fill.Freeze();
            // The 2.4 pen with round joins outlines shapes. The thinner 1.8 pen draws secondary
            // detail such as the page's text lines and the box's inner edges.
            var stroke = new Pen(fill, 2.4) { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            stroke.Freeze();
            var contour = new Pen(fill, 1.8) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            contour.Freeze();

            var visual = new DrawingVisual();
            using (var context = visual.RenderOpen())
            {
                var ratio = size / 32d;
                context.PushTransform(new ScaleTransform(ratio, ratio));
                // Five sections get their own glyph; any other value draws the three bars.
                switch (section)
                {
                    case RibbonSection.Common:
                        DrawPage(context, fill, stroke, contour);
                        break;
                    case RibbonSection.Bim:
                        DrawBox(context, stroke, contour);
                        break;
                    case RibbonSection.Ar:
                        DrawHouse(context, fill, stroke);
                        break;
                    case RibbonSection.Kr:
                        DrawBeam(context, fill);
                        break;
                    case RibbonSection.Ios:
                        DrawPipe(context, fill, stroke);
                        break;
                    default:
                        DrawBars(context, fill, stroke);
                        break;
                }

                // Drawn after the glyph, so the badge covers its lower-right corner.
                if (validated)
                    DrawCheckBadge(context);

                // Popped only after the badge, so the badge is scaled with the glyph.
                context.Pop();
            }

            var bitmap = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            bitmap.Freeze();
            return bitmap;
        }

        private static void DrawCheckBadge(DrawingContext context)
        {
            var badge = new SolidColorBrush(Check);
            badge.Freeze();
            var cut = new Pen(System.Windows.Media.Brushes.White, 2.2);
            cut.Freeze();
            // A radius of 8 around (23.5,23.5) spans 15.5 to 31.5, inside the 32-unit canvas. The
            // white outline separates the badge from the glyph underneath.
            context.DrawEllipse(badge, cut, new Point(23.5, 23.5), 8, 8);

            var tick = new Pen(System.Windows.Media.Brushes.White, 2.6)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
                LineJoin = PenLineJoin.Round,
            };
            tick.Freeze();
            var geometry = new StreamGeometry();
            using (var g = geometry.Open())
            {
                // An open, unfilled figure: the tick runs down to (22.4,26.6) and back up to the
                // right, stroked only.
                g.BeginFigure(new Point(19.6, 23.8), false, false);
                g.LineTo(new Point(22.4, 26.6), true, true);
                g.LineTo(new Point(27.4, 20.6), true, true);
            }
            geometry.Freeze();
            context.DrawGeometry(null, tick, geometry);
        }

        // An I-beam section.
        private static void DrawBeam(DrawingContext context, Brush fill)
        {
            // The flanges are 4.5 thick at y 5 and 22.5. The web starts at 9.5 and is 13 tall,
            // ending at 22.5, so it meets both flanges with no gap.
            context.DrawRectangle(fill, null, new Rect(5, 5, 22, 4.5));
            context.DrawRectangle(fill, null, new Rect(13.5, 9.5, 5, 13));
            context.DrawRectangle(fill, null, new Rect(5, 22.5, 22, 4.5));
        }

        // A page with a folded corner and three lines of text.
        private static void DrawPage(DrawingContext context, Brush fill, Pen pen, Pen thin)
        {
            var open = new StreamGeometry();
            using (var g = open.Open())
            {
                // The outline cuts the top-right corner on the diagonal from (19,4) to (25,10).
                // The figure is left unclosed even though it ends back at the start.
                g.BeginFigure(new Point(7, 4), false, false);
                g.LineTo(new Point(19, 4), true, true);
                g.LineTo(new Point(25, 10), true, true);
                g.LineTo(new Point(25, 28), true, true);
                g.LineTo(new Point(7, 28), true, true);
                g.LineTo(new Point(7, 4), true, true);
            }
            open.Freeze();
            context.DrawGeometry(null, pen, open);
            // These two lines draw the fold, completing a triangle with the cut diagonal.
            context.DrawLine(pen, new Point(19, 4), new Point(19, 10));
            context.DrawLine(pen, new Point(19, 10), new Point(25, 10));

            context.DrawLine(thin, new Point(11, 16), new Point(21, 16));
            context.DrawLine(thin, new Point(11, 20), new Point(21, 20));
            context.DrawLine(thin, new Point(11, 24), new Point(17, 24));
        }

        // An isometric box: a hexagon with its three inner edges.
        private static void DrawBox(DrawingContext context, Pen outer, Pen inner)
        {
            var hexagon = new StreamGeometry();
            using (var g = hexagon.Open())
            {
                // isClosed is true, so the edge from (4,10) back to (16,3) is drawn without a
                // sixth LineTo.
                g.BeginFigure(new Point(16, 3), false, true);
                g.LineTo(new Point(28, 10), true, true);
                g.LineTo(new Point(28, 22), true, true);
                g.LineTo(new Point(16, 29), true, true);
                g.LineTo(new Point(4, 22), true, true);
                g.LineTo(new Point(4, 10), true, true);
            }
            hexagon.Freeze();
            context.DrawGeometry(null, outer, hexagon);
            // All three inner edges start at the center (16,16) and run to the bottom, upper-left
            // and upper-right vertices.
            context.DrawLine(inner, new Point(16, 16), new Point(16, 29));
            context.DrawLine(inner, new Point(16, 16), new Point(4, 10));
            context.DrawLine(inner, new Point(16, 16), new Point(28, 10));
        }

        // A house with a door.
        private static void DrawHouse(DrawingContext context, Brush fill, Pen stroke)
        {
            var roof = new StreamGeometry();
            using (var g = roof.Open())
            {
                // An open polyline whose eaves sit at y 15, the same height as the wall's top
                // edge.
                g.BeginFigure(new Point(4, 15), false, false);
                g.LineTo(new Point(16, 5), true, true);
                g.LineTo(new Point(28, 15), true, true);
            }
            roof.Freeze();
            context.DrawGeometry(null, stroke, roof);
            // Walls span x 8 to 24 and y 15 to 28. The door, x 14 to 18, is centered on x 16 and
            // sits on the bottom edge.
            context.DrawRectangle(null, stroke, new Rect(8, 15, 16, 13));
            context.DrawRectangle(fill, null, new Rect(14, 20, 4, 8));
        }

        // A diagonal pipe with a flange across each end.
        private static void DrawPipe(DrawingContext context, Brush fill, Pen stroke)
        {
            // Flat caps stop the pipe exactly at (8,24) and (24,8). Each flange is centered on one
            // end, for example (4.5+11.5)/2 = 8 and (20.5+27.5)/2 = 24, and runs across the pipe's
            // direction.
            var pipe = new Pen(fill, 5.5) { StartLineCap = PenLineCap.Flat, EndLineCap = PenLineCap.Flat };
            pipe.Freeze();
            var flange = new Pen(fill, 3.2) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            flange.Freeze();
            context.DrawLine(pipe, new Point(8, 24), new Point(24, 8));
            context.DrawLine(flange, new Point(4.5, 20.5), new Point(11.5, 27.5));
            context.DrawLine(flange, new Point(20.5, 4.5), new Point(27.5, 11.5));
        }

        // Three stacked bars.
        private static void DrawBars(DrawingContext context, Brush stroke, Pen pen)
        {
            // Bars 6 tall with 2-unit gaps cover y 6–12, 14–20 and 22–28. Each is filled with the
            // brush and outlined with the pen.
            context.DrawRectangle(stroke, pen, new Rect(5, 6, 20, 6));
            context.DrawRectangle(stroke, pen, new Rect(5, 14, 20, 6));
            context.DrawRectangle(stroke, pen, new Rect(5, 22, 20, 6));
        }
    }
}
