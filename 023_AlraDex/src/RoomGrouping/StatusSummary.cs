namespace RoomGrouping
{
    /// <summary>A labelled count, optionally flagged as a warning.</summary>
    public class StatusSummary
    {
        /// <summary>
        /// Plain immutable values; danger only flags the count as a warning.
        /// </summary>
        public StatusSummary(string label, int count, bool danger)
        {
            Label = label;
            Count = count;
            Danger = danger;
        }

        public string Label { get; }

        public int Count { get; }

        public bool Danger { get; }
    }
}
