using System.Collections.Generic;
using App.Strings;

namespace App.Markers
{
    /// <summary>
    /// The outcome of a bulk edit over a selection: counts, plus the lines that did
    /// not go through and the notes on what was left as it was.
    /// </summary>
    public sealed class SyncSummary
    {
        /// <summary>
        /// The deleting flag picks Deleted, otherwise Changed. The failure count is appended only
        /// when there are failures.
        /// </summary>
        public string Headline(bool deleting)
        {
            string text = deleting
                ? StringTable.GetText116() + Deleted
                : StringTable.GetText115() + Changed;
            if (Failures.Count > 0)
            {
                text += StringTable.GetText117() + Failures.Count;
            }
            return text;
        }

        /// <summary>True when something is worth detailing — not a clean all-changed batch,
        /// whose one-line status already says everything.</summary>
        public bool NeedsDetails => Failures.Count > 0 || Notes.Count > 0;

        public string DetailedText(bool deleting, int limit = 10)
        {
            string newLine = System.Environment.NewLine;
            string text = this.Headline(deleting) + StringTable.GetText118();
            if (Failures.Count > 0)
            {
                // At most limit failures are listed, plus a line with the hidden count. With 13
                // failures and limit 10, that is ten lines plus 3.
                text = text + newLine + newLine + StringTable.GetText119() + Failures.Count + newLine + string.Join(newLine, System.Linq.Enumerable.Take<string>((System.Collections.Generic.IEnumerable<string>)Failures, limit));
                if (Failures.Count > limit)
                {
                    text = text + newLine + StringTable.GetText120() + (Failures.Count - limit) + StringTable.GetText118();
                }
            }
            if (Notes.Count > 0)
            {
                // Notes are cut at limit too, but no line reports the hidden count.
                text = text + newLine + newLine + StringTable.GetText121() + newLine + string.Join(newLine, System.Linq.Enumerable.Take<string>((System.Collections.Generic.IEnumerable<string>)Notes, limit));
            }
            return text;
        }

        public int Changed { get; set; }
        public int Deleted { get; set; }
        public List<string> Failures { get; } = new List<string>();
        public List<string> Notes { get; } = new List<string>();
    }
}
