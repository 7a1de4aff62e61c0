using System.Windows;
using System.Windows.Media;

namespace AlraDex.Core.Views
{
    /// <summary>
    /// The mascot as a small upright figure for the empty-state pictures: <c>top</c> is the top of
    /// its head and <c>height</c> the distance from there down to its feet.
    /// </summary>
    public static class Mascot
    {
        /// <summary>Draws the figure facing right, at the given opacity (1 is solid).</summary>
        public static void Draw(DrawingContext dc, SchemeInk ink, Point top, double height, double opacity)
        {
            if (opacity < 1) dc.PushOpacity(opacity);
            double unit = height / 100;
            Pen line = ink.Outline(2);
            Brush fill = ink.Card;
            double x = top.X, y = top.Y;
            // Legs and arms first, so the body covers their tops.
            dc.DrawLine(line, new Point(x - 6 * unit, y + 72 * unit), new Point(x - 10 * unit, y + height));
            dc.DrawLine(line, new Point(x + 6 * unit, y + 72 * unit), new Point(x + 10 * unit, y + height));
            dc.DrawLine(line, new Point(x - 12 * unit, y + 36 * unit), new Point(x - 22 * unit, y + 62 * unit));
            // The front arm ends at the hand, 30 forward and 67 down.
            dc.DrawLine(line, new Point(x + 12 * unit, y + 36 * unit), new Point(x + 30 * unit, y + 67 * unit));
            dc.DrawRoundedRectangle(fill, line, new Rect(x - 14 * unit, y + 30 * unit, 28 * unit, 46 * unit), 8 * unit, 8 * unit);
            var head = new Point(x, y + 14 * unit);
            dc.DrawEllipse(fill, line, head, 14 * unit, 14 * unit);
            dc.DrawEllipse(ink.Text, null, new Point(x + 6 * unit, y + 11 * unit), 1.8 * unit, 1.8 * unit);
            if (opacity < 1) dc.Pop();
        }
    }
}
