using Autodesk.Revit.UI;
using AlraDex.Core.Views;

namespace ChangeTracking;

/// <summary>
/// A command built from a delegate and an optional availability check.
/// </summary>
public class ActionCommand : RevitCommand
{
    public ActionCommand(System.Action<object> execute, System.Predicate<object>? canExecute = null)
        : base(execute, canExecute)
    {
    }
}

/// <summary>
/// A value with the text shown for it.
/// </summary>
public class LabeledValue<T>
{
    /// <summary>
    /// Display is also what ToString returns, so controls that show the item as text show the
    /// label, not the value.
    /// </summary>
    public LabeledValue(T value, string display)
    {
        Value = value;
        Display = display;
    }

    public T Value { get; set; }

    public string Display { get; set; }

    /// <inheritdoc />
    public override string ToString() => Display;
}
