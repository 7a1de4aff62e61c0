using System.Collections.Generic;

namespace App.Caching
{
    /// <summary>
    /// Holds the outcome of a synchronisation run.
    /// </summary>
    public class SyncResult
    {
        /// <summary>
        /// Plain counters that the caller fills in during a run; nothing here keeps them in step
        /// with the detail lists.
        /// </summary>
        public int Ok;
        public int Failed;
        public int Skipped;
        /// <summary>
        /// Lists start empty so callers can add to them without null checks.
        /// </summary>
        public List<string> SkippedDetails = new List<string>();
        public List<string> NotFound = new List<string>();
        public List<string> FailureDetails = new List<string>();
    }
}
