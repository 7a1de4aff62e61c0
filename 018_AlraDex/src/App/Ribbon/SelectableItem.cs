/*
 * Wraps an ElementTarget as a checkable list entry: SelectableItem reads display text, hint, name
 * and count through the target, falling back to empty text or zero while none is set, and raises
 * change notifications when a target is assigned or the check state changes. DelegateCommand hands
 * its delegates to the RevitCommand base unchanged, and NamedValue pairs a value with the text
 * shown for it.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using App.Text;
using AlraDex.Core.Views;

namespace App.Ribbon;

public class DelegateCommand : RevitCommand
{
    public DelegateCommand(Action<object> execute, Predicate<object> canExecute = null) : base(execute, canExecute)
    {
    }
}

public class NamedValue<T>
{
    public T Value { get; set; }

    public string Display { get; set; }

    public NamedValue(T value, string display)
    {
        Value = value;
        Display = display;
    }

    public override string ToString()
    {
        return Display;
    }
}

public class SelectableItem : INotifyPropertyChanged
{
    public event Action Toggled;

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Public field, so assigning it directly bypasses both the notifications and the uncheck rule
    /// in SetTarget.
    /// </summary>
    public ElementTarget Target;

    private bool _isChecked;

    public override string ToString()
    {
        return Display ?? string.Empty;
    }

    public string Display
    {
        get
        {
            if (Target == null)
            {
                return string.Empty;
            }

            return Target.Display;
        }
    }

    public string Hint
    {
        get
        {
            if (Target == null)
            {
                return string.Empty;
            }

            return Target.Hint;
        }
    }

    public bool HasAny
    {
        get
        {
            // True only when a target is set and its Count is above zero; SetTarget relies on this
            // to uncheck empty items.
            return Target != null && Target.Count > 0;
        }
    }

    public string Name
    {
        get
        {
            if (Target == null)
            {
                return string.Empty;
            }

            return Target.Name;
        }
    }

    public int Count
    {
        get
        {
            if (Target == null)
            {
                return 0;
            }

            return Target.Count;
        }
    }

    public void SetTarget(ElementTarget target)
    {
        // A null argument is ignored and the previous target stays in place.
        if (target == null)
        {
            return;
        }

        Target = target;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(TextResources.StringResource95()));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(TextResources.StringResource96()));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(TextResources.StringResource97()));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(TextResources.StringResource98()));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(TextResources.StringResource46()));
        // An item whose new target has a count of zero is unchecked, which can also fire Toggled.
        if (!HasAny)
        {
            IsChecked = false;
        }
    }

    public bool IsChecked
    {
        get
        {
            return _isChecked;
        }
        set
        {
            // Equal values return early, so Toggled fires only on a real change and always after
            // the notification.
            if (_isChecked == value)
            {
                return;
            }

            _isChecked = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(TextResources.StringResource99()));
            this.Toggled?.Invoke();
        }
    }
}
