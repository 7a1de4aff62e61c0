using Autodesk.Revit.DB;

namespace RevitElementAudit
{
    /// <summary>
    /// Pairs a value with the text a list control shows; ToString returns only that text.
    /// </summary>
    public class LabeledValue<T>
    {
        public T Value { get; set; }
        public string Display { get; set; }

        public LabeledValue(T value, string display)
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
