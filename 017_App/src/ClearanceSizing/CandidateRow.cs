/*
 * Wraps one duct record as a bindable list row: it derives a check state and a detail line from
 * the record and raises change notifications when either changes. The row starts checked when the
 * record has no task or is stale. SetCandidate replaces the record, clears the changed flag and
 * re-derives the check state only if the record's state key differs from the old one. MarkChanged
 * adds a changed marker to the detail text once. Changing IsChecked raises PropertyChanged and
 * then the parameterless Toggled event.
 */
using System;
using System.ComponentModel;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;
using Resources;

namespace ClearanceSizing {
    public class CandidateRow : INotifyPropertyChanged {
        static long _serials;
        /// <summary>
        /// The shared static counter is advanced with Interlocked.Increment, so instances get
        /// distinct, increasing serials even when built on several threads; the first is 1.
        /// </summary>
        public long Serial { get; } = System.Threading.Interlocked.Increment(ref _serials);

        bool _isChecked;

        public override string ToString() { return Title ?? string.Empty; }

        public CandidateRow(DuctRecord t) {
            Candidate = t;
            // IsChecked goes through its setter, but no handler can be attached yet, so nobody is
            // notified; Detail is built after Candidate because BuildDetail reads it.
            IsChecked = ShouldBeChecked(t);
            Detail = BuildDetail();
        }

        public DuctRecord Candidate { get; private set; }

        public string Title { get { return Candidate.Display; } }

        public string Detail { get; private set; }

        public bool Changed { get; private set; }

        /// <summary>
        /// For example, HasTask true and Stale false gives false; a stale record is checked whether
        /// or not it has a task.
        /// </summary>
        public static bool ShouldBeChecked(DuctRecord t) { return !t.HasTask || t.Stale; }

        public void SetCandidate(DuctRecord t) {
            // The old record's key is captured before replacement, so an IsChecked value set from
            // outside survives refreshes that keep the same state.
            string u = StateKeyOf(Candidate);
            Candidate = t;
            // Changed is cleared before NotifyAllChanged so the rebuilt Detail drops the changed
            // suffix.
            Changed = false;
            NotifyAllChanged();
            if (StateKeyOf(t) != u)
                IsChecked = ShouldBeChecked(t);
        }

        public void MarkChanged() {
            // Repeated calls do nothing; only the first rebuilds Detail and notifies.
            if (Changed)
                return;
            Changed = true;
            NotifyAllChanged();
        }

        public void NotifyAllChanged() {
            // Detail is rebuilt before the four notifications, so listeners reading it in their
            // handlers see the new text.
            Detail = BuildDetail();
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.GetString71()));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.GetString72()));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.GetString73()));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.GetString74()));
        }

        string BuildDetail() {
            return Candidate.SizeText
                + StringTable.GetString75() + ThicknessText(Candidate) + StringTable.GetString76()
                + StateText + (Changed ? StringTable.GetString77() : string.Empty);
        }

        /// <summary>
        /// Thickness is converted from Revit internal units to millimetres and rounded to a whole
        /// number with Math.Round's default midpoint-to-even rule, so 2.5 becomes 2.
        /// </summary>
        static string ThicknessText(DuctRecord t) { return Math.Round(UnitUtils.ConvertFromInternalUnits(t.Thickness, UnitTypeId.Millimeters)).ToString() + StringTable.GetString60(); }

        public string StateText {
            get {
                // Stale takes precedence over the task check, matching StateKeyOf.
                if (Candidate.Stale)
                    return StringTable.GetString80();
                if (!Candidate.HasTask)
                    return StringTable.GetString78();
                return StringTable.GetString79();
            }
        }

        /// <summary>
        /// While Changed is set, a separate key replaces the record-derived one.
        /// </summary>
        public string StateKey { get { return Changed ? StringTable.GetString81() : StateKeyOf(Candidate); } }

        static string StateKeyOf(DuctRecord t) {
            if (t.Stale)
                return StringTable.GetString84();
            if (!t.HasTask)
                return StringTable.GetString82();
            return StringTable.GetString83();
        }

        public bool IsChecked {
            get { return _isChecked; }
            set {
                // Assigning the current value returns here, so neither PropertyChanged nor Toggled
                // fires.
                if (_isChecked == value)
                    return;
                _isChecked = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.GetString85()));
                Toggled?.Invoke();
            }
        }

        public event Action Toggled;

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
