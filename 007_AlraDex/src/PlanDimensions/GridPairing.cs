/*
 * Matches created dimension candidates to existing ones, first by the same reference pair key and
 * then by position and value within a tolerance. Each existing candidate is claimed at most once.
 * GetUnmatched lists the labelled existing candidates that nothing claimed, and FormatCandidates
 * turns such a list into text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PlanDimensions
{
	public static class GridPairing
	{
		/// <summary>
		/// Nulls become empty strings, and the two keys are put in ordinal order so (A,B) and (B,A)
		/// give the same key.
		/// </summary>
		public static string MakePairKey(string first, string second)
		{
			first = first ?? string.Empty;
			second = second ?? string.Empty;
			if (string.CompareOrdinal(first, second) > 0)
			{
				return second + MessageText.ct() + first;
			}
			return first + MessageText.ct() + second;
		}

		/// <summary>
		/// Entry i holds the index of the existing candidate matched to created[i], or -1. Every
		/// pair match is done before any tolerance match, so a close match cannot take a candidate
		/// that another created item would match exactly. Example: created [P, Q] and existing [Q,
		/// P] give [1, 0].
		/// </summary>
		public static int[] MatchCandidates(IList<DimensionCandidate> existing, IList<DimensionCandidate> created, double tolerance)
		{
			int[] array = Enumerable.Repeat(-1, (created != null) ? created.Count : 0).ToArray();
			if (existing == null || created == null)
			{
				return array;
			}
			bool[] used = new bool[existing.Count];
			for (int i = 0; i < created.Count; i++)
			{
				string pair = created[i].Pair;
				for (int j = 0; j < existing.Count; j++)
				{
					if (!used[j] && !(existing[j].Pair != pair))
					{
						used[j] = true;
						array[i] = j;
						break;
					}
				}
			}
			for (int k = 0; k < created.Count; k++)
			{
				if (array[k] >= 0)
				{
					continue;
				}
				for (int l = 0; l < existing.Count; l++)
				{
					if (!used[l] && IsCloseMatch(existing[l], created[k], tolerance))
					{
						used[l] = true;
						array[k] = l;
						break;
					}
				}
			}
			return array;
		}

		public static List<DimensionCandidate> GetUnmatched(IList<DimensionCandidate> existing, int[] matches)
		{
			// Negative entries mean no match, so they are left out of the claimed set.
			HashSet<int> hashSet = new HashSet<int>((matches ?? new int[0]).Where((int i) => i >= 0));
			List<DimensionCandidate> list = new List<DimensionCandidate>();
			if (existing == null)
			{
				return list;
			}
			for (int j = 0; j < existing.Count; j++)
			{
				if (!hashSet.Contains(j) && existing[j].Label != null && !existing[j].Label.IsEmpty)
				{
					list.Add(existing[j]);
				}
			}
			return list;
		}

		public static string FormatCandidates(IList<DimensionCandidate> candidates)
		{
			if (candidates == null || candidates.Count == 0)
			{
				return null;
			}
			// Uses the MessageText.ce text when Owner is null, and adds the number only when it is
			// positive.
			IEnumerable<string> values = from o in candidates
				select (o.Owner ?? MessageText.ce()) + ((o.Number > 0) ? (MessageText.ED() + o.Number.ToString() + MessageText.aE()) : string.Empty);
			return MessageText.cU() + string.Join(MessageText.BD(), values) + MessageText.ai();
		}

		/// <summary>
		/// Any NaN position or value never matches. Value starts as NaN, so a candidate without a
		/// set value can match only by pair.
		/// </summary>
		private static bool IsCloseMatch(DimensionCandidate first, DimensionCandidate second, double tolerance)
		{
			if (double.IsNaN(first.At) || double.IsNaN(second.At) || double.IsNaN(first.Value) || double.IsNaN(second.Value))
			{
				return false;
			}
			if (Math.Abs(first.At - second.At) > tolerance)
			{
				return false;
			}
			return Math.Abs(first.Value - second.Value) <= tolerance;
		}
	}
}
