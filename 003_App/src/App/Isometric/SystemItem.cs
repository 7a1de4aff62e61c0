using System;
using System.ComponentModel;

namespace App.Isometric
{
    /// <summary>
    /// One row of the filter list: a source item with its name, detail and count, and whether it is checked.
    /// </summary>
    public class SystemItem : INotifyPropertyChanged
    {
        private readonly Action _checkedChanged;
        private SourceItem _target;
        private bool _isChecked;

        /// <summary>
        /// checkedChanged may be null; then a user check runs no callback.
        /// </summary>
        public SystemItem(SourceItem target, Action checkedChanged)
        {
            _target = target;
            _checkedChanged = checkedChanged;
        }

        public SourceItem Target { get { return _target; } }

        /// <summary>Points the row at a new target; the row keeps its check.</summary>
        public void SetTarget(SourceItem target)
        {
            // A null target is ignored, and the row keeps its old one.
            if (target == null)
            {
                return;
            }

            _target = target;
            // These name the properties derived from the target, so bindings reread them; the
            // check stays as it was.
            Notify(UiText.Q());
            Notify(UiText.q());
            Notify(UiText.R());
            Notify(UiText.r());
            Notify(UiText.S());
        }
        public string Name { get { return Target.Name; } }
        /// <summary>
        /// Detail is never null; HasDetail is what tells the empty case.
        /// </summary>
        public string Detail { get { return Target.Detail ?? string.Empty; } }
        public bool HasDetail { get { return !string.IsNullOrEmpty(Target.Detail); } }
        public string CountText { get { return Target.Count.ToString(); } }

        public bool IsChecked
        {
            get
            {
                return _isChecked;
            }
            set
            {
                // Setting the same value raises nothing and skips the callback.
                if (_isChecked == value)
                {
                    return;
                }

                _isChecked = value;
                Notify(UiText.s());

                // A check set in code through SetChecked does not run this callback.
                if (_checkedChanged != null)
                {
                    // This runs after the change is notified, so the callback sees the new value.
                    _checkedChanged();
                }
            }
        }

        /// <summary>Sets the check from code without running the callback.</summary>
        public void SetChecked(bool value)
        {
            if (_isChecked == value)
            {
                return;
            }

            _isChecked = value;
            Notify(UiText.s());
        }

        public bool MatchesFilter(string filter)
        {
            // A blank filter matches every row. Otherwise the trimmed text is sought anywhere in
            // Name or Detail, ignoring case in the current culture.
            if (string.IsNullOrWhiteSpace(filter))
            {
                return true;
            }

            string text = filter.Trim();
            return Name.IndexOf(text, StringComparison.CurrentCultureIgnoreCase) >= 0
                   || Detail.IndexOf(text, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void Notify([System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
