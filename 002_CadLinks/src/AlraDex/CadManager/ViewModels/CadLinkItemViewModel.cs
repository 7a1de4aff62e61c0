/*
 * Wraps one CadLinkInfo as a list row, with read-only properties computed from it and a checkbox
 * state of its own. Update swaps in new info, raises PropertyChanged for every computed property,
 * and reports whether the filter key changed. The filter key combines the in-model flag, the
 * linked flag and the search text. IsChecked is kept apart from Info, so a row stays checked
 * across updates.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using AlraDex.CadManager.Models;

namespace AlraDex.CadManager.ViewModels
{
    public class CadLinkItemViewModel : INotifyPropertyChanged
    {
        private CadLinkInfo _info;
        private bool _isChecked;

        public override string ToString() { return Name ?? string.Empty; }

        public CadLinkInfo Info { get { return _info; } }

        public CadLinkItemViewModel(CadLinkInfo info) { _info = info; }

        /// <summary>
        /// Обновить данные. Возвращает true, если изменились поля,
        /// влияющие на фильтрацию.
        /// </summary>
        public bool Update(CadLinkInfo info)
        {
            if (info == null) return false;
            // The key is taken before _info is replaced, so the comparison is old against new. If
            // only ExternalPath changes, both keys are equal and Update returns false.
            string oldKey = Filtered();
            _info = info;
            // These properties have no backing fields and read through Info, so each must be
            // announced by name. IsChecked is left out because Update does not touch it.
            foreach (string name in new string[] { "Info", "Name", "OwnerViewLabel", "IsLinked", "CanReload", "CanOpenFolder", "ExternalPath", "KindLabel", "IsInModel", "SearchBlob" })
                OnChanged(name);
            return oldKey != Filtered();
        }

        private string Filtered()
        {
            return IsInModel + "|" + IsLinked + "|" + SearchBlob;
        }

        // ----- Поля только для чтения (UI-обёртка над Info) -----
        public string Name => Info.Name;
        public string OwnerViewLabel => Info.OwnerViewLabel;
        public bool IsLinked => Info.IsLinked;
        public bool CanReload => Info.CanReload;
        public bool CanOpenFolder => Info.CanOpenFolder;
        public string ExternalPath => Info.ExternalPath;

        public string KindLabel => Info.IsLinked ? "Связь" : "Импорт";
        /// <summary>
        /// A null or empty owner-view id both count as in the model, not in a view.
        /// </summary>
        public bool IsInModel => string.IsNullOrEmpty(Info.OwnerViewIdText);

        /// <summary>Текст для быстрого контекстного поиска.</summary>
        public string SearchBlob => (Info.Name ?? "") + " " + Info.InstanceIdText + " " + (Info.OwnerViewLabel ?? "") + " " + (Info.OwnerViewIdText ?? "");

        // ----- Поля с уведомлением -----
        public bool IsChecked
        {
            get { return _isChecked; }
            set { Set(ref _isChecked, value); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnChanged([CallerMemberName] string name = null) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)); }
        private bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            // Returns false without notifying when the value is unchanged. For example, setting
            // IsChecked to true twice raises PropertyChanged only once.
            if (Equals(field, value)) return false;
            field = value; OnChanged(name); return true;
        }
    }
}
