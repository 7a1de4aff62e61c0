/*
 * Draws a square icon for a WallAction value and returns it as a frozen bitmap. Colors are parsed
 * from StringTable strings into frozen brushes and a shared pen. The chosen glyph is drawn on a
 * 32-unit grid scaled to the requested size, and the visual is then rasterized at 96 DPI.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Resources;

namespace RoomFinishes
{
    public static class IconFactory
    {
        public static BitmapSource CreateIcon(WallAction style, int size)
        {
            // Ink is kept as a Color rather than a brush because it is wrapped into new brushes
            // for both the solid pen and the dashed pen.
            var ink = (Color)ColorConverter.ConvertFromString(StringTable.GetString371());
            var fill = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString(StringTable.GetString373()));
            // Freezing makes the brushes immutable, so WPF can skip change tracking and the
            // brushes can be used across threads.
            fill.Freeze();
            var stroke = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString(StringTable.GetString372()));
            stroke.Freeze();

            var outline = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString(StringTable.GetString374()));
            outline.Freeze();

            var strokePen = new Pen(new SolidColorBrush(ink), 1.6) { LineJoin = PenLineJoin.Round };
            strokePen.Freeze();

            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                // All coordinates below are on a 32 by 32 grid. For size 16 the scale is 0.5, so
                // Rect(3, 5, 26, 22) lands at 1.5, 2.5 with a width of 13 and a height of 11.
                double scale = size / 32.0;
                dc.PushTransform(new ScaleTransform(scale, scale));

                switch (style)
                {
                    case WallAction.Finish:
                        // Outer frame plus four 3-unit bars along its inner edges, forming a band
                        // inset 2 units from the frame.
                        dc.DrawRectangle(fill, strokePen, new Rect(3, 5, 26, 22));
                        dc.DrawRectangle(stroke, null, new Rect(5, 7, 22, 3));
                        dc.DrawRectangle(stroke, null, new Rect(5, 24, 22, 3));
                        dc.DrawRectangle(stroke, null, new Rect(5, 7, 3, 20));
                        dc.DrawRectangle(stroke, null, new Rect(24, 7, 3, 20));
                        break;

                    case WallAction.DeleteUnplaced:
                        // dashed frame = "unplaced" rooms; cross glyph = the
                        // command removes them.
                        var dashed = new Pen(new SolidColorBrush(ink), 1.6)
                        { DashStyle = new DashStyle(new DoubleCollection(new double[] { 2.4, 2.0 }), 0) };
                        dashed.Freeze();
                        dc.DrawRectangle(fill, dashed, new Rect(3, 5, 20, 20));
                        var accent = new Pen(outline, 3.0)
                        {
                            StartLineCap = PenLineCap.Round,
                            EndLineCap = PenLineCap.Round,
                        };
                        accent.Freeze();
                        // The cross spans 19 to 29 on both axes. The dashed frame ends at 23 and
                        // 25, so the cross overlaps the frame's lower right corner.
                        dc.DrawLine(accent, new Point(19, 17), new Point(29, 27));
                        dc.DrawLine(accent, new Point(29, 17), new Point(19, 27));
                        break;

                    case WallAction.Elevations:
                        // Center pad = room footprint, arrows out = the four wall faces.
                        dc.DrawRectangle(fill, strokePen, new Rect(9, 9, 14, 14));
                        var vector = new Pen(stroke, 2.0)
                        {
                            StartLineCap = PenLineCap.Round,
                            EndLineCap = PenLineCap.Round,
                        };
                        vector.Freeze();
                        // The pad spans 9 to 23, so each arrow starts 2 units off its edge and
                        // stops 2 units short of the icon border.
                        dc.DrawLine(vector, new Point(16, 7), new Point(16, 2));
                        dc.DrawLine(vector, new Point(16, 25), new Point(16, 30));
                        dc.DrawLine(vector, new Point(7, 16), new Point(2, 16));
                        dc.DrawLine(vector, new Point(25, 16), new Point(30, 16));
                        break;

                    // Any other WallAction value gets this glyph: a narrower frame and a vertical
                    // line at x 26 with chevron heads at both ends.
                    default:
                        dc.DrawRectangle(fill, strokePen, new Rect(3, 5, 18, 22));
                        var arrow = new Pen(stroke, 2.4)
                        {
                            StartLineCap = PenLineCap.Round,
                            EndLineCap = PenLineCap.Round,
                        };
                        arrow.Freeze();
                        dc.DrawLine(arrow, new Point(26, 6), new Point(26, 26));
                        dc.DrawLine(arrow, new Point(22, 10), new Point(26, 6));
                        dc.DrawLine(arrow, new Point(30, 10), new Point(26, 6));
                        dc.DrawLine(arrow, new Point(22, 22), new Point(26, 26));
                        dc.DrawLine(arrow, new Point(30, 22), new Point(26, 26));
                        break;
                }
                dc.Pop();
            }

            // At 96 DPI one device-independent unit equals one pixel, so the scaled 32-unit
            // drawing fills exactly size by size pixels.
            var bmp = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(visual);
            bmp.Freeze();
            return bmp;
        }
    }
}
