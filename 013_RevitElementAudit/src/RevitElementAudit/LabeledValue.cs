/*
 * Pairs a value with its display text. ToString returns the text, so a list that shows items
 * through ToString displays the label.
 */
using Autodesk.Revit.DB;

namespace AlraDex.Worksets.ViewModels
{
    public class Option<T>
    {
        public T Value { get; set; }
        public string Display { get; set; }

        public Option(T value, string display)
        {
            Value = value;
            Display = display;
        }

        public override string ToString()
        {
            return Display;
        }
    }
}
