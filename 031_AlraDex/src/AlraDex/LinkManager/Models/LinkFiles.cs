using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Threading;
using AlraDex.Core.Watch;

namespace AlraDex.LinkManager.Models
{
    // Checks on disk whether the files of unloaded local links still exist.
    // The document arrives as plain rows.
    public sealed class LinkFiles
    {
        /// <summary>
        /// The interval passed to the disk check between automatic probes.
        /// </summary>
        public static readonly TimeSpan Every = TimeSpan.FromSeconds(3);

        public const string NotFoundLabel = "Не найдена";
        public const string CheckingLabel = "Проверяется";

        /// <summary>
        /// Rows are (key, path) pairs read fresh at each check, so probes follow the current
        /// document.
        /// </summary>
        private readonly Func<IEnumerable<KeyValuePair<long, string>>> _rows;
        private readonly Action _changed;
        private readonly DiskCheck<Probe, bool> _disk;

        // Existence is recorded next to the path it was checked at instead of chasing rows
        // through the refreshes.
        private readonly Dictionary<long, Entry> _known = new();
        /// <summary>
        /// Every new entry gets a fresh stamp, so an answer from a probe started before the entry
        /// was replaced is ignored.
        /// </summary>
        private int _stamp;

        public LinkFiles(Func<IEnumerable<KeyValuePair<long, string>>> rows, Action changed,
            Func<string, bool> exists = null, Dispatcher dispatcher = null, Func<DateTime> clock = null)
        {
            _rows = rows ?? throw new ArgumentNullException(nameof(rows));
            _changed = changed;
            var probe = exists ?? File.Exists;
            _disk = new DiskCheck<Probe, bool>(Probes,
                p => probe(p.Path), false, Answered, Every, dispatcher, clock);
        }

        public bool Busy => _disk.Busy;

        // What a refresh knows right now: the Revit label until the next check has answered,
        // and even then only when that answer was about this path.
        public LinkFile Seen(long key, string path, bool local, bool unloaded)
        {
            if (!local || !unloaded || string.IsNullOrWhiteSpace(path))
            {
                // Rows that are not local unloaded links drop their entry, so a later return to
                // unloaded starts a new check.
                _known.Remove(key);
                return LinkFile.NotChecked;
            }

            if (_known.TryGetValue(key, out var known) && SamePath(known.Path, path))
            {
                return known.File;
            }

            // A new or changed path gets Unknown and a new stamp until a probe about this exact
            // path answers.
            _known[key] = new Entry(path, LinkFile.Unknown, ++_stamp);
            return LinkFile.Unknown;
        }

        // A reload found the file gone: recording that here saves a probe the next
        // answer would have delivered anyway.
        public void NotFound(long key, string path, bool local)
        {
            if (!local || string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            // The fresh stamp makes any probe already in flight for the older entry stale.
            _known[key] = new Entry(path, LinkFile.Missing, ++_stamp);
        }

        // Whatever the last check reported, as long as it was about this path.
        public LinkFile Known(long key, string path)
            => _known.TryGetValue(key, out var known) && SamePath(known.Path, path)
                ? known.File
                : LinkFile.NotChecked;

        // Starts a check.
        public void Check(bool force = false) => _disk.Request(force, null);

        public void Close() => _disk.Close();

        // What is shown instead of the Revit status.
        public static string Label(LinkFile file, string revit) =>
             file switch
             {
                 LinkFile.Unknown => CheckingLabel,
                 LinkFile.Missing => NotFoundLabel,
                 _ => revit,
             };

        public static string Category(LinkFile file, string revit) =>
            file == LinkFile.Missing ? "notfound" : revit;

        private IEnumerable<Probe> Probes()
        {
            var rows = new List<Probe>();
            foreach (var row in _rows() ?? Array.Empty<KeyValuePair<long, string>>())
            {
                // Only rows with an entry for the same path are probed, so Seen must mark a row
                // before it can be checked.
                if (_known.TryGetValue(row.Key, out var known) && SamePath(known.Path, row.Value))
                {
                    rows.Add(new Probe(row.Key, known.Path, known.Stamp));
                }
            }

            return rows;
        }

        private void Answered(IList<Probe> probes, IList<bool> exists)
        {
            var changed = false;
            for (var i = 0; i < probes.Count; i++)
            {
                // A stale answer, for a removed key or a superseded stamp, is dropped.
                if (!_known.TryGetValue(probes[i].Key, out var known) || known.Stamp != probes[i].Stamp)
                {
                    continue;
                }

                var status = exists[i] ? LinkFile.Found : LinkFile.Missing;
                if (known.File != status)
                {
                    known.File = status;
                    changed = true;
                }
            }

            // The callback fires only when some status really changed, which avoids needless
            // refreshes.
            if (changed)
            {
                _changed?.Invoke();
            }
        }

        /// <summary>
        /// Windows paths are case-insensitive, so a path differing only in case keeps its entry.
        /// </summary>
        private static bool SamePath(string first, string second)
            => string.Equals(first, second, StringComparison.OrdinalIgnoreCase);

        private sealed class Entry
        {
            public Entry(string path, LinkFile file, int stamp)
            {
                Path = path;
                File = file;
                Stamp = stamp;
            }

            public string Path { get; }
            public LinkFile File { get; set; }
            public int Stamp { get; }
        }


        private sealed class Probe
        {
            public Probe(long key, string path, int stamp)
            {
                Key = key;
                Path = path;
                Stamp = stamp;
            }

            public long Key { get; }
            public string Path { get; }
            public int Stamp { get; }
        }
    }
}
