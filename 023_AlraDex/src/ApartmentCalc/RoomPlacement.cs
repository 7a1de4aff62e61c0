using System;
using ApartmentRooms;

namespace ApartmentCalc
{
    /// <summary>
    /// Пространство для группировки: порядок, этаж, габарит и предел числа квартир на этаже.
    /// </summary>
    public sealed class RoomPlacement
    {
        public RoomPlacement(long order, long level, Geometry.BoundingBox box, int levelLimit)
        {
            Order = order;
            Level = level;
            Box = box;
            // Limits below 1 are raised to 1, so 0 or -2 both become 1.
            LevelLimit = Math.Max(1, levelLimit);
        }

        public long Order { get; }

        public long Level { get; }

        public Geometry.BoundingBox Box { get; }

        public int LevelLimit { get; }
    }
}
