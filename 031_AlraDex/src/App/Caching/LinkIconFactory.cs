/*
 * Draws the link manager icon as vectors on a 32-unit design grid and renders it into a frozen
 * square bitmap of the requested pixel size. Create makes frozen brushes and pens, then draws into
 * a DrawingVisual under two pushed transforms. It draws a box-like sheet with a front, top and
 * side face, two short lines, and two overlapping rounded bars. It then renders that visual into a
 * RenderTargetBitmap. Polygon supplies the closed, filled outlines for the three faces.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using App.Caching;

namespace AlraDex.LinkManager.Assets
{
	public static class LinkManagerIcon
	{
		
		public static BitmapSource Create(int size)
		{
			// color strokes every face outline through pen, while color2 feeds pen2 and pen3
			// through solidColorBrush3, so the lines and bars share one colour.
			Color color = (Color)ColorConverter.ConvertFromString(StringTable.GetString210());
			Color color2 = (Color)ColorConverter.ConvertFromString(StringTable.GetString211());
			SolidColorBrush solidColorBrush = new SolidColorBrush(Colors.White);
			// Frozen brushes and pens are read-only and may be used from any thread.
			solidColorBrush.Freeze();
			SolidColorBrush solidColorBrush2 = new SolidColorBrush((Color)ColorConverter.ConvertFromString(StringTable.GetString212()));
			solidColorBrush2.Freeze();
			SolidColorBrush solidColorBrush3 = new SolidColorBrush(color2);
			solidColorBrush3.Freeze();
			Pen pen = new Pen(new SolidColorBrush(color), 1.6)
			{
				LineJoin = PenLineJoin.Round,
				StartLineCap = PenLineCap.Round,
				EndLineCap = PenLineCap.Round
			};
			Pen pen2 = new Pen(solidColorBrush3, 1.5)
			{
				LineJoin = PenLineJoin.Round,
				StartLineCap = PenLineCap.Round,
				EndLineCap = PenLineCap.Round
			};
			Pen pen3 = new Pen(solidColorBrush3, 1.7)
			{
				LineJoin = PenLineJoin.Round,
				StartLineCap = PenLineCap.Round,
				EndLineCap = PenLineCap.Round
			};
			pen.Freeze();
			pen2.Freeze();
			pen3.Freeze();
			DrawingVisual drawingVisual = new DrawingVisual();
			using (DrawingContext drawingContext = drawingVisual.RenderOpen())
			{
				// num maps the 32-unit grid to pixels: size 16 gives 0.5, size 64 gives 2.
				double num = (double)size / 32.0;
				drawingContext.PushTransform(new ScaleTransform(num, num));
				TransformGroup transformGroup = new TransformGroup();
				// The children apply in order: move (14.5, 15) to the origin, enlarge by 1.22,
				// then move to the grid centre (16, 16); for example (6, 12) becomes
				// ((6-14.5)*1.22+16, (12-15)*1.22+16) = (5.63, 12.34).
				transformGroup.Children.Add(new TranslateTransform(-14.5, -15.0));
				transformGroup.Children.Add(new ScaleTransform(1.22, 1.22));
				transformGroup.Children.Add(new TranslateTransform(16.0, 16.0));
				drawingContext.PushTransform(transformGroup);
				// White front face; the next two polygons are the top and right faces, filled with
				// solidColorBrush2 and sharing the corner (16, 12).
				drawingContext.DrawGeometry(solidColorBrush, pen, Polygon(new Point(6.0, 12.0), new Point(16.0, 12.0), new Point(16.0, 24.0), new Point(6.0, 24.0)));
				drawingContext.DrawGeometry(solidColorBrush2, pen, Polygon(new Point(6.0, 12.0), new Point(11.0, 7.0), new Point(21.0, 7.0), new Point(16.0, 12.0)));
				drawingContext.DrawGeometry(solidColorBrush2, pen, Polygon(new Point(16.0, 12.0), new Point(21.0, 7.0), new Point(21.0, 19.0), new Point(16.0, 24.0)));
				drawingContext.DrawLine(pen2, new Point(8.5, 15.5), new Point(13.5, 15.5));
				drawingContext.DrawLine(pen2, new Point(8.5, 19.0), new Point(13.5, 19.0));
				// The second bar is offset by (2.5, 2.3) and drawn later, so its white fill covers
				// part of the first and the pair reads as interlocked.
				drawingContext.DrawRoundedRectangle(solidColorBrush, pen3, new Rect(16.0, 19.5, 6.0, 3.4), 1.7, 1.7);
				drawingContext.DrawRoundedRectangle(solidColorBrush, pen3, new Rect(18.5, 21.8, 6.0, 3.4), 1.7, 1.7);
				// Two pops match the two pushes, keeping the context balanced before it closes.
				drawingContext.Pop();
				drawingContext.Pop();
			}
			// At 96 DPI one drawing unit is one pixel, so num alone sets how the grid fills the
			// bitmap.
			RenderTargetBitmap renderTargetBitmap = new RenderTargetBitmap(size, size, 96.0, 96.0, PixelFormats.Pbgra32);
			renderTargetBitmap.Render(drawingVisual);
			renderTargetBitmap.Freeze();
			return renderTargetBitmap;
		}

		/// <summary>
		/// Joins the points in order into one closed, filled figure; pts[0] is read without a
		/// check, so at least one point is required.
		/// </summary>
		private static Geometry Polygon(params Point[] pts)
		{
			StreamGeometry streamGeometry = new StreamGeometry();
			using (StreamGeometryContext streamGeometryContext = streamGeometry.Open())
			{
				streamGeometryContext.BeginFigure(pts[0], isFilled: true, isClosed: true);
				for (int i = 1; i < pts.Length; i++)
				{
					streamGeometryContext.LineTo(pts[i], isStroked: true, isSmoothJoin: false);
				}
			}
			streamGeometry.Freeze();
			return streamGeometry;
		}
    }
}
