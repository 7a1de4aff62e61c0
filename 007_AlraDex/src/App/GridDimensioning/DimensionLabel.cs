/*
 * Holds the text overrides of a dimension label; IsEmpty is true only when all five strings are
 * null or empty, which lets the matcher skip unlabelled entries.
 */
namespace App.GridDimensioning
{
    public sealed class DimensionLabel
    {
        public string ValueOverride { get; set; }

        public string Prefix { get; set; }

        public string Suffix { get; set; }

        public string Above { get; set; }

        public string Below { get; set; }

        public bool IsEmpty
        {
            get
            {
                return string.IsNullOrEmpty(ValueOverride)
                    && string.IsNullOrEmpty(Prefix)
                    && string.IsNullOrEmpty(Suffix)
                    && string.IsNullOrEmpty(Above)
                    && string.IsNullOrEmpty(Below);
            }
        }
    }
}
