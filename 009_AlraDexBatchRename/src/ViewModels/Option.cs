namespace AlraDex.BatchRename.ViewModels
{
    /// <summary>
    /// Simple value/display pair for combo boxes.
    /// </summary>
    public class Option<T>
    {
        public T Value { get; set; }
        public string Display { get; set; }

        public Option(T value, string display)
        {
            Value = value;
            Display = display;
        }

        /// <summary>
        /// Combo boxes show ToString when no display path is set, so items appear by their Display
        /// text.
        /// </summary>
        public override string ToString() => Display;
    }
}
