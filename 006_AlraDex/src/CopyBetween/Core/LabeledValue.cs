/*
 * Pairs a value with display text; ToString returns that text for list display.
 */
namespace CopyBetween.Core
{
    public class LabeledValue<T>
    {
        public T Value { get; set; }
        public string Display { get; set; }

        public LabeledValue(T value, string display) { Value = value; Display = display; }

        public override string ToString() { return Display; }
    }
}
