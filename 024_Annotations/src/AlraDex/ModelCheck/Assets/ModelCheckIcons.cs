using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AlraDex.ModelCheck.Models;

namespace AlraDex.ModelCheck.Assets
{
    /// <summary>
    /// The check buttons' icons, one per kind, drawn as lines on a 32x32 grid
    /// (DrawingVisual → RenderTargetBitmap), without resource files.
    /// </summary>
    public static class ModelCheckIcons
    {
        static readonly Color Accent = (Color)ColorConverter.ConvertFromString("#0696D7");

        public static BitmapSource Create(CheckKind kind, int size)
        {
            var pen = new Pen(new SolidColorBrush(Accent), 2.4) { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            pen.Freeze();

            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                dc.PushTransform(new ScaleTransform(size / 32.0, size / 32.0));
                switch (kind)
                {
                    case CheckKind.Duplicates:
                        // two boxes, the second over the first
                        Lines(dc, pen, true, 5, 11, 21, 11, 21, 27, 5, 27);
                        Lines(dc, pen, true, 11, 5, 27, 5, 27, 21, 11, 21);
                        break;
                    case CheckKind.Mirrored:
                        // a door leaf and its mirror image across the axis
                        Lines(dc, pen, false, 16, 3, 16, 29);
                        Lines(dc, pen, true, 13, 8, 4, 24, 13, 24);
                        Lines(dc, pen, true, 19, 8, 28, 24, 19, 24);
                        break;
                    case CheckKind.NoMark:
                        // an empty tag
                        Lines(dc, pen, true, 4, 10, 21, 10, 28, 16, 21, 22, 4, 22);
                        break;
                    default:
                        // a warning triangle with its exclamation mark
                        Lines(dc, pen, true, 16, 4, 29, 27, 3, 27);
                        Lines(dc, pen, false, 16, 12, 16, 19);
                        Lines(dc, pen, false, 16, 23, 16, 23.2);
                        break;
                }
                dc.Pop();
            }

            var bitmap = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            bitmap.Freeze();
            return bitmap;
        }

        /// <summary>A line through the points, given as x, y pairs; closed back to the first when asked.</summary>
        static void Lines(DrawingContext dc, Pen pen, bool closed, params double[] xy)
        {
            var geometry = new StreamGeometry();
            using (var g = geometry.Open())
            {
                g.BeginFigure(new Point(xy[0], xy[1]), false, closed);
                for (int i = 2; i < xy.Length; i += 2) g.LineTo(new Point(xy[i], xy[i + 1]), true, true);
            }
            geometry.Freeze();
            dc.DrawGeometry(null, pen, geometry);
        }
    }
}
