/*
 * Result of one sync pass: the numbers deleted and restored, plus a flag set when items were
 * touched.
 */
using System.Collections.Generic;

namespace App.Store
{
    public sealed class ChangeSet
    {
        public bool Modified { get; set; }

        public bool Any => Deleted.Count > 0 || Restored.Count > 0 || Modified;

        public List<long> Deleted { get; } = new();

        public List<long> Restored { get; } = new();
    }
}
