/*
 * Grants per-key claims on sets of levels. A selector keeps, for each trimmed key, the union of
 * levels accepted so far, and judges each new candidate against that record. MarkKept feeds
 * candidates in a fixed order so that earlier ones claim levels first. TryKeep can open a key,
 * while TryExtend can only grow a key that is already open. Both consult the limit function and
 * ApartmentCalculation.Geometry.A before growing a set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ApartmentCalc
{
    public sealed class Candidate
    {
        public Candidate(string key, long order, IEnumerable<long> levels, bool outside)
        {
            // A null key becomes empty, and TryKeep and TryExtend always reject an empty key.
            Key = (key ?? string.Empty).Trim();
            Order = order;
            Levels = new System.Collections.Generic.HashSet<long>(levels ?? Enumerable.Empty<long>());
            Outside = outside;
        }

        public string Key { get; }

        public long Order { get; }

        public System.Collections.Generic.HashSet<long> Levels { get; }

        public bool Outside { get; }

        public bool Kept { get; set; }
    }

    public sealed class CandidateSelector
    {
        readonly System.Func<string, int> _limit;
        /// <summary>
        /// Maps each key to the levels claimed under it; this state persists across calls, so each
        /// result depends on what earlier calls accepted.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.HashSet<long>> _slots
            = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.HashSet<long>>(System.StringComparer.CurrentCulture);

        /// <summary>
        /// Without a limit function, every key gets a limit of 1.
        /// </summary>
        public CandidateSelector(System.Func<string, int> limit) { _limit = limit ?? (key => 1); }

        public void MarkKept(System.Collections.Generic.IEnumerable<Candidate> candidates)
        {
            // Lower Order goes first; on equal Order, candidates with Outside false are tried
            // before Outside ones.
            foreach (Candidate candidate in candidates.OrderBy(item => item.Order).ThenBy(item => item.Outside ? 1 : 0))
            {
                candidate.Kept = TryKeep(candidate);
            }
        }

        public bool TryKeep(Candidate candidate)
        {
            if (candidate == null || candidate.Key.Length == 0) { return false; }
            // The first candidate for a key is always accepted and its levels are copied, so later
            // changes to the candidate's set leave the record untouched.
            if (!_slots.TryGetValue(candidate.Key, out System.Collections.Generic.HashSet<long> levels))
            {
                _slots[candidate.Key] = new System.Collections.Generic.HashSet<long>(candidate.Levels);
                return true;
            }

            // Any shared level rejects the whole candidate, so no levels are merged partially.
            if (levels.Overlaps(candidate.Levels)) { return false; }

            // Passes the count after the union and the larger of the key's limit and the current
            // count; e.g. claimed {1,2}, candidate {3}, limit 1 gives A(3, 2).
            if (!ApartmentCalculation.Geometry.A(levels.Count + candidate.Levels.Count(level => !levels.Contains(level)), Math.Max(_limit(candidate.Key), levels.Count))) { return false; }

            levels.UnionWith(candidate.Levels);
            return true;
        }

        public bool TryExtend(Candidate candidate)
        {
            if (candidate == null || candidate.Key.Length == 0) { return false; }
            // Unlike TryKeep, a key that was never opened is refused rather than created.
            if (!_slots.TryGetValue(candidate.Key, out System.Collections.Generic.HashSet<long> levels))
            {
                return false;
            }

            int added = candidate.Levels.Count(level => !levels.Contains(level));
            // Levels already claimed are allowed here; a candidate that adds nothing succeeds
            // without consulting the limit.
            if (added == 0) { return true; }
            if (!ApartmentCalculation.Geometry.A(levels.Count + added, Math.Max(_limit(candidate.Key), levels.Count))) { return false; }

            levels.UnionWith(candidate.Levels);
            return true;
        }

        public static int ClampCount(int index, int count, bool top)
        {
            // Returns 0 or the index unchanged. With top, it returns 0 only when index equals
            // count (index 3, count 3 gives 0; index 2 gives 2). Otherwise index must exceed both
            // 1 and count (index 4, count 3 gives 4; index 2 gives 0).
            if (index < 1) { return 0; }

            if (top)
            {
                if (index == count) { return 0; }
            }
            else
            {
                if (index <= 1 || index <= count) { return 0; }
            }

            return index;
        }
    }
}
