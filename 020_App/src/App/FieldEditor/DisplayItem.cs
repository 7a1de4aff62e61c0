/*
 * Pairs a value with a display label; ToString returns the label rather than the value.
 */
namespace App.FieldEditor;

public class DisplayItem<TValue>
{
    public TValue Value
    {
        get;
        set;
    }

    public string Display
    {
        get;
        set;
    }

    public DisplayItem(TValue value, string display)
    {
        Value = value;
        Display = display;
    }

    public override string ToString()
    {
        return Display;
    }
}
