/*
 * Collects the outcome of SyncByKey: Rows in final order, plus the rows removed, created, restored
 * from discarded and updated.
 */
using System.Collections.Generic;

namespace App.Store
{
    public sealed class SyncResult<T> where T : class
    {
        public List<T> Rows { get; } = new List<T>();
        public List<T> Removed { get; } = new List<T>();
        public List<T> Created { get; } = new List<T>();
        public List<T> Restored { get; } = new List<T>();
        public List<T> Updated { get; } = new List<T>();
    }
}
