/*
 * Supplies the ribbon icon bitmap at a requested pixel size. CreateIcon passes RibbonIcons.Get the
 * assembly, a resource key from table entry 126, the size and DrawIcon as a fallback delegate, so
 * drawing runs only when Get invokes it. DrawIcon paints vector shapes on a 32-unit design grid
 * and renders them to a frozen bitmap.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AlraDex.Core.Ribbon;

namespace CadLinks;

public static class IconRenderer
{
	public static BitmapSource CreateIcon(int size)
	{
		return RibbonIcons.Get(typeof(IconRenderer).Assembly, StringTables.StringTable.StringEntry126(), size, () => DrawIcon(size));
	}

	private static BitmapSource DrawIcon(int size)
	{
		Color color = (Color)ColorConverter.ConvertFromString(StringTables.StringTable.StringEntry127());
		Color color2 = (Color)ColorConverter.ConvertFromString(StringTables.StringTable.StringEntry128());
		Color color3 = (Color)ColorConverter.ConvertFromString(StringTables.StringTable.StringEntry129());
		SolidColorBrush solidColorBrush = new SolidColorBrush(Colors.White);
		solidColorBrush.Freeze();
		SolidColorBrush solidColorBrush2 = new SolidColorBrush(color2);
		solidColorBrush2.Freeze();
		Pen pen = new Pen(new SolidColorBrush(color), 1.6)
		{
			LineJoin = PenLineJoin.Round,
			StartLineCap = PenLineCap.Round,
			EndLineCap = PenLineCap.Round
		};
		Pen pen2 = new Pen(new SolidColorBrush(color3), 1.3);
		pen2.LineJoin = PenLineJoin.Round;
		Pen pen3 = new Pen(solidColorBrush2, 1.5)
		{
			LineJoin = PenLineJoin.Round,
			StartLineCap = PenLineCap.Round,
			EndLineCap = PenLineCap.Round
		};
		Pen pen4 = new Pen(solidColorBrush2, 1.7)
		{
			LineJoin = PenLineJoin.Round,
			StartLineCap = PenLineCap.Round,
			EndLineCap = PenLineCap.Round
		};
		// Freezing makes the pens immutable, and it also freezes the inner brushes created inline
		// for pen and pen2.
		pen.Freeze();
		pen2.Freeze();
		pen3.Freeze();
		pen4.Freeze();
		DrawingVisual drawingVisual = new DrawingVisual();
		using (DrawingContext drawingContext = drawingVisual.RenderOpen())
		{
			// Scales the 32-unit design grid to the requested pixels; for size 16 the factor is
			// 0.5.
			double num = (double)size / 32.0;
			drawingContext.PushTransform(new ScaleTransform(num, num));
			TransformGroup transformGroup = new TransformGroup();
			// Moves design point (14.75, 14.25) to the origin, enlarges by 1.2, then shifts it to
			// the centre (16, 16); for example corner (5.5, 8.0) lands at (4.9, 8.5).
			transformGroup.Children.Add(new TranslateTransform(-14.75, -14.25));
			transformGroup.Children.Add(new ScaleTransform(1.2, 1.2));
			transformGroup.Children.Add(new TranslateTransform(16.0, 16.0));
			drawingContext.PushTransform(transformGroup);
			drawingContext.DrawRoundedRectangle(solidColorBrush, pen, new System.Windows.Rect(11.0, 3.5, 13.0, 17.0), 2.0, 2.0);
			// Drawn after the first rounded rectangle, so this one paints over their overlap.
			drawingContext.DrawRoundedRectangle(solidColorBrush, pen, new System.Windows.Rect(5.5, 8.0, 13.0, 17.0), 2.0, 2.0);
			drawingContext.DrawRectangle(null, pen3, new System.Windows.Rect(8.5, 12.0, 5.5, 5.5));
			drawingContext.DrawRoundedRectangle(solidColorBrush, pen4, new System.Windows.Rect(15.5, 18.5, 6.0, 3.4), 1.7, 1.7);
			drawingContext.DrawRoundedRectangle(solidColorBrush, pen4, new System.Windows.Rect(18.0, 20.8, 6.0, 3.4), 1.7, 1.7);
			// The two pops match the two pushed transforms; an unbalanced stack would apply
			// transforms wrongly.
			drawingContext.Pop();
			drawingContext.Pop();
		}
		// At 96 DPI one design unit after scaling equals one pixel, so the bitmap is exactly size
		// by size pixels.
		RenderTargetBitmap renderTargetBitmap = new RenderTargetBitmap(size, size, 96.0, 96.0, PixelFormats.Pbgra32);
		renderTargetBitmap.Render(drawingVisual);
		renderTargetBitmap.Freeze();
		return renderTargetBitmap;
	}
}
