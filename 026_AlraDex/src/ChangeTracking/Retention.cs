/*
 * Holds the rules for deleting old history rows: how many days are kept, when a purge is due, and
 * where the next due time is marked. It also builds the text for filters and id lists.
 * PurgeInBatches finds the highest id to delete, then keeps reading up to BatchSize ids above the
 * last one deleted. It deletes each batch and pauses between them, until no ids remain or a batch
 * or time limit ends the run. The PurgeResult reports the rows deleted and whether the run
 * finished, was refused or failed.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.Linq; using App.Localization;

namespace ChangeTracking
{
    public static class Retention
    {
        public const int DefaultDays = 180;
        public const int MinDays = 7;
        public const int MaxDays = 36500;    // ~100 let
        /// <summary>
        /// Together with MaxBatches, one run deletes at most 200 batches of 2000, which is 400000
        /// rows, and lasts at most MaxDuration.
        /// </summary>
        public const int BatchSize = 2000;
        public const int MaxBatches = 200;
        public static readonly TimeSpan Interval = TimeSpan.FromHours(24);
        public static readonly TimeSpan RetryAfterPartial = TimeSpan.FromHours(1);
        public static readonly TimeSpan MaxDuration = TimeSpan.FromMinutes(5);
        public static readonly TimeSpan Pause = TimeSpan.FromMilliseconds(150);
        public const string MomentIndex = "ix_moment";

        /// <summary>
        /// Examples: 0 or less gives 0, which means retention is off, 3 gives 7 and 40000 gives
        /// 36500.
        /// </summary>
        public static int ClampRetentionDays(int days)
        {
            if (days <= 0) { return 0; }
            if (days < MinDays) { return MinDays; }
            if (days > MaxDays) { return MaxDays; }
            return days;
        }

        public static DateTime CutoffFor(DateTime now, int retentionDays)
        {
            int days = ClampRetentionDays(retentionDays);
            // When retention is off the cutoff is MinValue, so no row is older than it.
            return days == 0 ? DateTime.MinValue : now.AddDays(-days);
        }

        public static bool IsPurgeDue(long lastTicksUtc, DateTime nowUtc)
        {
            // A missing or out-of-range mark counts as due.
            if (lastTicksUtc <= 0 || lastTicksUtc > DateTime.MaxValue.Ticks) { return true; }
            TimeSpan since = nowUtc - new DateTime(lastTicksUtc, DateTimeKind.Utc);
            // Also due when the mark is more than a day ahead of now, so a mark made with a clock
            // set ahead cannot block purges for long. Example: last run 10:00 yesterday and now
            // 09:59 gives 23h59m, which is not yet due.
            return since >= Interval || since < -Interval;
        }

        public static long MarkPurgeTicks(DateTime nowUtc, bool finished)
        {
            // Example: a partial run at 12:00 marks 12:00 minus 23 hours, which is 13:00 the day
            // before, so IsPurgeDue becomes true at 13:00 today, one hour later.
            return (finished ? nowUtc : nowUtc - (Interval - RetryAfterPartial)).Ticks;
        }

        public static bool IsAccessDenied(int errorNumber)
        {
            switch (errorNumber)
            {
                case 1044: // ER_DBACCESS_DENIED_ERROR
                case 1142: // ER_TABLEACCESS_DENIED_ERROR
                case 1143: // ER_COLUMNACCESS_DENIED_ERROR
                case 1227: // ER_SPECIFIC_ACCESS_DENIED_ERROR
                    return true;
                default:
                    return false;
            }
        }

        public static string QuoteName(string name)
        {
            return StringTable.Text174() + name + StringTable.Text175();
        }

        public static string BuildRetentionFilter(string column, int days)
        {
            // The column appears twice. Days are floored at 1 and written in the invariant
            // culture, so the number never depends on local settings.
            return StringTable.Text176() + column + StringTable.Text177() + column + StringTable.Text178() + Math.Max(1, days).ToString(CultureInfo.InvariantCulture);
        }

        public static string BuildInClause(string column, IList<long> ids)
        {
            // An empty id list throws instead of producing an empty list in the text.
            if (ids == null || ids.Count == 0) { throw new ArgumentException(StringTable.Text179(), StringTable.Text180()); }
            return StringTable.Text181() + column + StringTable.Text182() + String.Join(StringTable.Text152(), ids.Select(id => id.ToString(CultureInfo.InvariantCulture))) + StringTable.Text183();
        }

        /// <summary>
        /// Time and waiting come only through clock and pause, so the limits depend on those
        /// delegates alone.
        /// </summary>
        public static PurgeResult PurgeInBatches(IRetentionStore store, DateTime cutoff, Func<DateTime> clock, Action<TimeSpan> pause, Func<Exception, bool> isAccessDenied)
        {
            PurgeResult result = new PurgeResult();
            DateTime started = clock();
            try
            {
                long? upperBound = store.FindUpperBound(cutoff);
                // No upper bound means nothing is older than the cutoff, so the run is finished
                // with nothing deleted.
                if (!upperBound.HasValue)
                {
                    result.Finished = true;
                    return result;
                }

                // Starting after 0 means ids of 0 or less are never read.
                long after = 0L;
                while (true)
                {
                    // The limits are checked before each batch. Stopping here returns Finished as
                    // false, so the caller records a partial run.
                    if (result.Batches >= MaxBatches || clock() - started >= MaxDuration)
                    {
                        return result;
                    }

                    List<long> ids = store.ReadIdBatch(after, upperBound.Value, cutoff, BatchSize);
                    if (ids == null || ids.Count == 0)
                    {
                        result.Finished = true;
                        return result;
                    }

                    result.Deleted += store.DeleteIds(ids);
                    result.Batches++;
                    // The next batch starts above the largest id just deleted.
                    after = ids.Max();

                    // A short batch is the last one. Example: 1500 ids, fewer than 2000, finishes
                    // without another query.
                    if (ids.Count < BatchSize)
                    {
                        result.Finished = true;
                        return result;
                    }

                    pause(Pause);
                }
            }
            catch (Exception ex)
            {
                // An exception thrown by the classifier itself counts as not denied. Deleted and
                // Batches keep the counts reached before the failure.
                bool denied;
                try { denied = isAccessDenied != null && isAccessDenied(ex); }
                catch { denied = false; }
                if (denied) { result.Denied = true; }
                else { result.Error = ex.GetType().Name + StringTable.Text020() + ex.Message; }
                return result;
            }
        }

        public interface IRetentionStore
        {
            long? FindUpperBound(DateTime cutoffUtc);
            List<long> ReadIdBatch(long afterId, long upToId, DateTime cutoffUtc, int limit);
            int DeleteIds(IList<long> ids);
        }

        /// <summary>
        /// Finished false with no Denied and no Error means a limit stopped the run.
        /// </summary>
        public sealed class PurgeResult
        {
            public long Deleted;
            public int Batches;
            public bool Finished;
            public bool Denied;
            public string Error;
        }
    }
}
