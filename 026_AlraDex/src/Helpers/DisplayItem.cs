/*
 * Pairs a value with its display text; ToString returns that text, so lists that show items by
 * ToString display it.
 */
namespace Helpers
{
    /// <summary>A value with its display text.</summary>
    public class DisplayItem<T>
    {
        public DisplayItem(T value, string display)
        {
            Value = value;
            Display = display;
        }
        public T Value { get; set; }
        public string Display { get; set; }
        public override string ToString() { return Display; }
    }
}
