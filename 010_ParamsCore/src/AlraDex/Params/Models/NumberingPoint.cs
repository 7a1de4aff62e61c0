namespace AlraDex.Params.Models
{
    /// <summary>
    /// Точка в списке нумерации: координаты, отметка этажа и имя. Без типов Revit, чтобы
    /// подбор порядка считался вне среды Revit.
    /// </summary>
    public struct NumberingPoint
    {
        /// <summary>
        /// The fields stay read-only after construction, so a point cannot change while it is being
        /// sorted.
        /// </summary>
        public NumberingPoint(double x, double y, double z, double floor, string name)
        {
            X = x;
            Y = y;
            Z = z;
            Floor = floor;
            Name = name;
        }

        /// <summary>
        /// Coordinates are in the same units as the band passed to Arrange.
        /// </summary>
        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        /// <summary>Отметка этажа: уровень, к которому привязан элемент, либо последний уровень не выше элемента.</summary>
        public double Floor { get; }

        /// <summary>Имя объекта, задействовано только при порядке по именам.</summary>
        public string Name { get; }
    }
}
