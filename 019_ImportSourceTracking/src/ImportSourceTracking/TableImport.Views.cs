/*
 * Carries the outcome of processing one view: table size, dimensions in millimetres, merge counts
 * and a warning.
 */
using Autodesk.Revit.DB;

namespace ImportSourceTracking {
	/// <summary>Результат обработки одного вида.</summary>
	public sealed class ImportResult {
		public View View;
		public int    Rows, Columns;
		public double TotalWidthMm, TotalHeightMm;
		public int    MergesMade, MergesTotal;
		public string Warning;
		public bool   MarkedOwn;
	}
}
