using System.Windows.Media;

namespace AlraDex.Graphics.Views
{
    /// <summary>
    /// Группа схемы раскраски: образец цвета и число элементов.
    /// </summary>
    public sealed class SchemeGroup
    {
        /// <summary>
        /// Immutable pair of a colour swatch and an element count, used by the legend to show one
        /// group.
        /// </summary>
        public SchemeGroup(Brush swatch, int count)
        {
            Swatch = swatch;
            Count = count;
        }

        public Brush Swatch { get; }
        public int Count { get; }
    }
}
