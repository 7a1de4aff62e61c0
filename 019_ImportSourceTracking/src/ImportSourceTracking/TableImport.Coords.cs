using System;
using Autodesk.Revit.DB;

namespace ImportSourceTracking {
	/// <summary>
	/// Геометрия: символы/пункты ↔ миллиметры ↔ внутренние единицы Revit.
	/// </summary>
	public static class UnitConverter {
		private const double CharPx = 7d;
		private const double MmPerPx = 0.26458333333333334;
		private const double MmPerPt = 0.35277777777777775;

		/// <summary>Ширина колонки (символы) в миллиметрах.</summary>
		public static double CharsToMm(double charWidth) => CharsToPixels(charWidth) * MmPerPx;

		/// <summary>Ширина колонки (символы) в пикселях с усечением.</summary>
		public static double CharsToPixels(double charWidth) {
			// Zero or negative widths give 0 instead of a padded width.
			if (charWidth <= 0) return 0;
			// Converts a character width to pixels with whole-pixel rounding; for example, 10
			// chars gives trunc((2560+18)/256*7) = 70 px, about 18.52 mm.
			return Math.Truncate((256 * charWidth + Math.Truncate(18.285714285714285d)) / 256 * CharPx);
		}

		/// <summary>Высота строки в миллиметрах (pt → мм).</summary>
		public static double PointsToMm(double pt) => pt * MmPerPt;

		public static double Passthrough(double value) => value;

		public static double MmToInternal(double mm)   => UnitUtils.ConvertToInternalUnits(mm, UnitTypeId.Millimeters);
		public static double InternalToMm(double feet) => UnitUtils.ConvertFromInternalUnits(feet, UnitTypeId.Millimeters);
	}
}
