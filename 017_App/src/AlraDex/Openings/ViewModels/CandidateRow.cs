using System;
using System.ComponentModel;
using System.Threading;
using AlraDex.Openings.Models;

namespace AlraDex.Openings.ViewModels
{
    // One candidate as the list shows it. Checking belongs to the row,
    // not to the analysis, so it survives REFRESH for candidates that
    // are still there. Changes come as events rather than being polled.
    public class CandidateRow : INotifyPropertyChanged
    {
        // Serial numbers are taken once when the row is born and then
        // never change.
        private static long _serials;

        private bool _isChecked;

        public override string ToString()
        {
            // A null Display shows as an empty title.
            return Title ?? string.Empty;
        }

        /// <summary>
        /// Interlocked keeps serials unique even if rows are built on several threads. The first
        /// row gets 1.
        /// </summary>
        public long Serial { get; } = Interlocked.Increment(ref _serials);

        public CandidateRow(OpeningCandidate candidate)
        {
            Candidate = candidate;
            // Toggled has no subscribers yet, so the default check raises no toggle.
            IsChecked = DefaultCheck(candidate);
            Detail = DetailOf();
        }

        public OpeningCandidate Candidate { get; private set; }

        public string Title => Candidate.Display;

        public string Detail { get; private set; }

        // A changed model is not the same model as when the analysis
        // ran, and the detail no longer matches the opening list.
        public bool Changed { get; private set; }

        // A candidate that already has a task stays unchecked, because
        // walking the list again only affects the new ones. A candidate
        // whose task has become stale is checked: it has to be redone.
        public static bool DefaultCheck(OpeningCandidate candidate)
        {
            return !candidate.HasTask || candidate.Stale;
        }

        public void Update(OpeningCandidate candidate)
        {
            // The state key has to be taken before the candidate is replaced.
            var before = StateKeyOf(Candidate);
            Candidate = candidate;
            // Changed is cleared before Refresh so the new detail drops the changed-model note and
            // StateKey falls back to the candidate's state.
            Changed = false;
            Refresh();
            // A candidate whose state changed gets its default check again.
            if (StateKeyOf(candidate) != before) IsChecked = DefaultCheck(candidate);
        }

        public void MarkChanged()
        {
            // Marking twice would only repeat the same notifications.
            if (Changed) return;
            Changed = true;
            Refresh();
        }

        public void Refresh()
        {
            Detail = DetailOf();
            // Title depends on Candidate, which Update may have replaced, so it is announced
            // together with the derived texts.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Title)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Detail)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StateText)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StateKey)));
        }

        private string DetailOf()
        {
            // Depth is in Revit internal units (feet) and is shown as whole millimetres. For
            // example, 0.5 ft becomes 152.4 and then 152 мм.
            var depth = Math.Round(
                Autodesk.Revit.DB.UnitUtils.ConvertFromInternalUnits(
                    Candidate.Depth, Autodesk.Revit.DB.UnitTypeId.Millimeters))
                + " мм";
            return Candidate.SizeText
                + " · глубина " + depth + " · "
                + StateText
                + (Changed ? " · изменилось в модели, найдите пересечения заново" : string.Empty);
        }

        public string StateText
        {
            get
            {
                if (Candidate.Stale) return "задание устарело";
                return Candidate.HasTask ? "задание уже есть" : "задания нет";
            }
        }

        /// <summary>
        /// Changed outranks the candidate's own state until the next Update.
        /// </summary>
        public string StateKey => Changed ? "Changed" : StateKeyOf(Candidate);

        private static string StateKeyOf(OpeningCandidate candidate)
        {
            if (candidate.Stale) return "Stale";
            return candidate.HasTask ? "Has" : "None";
        }

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                // Setting the same value raises neither event, so Toggled fires only on a real
                // flip.
                if (_isChecked == value) return;
                _isChecked = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));

                // This is raised after PropertyChanged, so listeners already see the new value.
                Toggled?.Invoke();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public event Action Toggled;
    }
}
