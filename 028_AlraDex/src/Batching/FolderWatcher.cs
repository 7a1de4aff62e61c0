/*
 * Watches the folders that hold a set of wanted files and reports, on the dispatcher thread, which
 * of those files were created, changed, deleted or renamed. SetWanted groups the paths by folder
 * and starts a background pass. The pass opens a FileSystemWatcher for each existing folder,
 * closes those no longer wanted, and retries missing folders on a timer. Watcher events map file
 * names back to the wanted full paths and add them to a pending set, which a quiet timer flushes
 * as one batch. When a watcher raises an error, or a missing folder appears, all of that folder's
 * wanted files are reported.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace Batching;

/// <summary>
/// Reports the file names that change beneath the folders a screen names, so the screen is
/// told only when one of them changes.
/// </summary>
public sealed class FolderWatcher : IDisposable
{
    /// <summary>
    /// Default wait after the last change before a batch is delivered. Each new change restarts the
    /// wait, but delivery comes no later than Ceiling after the first pending change.
    /// </summary>
    public static readonly TimeSpan Quiet = TimeSpan.FromMilliseconds(300);

    public static readonly TimeSpan Ceiling = TimeSpan.FromSeconds(2);

    /// <summary>
    /// How often a folder that could not be watched is looked for again.
    /// </summary>
    public static readonly TimeSpan RetryEvery = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Shared empty map, used before any SetWanted and after Dispose; passes only read it.
    /// </summary>
    private static readonly Dictionary<string, FolderSpec> NoFolders = new Dictionary<string, FolderSpec>();
    private readonly Action<IList<string>> _changed;
    private readonly Dispatcher _dispatcher;
    private readonly TimeSpan _quiet;
    private readonly TimeSpan _retry;
    private readonly Timer _quietTimer;
    private readonly Timer _retryTimer;

    /// <summary>
    /// Time the oldest pending change arrived. It is set only when the pending set goes from empty
    /// to non-empty.
    /// </summary>
    private DateTime _firstAt;
    /// <summary>
    /// _passing is true while a pass loop runs, and _again asks that loop to run once more. This
    /// way requests made during a pass are not lost and passes never overlap.
    /// </summary>
    private bool _passing;
    private bool _again;
    private bool _disposed;

    /// <summary>
    /// Counts published by each pass for the Watching and Waiting properties: live watchers, and
    /// wanted folders that could not be watched.
    /// </summary>
    private int _watching;

    private int _waiting;

    /// <summary>
    /// Maps each folder path to its open watcher. Only passes touch it, and they run one at a time,
    /// so it is not locked.
    /// </summary>
    private readonly Dictionary<string, WatchedFolder> _live = new Dictionary<string, WatchedFolder>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// _missing holds wanted folders that have no watcher. _broken holds folders whose watcher
    /// raised Error and that wait for the next pass. _pending holds full paths waiting for the next
    /// delivery.
    /// </summary>
    private readonly HashSet<string> _missing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _broken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _pending = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private readonly object _sync = new object();
    /// <summary>
    /// Replaced whole under the lock and never edited, so a pass can keep using the map it took
    /// without holding the lock.
    /// </summary>
    private Dictionary<string, FolderSpec> _wanted = NoFolders;

    public FolderWatcher(Action<IList<string>> changed, Dispatcher dispatcher = null, TimeSpan? quiet = null, TimeSpan? retry = null)
    {
        _changed    = changed ?? throw new ArgumentNullException("changed");
        _dispatcher = dispatcher ?? Dispatcher.CurrentDispatcher;
        _quiet      = quiet ?? Quiet;
        _retry      = retry ?? RetryEvery;
        _quietTimer = new Timer(state => this.Flush(), null, Timeout.Infinite, Timeout.Infinite);
        _retryTimer = new Timer(state => this.StartPass(), null, Timeout.Infinite, Timeout.Infinite);
    }

    public int Watching
    {
        get { return Volatile.Read(ref _watching); }
    }

    public int Waiting
    {
        get { return Volatile.Read(ref _waiting); }
    }

    public bool Busy
    {
        get { lock (_sync) return _passing; }
    }

    public void SetWanted(IEnumerable<string> files)
    {
        Dictionary<string, FolderSpec> wanted = new Dictionary<string, FolderSpec>(StringComparer.OrdinalIgnoreCase);
        // Invalid or relative paths are dropped. If a name is given twice in one folder, in any
        // letter case, the first full path is kept.
        foreach (string file in files ?? new string[0])
        {
            string folder, name;
            if (TrySplit(file, out folder, out name))
            {
                FolderSpec spec;
                if (!wanted.TryGetValue(folder, out spec)) wanted[folder] = spec = new FolderSpec(folder);
                if (!spec.Files.ContainsKey(name)) spec.Files[name] = file;
            }
        }

        lock (_sync)
        {
            if (_disposed) return;
            _wanted = wanted;
        }

        // Called outside the lock, because StartPass takes the lock itself.
        this.StartPass();
    }

    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed) return;

            _disposed = true;
            _wanted   = NoFolders;
            _pending.Clear();
        }

        _quietTimer.Change(Timeout.Infinite, Timeout.Infinite);
        _retryTimer.Change(Timeout.Infinite, Timeout.Infinite);
        // The pass this starts sees the empty map and the disposed flag, and releases every
        // watcher.
        this.StartPass();
    }

    private static bool TrySplit(string file, out string folder, out string name)
    {
        folder = name = null;
        if (String.IsNullOrWhiteSpace(file)) return false;

        try
        {
            // Relative paths return false. A path that the Path methods reject with
            // ArgumentException also returns false.
            if (!Path.IsPathRooted(file)) return false;

            name = Path.GetFileName(file);
            folder = Path.GetDirectoryName(file);
        }
        catch (ArgumentException)
        {
            return false;
        }

        if (String.IsNullOrEmpty(name) || String.IsNullOrEmpty(folder)) return false;

        // Trailing separators are trimmed so that one folder maps to one key. A drive root such as
        // C:\ trims to C: and gets its separator back, since C: alone names the drive's current
        // folder.
        folder = folder.TrimEnd('\\', '/');
        if (folder.Length == 2 && folder[1] == ':') folder = folder + Path.DirectorySeparatorChar;

        return true;
    }

    private void StartPass()
    {
        lock (_sync)
        {
            if (_passing)
            {
                _again = true;
                return;
            }

            _passing = true;
        }

        // The pass runs on a pool thread, because it checks folders on disk and opens and disposes
        // watchers.
        Task.Run(this.RunPasses);
    }

    private void RunPasses()
    {
        while (true)
        {
            Dictionary<string, FolderSpec> wanted; string[] broken;

            lock (_sync)
            {
                // Cleared before the snapshot is taken, so a request that arrives during Pass sets
                // it again and causes one more loop.
                _again  = false;
                wanted   = _wanted;
                broken = new string[_broken.Count];
                _broken.CopyTo(broken);
                _broken.Clear();
            }

            // A pass that throws is dropped, and the loop still ends or repeats as _again says.
            try { this.Pass(wanted, broken); }
            catch { }

            // Checked under the same lock StartPass uses, so a StartPass call either sees _passing
            // still true or starts a new loop.
            lock (_sync)
            {
                if (!_again)
                {
                    _passing = false;
                    return;
                }
            }
        }
    }

    private void Pass(Dictionary<string, FolderSpec> wanted, string[] broken)
    {
        foreach (string path in broken)
        {
            WatchedFolder folder;
            if (_live.TryGetValue(path, out folder))
            {
                _live.Remove(path);
                Release(folder);
                // A broken folder that is still wanted goes to missing. It is then rewatched below
                // and, once that works, all its files are reported.
                if (wanted.ContainsKey(path)) _missing.Add(path);
            }
        }

        foreach (string path in new List<string>(_live.Keys))
        {
            if (!wanted.ContainsKey(path))
            {
                WatchedFolder folder = _live[path];
                _live.Remove(path);
                Release(folder);
            }
        }
        _missing.RemoveWhere(missing => !wanted.ContainsKey(missing));

        List<string> send = new List<string>();
        foreach (KeyValuePair<string, FolderSpec> entry in wanted)
        {
            WatchedFolder folder;
            // An already watched folder just gets the new file map. Its event handlers read Names,
            // so they match against the new map from then on.
            if (_live.TryGetValue(entry.Key, out folder)) { folder.Names = entry.Value; continue; }

            bool wasMissing = _missing.Contains(entry.Key);
            folder = this.Watch(entry.Value);
            if (folder == null) { _missing.Add(entry.Key); continue; }

            _live[entry.Key] = folder;

            // Only a folder that was missing reports all its files when watching succeeds, since
            // they may have changed while unwatched. A folder watched for the first time reports
            // nothing.
            if (wasMissing)
            {
                _missing.Remove(entry.Key);
                send.AddRange(entry.Value.Files.Values);
            }
        }

        bool disposed;
        lock (_sync) disposed = _disposed;
        // Dispose can happen during this pass; checking here releases anything the pass has just
        // opened.
        if (disposed)
        {
            foreach (WatchedFolder folder in _live.Values) Release(folder);
            _live.Clear();
            _missing.Clear();
        }

        Volatile.Write(ref _watching, _live.Count);
        Volatile.Write(ref _waiting, _missing.Count);

        if (send.Count > 0) this.Queue(send);

        // While any folder is missing, the retry timer fires StartPass once after _retry;
        // otherwise it is switched off.
        if (!disposed) _retryTimer.Change(_missing.Count > 0 ? _retry : Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    private WatchedFolder Watch(FolderSpec spec)
    {
        FileSystemWatcher watcher = null;

        try
        {
            if (!Directory.Exists(spec.Path)) return null;

            // Only the folder's own entries are watched, with a 32 KB event buffer. A buffer
            // overflow shows up as the Error event.
            watcher = new FileSystemWatcher(spec.Path)
            {
                IncludeSubdirectories = false,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                InternalBufferSize = 32 * 1024
            };

            WatchedFolder folder = new WatchedFolder(spec, watcher);
            // Renames pass both names, so a wanted file is reported whether it is renamed away or
            // renamed into place.
            watcher.Created += (sender, e) => this.OnName(folder, e.Name, null);
            watcher.Changed += (sender, e) => this.OnName(folder, e.Name, null);
            watcher.Deleted += (sender, e) => this.OnName(folder, e.Name, null);
            watcher.Renamed += (sender, e) => this.OnName(folder, e.Name, e.OldName);
            System.IO.ErrorEventHandler onError = (sender, e) => this.OnBroken(folder);

            watcher.Error += onError;
            watcher.EnableRaisingEvents = true;

            return folder;
        }
        catch
        {
            // Any failure after the watcher was created disposes it, and the folder is counted as
            // missing.
            watcher?.Dispose();
            return null;
        }
    }

    private static void Release(WatchedFolder folder)
    {
        // Set first, so that events already on their way from this watcher are ignored by OnName
        // and OnBroken.
        folder.Released = true;

        try
        {
            folder.Watcher.EnableRaisingEvents = false;
            folder.Watcher.Dispose();
        }
        catch { }
    }

    private void OnName(WatchedFolder folder, string name, string oldName)
    {
        if (folder.Released) return;

        Dictionary<string, string> files = folder.Names.Files;
        List<string> hits = new List<string>(2);

        string file;
        // File names are looked up ignoring case. A rename between two wanted names reports both,
        // and the same path is not added twice.
        if (name != null && files.TryGetValue(name, out file)) hits.Add(file);
        if (oldName != null && files.TryGetValue(oldName, out file) && !hits.Contains(file)) hits.Add(file);

        if (hits.Count > 0) this.Queue(hits);
    }

    private void OnBroken(WatchedFolder folder)
    {
        if (folder.Released) return;
        folder.Released = true;

        // Events may have been lost, so every wanted file in the folder is reported before a pass
        // reopens the folder.
        this.Queue(new List<string>(folder.Names.Files.Values));

        lock (_sync)
        {
            if (_disposed) return;
            _broken.Add(folder.Names.Path);
        }

        this.StartPass();
    }

    private void Queue(IEnumerable<string> files)
    {
        lock (_sync)
        {
            if (_disposed) return;

            DateTime now = DateTime.UtcNow;
            if (_pending.Count == 0) _firstAt = now;

            foreach (string file in files) _pending.Add(file);

            // The wait is the quiet time, cut short so that delivery comes no later than Ceiling
            // after the first pending change. With 300 ms quiet and a change every 100 ms, each
            // change pushes the timer out 300 ms. At 1.9 s, hold is only 100 ms, so the batch goes
            // out at 2 s.
            TimeSpan hold = Ceiling - (now - _firstAt);
            TimeSpan wait = hold < _quiet ? hold : _quiet;
            if (wait < TimeSpan.Zero) wait = TimeSpan.Zero;

            _quietTimer.Change(wait, Timeout.InfiniteTimeSpan);
        }
    }

    private void Flush()
    {
        List<string> files;

        lock (_sync)
        {
            // A timer that fires after Dispose, or when nothing is pending, does nothing.
            if (_disposed || _pending.Count == 0) return;

            files = new List<string>(_pending);
            _pending.Clear();
        }

        // The batch is sent to the dispatcher thread. If BeginInvoke throws, that batch is
        // dropped.
        try { _dispatcher.BeginInvoke(new Action(() => this.Deliver(files))); }
        catch { }
    }

    private void Deliver(IList<string> files)
    {
        lock (_sync)
        {
            // Checked again on the dispatcher thread, because Dispose may run between Flush and
            // delivery.
            if (_disposed) return;
        }

        // An exception from the callback is logged and does not reach the dispatcher.
        try { _changed(files); }
        catch (Exception error)
        {
            try { AlraDex.Core.Diagnostics.Line("a screen did not take its answer: " + files.Count + ": " + AlraDex.Core.RevitErrors.Detail(error)); }
            catch { }
        }
    }

    private sealed class FolderSpec
    {
        public FolderSpec(string path)
        {
            Path = path;
        }

        public string Path { get; }

        /// <summary>
        /// Maps each file name to the full path given to SetWanted, compared ignoring case.
        /// </summary>
        public Dictionary<string, string> Files { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    private sealed class WatchedFolder
    {
        /// <summary>
        /// Volatile because a pass replaces Names and Release sets Released while watcher events
        /// read both on other threads.
        /// </summary>
        private volatile FolderSpec _names;
        private volatile bool _released;

        public WatchedFolder(FolderSpec names, FileSystemWatcher watcher)
        {
            _names  = names;
            Watcher = watcher;
        }

        public FileSystemWatcher Watcher { get; }

        public FolderSpec Names
        {
            get { return _names; }
            set { _names = value; }
        }

        public bool Released
        {
            get { return _released; }
            set { _released = value; }
        }
    }
}
