/*
 * Carries the outcome of an apartment assembly: the counters that describe it, and a list of
 * problem rows the user can tick in a bound list. Report turns the counters into one summary
 * sentence. It mixes counters declared here with Apartments, Rooms, Skipped and MissingParameters,
 * which come from the OperationResult base.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using AlraDex.Apartments.Models;

namespace AlraDex.Apartments.Services
{
    /// <summary>
    /// Row of the report. The identifier is kept to select the element, the
    /// reason shows why the element is on the list.
    /// </summary>
    public class AssemblyProblem : System.ComponentModel.INotifyPropertyChanged
    {
        public ElementId Id { get; set; }
        public ElementId RoomId { get; set; }
        public AssemblyIssue Issue { get; set; }
        public string Name { get; set; }
        public string Reason { get; set; }
        public bool CanAdd { get; set; }

        private bool _isChecked;
        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                // Returning early on an equal value keeps a bound checkbox from raising
                // PropertyChanged when nothing changed.
                if (_isChecked == value) return;
                _isChecked = value;
                OnChanged("IsChecked");
            }
        }

        /// <summary>
        /// Display and Detail only mirror Name and Reason and raise no notification, so a change to
        /// Name or Reason after binding is not shown.
        /// </summary>
        public string Display { get { return Name; } }
        public string Detail { get { return Reason; } }
        public override string ToString() { return Display; }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        private void OnChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            // Copying the handler to a local first keeps it from becoming null between the check
            // and the call if a listener unsubscribes meanwhile.
            var handler = PropertyChanged;
            if (handler != null) handler(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }
    }

    /// <summary>
    /// Outcome of the assembly with its counters and the list of problems.
    /// </summary>
    public class AssemblyResult : OperationResult
    {
        public int Kept { get; set; }
        public int Reassigned { get; set; }
        public int Separated { get; set; }
        public int Cleaned { get; set; }
        public int Unassigned { get; set; }
        public int TypicalApartments { get; set; }
        public bool NoRooms { get; set; }
        public bool NoCandidates { get; set; }
        public bool AllLocked { get; set; }
        public List<AssemblyProblem> Problems { get; } = new List<AssemblyProblem>();
        public bool Written { get; set; }

        public string Report()
        {
            // The apartment and room totals always open the sentence, whatever the other counters
            // hold.
            string text = "Собрано квартир: " + Apartments + ", помещений " + Rooms;
            if (TypicalApartments > 0) text += ", по типовым этажам " + TypicalApartments;
            var parts = new List<string>();
            if (Separated > 0) parts.Add("Разведено квартир с одинаковым ID: " + Separated);
            if (Unassigned > 0) parts.Add("Снят ID у помещений без дверей и разделителей: " + Unassigned);
            if (Cleaned > 0) parts.Add("Очищено помещений: " + Cleaned);
            if (Skipped > 0) parts.Add("Пропущено помещений заблокированных квартир: " + Skipped);
            if (Problems.Count > 0) parts.Add("Замечаний: " + Problems.Count);
            // At most the first four missing parameter names are listed.
            if (MissingParameters.Count > 0) parts.Add("Нет параметров: " + string.Join(", ", MissingParameters.Take(4)));
            // Each clause is added only for a nonzero counter. For example, with only Separated at
            // 2, the result is the opening text, then ". " and that one clause, then ".". With no
            // clauses, just "." is appended.
            return text + (parts.Count > 0 ? ". " + string.Join(". ", parts) : string.Empty) + ".";
        }
    }
}
