/*
 * Holds a Revit family symbol with its display text and round flag for a bindable list. Update
 * replaces the symbol only when given one, while Id stays at the value captured on construction;
 * only a Display change raises PropertyChanged.
 */
using System.ComponentModel;
using Autodesk.Revit.DB;
using Resources;

namespace ClearanceSizing {
    public class FamilySymbolItem : INotifyPropertyChanged {
        string _display;

        public FamilySymbolItem(FamilySymbol t, string u, bool v) {
            Value = t;
            // Id is never reassigned, so it keeps the first symbol's id even after Update swaps
            // Value.
            Id = t.Id;
            _display = u;
            Round = v;
        }

        public bool Round { get; private set; }
        public FamilySymbol Value { get; private set; }
        public ElementId Id { get; }

        public void Update(FamilySymbol t, string u, bool v) {
            // A null symbol leaves the previous Value; Round is replaced without any notification.
            if (t != null)
                Value = t;
            Round = v;
            Display = u;
        }

        public string Display {
            get { return _display; }
            set {
                // Equal text returns early without raising PropertyChanged.
                if (_display == value)
                    return;
                _display = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.GetString70()));
            }
        }

        public override string ToString() { return Display; }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
