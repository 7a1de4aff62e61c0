namespace Planning
{
    /// <summary>Пара перехода: комната и цель. Полная, когда заполнены обе.</summary>
    public class RoomTarget
    {
        public string Room { get; set; } = string.Empty;
        public string Target { get; set; } = string.Empty;
        /// <summary>
        /// Whitespace-only values count as not filled.
        /// </summary>
        public bool IsComplete => !string.IsNullOrWhiteSpace(Room) && !string.IsNullOrWhiteSpace(Target);
    }
}
