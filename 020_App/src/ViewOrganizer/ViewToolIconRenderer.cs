/*
 * Draws one small vector glyph for a view tool and returns it as a square bitmap. CreateIcon
 * parses three colors from string-table entries and freezes the brushes and the shared outline pen
 * built from them. It then picks a drawing helper by tool and hands it those brushes and the pen.
 * Each helper draws on a fixed 32-unit grid, which CreateIcon scales to the requested pixel size
 * before rendering into a frozen bitmap. Any tool value not matched in the switch gets the sheet
 * glyph.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AlraDex.ViewTools.Models;
using StringTables;

namespace ViewOrganizer
{
    /// <summary>
    /// Renders bitmap icons for the standard view tools.
    /// </summary>
    public static class ViewToolIconRenderer
    {
        /// <summary>
        /// The size argument is the bitmap edge in pixels. For example, size 16 gives a scale of
        /// 0.5, so the star tip at (16, 3) lands at (8, 1.5) and the 1.6 pen draws 0.8 pixels wide.
        /// </summary>
        public static BitmapSource CreateIcon(ViewTool tool, int size)
        {
            Color brandOrangeColor = (Color)ColorConverter.ConvertFromString(StringTable.GetEntry220());
            SolidColorBrush bodyOrange = new SolidColorBrush(Colors.White);   // body fill inside each glyph
            // Freezing makes each brush and pen immutable, so WPF does not track changes to them
            // while the helpers reuse them.
            bodyOrange.Freeze();
            SolidColorBrush lineStroke = new SolidColorBrush((Color)ColorConverter.ConvertFromString(StringTable.GetEntry221()));
            lineStroke.Freeze();
            SolidColorBrush accent = new SolidColorBrush((Color)ColorConverter.ConvertFromString(StringTable.GetEntry222()));
            accent.Freeze();
            Pen strokePen = new Pen(new SolidColorBrush(brandOrangeColor), 1.6)
            {
                LineJoin = PenLineJoin.Round
            };
            strokePen.Freeze();

            DrawingVisual visual = new DrawingVisual();
            using (DrawingContext ctx = visual.RenderOpen())
            {
                double scale = size / 32.0;
                // Every helper's coordinates assume a 32 by 32 grid. The Pop below must balance
                // this push before the context closes.
                ctx.PushTransform(new ScaleTransform(scale, scale));
                switch (tool)
                {
                    case ViewTool.Favorites:
                        DrawFavoritesStar(ctx, accent, strokePen);
                        break;
                    case ViewTool.CropByBox:
                        DrawCropIcon(ctx, bodyOrange, lineStroke, accent, strokePen);
                        break;
                    case ViewTool.SectionBox:
                        DrawCubeIcon(ctx, bodyOrange, accent, strokePen);
                        break;
                    case ViewTool.Datum:
                        DrawDatumIcon(ctx, bodyOrange, accent, strokePen);
                        break;
                    // Any tool other than the four cases above falls through to the sheet glyph.
                    default:
                        DrawSheetIcon(ctx, bodyOrange, accent, strokePen);
                        break;
                }
                ctx.Pop();
            }

            // At 96 DPI one device-independent unit is one pixel, so the scaled 32-unit grid fills
            // exactly size by size pixels. Pbgra32 keeps an alpha channel, so pixels no glyph
            // touches stay transparent.
            RenderTargetBitmap bmp = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(visual);
            bmp.Freeze();
            return bmp;
        }

        private static void DrawFavoritesStar(DrawingContext ctx, Brush accentBrush, Pen strokePen)
        {
            // The ten points alternate outer tips and inner corners. The true flags on BeginFigure
            // make the figure filled and closed back to the first tip.
            StreamGeometry star = new StreamGeometry();
            using (StreamGeometryContext sgc = star.Open())
            {
                sgc.BeginFigure(new Point(16, 3), true, true);
                sgc.LineTo(new Point(20, 12), true, true);
                sgc.LineTo(new Point(29.5, 13), true, true);
                sgc.LineTo(new Point(22.5, 19.5), true, true);
                sgc.LineTo(new Point(24.5, 29), true, true);
                sgc.LineTo(new Point(16, 24.5), true, true);
                sgc.LineTo(new Point(7.5, 29), true, true);
                sgc.LineTo(new Point(9.5, 19.5), true, true);
                sgc.LineTo(new Point(2.5, 13), true, true);
                sgc.LineTo(new Point(12, 12), true, true);
            }
            star.Freeze();
            ctx.DrawGeometry(accentBrush, strokePen, star);
        }

        private static void DrawCropIcon(DrawingContext ctx, Brush bodyFill, Brush detailLight, Brush edgeAccent, Pen strokePen)
        {
            // The order is frame, then unoutlined panels, then the dashed rectangle last, so the
            // crop outline stays on top of the panels it overlaps.
            ctx.DrawGeometry(bodyFill, strokePen, RoundedRect(2.5, 5, 27, 22, 2));
            ctx.DrawGeometry(detailLight, null, RoundedRect(5.5, 9, 8, 14, 1));           // left panel
            ctx.DrawGeometry(detailLight, null, RoundedRect(16, 9, 11, 6, 1));            // top-right panel
            Pen dashed = new Pen(edgeAccent, 2.2);
            // Dash lengths scale with pen thickness: 2.4 times 2.2 gives about 5.3 units drawn,
            // and 1.8 times 2.2 gives about 4 units of gap.
            dashed.DashStyle = new DashStyle(new double[] { 2.4, 1.8 }, 0);
            dashed.Freeze();
            ctx.DrawRectangle(null, dashed, new Rect(9, 12, 17, 13));                     // crop rect
        }

        private static void DrawCubeIcon(DrawingContext ctx, Brush bodyFill, Brush accentFill, Pen strokePen)
        {
            StreamGeometry cube = new StreamGeometry();
            using (StreamGeometryContext sgc = cube.Open())
            {
                // The hexagon outline gives the cube's silhouette. The three lines after it meet
                // at (16, 15.5) to mark the inner edges.
                sgc.BeginFigure(new Point(6, 10), true, true);
                sgc.LineTo(new Point(16, 4.5), true, true);
                sgc.LineTo(new Point(26, 10), true, true);
                sgc.LineTo(new Point(26, 22), true, true);
                sgc.LineTo(new Point(16, 27.5), true, true);
                sgc.LineTo(new Point(6, 22), true, true);
            }
            cube.Freeze();
            ctx.DrawGeometry(bodyFill, strokePen, cube);
            ctx.DrawLine(strokePen, new Point(6, 10), new Point(16, 15.5));
            ctx.DrawLine(strokePen, new Point(26, 10), new Point(16, 15.5));
            ctx.DrawLine(strokePen, new Point(16, 15.5), new Point(16, 27.5));

            // The right face is filled with the accent brush and stroked again after the inner
            // edges, so it covers whatever lies under its own area.
            StreamGeometry rightFace = new StreamGeometry();
            using (StreamGeometryContext sgc = rightFace.Open())
            {
                sgc.BeginFigure(new Point(16, 15.5), true, true);
                sgc.LineTo(new Point(26, 10), true, true);
                sgc.LineTo(new Point(26, 22), true, true);
                sgc.LineTo(new Point(16, 27.5), true, true);
            }
            rightFace.Freeze();
            ctx.DrawGeometry(accentFill, strokePen, rightFace);
        }

        private static void DrawSheetIcon(DrawingContext ctx, Brush bodyFill, Brush detailFill, Pen strokePen)
        {
            ctx.DrawGeometry(bodyFill, strokePen, RoundedRect(4, 3, 24, 26, 2));
            ctx.DrawGeometry(detailFill, null, RoundedRect(16, 20, 10, 7, 1.5));         // title block
            ctx.DrawGeometry(detailFill, null, RoundedRect(7.5, 7, 13, 2.2, 1.1));       // first text line
            ctx.DrawGeometry(detailFill, null, RoundedRect(7.5, 12, 9, 2.2, 1.1));       // second text line
        }

        private static void DrawDatumIcon(DrawingContext ctx, Brush datumAccent, Brush axisBlue, Pen strokePen)
        {
            // The pattern scales by the 1.6 thickness to 8 units on, 3.2 off, 1.6 on, 3.2 off,
            // which gives a dash-dot line.
            Pen dashed = new Pen(axisBlue, 1.6);
            dashed.DashStyle = new DashStyle(new double[] { 5, 2, 1, 2 }, 0);
            dashed.Freeze();
            ctx.DrawLine(dashed, new Point(3, 9), new Point(29, 9));
            ctx.DrawLine(dashed, new Point(9, 3), new Point(9, 23));

            // The circle is drawn after the dashed lines, so it covers the vertical line where
            // they overlap around x = 9.
            ctx.DrawEllipse(datumAccent, strokePen, new Point(9, 6), 3.4, 3.4);

            Rect label = new Rect(12, 17, 19, 13);
            ctx.DrawRoundedRectangle(axisBlue, null, label, 3, 3);

            FormattedText axis = new FormattedText(
                StringTable.GetEntry223(),
                CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                new Typeface(new FontFamily(StringTable.GetEntry224()), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal),
                7.5,
                Brushes.White,
                1);
            // The text is centered in the label rectangle. For example, a measured width of 9
            // gives x = 12 + (19 − 9) / 2 = 17.
            ctx.DrawText(axis, new Point(label.X + (label.Width - axis.Width) / 2, label.Y + (label.Height - axis.Height) / 2));
        }

        private static Geometry RoundedRect(double x, double y, double w, double h, double r)
        {
            // Both corner radii use r, so the corners are circular arcs. The geometry is frozen
            // before it is returned, like the other geometries here.
            RectangleGeometry g = new RectangleGeometry(new Rect(x, y, w, h), r, r);
            g.Freeze();
            return g;
        }
    }
}
