/*
 * Turns sheet sizes and paper formats into display labels and choice lists, with the wording taken
 * from StringResources.StringPool. OrientationOf classifies a size, the label methods format it,
 * and PaperChoices combines fixed entries with labels for the standard papers.
 */
using System;
using System.Collections.Generic;
using AlraDex.SheetExport.Models;
using PaperSize2 = AlraDex.SheetExport.Models.PaperFormat;

namespace Export.Core
{
	public static class SheetFormats
	{
		public const string Landscape = "Альбомная";

		public const string Portrait = "Книжная";

		public const string Excluded = "штамп исключён";

		public const string NoTitleBlock = "нет штампа";

		public const double LargestSideMm = 9999.0;

		/// <summary>
		/// Returns null unless both sides are positive, and NaN also gives null. A square sheet
		/// counts as portrait, so 297 × 297 gives Portrait.
		/// </summary>
		public static PageOrientation? OrientationOf(double width, double height)
		{
			if (!(width > 0.0) || !(height > 0.0))
			{
				return null;
			}
			return (width > height) ? PageOrientation.Landscape : PageOrientation.Portrait;
		}

		public static string OrientationLabel(PageOrientation orientation)
		{
			if (orientation != PageOrientation.Landscape)
			{
				return StringResources.StringPool.GetString393();
			}
			return StringResources.StringPool.GetString394();
		}

		public static string PaperLabel(PaperSize2 paper, PageOrientation orientation)
		{
			return paper.Name + ((orientation == PageOrientation.Landscape) ? StringResources.StringPool.GetString396() : StringResources.StringPool.GetString395());
		}

		public static string DimensionsLabel(double width, double height)
		{
			// Sides are rounded before formatting. Math.Round uses banker's rounding, so 210.5 is
			// shown as 210.
			return string.Format(StringResources.StringPool.GetString397(), Math.Round(width), Math.Round(height));
		}

		public static IReadOnlyList<string> OrientationNames()
		{
			return new string[2]
			{
				StringResources.StringPool.GetString394(),
				StringResources.StringPool.GetString393()
			};
		}

		/// <summary>
		/// The list starts with two pooled entries and a 9999 × 9999 dimension label. It then adds
		/// a portrait label and a landscape label for each standard paper, giving 3 + 2n entries.
		/// </summary>
		public static IReadOnlyList<string> PaperChoices()
		{
			List<string> list = new List<string>
			{
				StringResources.StringPool.GetString290(),
				StringResources.StringPool.GetString289(),
				DimensionsLabel(LargestSideMm, LargestSideMm)
			};
			foreach (PaperSize2 standard in PaperSize2.Standard)
			{
				list.Add(PaperLabel(standard, PageOrientation.Portrait));
				list.Add(PaperLabel(standard, PageOrientation.Landscape));
			}
			return list;
		}
	}
}
