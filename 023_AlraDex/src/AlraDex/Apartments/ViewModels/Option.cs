/*
 * Pairs a value with display text for list controls. ToString returns Display, so a control
 * without a display path shows that text.
 */
namespace AlraDex.Apartments.ViewModels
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
