using System.Collections.Generic;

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
        public List<LookupEntry> Entries = new List<LookupEntry>();
        public List<string> Unreadable = new List<string>();
    }
}
