/*
 * Immutable event data describing a rectangular cell range by its starting and ending row and
 * column numbers.
 */
namespace Sheets;

using System.Windows;

public sealed class CellRangeEventArgs : System.EventArgs
{
	public int RowFrom { get; }

	public int ColFrom { get; }

	public int RowTo { get; }

	public int ColTo { get; }

	public CellRangeEventArgs(int rowFrom, int colFrom, int rowTo, int colTo)
	{
		RowFrom = rowFrom;
		ColFrom = colFrom;
		RowTo = rowTo;
		ColTo = colTo;
	}
}
