using System.Collections.Generic;
using App.Returns;

namespace App.Navigation
{
    /// <summary>
    /// What was read out of the pasted text: the entries and what could not be read, kept apart.
    /// </summary>
    public class LookupResult
    {
        /// <summary>
        /// Entries and unreadable text are kept as separate lists so one bad piece does not hide
        /// the readable ones.
        /// </summary>
        public List<ElementEntry> Entries = new List<ElementEntry>();
        public List<string> Unreadable = new List<string>();
    }
}
