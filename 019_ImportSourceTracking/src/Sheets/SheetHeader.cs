/*
 * Lays out and draws one region of a sheet grid, either column headers, row headers or cells, as
 * chosen by Part. Relayout turns the visible FirstRow..LastRow and FirstCol..LastCol span into
 * running edge offsets, using ColumnWidth and RowHeight and the Sheet's values. The hit-testing
 * and CellBounds methods read those offsets, so Relayout must run before them. OnRender reads the
 * same offsets and repaints on theme changes until the element is unloaded.
 */
namespace Sheets;

using System;
using System.Windows;
using System.Windows.Controls;
using global::ei;

public static class EditorFilter
    {
        /// <summary>
        /// Returns true when the source is neither a TextBoxBase nor a PasswordBox.
        /// </summary>
        public static bool IsNotTextEntry(object source) => source is not System.Windows.Controls.Primitives.TextBoxBase && source is not System.Windows.Controls.PasswordBox;
    }

internal sealed partial class SheetHeader : FrameworkElement
{
	public RegionKind Part;

	public bool Built;

	public bool DrawGrid;

	public const double HiddenPx = 6.0;

	private const double PxPerChar = 7.2;

	private const double PxPerPoint = 1.3333333333333333;

	internal const double SelectionFillOpacity = 0.3;

	private double[] _colX;

	private double[] _rowY;

	public int FirstRow = 1;

	public int FirstCol = 1;

	public int LastRow = 1;

	public int LastCol = 1;

	public bool KeepFormatting = true;

	public double ColPxMin = 22.0;

	public double ColPxMax = 160.0;

	public double RowPxMin = 15.0;

	public double RowPxMax = 40.0;

	public double HeaderColWidth = 34.0;

	public double HeaderRowHeight = 20.0;

	public double ColumnWidth(int column)
	{
		if (Built && Sheet != null && Sheet.A(column))
		{
			return 6.0;
		}
		return Clamp((((Sheet != null) ? Sheet.B(column) : 9.140625) * 7.2), ColPxMin, ColPxMax);
	}

	public double RowHeight(int row)
	{
		if (Built && Sheet != null && Sheet.a(row))
		{
			return 6.0;
		}
		return Clamp((((Sheet != null) ? Sheet.b(row) : 15.0) * 1.3333333333333333), RowPxMin, RowPxMax);
	}

	private static double Clamp(double value, double min, double max)
	{
		if (!(value < min))
		{
			return !(value > max) ? value : max;
		}
		return min;
	}

	private static int Clamp(int value, int min, int max)
	{
		if (value >= min)
		{
			return (value <= max) ? value : max;
		}
		return min;
	}

	public void Relayout()
	{
		int columnCount = Math.Max(0, LastCol - FirstCol + 1);
		int rowCount = Math.Max(0, LastRow - FirstRow + 1);
		_colX = new double[columnCount + 1];
		for (int i = 0; i < columnCount; i++)
		{
			_colX[i + 1] = _colX[i] + ColumnWidth(FirstCol + i);
		}
		_rowY = new double[rowCount + 1];
		for (int j = 0; j < rowCount; j++)
		{
			_rowY[j + 1] = _rowY[j] + RowHeight(FirstRow + j);
		}
		switch (Part)
		{
		case RegionKind.ColumnHeaders:
			base.Width = ((columnCount > 0) ? _colX[columnCount] : 0.0);
			base.Height = HeaderRowHeight;
			break;
		case RegionKind.RowHeaders:
			base.Width = HeaderColWidth;
			base.Height = ((rowCount > 0) ? _rowY[rowCount] : 0.0);
			break;
		default:
			base.Width = ((columnCount > 0) ? _colX[columnCount] : 0.0);
			base.Height = ((rowCount > 0) ? _rowY[rowCount] : 0.0);
			break;
		}
		InvalidateVisual();
	}

	public int ColumnAt(double x)
	{
		if (_colX == null)
		{
			return -1;
		}
		for (int i = 0; i < _colX.Length - 1; i++)
		{
			if (x >= _colX[i] && x < _colX[i + 1])
			{
				return FirstCol + i;
			}
		}
		return -1;
	}

	public int RowAt(double y)
	{
		if (_rowY == null)
		{
			return -1;
		}
		for (int i = 0; i < _rowY.Length - 1; i++)
		{
			if (y >= _rowY[i] && y < _rowY[i + 1])
			{
				return FirstRow + i;
			}
		}
		return -1;
	}

	public int ColumnAtClamped(double x)
	{
		if (_colX == null || _colX.Length < 2)
		{
			return -1;
		}
		return ColumnAt(Clamp(x, _colX[0], _colX[^1] - 0.01));
	}

	public int RowAtClamped(double y)
	{
		if (_rowY == null || _rowY.Length < 2)
		{
			return -1;
		}
		return RowAt(Clamp(y, _rowY[0], _rowY[^1] - 0.01));
	}

