/*
 * Static drawing helpers for the schemes, all writing into a caller's DrawingContext.
 * DrawTabbedFrame builds a folder outline with a tab, and DrawFolderOutline builds a document with
 * a folded corner, then hands the space under the fold to DrawFormatIcon. GetFormatLabel and
 * DrawFormatIcon branch on the same two formats, with every other format falling to a shared
 * default. Each geometry is frozen before it is drawn.
 */
using System;
using System.Windows;
using System.Windows.Media;
using App.Strings;
using AlraDex.Core.Views;

namespace App
{
    /// <summary>
    /// Draws the folder, document and format marks used by the schemes.
    /// </summary>
    internal static class IconPainter
    {
        /// <summary>The short label shown for a source format.</summary>
        public static string GetFormatLabel(SourceFormat format)
        {
            switch (format)
            {
                case SourceFormat.Nwc:
                    return StringTable.StringAt45();
                case SourceFormat.Rvt:
                    return StringTable.StringAt46();
            }
            // Any format other than Nwc and Rvt gets this default label.
            return StringTable.StringAt44();
        }

        /// <summary>A document with a folded corner and its format mark inside.</summary>
        public static void DrawFolderOutline(DrawingContext dc, SchemeInk ink, Rect rect, SourceFormat format, bool active)
        {
            // The fold is capped at 6 or a third of the width; for a 20 wide file that gives
            // min(6, 6.67) = 6.
            double fold = Math.Min(6, rect.Width / 3);
            StreamGeometry outline = new StreamGeometry();
            using (StreamGeometryContext ctx = outline.Open())
            {
                // The figure is filled only when active and is closed, so the last edge runs from
                // bottom-left back to the start.
                ctx.BeginFigure(rect.TopLeft, active, true);
                // The outline cuts the top-right corner diagonally; the two lines after
                // DrawGeometry add the crease of the fold.
                ctx.LineTo(new Point(rect.Right - fold, rect.Top), true, false);
                ctx.LineTo(new Point(rect.Right, rect.Top + fold), true, false);
                ctx.LineTo(rect.BottomRight, true, false);
                ctx.LineTo(rect.BottomLeft, true, false);
            }
            outline.Freeze();

            Pen pen = active ? ink.Pen(SchemeRole.New, 1.6) : ink.Pen(SchemeRole.Muted, 1, SchemeDraw.GhostDash);
            dc.DrawGeometry(active ? ink.AccentLight : null, pen, outline);
            dc.DrawLine(pen, new Point(rect.Right - fold, rect.Top), new Point(rect.Right - fold, rect.Top + fold));
            dc.DrawLine(pen, new Point(rect.Right - fold, rect.Top + fold), new Point(rect.Right, rect.Top + fold));

            // The mark's area sits under the fold with a 3 inset at the sides; for a 20 by 26 file
            // with fold 6 that is 14 by 15.
            Rect inner = new Rect(rect.X + 3, rect.Y + fold + 2, rect.Width - 6, rect.Height - fold - 5);
            DrawFormatIcon(dc, active ? ink.Pen(SchemeRole.New, 1.1) : ink.Pen(SchemeRole.Muted, 1), inner, format);
        }

        /// <summary>The format mark, centred as a square in the given rectangle.</summary>
        public static void DrawFormatIcon(DrawingContext dc, Pen pen, Rect rect, SourceFormat format)
        {
            double size = Math.Min(rect.Width, rect.Height);
            // Centres the largest square that fits: for 14 by 15 the square is 14 with 0.5 above
            // and below.
            Rect square = new Rect(rect.X + (rect.Width - size) / 2, rect.Y + (rect.Height - size) / 2, size, size);
            switch (format)
            {
                case SourceFormat.Rvt:
                    // A block 70% wide and 80% high starting 20% down, so it ends on the square's
                    // bottom edge, split by a horizontal midline.
                    Rect block = new Rect(square.X + size * 0.15, square.Y + size * 0.2, size * 0.7, size * 0.8);
                    dc.DrawRectangle(null, pen, block);
                    dc.DrawLine(pen, new Point(block.Left, block.Top + block.Height / 2), new Point(block.Right, block.Top + block.Height / 2));
                    return;
                case SourceFormat.Nwc:
                    // Two squares of side 0.7 times size offset along the diagonal, with corners
                    // joined into a wireframe box.
                    double offset = size * 0.3;
                    Rect front = new Rect(square.X, square.Y + offset, size - offset, size - offset);
                    Rect back = new Rect(square.X + offset, square.Y, size - offset, size - offset);
                    dc.DrawRectangle(null, pen, front);
                    dc.DrawRectangle(null, pen, back);
                    dc.DrawLine(pen, front.TopLeft, back.TopLeft);
                    dc.DrawLine(pen, front.TopRight, back.TopRight);
                    dc.DrawLine(pen, front.BottomLeft, back.BottomLeft);
                    dc.DrawLine(pen, front.BottomRight, back.BottomRight);
                    return;
                default:
                    Point top = new Point(square.X + size * 0.5, square.Y + size * 0.12);
                    Point left = new Point(square.X + size * 0.12, square.Y + size * 0.85);
                    Point right = new Point(square.X + size * 0.88, square.Y + size * 0.85);
                    dc.DrawLine(pen, top, left);
                    dc.DrawLine(pen, top, right);
                    dc.DrawLine(pen, left, right);
                    Brush dot = pen.Brush;
                    // Corner dots use the pen's brush for matching colour and never shrink below
                    // 1.4; a size of 14 gives 1.82.
                    double radius = Math.Max(1.4, size * 0.13);
                    dc.DrawEllipse(dot, null, top, radius, radius);
                    dc.DrawEllipse(dot, null, left, radius, radius);
                    dc.DrawEllipse(dot, null, right, radius, radius);
                    return;
            }
        }

        /// <summary>A folder body with a tab on its top edge.</summary>
        public static void DrawTabbedFrame(DrawingContext dc, Pen pen, Brush fill, Rect rect)
        {
            // The tab covers 40% of the width up to 22, and the body's top edge drops by step; a
            // 50 by 32 folder gets tab 20 and step 5.
            double tab = Math.Min(rect.Width * 0.4, 22);
            double step = Math.Min(5, rect.Height / 4);
            StreamGeometry shape = new StreamGeometry();
            using (StreamGeometryContext ctx = shape.Open())
            {
                // Filled only when a fill is given, and closed so the left edge is drawn too.
                ctx.BeginFigure(new Point(rect.Left, rect.Top), fill != null, true);
                ctx.LineTo(new Point(rect.Left + tab, rect.Top), true, false);
                ctx.LineTo(new Point(rect.Left + tab + step, rect.Top + step), true, false);
                ctx.LineTo(new Point(rect.Right, rect.Top + step), true, false);
                ctx.LineTo(rect.BottomRight, true, false);
                ctx.LineTo(rect.BottomLeft, true, false);
            }
            shape.Freeze();
            dc.DrawGeometry(fill, pen, shape);
        }
    }
}
