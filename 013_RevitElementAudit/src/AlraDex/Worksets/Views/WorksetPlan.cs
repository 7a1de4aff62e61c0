/*
 * Draws a schematic floor plan 120 by 130 units made of fixed rectangles, each filled with the
 * mark a PlanLook gives its group. At places each rectangle by offset and scale. Draw paints
 * walls, the other element, columns, partitions and the added element in that order, so later
 * shapes cover earlier ones where they overlap. Partitions, the added element and the other
 * element are drawn only when their flags are set.
 */
using System.Windows;
using System.Windows.Media;
using AlraDex.Core.Views;
using AlraDex.Worksets.ViewModels;

namespace AlraDex.Worksets.Views
{
    /// <summary>
    /// Условный план для схемы: стены, перегородки, колонны и прочие элементы. Координаты условные,
    /// смысл несут только заливки.
    /// </summary>
    public static class WorksetPlan
    {
        public const double Width = 120;
        public const double Height = 130;
        
        /// <summary>
        /// The four strips frame the plan; the side strips run from y 5 to y 125, so they do not
        /// overlap the top and bottom strips.
        /// </summary>
        private static readonly Rect[] WallParts = new[]
        {
            new Rect(0, 0, 120, 5),   // верх
            new Rect(0, 125, 120, 5), // низ
            new Rect(0, 5, 5, 120),   // левый
            new Rect(115, 5, 5, 120)  // правый
        };
        
        /// <summary>Первая перегородка.</summary>
        public static readonly Rect Part1 = new Rect(52, 5, 4, 57);

        /// <summary>Вторая перегородка.</summary>
        public static readonly Rect Part2 = new Rect(5, 58, 47, 4);

        /// <summary>Третья перегородка.</summary>
        public static readonly Rect Part3 = new Rect(75, 88, 40, 4);

        /// <summary>Первая колонна.</summary>
        public static readonly Rect Column1 = new Rect(24, 26, 6, 6);

        /// <summary>Остальные колонны.</summary>
        public static readonly Rect[] Columns = new[]
        {
            new Rect(86, 26, 6, 6),    // верхний правый
            new Rect(24, 98, 6, 6),    // нижний левый
            new Rect(86, 106, 6, 6)    // нижний правый
        };

        /// <summary>Дополнительный элемент.</summary>
        public static readonly Rect Added = new Rect(90, 40, 25, 4);

        /// <summary>Прочий элемент.</summary>
        public static readonly Rect Other = new Rect(44, 96, 16, 12);

        /// <summary>Рамка выделения.</summary>
        public static readonly Rect Selection = new Rect(-4, -4, 64, 70);

        /// <summary>Координаты рисунка на нужном месте и масштабе.</summary>
        public static Rect At(Rect r, Point origin, double scale)
        {
            // For example, Part1 (52, 5, 4, 57) at origin (10, 20) with scale 2 becomes (114, 30,
            // 8, 114).
            return new Rect(origin.X + r.X * scale, origin.Y + r.Y * scale, r.Width * scale, r.Height * scale);
        }
        
        public static void Draw(DrawingContext dc, SchemeInk ink, Point origin, double scale, PlanLook look)
        {
            // A null look draws nothing.
            if (look == null) return;
            
            foreach (Rect r in WallParts) SchemeDraw.Box(dc, ink, At(r, origin, scale), look.Walls, false);
            if (look.OtherShown) SchemeDraw.Box(dc, ink, At(Other, origin, scale), look.Other, false);
            // The first column has its own mark; the remaining three columns share one.
            SchemeDraw.Box(dc, ink, At(Column1, origin, scale), look.Column1, false);
            foreach (Rect r in Columns) SchemeDraw.Box(dc, ink, At(r, origin, scale), look.Columns, false);
            
            if (look.PartsShown)
            {
                // The first two partitions share the Parts mark; the third uses Part3.
                SchemeDraw.Box(dc, ink, At(Part1, origin, scale), look.Parts, false);
                SchemeDraw.Box(dc, ink, At(Part2, origin, scale), look.Parts, false);
                SchemeDraw.Box(dc, ink, At(Part3, origin, scale), look.Part3, false);
            }
            
            // The added element is the only shape drawn with true as Box's last argument.
            if (look.AddedShown) SchemeDraw.Box(dc, ink, At(Added, origin, scale), look.Added, true);
        }
    }
}
