/*
 * Small binding helpers for views. One is a command that wraps a base command type, one pairs a
 * value with its display text, and one wraps a parameter row with a checkbox state that raises
 * change notifications and a Toggled callback.
 */
using System;
using System.ComponentModel;
using App.Strings;
using ParamOption = ParamsCore.ParamRow;

namespace Formatting
{
    public class DelegateCommand : AlraDex.Core.Views.RevitCommand
    {
        public DelegateCommand(Action<object> execute, Predicate<object> canExecute = null) : base(execute, canExecute)
        {
        }
    }

    public class OptionItem<T>
    {
        public T Value {get; set;}
        public string Display {get; set;}

        public OptionItem(T value, string display)
        {
            Value = value;
            Display = display;
        }

        /// <summary>
        /// List controls without a template show Display, since they fall back to ToString.
        /// </summary>
        public override string ToString() { return Display; }
    }

    public class CheckableOption : INotifyPropertyChanged
    {
        public ParamOption Option;
        private bool _isChecked;

        public string Display
        {
            // Empty until the first AddOption.
            get {return Option == null ? string.Empty : Option.Display;}
        }

        public bool IsChecked
        {
            get {return _isChecked;}
            // Notifies and fires Toggled only on a real change, so setting the same value again is
            // silent.
            set {if (_isChecked != value) {_isChecked = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(App.Strings.ResourceStrings.GetCachedString10())); Toggled?.Invoke();}}
        }

        public void AddOption(ParamOption option)
        {
            // The first row is kept as is, and later rows are copied into that same instance, so
            // anything holding it sees the new values.
            if (Option == null) {Option = option;} else {Option.CopyFrom(option);}
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(App.Strings.ResourceStrings.GetCachedString11()));
        }

        /// <summary>
        /// Raised after PropertyChanged whenever IsChecked actually changes.
        /// </summary>
        public event Action Toggled;
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
