/*
 * Turns the outcome of the duplicates fix into user-facing text. RunSummary collects counters plus
 * lists of busy elements and failure messages. SummaryMessages builds strings from StringTable
 * pieces: DescribeRun gives the deleted count first, then only the counters and lists that are
 * non-empty. DescribeDetails is cut from DescribeRun's text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Localization;

namespace Annotations
{
	/// <summary>
	/// What the duplicates fix did: how many copies it removed, which it left alone and what failed.
	/// </summary>
	public sealed class RunSummary
	{
		public int Deleted;
		public int Related;
		public int Spared;
		public int Grouped;
		public int Moved;
		public int Manual;

		public List<KeyValuePair<long, string>> Busy = new List<KeyValuePair<long, string>>();
		public List<string> Failures = new List<string>();

		/// <summary>
		/// True when nothing other than deletions happened; Deleted is not part of the test, so a
		/// run that removed nothing and met no obstacle is also plain.
		/// </summary>
		public bool Plain
		{
			get
			{
				return Related == 0 && Spared == 0 && Grouped == 0 && Moved == 0 && Manual == 0 &&
					Busy.Count == 0 && Failures.Count == 0;
			}
		}
	}

	public static class SummaryMessages
	{
		public static string DescribeRemoval(int count, string name, RemovalPlan plan)
		{
			// An empty or null name is replaced by a fixed fallback text.
			string text = StringTable.GetString178() + count.ToString() + StringTable.GetString179() + (string.IsNullOrEmpty(name) ? StringTable.GetString147() : name);
			if (plan == null)
			{
				return text;
			}
			// BuildPlan returns before filling Spared when it sets a manual reason, so that reason
			// ends the text.
			if (plan.ManualReason != null)
			{
				return text + StringTable.GetString180() + plan.ManualReason;
			}

			// Spared entries are split by reason: those with HoldsOthers count as held, every
			// other reason as grouped. Example: three spared entries, one of them HoldsOthers,
			// give held 1 and grouped 2.
			int held = plan.Spared.Count(entry => entry.Value == RemovalPlanner.HoldsOthers);
			int grouped = plan.Spared.Count - held;
			if (held > 0)
			{
				text = text + StringTable.GetString181() + held.ToString() + StringTable.GetString182();
			}
			if (grouped > 0)
			{
				text = text + StringTable.GetString181() + grouped.ToString() + StringTable.GetString183();
			}
			return text;
		}

		public static string DescribeCounts(int pairs, int manual)
		{
			string text = StringTable.GetString184() + pairs.ToString() + StringTable.GetString185();
			if (manual > 0)
			{
				text = text + StringTable.GetString186() + manual.ToString() + StringTable.GetString56();
			}
			return text + StringTable.GetString187();
		}

		public static string DescribeDeleted(RunSummary report)
		{
			return StringTable.GetString188() + (report != null ? report.Deleted : 0).ToString();
		}

		public static string DescribeDetails(RunSummary report)
		{
			string text = StringTable.GetString189();
			// DescribeRun's text is cut at '\n' and its first piece dropped. For a null report
			// DescribeRun returns an empty string whose single piece is dropped, leaving only the
			// header.
			List<string> lines = DescribeRun(report).Split('\n').Skip(1).ToList();
			if (lines.Count != 0)
			{
				return text + StringTable.GetString190() + string.Join(StringTable.GetString191(), lines);
			}
			return text;
		}

		public static string DescribeRun(RunSummary report)
		{
			if (report == null)
			{
				return string.Empty;
			}

			List<string> line = new List<string> { StringTable.GetString192() + report.Deleted.ToString() + StringTable.GetString56() };
			if (report.Related > 0)
			{
				line.Add(StringTable.GetString193() + report.Related.ToString() + StringTable.GetString56());
			}
			if (report.Spared > 0)
			{
				line.Add(StringTable.GetString194() + report.Spared.ToString() + StringTable.GetString195());
			}
			if (report.Grouped > 0)
			{
				line.Add(StringTable.GetString196() + report.Grouped.ToString() + StringTable.GetString197());
			}
			if (report.Moved > 0)
			{
				line.Add(StringTable.GetString198() + report.Moved.ToString() + StringTable.GetString56());
			}
			if (report.Manual > 0)
			{
				line.Add(StringTable.GetString199() + report.Manual.ToString() + StringTable.GetString56());
			}
			if (report.Busy.Count > 0)
			{
				line.Add(StringTable.GetString200() + report.Busy.Count.ToString() + StringTable.GetString56());
				// At most five busy entries are listed by id, written with the invariant culture;
				// the rest appear as one count. Example: 8 busy entries give five lines and a
				// remainder of 3.
				foreach (KeyValuePair<long, string> entry in report.Busy.Take(5))
				{
					line.Add(StringTable.GetString201() + entry.Key.ToString(CultureInfo.InvariantCulture) + StringTable.GetString136() + entry.Value);
				}
				if (report.Busy.Count > 5)
				{
					line.Add(StringTable.GetString142() + (report.Busy.Count - 5).ToString());
				}
			}
			if (report.Failures.Count > 0)
			{
				line.Add(StringTable.GetString202() + report.Failures.Count.ToString() + StringTable.GetString56());
				// Failures are capped at ten lines the same way.
				line.AddRange(report.Failures.Take(10));
				if (report.Failures.Count > 10)
				{
					line.Add(StringTable.GetString19() + (report.Failures.Count - 10).ToString());
				}
			}
			return string.Join(StringTable.GetString191(), line);
		}

		public static string JoinNames(IList<string> names)
		{
			if (names == null || names.Count == 0)
			{
				return string.Empty;
			}

			// Up to three names are wrapped and joined; a longer list adds how many were left out,
			// so five names show three plus 2.
			string listed = string.Join(StringTable.GetString143(), names.Take(3).Select(name => StringTable.GetString229() + name + StringTable.GetString230()));
			if (names.Count > 3)
			{
				listed = listed + StringTable.GetString144() + (names.Count - 3).ToString();
			}
			// Exactly one name gets its own lead-in text; an empty list already returned above.
			if (names.Count != 1)
			{
				return StringTable.GetString203() + listed + StringTable.GetString56();
			}
			return StringTable.GetString204() + listed + StringTable.GetString56();
		}
	}
}
