namespace ApartmentRooms
{
    /// <summary>
    /// Explains shortfalls between the total room count and the book.
    /// </summary>
    public sealed class SelectionInfo
    {
        public int Total { get; internal set; }
        public int Count { get; internal set; }
        public bool NoLevel { get; internal set; }
        public bool Filtered { get; internal set; }
        /// <summary>
        /// True only when rooms existed but the filter let none of them through.
        /// </summary>
        public bool FilteredOut => Filtered && Total > 0 && Count == 0;

        /// <summary>
        /// NoLevel takes precedence over the filtered-out note. With neither set, Note is empty.
        /// </summary>
        public string Note => NoLevel
            ? LocalizedText.Messages.lt()
            : FilteredOut
                ? LocalizedText.Messages.lT()
                : string.Empty;
    }
}
