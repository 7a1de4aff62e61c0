/*
 * Wraps one parameter row as a bindable checklist entry. Setting IsChecked to a new value raises
 * PropertyChanged and then the parameterless Toggled event. Update refreshes the row and
 * re-announces Display.
 */
using System.ComponentModel;
using ParamOption = ParamsCore.ParamRow;

namespace AlraDex.Params.ViewModels
{
    /// <summary>Parameter in a checklist.</summary>
    public class ParamCheck : INotifyPropertyChanged
    {
        public ParamOption Option;

        private bool _isChecked;

        /// <summary>Display text of the option.</summary>
        public string Display
        {
            get { return Option == null ? string.Empty : Option.Display; }
        }

        /// <summary>Checked state; a change raises Toggled.</summary>
        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                // Setting the current value returns early, so listeners hear nothing when nothing
                // changed.
                if (_isChecked == value) return;
                _isChecked = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsChecked"));
                Toggled?.Invoke();
            }
        }

        /// <summary>Refreshes the option and its display text.</summary>
        public void Update(ParamOption fresh)
        {
            // The first call adopts the given object. Later calls pass it to Option.CopyFrom,
            // keeping the same Option reference.
            if (Option == null) Option = fresh; else Option.CopyFrom(fresh);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Display"));
        }

        public event System.Action Toggled;
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
