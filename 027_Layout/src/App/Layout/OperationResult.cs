/*
 * Accumulates the counts from one split, rotate or align run and renders them as a single summary
 * line. Skips are tallied per reason in a sorted map, so the summary lists reasons in key order.
 * Failure detail is capped at the first ten lines, while busy lines are kept in full.
 */
using System.Collections.Generic;
using System.Linq;
using App.Strings;

namespace App.Layout
{
    public class OperationResult
    {
        public const string BusyReason = "заняты в общей модели";

        private readonly List<string> _busy = new List<string>();

        public int Done
        {
            get;
            set;
        }

        public int Cuts
        {
            get;
            set;
        }

        public int Partial
        {
            get;
            set;
        }

        public int Unjoined
        {
            get;
            set;
        }

        public int Skipped
        {
            get;
            private set;
        }

        public SortedDictionary<string, int> SkipReasons
        {
            get;
        } = new SortedDictionary<string, int>();

        public List<string> Failures
        {
            get;
        } = new List<string>();

        public IReadOnlyList<string> BusyLines => _busy;

        public void CountSkip(string reason)
        {
            Skipped++;
            int count;
            // TryGetValue leaves count at 0 for a new reason, so the first skip stores 1 without a
            // separate insert branch.
            SkipReasons.TryGetValue(reason, out count);
            SkipReasons[reason] = count + 1;
        }

        public void RecordSkip(string line)
        {
            CountSkip(StringTable.GetString104());
            AddFailure(line);
        }

        public void RecordBusy(string line)
        {
            CountSkip(StringTable.GetString105());
            // Unlike Failures, the busy list has no cap.
            _busy.Add(line);
            AddFailure(line);
        }

        public void AddFailure(string line)
        {
            // Lines after the tenth are dropped; skips recorded through RecordSkip or RecordBusy
            // still count in Skipped.
            if (Failures.Count < 10)
            {
                Failures.Add(line);
            }
        }

        public string Summary
        {
            get
            {
                // The cut count appears only when nonzero, and each later clause is appended only
                // when its counter is positive. For example, Done 4 with Skipped 2 under one
                // reason gives the base text plus one skip clause listing that reason with 2.
                string text = Cuts > 0
                    ? StringTable.GetString107() + Done + StringTable.GetString108() + Cuts
                    : StringTable.GetString106() + Done;

                if (Partial > 0)
                {
                    text += StringTable.GetString109() + Partial;
                }

                if (Unjoined > 0)
                {
                    text += StringTable.GetString110() + Unjoined;
                }

                if (Skipped > 0)
                {
                    text += StringTable.GetString111()
                        + Skipped
                        + StringTable.GetString112()
                        + string.Join(StringTable.GetString113(), SkipReasons.Select(FormatReason))
                        + StringTable.GetString114();
                }

                return text;
            }
        }

        private static string FormatReason(KeyValuePair<string, int> reason)
        {
            return reason.Key + StringTable.GetString140() + reason.Value;
        }
    }
}