	public System.Windows.Rect CellBounds(int rowFrom, int colFrom, int rowTo, int colTo)
	{
		if (_colX == null || _rowY == null || _colX.Length < 2 || _rowY.Length < 2)
		{
			return System.Windows.Rect.Empty;
		}
		int firstColumn = Clamp(colFrom - FirstCol, 0, _colX.Length - 2);
		int lastColumn = Clamp(colTo - FirstCol, 0, _colX.Length - 2);
		int firstRow = Clamp(rowFrom - FirstRow, 0, _rowY.Length - 2);
		int lastRow = Clamp(rowTo - FirstRow, 0, _rowY.Length - 2);
		if (lastColumn < firstColumn || lastRow < firstRow)
		{
			return System.Windows.Rect.Empty;
		}
		return new System.Windows.Rect(_colX[firstColumn], _rowY[firstRow], _colX[lastColumn + 1] - _colX[firstColumn], _rowY[lastRow + 1] - _rowY[firstRow]);
	}

	private System.Windows.Rect ColumnHeaderRect(int index)
	{
		return new System.Windows.Rect(_colX[index], 0.0, _colX[index + 1] - _colX[index], HeaderRowHeight);
	}

	private System.Windows.Rect RowHeaderRect(int index)
	{
		return new System.Windows.Rect(0.0, _rowY[index], HeaderColWidth, _rowY[index + 1] - _rowY[index]);
	}

	protected override void OnRender(System.Windows.Media.DrawingContext context)
	{
		double width = base.Width;
		double height = base.Height;
		if (width <= 0.0 || height <= 0.0 || _colX == null || _rowY == null || _colX.Length < 2 || _rowY.Length < 2)
		{
			return;
		}
		switch (Part)
		{
		case RegionKind.ColumnHeaders:
			DrawColumnHeaders(context, width, height);
			break;
		case RegionKind.RowHeaders:
			DrawRowHeaders(context, width, height);
			break;
		default:
			DrawCells(context, width, height);
			break;
		}
	}

	private static void FillAndStroke(System.Windows.Media.DrawingContext context, System.Windows.Rect rect, System.Windows.Media.Brush fill, System.Windows.Media.Pen pen)
	{
		context.DrawRectangle(fill, null, rect);
		context.DrawRectangle(null, pen, rect);
	}

	private void DrawRowHeaders(System.Windows.Media.DrawingContext context, double width, double height)
	{
		System.Windows.Media.Brush fillBrush = FindBrush(Strings.H(), System.Windows.Media.Brushes.WhiteSmoke);
		System.Windows.Media.Brush textBrush = FindBrush(Strings.h(), System.Windows.Media.Brushes.Gray);
		System.Windows.Media.Brush lineBrush = FindBrush(Strings.E(), System.Windows.Media.Brushes.Gray);
		context.DrawRectangle(fillBrush, null, new System.Windows.Rect(0.0, 0.0, width, height));
		System.Windows.Media.Typeface typeface = new System.Windows.Media.Typeface(Strings.g());
		double pixelsPerDip = GetPixelsPerDip();
		int rowCount = _rowY.Length - 1;
		for (int i = 0; i < rowCount; i++)
		{
			System.Windows.Rect rect = RowHeaderRect(i);
			System.Windows.Media.FormattedText formattedText = new System.Windows.Media.FormattedText((FirstRow + i).ToString(System.Globalization.CultureInfo.InvariantCulture), System.Globalization.CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight, typeface, 11.0, textBrush, pixelsPerDip);
			// Labels taller than the row plus 2 px, such as those on 6 px rows, are skipped. The
			// others are right-aligned 4 px from the edge and centred vertically.
			if (!(formattedText.Height > rect.Height + 2.0))
			{
				context.DrawText(formattedText, new System.Windows.Point(width - formattedText.Width - 4.0, rect.Y + Math.Max(0.0, (rect.Height - formattedText.Height) / 2.0)));
			}
		}
		// The half-pixel offset centres the 1 px divider on a pixel column just inside the right
		// edge.
		context.DrawLine(new System.Windows.Media.Pen(lineBrush, 1.0), new System.Windows.Point(width - 0.5, 0.0), new System.Windows.Point(width - 0.5, height));
	}

	private double GetPixelsPerDip()
	{
		try
		{
			return System.Windows.Media.VisualTreeHelper.GetDpi(this).PixelsPerDip;
		}
		catch
		{
			return 1.0;
		}
	}

	private System.Windows.Media.Brush FindBrush(string key, System.Windows.Media.Brush fallback)
	{
		try
		{
			return TryFindResource(key) as System.Windows.Media.Brush ?? fallback;
		}
		catch
		{
			return fallback;
		}
	}

	private void OnUnloaded(object sender, System.Windows.RoutedEventArgs e)
	{
		AlraDex.Core.Themes.ThemeManager.ThemeChanged -= new System.EventHandler(OnThemeChanged);
	}

	public SheetHeader()
	{
		AlraDex.Core.Themes.ThemeManager.ThemeChanged += new System.EventHandler(OnThemeChanged);
		base.Unloaded += new RoutedEventHandler(OnUnloaded);
	}

	private void OnThemeChanged(object? sender, System.EventArgs e)
	{
		InvalidateVisual();
	}
}
