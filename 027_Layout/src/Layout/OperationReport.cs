/*
 * Tallies the outcome of one batch edit: done, cut, partial, unjoined, already and skipped counts,
 * skip reasons with their counts, and up to ten failure lines. LayoutViewModel gets it from
 * MepCurveUtils, adds its own skips, then shows Summary and the failures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Strings;
using Autodesk.Revit.DB.Plumbing;

namespace Layout {
    public class OperationReport {
        public const string BusyReason = "заняты в общей модели";

        public int Done { get; set; }
        public int Cuts { get; set; }
        public int Partial { get; set; }
        public int Unjoined { get; set; }
        public int Skipped { get; private set; }

        public int Already { get; set; }

        public void RecordSkip(string reason) {
            Skipped++;
            int count;
            // A reason not yet seen leaves count at 0, so its entry starts at 1.
            SkipReasons.TryGetValue(reason, out count);
            SkipReasons[reason] = count + 1;
        }

        public void RecordSkipWithFailure(string line) {
            RecordSkip(StringTable.GetString110());
            AddFailure(line);
        }

        public void RecordBusyFailure(string line) {
            RecordSkip(StringTable.GetString111());
            // Busy lines are all kept, while Failures stops at ten.
            _busy.Add(line);
            AddFailure(line);
        }

        public IReadOnlyList<string> BusyLines { get { return _busy; } }

        public void AddFailure(string line) {
            if (Failures.Count < 10)
                Failures.Add(line);
        }

        public string Summary {
            get {
                // With cuts the text opens with the done and cut counts, otherwise with done
                // alone; each nonzero part follows, and skip reasons appear in the dictionary's
                // sorted key order, so Done 3, Cuts 5, Skipped 2 gives the cut opening plus one
                // skip part listing every reason and its count.
                string s = Cuts > 0 ? StringTable.GetString113() + Done + StringTable.GetString114() + Cuts
                                    : StringTable.GetString112() + Done;
                if (Partial > 0) s += StringTable.GetString115() + Partial;
                if (Unjoined > 0) s += StringTable.GetString116() + Unjoined;
                if (Already > 0) s += StringTable.GetString117() + Already;
                if (Skipped > 0) s += StringTable.GetString118() + Skipped + StringTable.GetString119() + string.Join(StringTable.GetString120(), SkipReasons.Select(r => r.Key + StringTable.GetString149() + r.Value)) + StringTable.GetString121();
                return s;
            }
        }

        public SortedDictionary<string, int> SkipReasons { get; } = new SortedDictionary<string, int>();
        public List<string> Failures { get; } = new List<string>();
        private readonly List<string> _busy = new List<string>();
    }
}
