using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RoomGrouping
{
    /// <summary>Контур, построенный для группы помещений.</summary>
    public class RoomOutline
    {
        /// <summary>Замкнутый контур.</summary>
        public CurveLoop Loop { get; set; }

        /// <summary>Примечание к построению.</summary>
        public string Note { get; set; }

        /// <summary>Контур — прямоугольник.</summary>
        public bool IsRectangle { get; set; }

        /// <summary>Точки контура.</summary>
        public List<XYZ> Points { get; set; }
    }

    /// <summary>Результат построения контуров: варианты, ошибка и примечания.</summary>
    public class OutlineResult
    {
        /// <summary>
        /// Every outline built for the group, in the order it was produced.
        /// </summary>
        public List<RoomOutline> Candidates { get; } = new List<RoomOutline>();

        /// <summary>Ошибка построения.</summary>
        public string Error { get; set; }

        /// <summary>
        /// Notes on the build as a whole, separate from the notes on each outline.
        /// </summary>
        public List<string> Notes { get; } = new List<string>();
    }
}
