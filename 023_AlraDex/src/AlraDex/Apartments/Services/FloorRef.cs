/*
 * Decides whether a level reference from a source names a given level, either by its name
 * (compared ignoring case in the current culture) or by an elevation in millimetres. Matches tries
 * the name first and falls back to TryParseMm.
 */
using System;
using System.Globalization;

namespace AlraDex.Apartments.Services
{
	/// <summary>Ссылка на уровень в источнике: имя уровня или его отметка в миллиметрах.</summary>
	public static class FloorRef
	{
		public const double ToleranceMm = 1;

		public static bool TryParseMm(string text, out double mm)
		{
			mm = 0;
			if (string.IsNullOrWhiteSpace(text))
				return false;

			// Non-breaking and ordinary spaces are dropped and a comma becomes the decimal point,
			// so "+3 000,5" reads as 3000.5.
			string value = text.Trim().Replace("\u00A0", string.Empty).Replace(" ", string.Empty).Replace(',', '.');
			if (value.StartsWith("+", StringComparison.Ordinal))
				value = value.Substring(1);

			if (value.Length == 0 || value.StartsWith("+", StringComparison.Ordinal))
				return false;

			if (!double.TryParse(value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out mm))
				return false;

			return !double.IsNaN(mm) && !double.IsInfinity(mm);
		}

		public static bool Matches(string reference, string levelName, double levelElevationMm)
		{
			if (string.IsNullOrWhiteSpace(reference))
				return false;

			string value = reference.Trim();
			if (!string.IsNullOrWhiteSpace(levelName) && string.Equals(value, levelName.Trim(), StringComparison.CurrentCultureIgnoreCase))
				return true;

			double mm;
			// The 1e-9 keeps a reference exactly 1 mm away matching despite floating-point
			// rounding.
			return TryParseMm(value, out mm) && Math.Abs(mm - levelElevationMm) <= ToleranceMm + 1e-9;
		}
	}
}
