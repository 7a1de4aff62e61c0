using System.Collections.Generic;

namespace ApartmentCalc
{
    /// <summary>
    /// Группа пространств одного этажа; <see cref="Rooms"/> — индексы исходных пространств.
    /// </summary>
    public sealed class RoomCluster
    {
        public long Level { get; set; }

        public long Order { get; set; }

        public bool Keeps { get; set; }

        public List<int> Rooms { get; } = new List<int>();

        /// <summary>
        /// Build overwrites this with the largest LevelLimit among the member rooms.
        /// </summary>
        public int Recorded { get; set; } = 1;
    }
}
