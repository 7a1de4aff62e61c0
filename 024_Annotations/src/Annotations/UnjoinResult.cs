/*
 * Turns the outcome of the unjoin fix into user-facing text. UnjoinResult holds the count of
 * detached pairs, a related count, skipped elements with their reasons and failure messages;
 * UnjoinMessages builds strings from StringTable pieces. DescribeUnjoinResult,
 * DescribeUnjoinDetails and DescribeUnjoinDone all end with the lines from IdLines, so skipped ids
 * and failures read the same in each.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Localization;

namespace Annotations
{
	/// <summary>
	/// What the unjoin fix did: how many pairs it detached, which ones it skipped (by id and why) and what failed.
	/// </summary>
	public sealed class UnjoinResult
	{
		public int Done;
		public int Related;
		public List<KeyValuePair<long, string>> Skipped = new List<KeyValuePair<long, string>>();
		public List<string> Failures = new List<string>();

		/// <summary>
		/// Done is left out of the test, so only extra counts, skips or failures make a result
		/// non-plain.
		/// </summary>
		public bool Plain
		{
			get
			{
				return Related == 0 && Skipped.Count == 0 && Failures.Count == 0;
			}
		}
	}

	public static class UnjoinMessages
	{
		public const string InGroup = "входит в группу, удалите его в редакторе группы";
		public const string NothingToUnjoin =
			"Отсоединять нечего: элементы отмеченных строк уже не соединены друг с другом.";

		public static string DescribeUnjoined(int unmarked)
		{
			// A positive unmarked count selects a text that carries the number; zero or less
			// selects a fixed text.
			if (unmarked > 0)
			{
				return StringTable.GetString205() + unmarked.ToString();
			}
			return StringTable.GetString206();
		}

		/// <summary>
		/// The grouped and unmarked parts appear only for counts above zero; the pairs count always
		/// does.
		/// </summary>
		public static string DescribeUnjoinCounts(int pairs, int grouped, int unmarked)
		{
			string text = StringTable.GetString207() + pairs.ToString() + StringTable.GetString208();
			if (grouped > 0)
			{
				text = text + StringTable.GetString209() + grouped.ToString() + StringTable.GetString56();
			}
			if (unmarked > 0)
			{
				text = text + StringTable.GetString210() + unmarked.ToString() + StringTable.GetString211();
			}
			return text + StringTable.GetString212();
		}

		public static string DescribeUnjoinResult(UnjoinResult report)
		{
			string text = StringTable.GetString213();
			// A null report gives no id lines, so only the header is returned.
			List<string> lines = IdLines(report);
			if (lines.Count != 0)
			{
				return text + StringTable.GetString190() + string.Join(StringTable.GetString191(), lines);
			}
			return text;
		}

		/// <summary>What stays inside the model after the fix.</summary>
		public static string DescribeUnjoinDetails(UnjoinResult report)
		{
			if (report == null)
			{
				return string.Empty;
			}

			// The detached count is always the first line; the related count follows only when
			// positive.
			List<string> line = new List<string> { StringTable.GetString214() + report.Done.ToString() + StringTable.GetString56() };
			if (report.Related > 0)
			{
				line.Add(StringTable.GetString215() + report.Related.ToString() + StringTable.GetString56());
			}
			line.AddRange(IdLines(report));
			return string.Join(StringTable.GetString191(), line);
		}

		public static string DescribeUnjoinDone(UnjoinResult report)
		{
			if (report == null)
			{
				return string.Empty;
			}

			List<string> line = new List<string> { StringTable.GetString216() + report.Done.ToString() + StringTable.GetString56() };
			line.AddRange(IdLines(report));
			return string.Join(StringTable.GetString191(), line);
		}

		public static string DescribeDoneCount(UnjoinResult report)
		{
			// Shares its prefix with DescribeDeleted in the duplicates summary; a null report
			// counts as 0.
			return StringTable.GetString188() + (report != null ? report.Done : 0).ToString();
		}

		public static string DescribeDoneLine(UnjoinResult report)
		{
			return StringTable.GetString216() + (report != null ? report.Done : 0).ToString();
		}

		public static string DescribeNamedCount(string name, int count)
		{
			return StringTable.GetString217() + name + StringTable.GetString218() + count.ToString();
		}

		/// <summary>The skipped ids with their reasons, then the failures.</summary>
		private static List<string> IdLines(UnjoinResult report)
		{
			List<string> line = new List<string>();
			if (report == null)
			{
				return line;
			}
			if (report.Skipped.Count > 0)
			{
				line.Add(StringTable.GetString219() + report.Skipped.Count.ToString() + StringTable.GetString56());
				// Skipped elements are capped at eight listed ids, written with the invariant
				// culture, followed by a remainder count. Example: 11 skipped give eight lines and
				// 3. The busy list of the duplicates summary stops at five.
				foreach (KeyValuePair<long, string> entry in report.Skipped.Take(8))
				{
					line.Add(StringTable.GetString201() + entry.Key.ToString(CultureInfo.InvariantCulture) + StringTable.GetString136() + entry.Value);
				}
				if (report.Skipped.Count > 8)
				{
					line.Add(StringTable.GetString142() + (report.Skipped.Count - 8).ToString());
				}
			}
			if (report.Failures.Count > 0)
			{
				line.Add(StringTable.GetString202() + report.Failures.Count.ToString() + StringTable.GetString56());
				// Failures are capped at ten, as in DescribeRun.
				line.AddRange(report.Failures.Take(10));
				if (report.Failures.Count > 10)
				{
					line.Add(StringTable.GetString19() + (report.Failures.Count - 10).ToString());
				}
			}
			return line;
		}
	}
}
