/*
 * Draws small vector icons for the export wizard through a WPF DrawingContext: a file outline with
 * a folded corner that carries a format sign, the sign on its own, and a folder. File builds the
 * outline, takes pen and fill from the SchemeInk according to the selected state, and passes an
 * inner rectangle below the fold to Sign. Sign fits a centred square into that area and draws one
 * of three shapes. Any format other than Nwc or Rvt is treated as IFC by both Name and Sign.
 */
using System.Windows;
using System.Windows.Media;
using AlraDex.Core.Views;
using ExportFormat = ExportCore.ModelFormat;

namespace AlraDex.ModelExport.Views
{
    /// <summary>
    /// Значки выгрузки: файл со знаком формата и папка.
    /// </summary>
    internal static class ExportGlyphs
    {
        /// <summary>Текстовое имя формата.</summary>
        public static string Name(ExportFormat format) => format switch
        {
            ExportFormat.Nwc => "NWC",
            ExportFormat.Rvt => "RVT",
            _ => "IFC"
        };

        /// <summary>Файл с загнутым углом и знак формата. Выбранный рисуется
        /// акцентом с заливкой, невыбранный — пунктирной рамкой-призраком.</summary>
        public static void File(DrawingContext dc, SchemeInk ink, Rect r, ExportFormat format, bool on)
        {
            // The fold is capped at 6 and at a third of the width: width 12 gives 4, width 30
            // gives 6.
            var bend = System.Math.Min(6, r.Width / 3);
            var body = new StreamGeometry();
            using (var g = body.Open())
            {
                // The figure is filled only when selected but always closed, so the ghost still
                // gets a full outline whose cut corner is the fold's diagonal.
                g.BeginFigure(r.TopLeft, on, true);
                g.LineTo(new Point(r.Right - bend, r.Top), true, false);
                g.LineTo(new Point(r.Right, r.Top + bend), true, false);
                g.LineTo(r.BottomRight, true, false);
                g.LineTo(r.BottomLeft, true, false);
            }
            // Freezing makes the geometry read-only, so WPF does not track it for changes.
            body.Freeze();

            var edge = on ? ink.Pen(SchemeRole.New, 1.6) : ink.Pen(SchemeRole.Hint, 1, SchemeDraw.GhostDash);
            dc.DrawGeometry(on ? ink.AccentLight : null, edge, body);
            // These two lines draw the crease inside the fold, vertical then horizontal, which the
            // outline geometry does not include.
            dc.DrawLine(edge, new Point(r.Right - bend, r.Top), new Point(r.Right - bend, r.Top + bend));
            dc.DrawLine(edge, new Point(r.Right - bend, r.Top + bend), new Point(r.Right, r.Top + bend));

            // The sign area is inset 3 on each side, starts 2 below the fold and ends 3 above the
            // bottom: for a 20×24 rect with fold 6 it is X 3, Y 8, 14×13.
            var inner = new Rect(r.X + 3, r.Y + bend + 2, r.Width - 6, r.Height - bend - 5);
            Sign(dc, on ? ink.Pen(SchemeRole.New, 1.1) : ink.Pen(SchemeRole.Hint, 1), inner, format);
        }

        /// <summary>
        /// Сам знак, вписанный в квадрат, по центру.
        /// </summary>
        public static void Sign(DrawingContext dc, Pen pen, Rect r, ExportFormat format)
        {
            // The square side is the smaller dimension, centred along the other one: a 14×13 area
            // gives a 13-wide square shifted right by 0.5.
            var size = System.Math.Min(r.Width, r.Height);
            var origin = new Rect(r.X + (r.Width - size) / 2, r.Y + (r.Height - size) / 2, size, size);

            switch (format)
            {
                case ExportFormat.Rvt:
                    // Лист-план с разделом посередине.
                    var sheet = new Rect(
                        origin.X + size * 0.15,
                        origin.Y + size * 0.20,
                        size * 0.70,
                        size * 0.80);
                    dc.DrawRectangle(null, pen, sheet);
                    dc.DrawLine(pen,
                        new Point(sheet.Left, sheet.Top + sheet.Height / 2),
                        new Point(sheet.Right, sheet.Top + sheet.Height / 2));
                    break;

                case ExportFormat.Nwc:
                    // Два куба, сдвинутых по диагонали.
                    var off = size * 0.3;
                    // With size 10 the offset is 3, so the back square is 7×7 at (0,3) and the
                    // front one 7×7 at (3,0); the four lines join matching corners into a
                    // wireframe box.
                    var back = new Rect(origin.X, origin.Y + off, size - off, size - off);
                    var front = new Rect(origin.X + off, origin.Y, size - off, size - off);
                    dc.DrawRectangle(null, pen, back);
                    dc.DrawRectangle(null, pen, front);
                    dc.DrawLine(pen, back.TopLeft, front.TopLeft);
                    dc.DrawLine(pen, back.TopRight, front.TopRight);
                    dc.DrawLine(pen, back.BottomLeft, front.BottomLeft);
                    dc.DrawLine(pen, back.BottomRight, front.BottomRight);
                    break;

                default:
                    // Граф: три соединённые вершины.
                    var top = new Point(origin.X + size * 0.50, origin.Y + size * 0.12);
                    var left = new Point(origin.X + size * 0.12, origin.Y + size * 0.85);
                    var right = new Point(origin.X + size * 0.88, origin.Y + size * 0.85);
                    dc.DrawLine(pen, top, left);
                    dc.DrawLine(pen, top, right);
                    dc.DrawLine(pen, left, right);
                    // The nodes are filled with the pen's brush so they match the lines; the
                    // radius is 13% of the size but never below 1.4, so size 10 gives 1.4.
                    var fill = pen.Brush;
                    var node = System.Math.Max(1.4, size * 0.13);
                    dc.DrawEllipse(fill, null, top, node, node);
                    dc.DrawEllipse(fill, null, left, node, node);
                    dc.DrawEllipse(fill, null, right, node, node);
                    break;
            }
        }

        /// <summary>Папка с ушком.</summary>
        public static void Folder(DrawingContext dc, Pen pen, Brush fill, Rect r)
        {
            // The ear is at most 22 wide and 40% of the width, and the notch at most 5 and a
            // quarter of the height: a 40×16 rect gives ear 16 and notch 4.
            var ear = System.Math.Min(r.Width * 0.4, 22);
            var notch = System.Math.Min(5, r.Height / 4);
            var g = new StreamGeometry();
            using (var s = g.Open())
            {
                // The figure is marked filled only when a fill brush is given; with a null fill
                // DrawGeometry draws just the outline.
                s.BeginFigure(new Point(r.Left, r.Top), fill != null, true);
                s.LineTo(new Point(r.Left + ear, r.Top), true, false);
                s.LineTo(new Point(r.Left + ear + notch, r.Top + notch), true, false);
                s.LineTo(new Point(r.Right, r.Top + notch), true, false);
                s.LineTo(r.BottomRight, true, false);
                s.LineTo(r.BottomLeft, true, false);
            }
            g.Freeze();
            dc.DrawGeometry(fill, pen, g);
        }
    }
}
