namespace App.Caching
{
    /// <summary>
    /// Represents an item with Value as a value and Display as a display text in UI.
    /// </summary>
    public class ChoiceItem<T>
    {
        /// <summary>
        /// Value.
        /// </summary>
        public T Value { get; set; }

        /// <summary>
        /// Display. It is suggested to use ReportFormatter to generate Display value.
        /// </summary>
        public string Display { get; set; }

        /// <summary>
        /// Display may be null, in which case ToString also returns null.
        /// </summary>
        public ChoiceItem(T value, string display)
        {
            this.Value = value;
            this.Display = display;
        }

        /// <summary>
        /// Returns Display so list controls that show items through ToString display the label.
        /// </summary>
        public override string ToString()
        {
            return this.Display;
        }
    }
}
