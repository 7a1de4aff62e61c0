using System;
using System.Collections.Generic;
using System.Linq;

namespace AlraDex.Apartments.ViewModels
{
    /// <summary>A group heading in the apartment list, with the apartments it holds.</summary>
    public class EditorGroupRow : EditorItem
    {
        private readonly Action<EditorGroupRow> _toggled;
        /// <summary>Sets the checks of every row of the group; when absent the rows are set one by one.</summary>
        private readonly Action<EditorGroupRow, bool> _checkAll;
        public string Title { get; private set; } = string.Empty;
        internal List<ApartmentRowViewModel> Rows { get; } = new List<ApartmentRowViewModel>();
        private bool _isExpanded = true;
        public EditorGroupRow(string key, Action<EditorGroupRow> toggled, Action<EditorGroupRow, bool> checkAll)
        {
            Key = key ?? string.Empty;
            _toggled = toggled;
            _checkAll = checkAll;
        }
        public override bool IsGroup => true;
        public string Key { get; }
        /// <summary>Starts the group over afresh, beneath a title and at the depth given.</summary>
        internal void Reset(string title, int depth)
        {
            Title = title ?? string.Empty;
            Depth = depth;
            // The rows are emptied without raising CountText or AllChecked. Those are read again
            // only when RefreshCounts runs.
            Rows.Clear();
            Notify(nameof(Title));
        }
        /// <summary>Whether the apartments beneath it are shown.</summary>
        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                if (_isExpanded == value) return;
                _isExpanded = value;
                Notify(nameof(IsExpanded));
                _toggled?.Invoke(this);
            }
        }
        /// <summary>Sets the open state without telling the owner.</summary>
        internal void SetExpanded(bool value)
        {
            if (_isExpanded == value) return;
            _isExpanded = value;
            Notify(nameof(IsExpanded));
        }
        /// <summary>How many apartments it holds, and how many of them are checked.</summary>
        public string CountText
        {
            get
            {
                // Counted afresh on each read. Nothing here caches it.
                var classified = Rows.Count(d => d.IsChecked);
                var text = LocalizedText.Messages.vA() + Rows.Count.ToString(System.Globalization.CultureInfo.CurrentCulture);
                if (classified > 0) text += LocalizedText.Messages.ev() + classified.ToString(System.Globalization.CultureInfo.CurrentCulture);
                return text;
            }
        }
        /// <summary>Whether every one of them is checked; <c>null</c> when only part of them is.</summary>
        public bool? AllChecked
        {
            get
            {
                // An empty group reads as unchecked, not as fully checked.
                if (Rows.Count == 0) return false;
                var checkedCount = Rows.Count(d => d.IsChecked);
                if (checkedCount == 0) return false;
                if (checkedCount == Rows.Count) return true;
                // Only part of the rows are checked, which is the middle state of a three-state
                // check box.
                return null;
            }
            set
            {
                // Only true checks the rows. Both false and null uncheck every row.
                var checkValue = value == true;
                // The owner's handler is used when given. Otherwise each row is set one by one.
                if (_checkAll != null) _checkAll(this, checkValue);
                else foreach (var apartment in Rows) apartment.IsChecked = checkValue;
                // Raised after the rows are set, so the header shows the counts that result.
                RefreshCounts();
            }
        }
        /// <summary>Tells everything that reads this group's counts to read them again.</summary>
        internal void RefreshCounts()
        {
            Notify(nameof(CountText));
            Notify(nameof(AllChecked));
        }
        public override string ToString() => Title;
    }
}
