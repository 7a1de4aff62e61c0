/*
 * Holds one checkable entry copied from a ViewGroup's key and title, and raises PropertyChanged
 * when its check state flips. A change made through IsChecked also calls a() on the owning
 * CheckTree. SetChecked updates the state and raises the event without touching the tree.
 */
using System.ComponentModel;
using App.Strings;

namespace App
{
    public sealed class CheckableItem : INotifyPropertyChanged
    {
        private readonly CheckTree _tree;
        private bool _isChecked;
        public string Key { get; }
        public string Title { get; }

        public bool IsChecked
        {
            get {
                return _isChecked;
            }
            // Only a real change raises the event and reaches the tree, so assigning the current
            // value does nothing.
            set {
                if (_isChecked != value) {
                    _isChecked = value;
                    OnPropertyChanged(StringTable.StringAt294());
                    _tree.a();
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The initial state is assigned straight to the field, so construction raises no event.
        /// </summary>
        internal CheckableItem(CheckTree tree, ViewGroup group, bool isChecked) {
            _tree = tree;
            Key = group.Key;
            Title = group.Title;
            _isChecked = isChecked;
        }

        internal void SetChecked(bool value) {
            if (_isChecked != value) {
                _isChecked = value;
                OnPropertyChanged(StringTable.StringAt294());
            }
        }

        private void OnPropertyChanged(string propertyName) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
