/*
 * Produces the ribbon icon bitmap at a requested pixel size by handing the assembly, a hash and a
 * drawing callback to RibbonIcons.Get. The drawing uses a 32-unit design grid scaled to the target
 * size: a table outline with a filled header band and two inner lines, and a three-stroke arrow at
 * its lower left.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AlraDex.TableImport;

namespace Sheets {
   /// <summary>
   /// Ribbon icon: a table grid with a header row and an arrow pointer.
   /// </summary>
   public static class RibbonIconFactory
   {
      public static BitmapSource CreateIcon(int size)
      {
         return AlraDex.Core.Ribbon.RibbonIcons.Get(
            typeof(RibbonIconFactory).Assembly, Loc.Ribbon_IconsHash, size, () => Draw(size));
      }

      private static BitmapSource Draw(int size)
      {
         var cGrid   = (Color)ColorConverter.ConvertFromString("#5BB0D8");
         var cView  = (Color)ColorConverter.ConvertFromString("#B14A8C");
         var white   = new SolidColorBrush(Colors.White);
         white.Freeze();
         var bView  = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#CF5C9E"));
         bView.Freeze();
         var bViewD  = new SolidColorBrush(cView);
         bViewD.Freeze();
         var pGrid   = new Pen(new SolidColorBrush(cGrid), 1.6) { LineJoin = PenLineJoin.Round };
         var pGridIn = new Pen(new SolidColorBrush(cGrid), 1.1);
         var pPin   = new Pen(bViewD, 2.2) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
         // Freezing makes the brushes and pens read-only and usable from other threads; freezing a
         // pen also freezes its brush.
         pGrid.Freeze(); pGridIn.Freeze(); pPin.Freeze();

         var dv = new DrawingVisual();
         using (var dc = dv.RenderOpen()) {
            // Size 16 gives k = 0.5, so the 17-unit table becomes 8.5 pixels wide.
            double k = size / 32.0;
            dc.PushTransform(new ScaleTransform(k, k));

            // grid with header row
            dc.DrawRectangle(white, pGrid, new Rect(11, 6, 17, 17));
            dc.DrawRectangle(bView, pGrid, new Rect(11, 6, 17, 4.5));
            dc.DrawLine(pGridIn, new Point(11, 15), new Point(28, 15));
            dc.DrawLine(pGridIn, new Point(19.5, 6), new Point(19.5, 23));

            // pointer
            dc.DrawLine(pPin, new Point(2, 26), new Point(9, 19));
            dc.DrawLine(pPin, new Point(9, 19), new Point(4.5, 19));
            dc.DrawLine(pPin, new Point(9, 19), new Point(9, 23.5));

            dc.Pop();
         }
         // At 96 DPI one scaled unit is one pixel, so the bitmap is exactly size by size pixels;
         // freezing it lets it be shared.
         var rtb = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
         rtb.Render(dv);
         rtb.Freeze();
         return rtb;
      }
   }
}
