/*
 * Holds one opening type row: a FamilySymbol and the text shown for it. Id is fixed from the first
 * symbol, while Refresh swaps the symbol and text in place, so bound lists keep the same row
 * object.
 */
using System.ComponentModel;
using Autodesk.Revit.DB;

namespace AlraDex.Openings.ViewModels
{
    /// <summary>
    /// Строка типа проёма в списке: тип семейства и подпись к нему.
    /// Подпись и тип обновляются без пересоздания строки.
    /// </summary>
    public class SymbolOption : INotifyPropertyChanged
    {
        private string _display;

        public SymbolOption(FamilySymbol symbol, string display)
        {
            Value = symbol;
            Id = symbol.Id;
            _display = display;
        }

        public FamilySymbol Value { get; private set; }
        public ElementId Id { get; private set; }

        public void Refresh(FamilySymbol symbol, string display)
        {
            // A null symbol keeps the current Value, but Display is still updated.
            if (symbol != null) Value = symbol;
            Display = display;
        }

        public string Display
        {
            get { return _display; }
            set { if (_display != value) { _display = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Display")); } }
        }

        /// <summary>
        /// Returns Display, so a list without a template shows the caption.
        /// </summary>
        public override string ToString() { return Display; }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
