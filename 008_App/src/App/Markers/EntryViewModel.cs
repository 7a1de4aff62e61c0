/*
 * Wraps a ParameterRecord as a bindable list entry that exposes its name, detail, a combined
 * search text and a checked flag. Changing IsChecked raises PropertyChanged and then Toggled,
 * while SetInfo swaps the record and notifies only when its signature differs.
 */
using System;
using System.ComponentModel;
using App.Strings;

namespace App.Markers
{
    public class EntryViewModel : INotifyPropertyChanged
    {
        private bool _isChecked;

        public EntryViewModel(ParameterRecord info)
        {
            Info = info;
        }

        public ParameterRecord Info { get; private set; }

        public string Display =>
            Info == null ? string.Empty : Info.Name;

        public string Detail =>
            Info == null ? string.Empty : Info.Detail;

        /// <summary>
        /// Joins name, group label and type label with the same string-table separator.
        /// </summary>
        public string SearchBlob =>
            Info == null ? string.Empty : Info.Name + StringTable.GetText7() + Info.GroupLabel + StringTable.GetText7() + Info.TypeLabel;

        public override string ToString()
        {
            return Display;
        }

        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                // Assigning the current value returns here, so neither PropertyChanged nor Toggled
                // fires.
                if (_isChecked == value)
                {
                    return;
                }

                _isChecked = value;
                OnPropertyChanged(StringTable.GetText29());
                Toggled?.Invoke();
            }
        }

        public void SetInfo(ParameterRecord info)
        {
            // A null record is ignored, so Info keeps its earlier value.
            if (info == null)
            {
                return;
            }

            var previousSignature = Info != null ? Info.Signature : null;

            Info = info;

            // Info is already replaced here; a matching signature only skips the notifications, so
            // bound views keep showing the old text.
            if (previousSignature == info.Signature)
            {
                return;
            }

            OnPropertyChanged(StringTable.GetText30());
            OnPropertyChanged(StringTable.GetText31());
        }

        public event Action Toggled;

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
