using System;
using Colorizing;

namespace AlraDex.Graphics.Services
{
    /// <summary>Какой рисунок у типа заполненной области.</summary>
    public enum HatchPattern
    {
        None,
        Solid,
        Lines,
        Cross
    }

    /// <summary>
    /// Рисунок типа заполненной области для окна штриховки: вид рисунка и углы линий в градусах.
    /// </summary>
    public sealed class HatchLook
    {
        /// <summary>Diagonal lines at 45 degrees, as <see cref="HatchStyle.Default"/>.</summary>
        public static readonly HatchLook Default = Of(HatchStyle.Default);

        public HatchPattern Pattern { get; private set; }

        public double Angle { get; private set; }

        public double Angle2 { get; private set; }

        /// <summary>
        /// The front layer decides, the back one only where the front is empty: solid, no lines, one
        /// family of lines or a cross of the first two.
        /// </summary>
        public static HatchLook Of(HatchStyle style)
        {
            HatchLayer layer = style.Foreground.IsEmpty ? style.Background : style.Foreground;
            HatchLook look = new HatchLook();
            look.Pattern = layer.Solid ? HatchPattern.Solid
                : layer.Grids.Count == 0 ? HatchPattern.None
                : layer.Grids.Count == 1 ? HatchPattern.Lines
                : HatchPattern.Cross;
            look.Angle = layer.Grids.Count > 0 ? Degrees(layer.Grids[0].Angle) : 0;
            look.Angle2 = layer.Grids.Count > 1 ? Degrees(layer.Grids[1].Angle) : 0;
            return look;
        }

        private static double Degrees(double radians)
        {
            return Math.Round(radians * 180 / Math.PI, 1);
        }
    }
}
