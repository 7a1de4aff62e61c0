/*
 * Describes an inclusive rectangle of cell indices. Rows and Cols count both ends and clamp
 * reversed bounds to zero: RowFrom 2 and RowTo 4 give 3 rows, while RowTo 1 gives an empty range.
 * The private helpers binary-search sorted start offsets for the entries that overlap an interval.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace ImportSourceTracking {
	/// <summary>Прямоугольный диапазон ячеек.</summary>
	public sealed class CellRange {
		public int RowFrom, RowTo, ColFrom, ColTo;

		public int Rows => Math.Max(0, RowTo - RowFrom + 1);
		public int Cols => Math.Max(0, ColTo - ColFrom + 1);
		public bool IsEmpty => Rows == 0 || Cols == 0;

		// двоичный поиск границ по отсортированным началам строк/колонок
		private static bool TryLocate(List<int> starts, int from, int to, out int first, out int last) {
			int i = LowerBound(starts, from);
			if (i >= starts.Count || starts[i] > to) { first = last = -1; return false; }
			last  = LowerBound(starts, to + 1) - 1;
			first = i;
			return true;
		}
		private static int LowerBound(List<int> sorted, int value) {
			int lo = 0, hi = sorted.Count;
			while (lo < hi) { int mid = lo + (hi - lo) / 2; if (sorted[mid] < value) lo = mid + 1; else hi = mid; }
			return lo;
		}
		private bool ContainsRow(int r) => r >= RowFrom && r <= RowTo;
		private bool ContainsCol(int c) => c >= ColFrom && c <= ColTo;
	}
}
