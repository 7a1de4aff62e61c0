using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace AlraDex.Apartments.ViewModels
{
    /// <summary>Base for apartment editor list rows.</summary>
    public abstract class EditorItem : RowBase
    {
        private int _depth;

        /// <summary>Base rows are not group headers.</summary>
        public virtual bool IsGroup { get { return false; } }

        /// <summary>Tree depth of the row.</summary>
        public int Depth
        {
            get { return _depth; }
            set
            {
                // Equal values return early, so no change notice is raised.
                if (_depth == value)
                    return;
                _depth = value;
                Notify("Depth");
            }
        }
    }

    /// <summary>A collapsible header row grouping apartments by one field value.</summary>
    public class EditorGroupRow : EditorItem
    {
        private readonly Action<EditorGroupRow> _toggled;
        private readonly Action<EditorGroupRow, bool> _checkAll;
        /// <summary>
        /// Groups start expanded.
        /// </summary>
        private bool _isExpanded = true;

        public EditorGroupRow(string key, Action<EditorGroupRow> toggled,
            Action<EditorGroupRow, bool> checkAll)
        {
            // A null key becomes empty, so grouping never compares against null.
            Key = key ?? string.Empty;
            _toggled = toggled;
            _checkAll = checkAll;
        }

        public override bool IsGroup { get { return true; } }

        /// <summary>Header text.</summary>
        public string Title { get; private set; } = string.Empty;

        /// <summary>Grouping field value this header stands for.</summary>
        public string Key { get; }

        /// <summary>Group's apartments, in grouped order.</summary>
        internal List<ApartmentRowViewModel> Rows { get; } = new List<ApartmentRowViewModel>();

        /// <summary>New fill: refresh header and container fields.</summary>
        internal void Reset(string title, int depth)
        {
            Title = title ?? string.Empty;
            Depth = depth;
            // Rows are cleared so the next fill can refill the same header; counts are not
            // refreshed here.
            Rows.Clear();
            Notify("Title");
        }

        /// <summary>Whether the group's apartments are shown.</summary>
        public bool IsExpanded
        {
            get { return _isExpanded; }
            set
            {
                if (_isExpanded == value)
                    return;
                _isExpanded = value;
                Notify("IsExpanded");
                // Only user-facing changes call the toggle callback; SetExpanded skips it for
                // changes made in code.
                if (_toggled != null)
                    _toggled(this);
            }
        }

        /// <summary>Sets the expanded state without calling the toggle callback.</summary>
        internal void SetExpanded(bool value)
        {
            if (_isExpanded == value)
                return;
            _isExpanded = value;
            Notify("IsExpanded");
        }

        /// <summary>Header text: apartment count and selected count.</summary>
        public string CountText
        {
            get
            {
                // Counted on each read, so RefreshCounts must be called after selection changes or
                // the header shows stale text.
                int selected = Rows.Count(r => r.IsChecked);
                var text = "квартир: " + Rows.Count.ToString(CultureInfo.CurrentCulture);
                if (selected > 0)
                    text += ", выбрано: " + selected.ToString(CultureInfo.CurrentCulture);
                return text;
            }
        }

        /// <summary>
        /// Group check state for the header checkbox. Null = mixed; a value
        /// selects or clears the whole group.
        /// </summary>
        public bool? AllChecked
        {
            get
            {
                // An empty group reads as unchecked, not mixed.
                if (Rows.Count == 0)
                    return false;
                int selected = Rows.Count(r => r.IsChecked);
                if (selected == 0)
                    return false;
                if (selected == Rows.Count)
                    return true;
                // Some but not all checked, for example 2 of 5, gives null, which the checkbox
                // shows as mixed.
                return null;
            }
            set
            {
                // Null from the checkbox counts as false, so clicking a mixed header clears the
                // group.
                bool check = value == true;
                if (_checkAll != null)
                {
                    // The owner's callback takes over selection when set; otherwise rows are
                    // ticked directly.
                    _checkAll(this, check);
                }
                else
                {
                    foreach (var row in Rows)
                        row.IsChecked = check;
                }
                // Notifies both header fields, since they are computed and raise no notice of
                // their own.
                RefreshCounts();
            }
        }

        /// <summary>Refreshes header count fields after selection changes.</summary>
        internal void RefreshCounts()
        {
            Notify("CountText");
            Notify("AllChecked");
        }

        public override string ToString()
        {
            return Title;
        }
    }
}
