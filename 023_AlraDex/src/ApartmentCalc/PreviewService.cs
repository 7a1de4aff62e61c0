/*
 * Simple data holders for the preview list: a set of counters and a row that pairs text with a
 * StageTone.
 */
using AlraDex.Apartments.Services;

namespace ApartmentCalc
{
    public sealed class EmptyBadge
    {
        public bool Ran { get; set; }
        public int Remarks { get; set; }
        public int Apartments { get; set; }
        public bool Stale { get; set; }
        public int StaleCount { get; set; }
        public int Unmatched { get; set; }
    }

    // готовая строка списка предпросмотра: текст и тон.
    // ToString — сам текст.
    public sealed class RemarkBadge
    {
        /// <summary>
        /// Null text is stored as an empty string, so ToString never returns null.
        /// </summary>
        public RemarkBadge(string text, StageTone tone) { Text = text ?? string.Empty; Tone = tone; }
        public string Text { get; }
        public StageTone Tone { get; }
        public override string ToString() { return Text; }
    }
}
