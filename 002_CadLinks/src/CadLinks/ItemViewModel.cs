/*
 * Wraps a CadLinkItem for a data-bound list and exposes its fields as read-only properties, plus a
 * checked flag stored here. UpdateInfo swaps in a new item, raises change notifications for a
 * fixed set of names, and reports whether the item's state key changed.
 */
using StringTables;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CadLinks
{
    public class ItemViewModel : INotifyPropertyChanged
    {
        private CadLinkItem _info;
        private bool _isChecked;

        public override string ToString()
        {
            return Name ?? string.Empty;
        }

        public CadLinkItem Info => _info;

        public ItemViewModel(CadLinkItem info)
        {
            _info = info;
        }

        /// <summary>
        /// Returns false on null and leaves the current item in place. Otherwise it compares keys
        /// built before and after the swap. True means the in-model, placed or linked flags or the
        /// search text changed. A change only to a field such as CanReload returns false, though
        /// notifications still fire.
        /// </summary>
        public bool UpdateInfo(CadLinkItem info)
        {
            if (info == null)
                return false;
            var old = BuildStateKey();
            _info = info;

            // Every listed name is notified whether or not its value actually differs.
            foreach (var prop in new[]
            {
            StringTable.StringEntry7(),
            StringTable.StringEntry8(),
            StringTable.StringEntry9(),
            StringTable.StringEntry10(),
            StringTable.StringEntry11(),
            StringTable.StringEntry12(),
            StringTable.StringEntry13(),
            StringTable.StringEntry14(),
            StringTable.StringEntry15(),
            StringTable.StringEntry16(),
            StringTable.StringEntry17(),
            StringTable.StringEntry18(),
            StringTable.StringEntry19(),
            StringTable.StringEntry20(),
            StringTable.StringEntry21(),
        })
            {
                OnPropertyChanged(prop);
            }

            var n = BuildStateKey();
            return old != n;
        }

        /// <summary>
        /// Joins three flags and the search text with a separator from the string table. It is used
        /// only for the before/after comparison in UpdateInfo.
        /// </summary>
        string BuildStateKey()
               => $"{IsInModel}{StringTable.StringEntry22()}{IsPlaced}{StringTable.StringEntry22()}{IsLinked}{StringTable.StringEntry22()}{SearchBlob}";

        public string Name => Info.Name;
        public string OwnerViewLabel => Info.OwnerViewLabel;

        public bool IsLinked => Info.IsLinked;
        public bool CanReload => Info.CanReload;
        public bool CanOpenFolder => Info.CanOpenFolder;
        public string ExternalPath => Info.ExternalPath;

        public string KindLabel => Info.IsLinked ? StringTable.StringEntry24() : StringTable.StringEntry23();

        /// <summary>
        /// A placed item with an empty owner view id gives true; the same item with an id set gives
        /// false.
        /// </summary>
        public bool IsInModel => IsPlaced && string.IsNullOrEmpty(Info.OwnerViewIdText);

        public bool IsPlaced => Info.IsPlaced;
        public bool CanLocate => Info.IsPlaced;
        public string StatusText => Info.StatusText;

        public bool HasStatus => !string.IsNullOrEmpty(Info.StatusText);

        public string IdText => Info.InstanceIdText;
        public string SearchBlob =>
        $"{Info.Name}{StringTable.StringEntry25()}{Info.InstanceIdText}{StringTable.StringEntry25()}{Info.OwnerViewLabel}{StringTable.StringEntry25()}{Info.OwnerViewIdText}{StringTable.StringEntry25()}{Info.StatusText}";
        public bool IsChecked
        {
            get => _isChecked;
            set => SetField(ref _isChecked, value, StringTable.StringEntry26());
        }

        public event PropertyChangedEventHandler PropertyChanged;

        void OnPropertyChanged(string name)
               => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// Equal values skip both the assignment and the notification. IsChecked passes its name
        /// explicitly, overriding the CallerMemberName default.
        /// </summary>
        bool SetField<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            OnPropertyChanged(name);
            return true;
        }
    }
}
