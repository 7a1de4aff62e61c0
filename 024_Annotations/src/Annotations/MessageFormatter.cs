using System;
using System.Globalization;
using System.Xml.Serialization;
using Localization;

namespace Annotations
{
	/// <summary>
	/// Formats labels and sizes for the messages the tool shows.
	/// </summary>
	public static class MessageFormatter
	{
		/// <summary>
		/// Joins the parts of a label; null when the group or the category is missing.
		/// </summary>
		public static string BuildLabel(string group, string category, string names, string levels, string stamp, string comments = null, string markParameter = null)
		{
			if (string.IsNullOrEmpty(group) || string.IsNullOrEmpty(category))
			{
				return null;
			}

			// Empty names, levels and stamp still keep their separators, so those parts stay in
			// fixed places. Empty comments or mark parameter are left out together with their
			// separators.
			return group + StringTable.GetString23() + category + StringTable.GetString168() + (names ?? String.Empty) + StringTable.GetString106() + (levels ?? String.Empty) + StringTable.GetString169() + (stamp ?? String.Empty) +
				(string.IsNullOrEmpty(comments) ? String.Empty : StringTable.GetString170() + comments) +
				(string.IsNullOrEmpty(markParameter) ? String.Empty : StringTable.GetString171() + markParameter);
		}

		/// <summary>
		/// Rounds a length to whole cells of the given size.
		/// </summary>
		public static string FormatRounded(double feet, double cellFeet)
		{
			// A zero or negative cell size cannot divide into whole cells, and NaN or infinity
			// cannot round to a count, so all of these give one fixed text.
			if (cellFeet <= 0 || double.IsNaN(feet) || double.IsInfinity(feet))
			{
				return StringTable.GetString172();
			}

			// Math.Round rounds halves to even, so 2.5 cells gives 2 and 3.5 gives 4. Example: 7.4
			// feet with 2-foot cells is 3.7, shown as 4.
			double cells = Math.Round(feet / cellFeet);
			// Adding 0.0 turns the negative zero from a small negative length into plain 0, which
			// .NET would otherwise print as "-0".
			return (cells + 0.0).ToString(CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// The three sizes, each rounded to whole cells of the given size.
		/// </summary>
		public static string FormatSize(double width, double depth, double height, double cellFeet)
		{
			return StringTable.GetString173() + FormatRounded(width, cellFeet) + StringTable.GetString59() + FormatRounded(depth, cellFeet) + StringTable.GetString59() + FormatRounded(height, cellFeet) + StringTable.GetString129();
		}
	}
}
