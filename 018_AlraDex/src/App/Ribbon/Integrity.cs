using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace App.Ribbon
{
    public class RunStatus
    {
        public int Done, Failed, Apart, Demolished, NoPhase;
        public bool Stopped;
        /// <summary>Work that could not be completed.</summary>
        public List<string> Failures = new List<string>();
        /// <summary>Blocked items.</summary>
        public List<string> Busy = new List<string>();
        /// <summary>Items given up on.</summary>
        public List<string> Skipped = new List<string>();

        /// <summary>Failed count for display: never fewer failed elements
        /// than failure entries.</summary>
        public int FailedCount => Math.Max(Failed, Failures.Count);

        /// <summary>Done cleanly: nothing failed, blocked, apart or abandoned,
        /// and the run was not stopped.</summary>
        public bool Plain => Failures.Count == 0 && Busy.Count == 0 && Apart == 0
            && Skipped.Count == 0 && !Stopped;

        /// <summary>Records work that could not be completed and adds the
        /// element's tally (at least one) to the failed count.</summary>
        public void AddFailure(string message, int count = 1)
        {
            Failures.Add(message);
            // A count of zero or below still adds one, so each failure entry weighs at least one
            // element.
            Failed += Math.Max(1, count);
        }

        /// <summary>Records a skipped item. Does not touch the element tally.</summary>
        public void AddSkipped(string message) => Skipped.Add(message);
    }

    /// <summary>Pacing of the progress callbacks, and the cooperative stop flag.</summary>
    public sealed class ProgressReporter
    {
        /// <summary>At most one per-element line per this many milliseconds.</summary>
        public const int Every = 200;

        readonly System.Func<bool> _stop;
        readonly System.Action<string> _say;
        readonly Stopwatch _clock = Stopwatch.StartNew();
        /// <summary>
        /// Starts one window back, so the first unforced line at time zero is already shown: 0 -
        /// (-200) = 200, which is not under Every.
        /// </summary>
        long _last = -Every;

        public ProgressReporter(System.Func<bool> stopRequested = null, System.Action<string> say = null)
        {
            _stop = stopRequested;
            _say = say;
        }

        /// <summary>
        /// Without a stop callback the run can never be stopped.
        /// </summary>
        public bool IsCancellationRequested() => _stop != null && _stop();

        /// <param name="force">true for stage boundaries: always shown.</param>
        public void Report(string text, bool force)
        {
            if (_say == null)
                return;
            long now = _clock.ElapsedMilliseconds;
            if (!force && now - _last < Every)
                return;
            // Forced lines also restart the window, so an unforced line right after a stage
            // boundary waits its 200 ms.
            _last = now;
            _say(text);
        }
    }

    public sealed class DependencyNode
    {
        public string Name;
        public int Count;
        public List<string> Names = new List<string>();

        public int Links = -1;
        public int Imports = -1;
    }

    /// <summary>Works out which ids can be taken, given the protected ones and their dependencies.</summary>
    public static class BlockingResolver
    {
        /// <summary>Protected ids, and every id with a child that is not taken, are left out of the result and recorded in Blocked with the child that held them back (0 for protected ids).</summary>
        public static ResolutionResult ResolveBlocking(IList<long> sizes,
            IDictionary<long, ICollection<long>> children, ICollection<long> protect)
        {
            var batch = new ResolutionResult();
            if (sizes == null)
                return batch;
            var life = new HashSet<long>(sizes);
            // Protected ids that are not among sizes are ignored and never appear in Blocked.
            if (protect != null)
                foreach (var p in protect)
                    if (life.Remove(p))
                        batch.Blocked[p] = 0L;
            // Repeat until a pass blocks nothing, because blocking one id can block a parent the
            // pass already went by. Example: sizes [1, 2, 3], children {1: [2], 2: [3]}, protect
            // [3]. Pass one blocks 2 by 3, pass two blocks 1 by 2, and Take is empty.
            bool again = true;
            while (again)
            {
                again = false;
                foreach (var id in sizes)
                {
                    ICollection<long> kids;
                    if (!life.Contains(id) || children == null || !children.TryGetValue(id, out kids) || kids == null)
                        continue;
                    foreach (var kid in kids)
                        if (kid != id && !life.Contains(kid))
                        {
                            life.Remove(id);
                            // Only the first missing child found is recorded.
                            batch.Blocked[id] = kid;
                            again = true;
                            break;
                        }
                }
            }
            // Keeps the order of sizes and drops repeated ids.
            batch.Take.AddRange(sizes.Where(life.Contains).Distinct());
            return batch;
        }

        /// <summary>The candidates that are in the cascaded set and not swallowed, without duplicates.</summary>
        public static List<long> FilterAvailable(IEnumerable<long> candidates, ICollection<long> swallowed,
            ICollection<long> cascaded)
        {
            var take = new List<long>();
            // Null candidates or a null cascaded give an empty list. A null swallowed excludes
            // nothing.
            if (candidates == null || cascaded == null)
                return take;
            foreach (var id in candidates)
            {
                if (!cascaded.Contains(id))
                    continue;
                if (swallowed != null && swallowed.Contains(id))
                    continue;
                // Keeps the first occurrence, so the order follows candidates.
                if (!take.Contains(id))
                    take.Add(id);
            }
            return take;
        }
    }

    public sealed class ResolutionResult
    {
        public readonly List<long> Take = new List<long>();
        public readonly Dictionary<long, long> Blocked = new Dictionary<long, long>();
    }
}
