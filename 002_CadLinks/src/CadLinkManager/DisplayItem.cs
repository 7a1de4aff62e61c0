namespace CadLinkManager
{
    /// <summary>
    /// Combobox entry: the internal object is the Value, the label is the Display.
    /// </summary>
    public class DisplayItem<T>
    {
        /// <summary>
        /// The object handed back when the entry is chosen.
        /// </summary>
        public T Value { get; set; }

        public string Display { get; set; }

        public DisplayItem(T value, string display)
        {
            this.Value = value;
            this.Display = display;
        }

        /// <summary>
        /// The combobox shows this text when it renders the entry without a template.
        /// </summary>
        public override string ToString()
        {
            return this.Display;
        }
    }
}
