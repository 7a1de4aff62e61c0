/*
 * Builds the user-facing summary and description strings for imported tables, views and source
 * links by joining StringTable fragments with names and counts. TableSummary lists at most
 * NamedCells names and appends how many remain. ViewLabels does the same for view and link lists
 * with its own limit of three. DescribeViews and DescribeLinks build one text per group and pass
 * both to TextJoiner.Join. ClampWidthMm splits a total width evenly and then bounds it. All
 * members are static and keep no state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using App.Strings;

namespace ImportSourceTracking {
	/// <summary>Краткая сводка по таблице и ширина колонки в пределах.</summary>
	public static class TableSummary {
		/// <summary>
		/// Maximum number of names BuildSummary writes out in full; any further names appear only
		/// as a count.
		/// </summary>
		public const int NamedCells = 5;

		/// <summary>
		/// The absolute total is used, so a negative total still gives a positive width, and a
		/// count below 1 counts as 1. A limit of zero or less is ignored, and the minimum is
		/// applied last, so it wins when it exceeds the maximum. Example: total 300, count 4, min
		/// 50, max 70 gives 75, then capped to 70.
		/// </summary>
		public static double ClampWidthMm(double totalMm, int count, double minMm, double maxMm) {
			double width = Math.Abs(totalMm) / Math.Max(1, count);
			if (maxMm > 0) width = Math.Min(width, maxMm);
			if (minMm > 0) width = Math.Max(width, minMm);
			return width;
		}

		/// <summary>
		/// Returns empty for null or empty names. With eight names, five are written, followed by
		/// the overflow fragment and 3. The total name count and the column count sit between the
		/// surrounding StringTable fragments.
		/// </summary>
		public static string BuildSummary(IList<string> names, int columns) {
			if (names == null || names.Count == 0) return string.Empty;
			var shown = new List<string>();
			for (int i = 0; i < names.Count && i < NamedCells; i++) shown.Add(names[i]);
			string list = string.Join(StringTable.LoadString133(), shown);
			if (names.Count > NamedCells) list = list + StringTable.LoadString285() + (names.Count - NamedCells).ToString();
			return StringTable.LoadString286() + names.Count.ToString() + StringTable.LoadString135() + columns.ToString() + StringTable.LoadString287() + list + StringTable.LoadString104();
		}
	}

	/// <summary>Тексты сообщений о видах и связях.</summary>
	public static class ViewLabels {
		/// <summary>
		/// Number of items FormatList writes out before it appends the remaining count.
		/// </summary>
		private const int Shown = 3;
		public const string NoViewsLeft = "Видов с таблицами в модели не осталось: таблица будет вставлена в новый вид.";

		public static LookupCache<long> CreateLookup()
			=> new LookupCache<long>((Func<string, int, string>)null, TextJoiner.Join, (IEqualityComparer<long>)null);

		/// <summary>
		/// Primary and secondary names get different StringTable wrappers; DescribeWithSheet and
		/// DescribeWithFlags reuse the same two prefixes.
		/// </summary>
		public static string WrapName(string name, bool primary)
			=> primary
				? StringTable.LoadString290() + name + StringTable.LoadString291()
				: StringTable.LoadString288() + name + StringTable.LoadString289();

		/// <summary>
		/// A group adds text only when it is non-null and non-empty. One entry is wrapped singly,
		/// and several go through FormatList after a group prefix. An absent group leaves null in
		/// the array passed to TextJoiner.Join.
		/// </summary>
		public static string DescribeViews(IList<string> primary, IList<string> secondary) {
			string first = null, second = null;
			if (primary != null && primary.Count == 1)        first = WrapName(primary[0], true);
			else if (primary != null && primary.Count > 1)    first = StringTable.LoadString292() + FormatList(primary);
			if (secondary != null && secondary.Count == 1)     second = WrapName(secondary[0], false);
			else if (secondary != null && secondary.Count > 1) second = StringTable.LoadString293() + FormatList(secondary);
			return TextJoiner.Join(new[] { first, second });
		}

		/// <summary>
		/// Each group is the named link followed by its others, so a count of one can come from the
		/// name alone or from a single other. The extra fragment that refers to the named link is
		/// added only when a name was given; with several items, it repeats the name between two
		/// more StringTable fragments.
		/// </summary>
		public static string DescribeLinks(string primaryName, IList<string> primaryOthers, string secondaryName, IList<string> secondaryOthers) {
			var first  = Collect(primaryName, primaryOthers);
			var second = Collect(secondaryName, secondaryOthers);
			string firstText = null, secondText = null;
			if (first.Count == 1)
				firstText = StringTable.LoadString290() + first[0] + StringTable.LoadString294() + (primaryName != null ? StringTable.LoadString295() : string.Empty);
			else if (first.Count > 1)
				firstText = StringTable.LoadString296() + FormatList(first) + (primaryName != null ? StringTable.LoadString297() + primaryName + StringTable.LoadString146() : string.Empty);
			if (second.Count == 1)
				secondText = StringTable.LoadString288() + second[0] + StringTable.LoadString298() + (secondaryName != null ? StringTable.LoadString299() : string.Empty);
			else if (second.Count > 1)
				secondText = StringTable.LoadString300() + FormatList(second) + (secondaryName != null ? StringTable.LoadString297() + secondaryName + StringTable.LoadString146() : string.Empty);
			return TextJoiner.Join(new[] { firstText, secondText });
		}

		public static string JoinParts(params string[] parts) => TextJoiner.Join(parts);

		public static string DescribeWithSheet(string name, bool primary, string sheet)
			=> (primary
					? StringTable.LoadString290() + name + StringTable.LoadString301()
					: StringTable.LoadString288() + name + StringTable.LoadString289())
				+ (sheet != null ? StringTable.LoadString302() + sheet + StringTable.LoadString303() : StringTable.LoadString183());

		public static string DescribeWithFlags(string name, bool primary, bool current, bool pending)
			=> (primary
					? StringTable.LoadString290() + name + StringTable.LoadString304() + (current ? StringTable.LoadString295() : string.Empty)
					: StringTable.LoadString288() + name + StringTable.LoadString298() + (current ? StringTable.LoadString299() : string.Empty))
				+ (pending ? StringTable.LoadString305() : StringTable.LoadString183());

		public static string JoinNonEmpty(params string[] parts) => TextJoiner.JoinNonEmpty(parts);

		/// <summary>
		/// Builds a new list, so neither argument is modified; null for both gives an empty list.
		/// </summary>
		private static List<string> Collect(string head, IList<string> rest) {
			var all = new List<string>();
			if (head != null) all.Add(head);
			if (rest != null) all.AddRange(rest);
			return all;
		}

		/// <summary>
		/// Each of the first three items is wrapped between two StringTable fragments before
		/// joining. With five items, three are written and the overflow fragment plus 2 is
		/// appended, formatted in the current culture.
		/// </summary>
		private static string FormatList(IList<string> items) {
			string text = string.Join(StringTable.LoadString133(), items.Take(Shown).Select(s => StringTable.LoadString138() + s + StringTable.LoadString146()));
			if (items.Count <= Shown) return text;
			return text + StringTable.LoadString285() + (items.Count - Shown).ToString(CultureInfo.CurrentCulture);
		}
	}
}
