/*
 * Builds count labels from MessageText pieces. FormatLabel returns the caller's single text when
 * only plain items exist. Otherwise it joins a count part and an openings part; the other count
 * only decides this case and adds no part of its own, and all zeros give an empty string.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PlanDimensions
{
	public static class LabelFormatter
	{
		public const string TypeList = "тип размера";

		public static string FormatLabel(string name, int count, int openings, int other, string single)
		{
			if (count > 0 && other == 0 && openings == 0)
			{
				return single;
			}
			List<string> list = new List<string>();
			if (count > 0)
			{
				list.Add(FormatCount(name, count));
			}
			if (openings > 0)
			{
				list.Add(name + MessageText.cs() + openings.ToString() + MessageText.ai());
			}
			return string.Join(MessageText.aa(), list);
		}

		public static string FormatCount(string name, int count)
		{
			return name + MessageText.cT() + count.ToString() + MessageText.ai();
		}

		/// <summary>
		/// The cache's formatter ignores the key name it is given and always labels with what.
		/// </summary>
		public static KeyedLabelCache<long> CreateKeyedCache(string what)
		{
			Func<string, int, string> fn = (string n, int c) => FormatCount(what, c);
			return new KeyedLabelCache<long>(fn, TextJoiner.A, null);
		}

		public static string JoinParts(params string[] parts)
		{
			return TextJoiner.A(parts);
		}
	}
}
