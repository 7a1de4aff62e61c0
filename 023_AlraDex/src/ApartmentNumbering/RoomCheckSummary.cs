namespace ApartmentNumbering
{
    /// <summary>Счётчики проблем помещений.</summary>
    public class RoomCheckSummary
    {
        /// <summary>Все найденные проблемы, кроме неразмещённых помещений.</summary>
        public int Invalid { get; set; }

        /// <summary>Неразмещённые помещения.</summary>
        public int Unplaced { get; set; }

        /// <summary>
        /// True only when both counters are zero, so redundant-area rows still make it false.
        /// </summary>
        public bool Clean => Invalid == 0 && Unplaced == 0;
    }
}
