/*
 * Pairs a value with its label; ToString returns the label, so controls that display items through
 * ToString show Display.
 */
namespace AlraDex.LinkManager.ViewModels
{
    /// <summary>Пара «значение – подпись».</summary>
    public class Option<T>
    {
        public T Value { get; set; }
        public string Display { get; set; }

        public Option(T value, string display)
        {
            Value = value;
            Display = display;
        }

        public override string ToString() => Display;
    }
}
