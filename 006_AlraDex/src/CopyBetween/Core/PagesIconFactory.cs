/*
 * Draws a square icon of two pages, one upper-left and one lower-right, with a right-pointing
 * arrow above the second, and returns it as a frozen bitmap. Colors come from string table entries
 * parsed by ColorConverter. Shapes are placed on a 32-unit grid that is scaled to the requested
 * pixel size.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;
namespace CopyBetween.Core {
 public static class PagesIconFactory {
 public static BitmapSource CreateIcon(int size) {
 Color borderColor=(Color)ColorConverter.ConvertFromString(Strings.StringTable.GetString156());
 Color arrowColor=(Color)ColorConverter.ConvertFromString(Strings.StringTable.GetString157());
 SolidColorBrush pageBrush=new SolidColorBrush(Colors.White); pageBrush.Freeze();
 SolidColorBrush headerBrush=new SolidColorBrush((Color)ColorConverter.ConvertFromString(Strings.StringTable.GetString158())); headerBrush.Freeze();
 SolidColorBrush arrowBrush=new SolidColorBrush(arrowColor); arrowBrush.Freeze();
 // These inline brushes are not frozen by themselves, but freezing the pens below freezes them
 // too.
 Pen outlinePen=new Pen(new SolidColorBrush(borderColor),1.6){LineJoin=PenLineJoin.Round};
 Pen textPen=new Pen(new SolidColorBrush(borderColor),1.1);
 Pen arrowPen=new Pen(arrowBrush,2.2){StartLineCap=PenLineCap.Round,EndLineCap=PenLineCap.Round};
 outlinePen.Freeze();textPen.Freeze();arrowPen.Freeze();
 DrawingVisual visual=new DrawingVisual();
 using(DrawingContext context=visual.RenderOpen()){
 // For example, a size of 16 gives a scale of 0.5, so the second page spanning x 18 to 30 lands at
 // 9 to 15 pixels.
 double scale=size/32.0;
 context.PushTransform(new ScaleTransform(scale,scale));
 context.DrawRectangle(pageBrush,outlinePen,new System.Windows.Rect(2,4,12,16));
 // The header strip is drawn after the page so it covers the page's top 3.5 units.
 context.DrawRectangle(headerBrush,outlinePen,new System.Windows.Rect(2,4,12,3.5));
 context.DrawLine(textPen,new System.Windows.Point(4.5,12),new System.Windows.Point(11.5,12));
 context.DrawLine(textPen,new System.Windows.Point(4.5,15.5),new System.Windows.Point(9.5,15.5));
 context.DrawRectangle(pageBrush,outlinePen,new System.Windows.Rect(18,12,12,16));
 context.DrawRectangle(headerBrush,outlinePen,new System.Windows.Rect(18,12,12,3.5));
 context.DrawLine(textPen,new System.Windows.Point(20.5,20),new System.Windows.Point(27.5,20));
 context.DrawLine(textPen,new System.Windows.Point(20.5,23.5),new System.Windows.Point(25.5,23.5));
 // The shaft starts just past the first page's right edge at x 14, and both head strokes meet its
 // tip at (24,8).
 context.DrawLine(arrowPen,new System.Windows.Point(14.5,8),new System.Windows.Point(24,8));
 context.DrawLine(arrowPen,new System.Windows.Point(24,8),new System.Windows.Point(20.5,4.5));
 context.DrawLine(arrowPen,new System.Windows.Point(24,8),new System.Windows.Point(20.5,11.5));
 context.Pop();}
 // At 96 DPI one drawing unit maps to one pixel.
 RenderTargetBitmap bitmap=new RenderTargetBitmap(size,size,96,96,PixelFormats.Pbgra32);
 bitmap.Render(visual); bitmap.Freeze(); return bitmap; } } }
