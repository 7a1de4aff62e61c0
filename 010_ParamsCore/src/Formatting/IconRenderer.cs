/*
 * Draws a vector icon for a DataOperation on a 32-unit design grid and returns it as a square
 * bitmap of the requested pixel size. RenderIcon builds frozen brushes and pens from resource
 * colour strings, opens a DrawingVisual, pushes a scale transform, passes control to one drawing
 * helper chosen by the operation, then rasterizes the visual. The helpers share CreateRoundedRect
 * for frozen rectangle geometry.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using App.Strings;

namespace Formatting {
    public static class IconRenderer {
        public static BitmapSource RenderIcon ( DataOperation operation, int size ) {
            Color outlineColor = ( Color )ColorConverter.ConvertFromString( ResourceStrings.GetCachedString198() );
            var whiteBrush = new SolidColorBrush( Colors.White ); whiteBrush.Freeze();
            var secondaryBrush = new SolidColorBrush( ( Color )ColorConverter.ConvertFromString( ResourceStrings.GetCachedString199() ) ); secondaryBrush.Freeze();
            var accentBrush = new SolidColorBrush( ( Color )ColorConverter.ConvertFromString( ResourceStrings.GetCachedString200() ) ); accentBrush.Freeze();
            var outlinePen = new Pen( new SolidColorBrush( outlineColor ), 1.6 ) { LineJoin = PenLineJoin.Round }; outlinePen.Freeze();
            var accentPen = new Pen( accentBrush, 2.6 ) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }; accentPen.Freeze();
            var visual = new DrawingVisual();
            using( DrawingContext context = visual.RenderOpen() ) {
                // All helpers use coordinates in a 32-unit box, so the scale maps that box onto
                // the output; for size 16 the scale is 0.5 and the point (24, 5) lands at (12,
                // 2.5).
                double scale = size / 32.0;
                context.PushTransform( new ScaleTransform( scale, scale ) );
                switch( operation ) {
                    case DataOperation.Copy: DrawCopyIcon( context, whiteBrush, secondaryBrush, accentBrush, outlinePen ); break;
                    case DataOperation.Replace: DrawSearchIcon( context, whiteBrush, accentBrush, outlinePen, accentPen ); break;
                    case DataOperation.Numbering: DrawListIcon( context, whiteBrush, accentBrush, outlinePen ); break;
                    // Any operation not matched above, including values added to the enum later,
                    // gets the sum sign.
                    default: DrawSumIcon( context, accentPen ); break;
                }
                // Pop removes the scale transform pushed before drawing, so each PushTransform
                // needs this matching call.
                context.Pop();
            }
            // At 96 DPI one device-independent unit is one pixel, so the size-by-size bitmap
            // exactly holds the scaled 32-unit drawing. Freezing makes it read-only so it can be
            // shared across threads.
            var bitmap = new RenderTargetBitmap( size, size, 96.0, 96.0, PixelFormats.Pbgra32 );
            bitmap.Render( visual ); bitmap.Freeze(); return bitmap;
        }
        private static void DrawSumIcon(DrawingContext context, Pen pen) {
            var geometry = new StreamGeometry();
            using( StreamGeometryContext figure = geometry.Open() ) {
                // The figure is unfilled and open, so it is only stroked: a top bar drawn
                // leftward, a diagonal to the middle, a diagonal back out and a bottom bar,
                // forming a sigma.
                figure.BeginFigure( new Point( 24, 5 ), false, false );
                figure.LineTo( new Point( 7, 5 ), true, true );
                figure.LineTo( new Point( 17, 16 ), true, true );
                figure.LineTo( new Point( 7, 27 ), true, true );
                figure.LineTo( new Point( 24, 27 ), true, true );
            }
            geometry.Freeze(); context.DrawGeometry( null, pen, geometry );
        }
        private static void DrawCopyIcon( DrawingContext context, Brush targetFill, Brush sourceFill, Brush arrowFill, Pen outline ) {
            context.DrawGeometry( sourceFill, outline, CreateRoundedRect( 3, 6, 12, 20, 2 ) );
            context.DrawGeometry( targetFill, outline, CreateRoundedRect( 17, 6, 12, 20, 2 ) );
            var arrow = new StreamGeometry();
            using( StreamGeometryContext figure = arrow.Open() ) {
                // The arrow shaft runs from x 12 to 20 between y 16 and 19, and its head peaks at
                // (25, 17.5); it is filled with no outline.
                figure.BeginFigure( new Point( 12, 16 ), true, true ); figure.LineTo( new Point( 20, 16 ), true, true );
                figure.LineTo( new Point( 20, 12.5 ), true, true ); figure.LineTo( new Point( 25, 17.5 ), true, true );
                figure.LineTo( new Point( 20, 22.5 ), true, true ); figure.LineTo( new Point( 20, 19 ), true, true );
                figure.LineTo( new Point( 12, 19 ), true, true );
            }
            arrow.Freeze(); context.DrawGeometry( arrowFill, null, arrow );
        }
        private static void DrawSearchIcon( DrawingContext context, Brush lensFill, Brush handleBrush, Pen outline, Pen linePen ) {
            context.DrawEllipse( lensFill, outline, new Point( 13.5, 13.5 ), 9.5, 9.5 );
            // The handle pen reuses the accent colour at a thicker 3.4 width. The cast requires
            // handleBrush to be a SolidColorBrush, or it throws InvalidCastException.
            context.DrawLine( new Pen( new SolidColorBrush( ( ( SolidColorBrush ) handleBrush ).Color ), 3.4 ) {
                StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, new Point( 20.5, 20.5 ), new Point( 28, 28 ) );
            context.DrawLine( linePen, new Point( 9, 11.5 ), new Point( 18, 11.5 ) );
            context.DrawLine( linePen, new Point( 9, 16.5 ), new Point( 15, 16.5 ) );
        }
        private static void DrawListIcon( DrawingContext context, Brush background, Brush rowBrush, Pen outline ) {
            context.DrawGeometry( background, outline, CreateRoundedRect( 3, 4, 26, 24, 2.5 ) );
            for( int row = 0; row < 3; row++) {
                // Rows are centred at y 9.5, 16 and 22.5; each holds a small marker and a wider
                // bar, each offset upward by half its height so it sits on the centre.
                double centerY = 9.5 + row * 6.5;
                context.DrawGeometry( rowBrush, null, CreateRoundedRect( 6.5, centerY - 1.4, 3.4, 2.8, 1.2 ) );
                context.DrawGeometry( rowBrush, null, CreateRoundedRect( 13, centerY - 1.1, 12, 2.2, 1.1 ) );
            }
        }
        /// <summary>
        /// The one radius is used for both corner radii, and the geometry is frozen before it is
        /// returned.
        /// </summary>
        private static Geometry CreateRoundedRect( double x, double y, double width, double height, double radius ) {
            var rect = new RectangleGeometry( new Rect( x, y, width, height ), radius, radius ); rect.Freeze(); return rect;
        }
    }
}
