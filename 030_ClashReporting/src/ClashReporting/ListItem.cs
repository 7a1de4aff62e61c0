namespace ClashReporting
{
    /// <summary>A value with the text shown for it in a list.</summary>
    public class ListItem<T>
    {
        public ListItem(T value, string display)
        {
            Value = value;
            Display = display;
        }

        public T Value { get; set; }

        public string Display { get; set; }

        /// <summary>
        /// Lists without a template show Display through ToString.
        /// </summary>
        public override string ToString()
        {
            return Display;
        }
    }
}
