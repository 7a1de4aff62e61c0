/*
 * Wraps a CategoryGroup as a bindable row with a check state, exposing its name, detail text and
 * count for display. Setting IsChecked raises a property change and then calls the callback given
 * at construction, while SetChecked changes the state without the callback. SetTarget swaps the
 * wrapped group and raises changes for the displayed properties. Matches filters rows by a
 * case-insensitive substring test against the name or the detail.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using App.Strings;

namespace App.Isometry
{
    public class TargetItemViewModel : INotifyPropertyChanged
    {
        private readonly Action _checkedChanged;
        private CategoryGroup _target;
        private bool _isChecked;

        public TargetItemViewModel(CategoryGroup n, Action o)
        {
            _target = n;
            _checkedChanged = o;
        }

        public CategoryGroup Target => _target;

        /// <summary>Re-seat over a new target, notifying every displayed property.</summary>
        public void SetTarget(CategoryGroup n)
        {
            // A null argument is ignored and the previous group stays in place.
            if (n == null)
            {
                return;
            }
            _target = n;
            OnPropertyChanged(StringTable.GetString32());
            OnPropertyChanged(StringTable.GetString33());
            OnPropertyChanged(StringTable.GetString34());
            OnPropertyChanged(StringTable.GetString35());
            OnPropertyChanged(StringTable.GetString36());
        }

        public string Name => Target.Name;

        /// <summary>
        /// Falls back to empty, so Matches can call IndexOf on Detail without a null check.
        /// </summary>
        public string Detail => Target.Detail ?? string.Empty;

        public bool HasDetail => !string.IsNullOrEmpty(Target.Detail);

        public string CountText => Target.Count.ToString();

        public bool IsChecked
        {
            get
            {
                return _isChecked;
            }
            set
            {
                // Setting the same value raises no event and skips the callback.
                if (_isChecked != value)
                {
                    _isChecked = value;
                    OnPropertyChanged(StringTable.GetString37());
                    // Runs after the field is assigned, so the callback sees the new state.
                    _checkedChanged?.Invoke();
                }
            }
        }

        /// <summary>Set the check without invoking the change callback.</summary>
        public void SetChecked(bool n)
        {
            if (_isChecked != n)
            {
                _isChecked = n;
                OnPropertyChanged(StringTable.GetString37());
            }
        }

        public bool Matches(string n)
        {
            // An empty or whitespace-only filter matches every row.
            if (string.IsNullOrWhiteSpace(n))
            {
                return true;
            }
            // Trimming means a filter of " pipe " still matches a name containing "pipe".
            string filter = n.Trim();
            return Name.IndexOf(filter, StringComparison.CurrentCultureIgnoreCase) >= 0 || Detail.IndexOf(filter, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
