/*
 * A mutable X/Y pair; MeshScheme fills it with a dot's top-left corner in canvas pixels.
 */
using System.Windows;

namespace AlraDex.Reinforcement.ViewModels
{
    /// <summary>Точка схематичной картинки.</summary>
    public class SchemePoint
    {
        public double X { get; set; }
        public double Y { get; set; }
    }
}
