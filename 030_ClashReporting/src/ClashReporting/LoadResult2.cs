/*
 * Holds a load's status, its records keyed by string and an error; Readable is true only for the
 * Ok or Missing status.
 */
using System.Collections.Generic;

namespace ClashReporting
{
    public sealed class LoadResult2
    {
        public LoadResult Status { get; internal set; }

        public Dictionary<string, ReviewItem>? Records { get; internal set; }

        public string? Error { get; internal set; }

        public bool Readable => Status == LoadResult.Ok || Status == LoadResult.Missing;
    }
}
