/*
 * Draws a square icon for an interpolation mode at q pixels. Area mode shows a filled slab crossed
 * by a bar grid; any other mode shows a square section with an inner stirrup and six bar dots.
 * Colours are parsed from string-table colour strings, and the brushes, pens and result bitmap are
 * frozen.
 */
namespace App.Rebar
{
public static class RebarIconRenderer
{
public static System.Windows.Media.Imaging.BitmapSource RenderIcon(InterpolationMode p, int q)
{
System.Windows.Media.Color color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(Resources.StringTable.Text274());
System.Windows.Media.SolidColorBrush solidColorBrush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(Resources.StringTable.Text275()));
solidColorBrush.Freeze();
System.Windows.Media.SolidColorBrush solidColorBrush2 = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(Resources.StringTable.Text276()));
solidColorBrush2.Freeze();
System.Windows.Media.Pen pen = new System.Windows.Media.Pen(new System.Windows.Media.SolidColorBrush(color), 1.6)
{
LineJoin = System.Windows.Media.PenLineJoin.Round
};
pen.Freeze();
System.Windows.Media.Pen pen2 = new System.Windows.Media.Pen(solidColorBrush, 1.8);
pen2.Freeze();
System.Windows.Media.DrawingVisual drawingVisual = new System.Windows.Media.DrawingVisual();
using (System.Windows.Media.DrawingContext drawingContext = drawingVisual.RenderOpen())
{
// Shapes are laid out on a 32-unit grid. With q=16 the scale is 0.5, so the area rectangle
// spanning 3 to 29 lands at 1.5 to 14.5 pixels.
double num = q / 32.0;
drawingContext.PushTransform(new System.Windows.Media.ScaleTransform(num, num));
if (p == InterpolationMode.Area)
{
drawingContext.DrawRectangle(solidColorBrush2, pen, new System.Windows.Rect(3.0, 6.0, 26.0, 20.0));
// Vertical bars fall at x = 8, 13, 18 and 23; the next step, 28, exceeds 24.
for (double num2 = 8.0; num2 <= 24.0; num2 += 5.0)
{
drawingContext.DrawLine(pen2, new System.Windows.Point(num2, 8.0), new System.Windows.Point(num2, 24.0));
}
// Horizontal bars fall at y = 10, 16 and 22.
for (double num3 = 10.0; num3 <= 22.0; num3 += 6.0)
{
drawingContext.DrawLine(pen2, new System.Windows.Point(5.0, num3), new System.Windows.Point(27.0, num3));
}
}
else
{
drawingContext.DrawRectangle(solidColorBrush2, pen, new System.Windows.Rect(4.0, 4.0, 24.0, 24.0));
drawingContext.DrawRectangle(null, pen2, new System.Windows.Rect(8.0, 8.0, 16.0, 16.0));
// The dots sit at the inner square's four corners and at the midpoints of its top and bottom
// sides.
System.Windows.Point[] array = new System.Windows.Point[6]
{
new System.Windows.Point(8.0, 8.0),
new System.Windows.Point(24.0, 8.0),
new System.Windows.Point(8.0, 24.0),
new System.Windows.Point(24.0, 24.0),
new System.Windows.Point(16.0, 8.0),
new System.Windows.Point(16.0, 24.0)
};
foreach (System.Windows.Point point in array)
{
drawingContext.DrawEllipse(solidColorBrush, null, point, 2.1, 2.1);
}
}
drawingContext.Pop();
}
// At 96 DPI one drawing unit is one pixel, so the q×q bitmap exactly holds the scaled 32-unit
// grid.
System.Windows.Media.Imaging.RenderTargetBitmap renderTargetBitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(q, q, 96.0, 96.0, System.Windows.Media.PixelFormats.Pbgra32);
renderTargetBitmap.Render(drawingVisual);
renderTargetBitmap.Freeze();
return renderTargetBitmap;
}
}
}
