/*
 * Tracks whether local link files exist per row key without touching the disk on lookups.
 * GetOrStartCheck records new paths as Unknown with a fresh stamp. A Debouncer reads candidates
 * from Snapshot, tests each with the probe (File.Exists by default), and passes results to
 * ApplyDisk. ApplyDisk writes Available or Missing only to entries whose stamp still matches, then
 * invokes the change callback. Changing or disabling a path replaces or removes its entry, so
 * probe results for the old entry are discarded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using App.Resources;

namespace App.Caching
{
    public sealed class LinkStatusCache
    {
        public const string NotFoundLabel = "Не найдена";
        public const string CheckingLabel = "Проверяется";

        /// <summary>
        /// Interval passed to the Debouncer.
        /// </summary>
        public static readonly TimeSpan Every = TimeSpan.FromSeconds(3);

        private readonly Func<IEnumerable<KeyValuePair<long, string>>> _rows;
        private readonly Action _changed;
        private readonly Debouncer<CheckCandidate, bool> _disk;
        /// <summary>
        /// Incremented for every new entry, so a probe result can be matched to the exact entry it
        /// was taken for.
        /// </summary>
        private int _stamp;
        private readonly Dictionary<long, KnownEntry> _known = new Dictionary<long, KnownEntry>();
        /// <summary>
        /// rows is required. The probe defaults to File.Exists, and the dispatcher and clock are
        /// passed straight to the Debouncer.
        /// </summary>
        public LinkStatusCache(Func<IEnumerable<KeyValuePair<long, string>>> rows, Action changed,
            Func<string, bool> probe = null,
            System.Windows.Threading.Dispatcher dispatcher = null, Func<DateTime> now = null)
        {
            _rows = rows ?? throw new ArgumentNullException(StringTable.GetString208());
            _changed = changed;
            var exists = probe ?? new Func<string, bool>(File.Exists);
            _disk = new Debouncer<CheckCandidate, bool>(Snapshot,
                p => exists(p.Path), false,
                (keys, data) => ApplyDisk(keys, data),
                Every, dispatcher, now);
        }

        public bool Busy { get { return _disk.Busy; } }

        /// <summary>Вердикт по файлу, БЕЗ дискового вызова.</summary>
        public FileStatus GetOrStartCheck(long key, string path, bool isLocal, bool enabled)
        {
            // A disabled, non-local or blank path drops any stored entry, so a later re-enable
            // starts a fresh check.
            if (!enabled || !isLocal || string.IsNullOrWhiteSpace(path))
            { _known.Remove(key); return FileStatus.NotChecked; }
            KnownEntry e;
            if (_known.TryGetValue(key, out e) && PathEquals(e.Path, path))
                return e.File;
            // A new key, or a different path under the same key, starts as Unknown with a new
            // stamp that makes earlier probe results stale.
            _known[key] = new KnownEntry(path, FileStatus.Unknown, ++_stamp);
            return FileStatus.Unknown;
        }

        /// <summary>
        /// Marks the path Missing directly; ignored for non-local or blank paths.
        /// </summary>
        public void SetKnownState(long key, string path, bool isLocal)
        {
            if (!isLocal || string.IsNullOrWhiteSpace(path)) return;
            _known[key] = new KnownEntry(path, FileStatus.Missing, ++_stamp);
        }

        /// <summary>
        /// Returns NotChecked when there is no entry or the stored path differs from the one asked
        /// about.
        /// </summary>
        public FileStatus GetKnownState(long key, string path)
        {
            KnownEntry e;
            if (!_known.TryGetValue(key, out e) || !PathEquals(e.Path, path))
                return FileStatus.NotChecked;
            return e.File;
        }

        public void Refresh(bool force = false) => _disk.Refresh(force, null);

        public void Recheck() => _disk.Recheck();

        public static string GetStatusLabel(FileStatus f, string found)
        {
            switch (f)
            {
                case FileStatus.Unknown: return StringTable.GetString209();
                case FileStatus.Missing: return StringTable.GetString14();
                default: return found;
            }
        }

        /// <summary>
        /// A missing file replaces the path tooltip with fixed text; every other status keeps the
        /// tooltip.
        /// </summary>
        public static string GetPathLabel(FileStatus f, string pathTooltip)
        {
            if (f == FileStatus.Missing) return StringTable.GetString20();
            return pathTooltip;
        }

        /// <summary>
        /// Only rows whose path equals the stored entry's path become candidates, each carrying the
        /// entry's stamp at snapshot time. A null from rows gives no candidates.
        /// </summary>
        private IEnumerable<CheckCandidate> Snapshot()
        {
            var result = new List<CheckCandidate>();
            foreach (var r in _rows() ?? new KeyValuePair<long, string>[0])
            {
                KnownEntry e;
                if (_known.TryGetValue(r.Key, out e) && PathEquals(e.Path, r.Value))
                    result.Add(new CheckCandidate(r.Key, e.Path, e.Stamp));
            }
            return result;
        }

        /// <summary>
        /// keys and data pair up by index. An entry with stamp 5 ignores a result taken at stamp 4.
        /// The callback fires once per batch, and only if some status actually changed.
        /// </summary>
        private void ApplyDisk(IList<CheckCandidate> keys, IList<bool> data)
        {
            var changed = false;
            for (var i = 0; i < keys.Count; i++)
            {
                KnownEntry e;
                if (!_known.TryGetValue(keys[i].Key, out e) || e.Stamp != keys[i].Stamp) continue;
                var now = data[i] ? FileStatus.Available : FileStatus.Missing;
                if (e.File == now) continue;
                e.File = now;
                changed = true;
            }
            if (changed) _changed?.Invoke();
        }

        private static bool PathEquals(string a, string b) =>
            string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// File is mutable so ApplyDisk can update the entry in place; path and stamp are fixed for
        /// its lifetime.
        /// </summary>
        private sealed class KnownEntry
        {
            public KnownEntry(string path, FileStatus file, int stamp)
            {
                Path = path; File = file; Stamp = stamp;
            }

            public string Path { get; }
            public FileStatus File { get; set; }
            public int Stamp { get; }
        }

        private sealed class CheckCandidate
        {
            public CheckCandidate(long key, string path, int stamp)
            {
                Key = key; Path = path; Stamp = stamp;
            }

            public long Key { get; }
            public string Path { get; }
            public int Stamp { get; }
        }
    }
}
