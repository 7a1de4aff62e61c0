using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Threading;

namespace AlraDex.Core.Watch
{
  /// <summary>
  /// Watches the FOLDERS, never the files: they are filled one by one while the app runs, and «Сетевые файлы»
  /// must place each one the moment it lands. A wanted file that does not exist YET costs nothing, because its
  /// folder is watched: the file that lands there wakes the watch.
  /// </summary>
  /// <remarks>
  /// One <see cref="FileSystemWatcher"/> per folder with the wanted names looked up inside — the watcher count
  /// stays at the number of folders, not of files. Watcher events arrive on pool threads; only the delivery of
  /// <see cref="_changed"/> is posted to the dispatcher.
  ///
  /// <see cref="Watch"/> may be called many times in a row, and the events are folded into one delivery after
  /// <see cref="Quiet"/> silence, or at the latest after <see cref="Ceiling"/> from the first of them. A missing
  /// folder or a broken watcher is not a failure: the folder is re-checked every <see cref="RetryEvery"/> while
  /// wanted, and when it returns its files are reported.
  /// </remarks>
  public sealed class FileWatch : IDisposable
  {
    /// <summary>The quiet between the files of one landing wave.</summary>
    public static readonly TimeSpan Quiet = TimeSpan.FromMilliseconds(300);
    /// <summary>The longest a wave is held back before it is delivered.</summary>
    public static readonly TimeSpan Ceiling = TimeSpan.FromSeconds(2);
    /// <summary>How often a wanted-but-missing folder is re-checked.</summary>
    public static readonly TimeSpan RetryEvery = TimeSpan.FromSeconds(5);

    /// <summary>
    /// One shared empty map stands for "nothing wanted"; it is never mutated.
    /// </summary>
    private static readonly Dictionary<string, Names> NoFolders = new Dictionary<string, Names>();

    private readonly Action<IList<string>> _changed;
    private readonly Dispatcher _dispatcher;
    private readonly TimeSpan _quiet;
    private readonly TimeSpan _retry;
    private readonly object _sync = new object();
    private readonly System.Threading.Timer _quietTimer;
    private readonly System.Threading.Timer _retryTimer;
    /// <summary>
    /// The field is swapped whole under _sync and never edited in place, so a pass can read its
    /// snapshot without holding the lock.
    /// </summary>
    private Dictionary<string, Names> _wanted = NoFolders;
    // The scan pass's alone: folder key (path, case-insensitive) → its live watcher, and the keys whose folder is still missing.
    private readonly Dictionary<string, Folder> _live = new Dictionary<string, Folder>(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _missing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    // Under _sync: the folders whose watcher broke, the files pending delivery, when the first of them arrived,
    // and the flags of the scan pass.
    private readonly HashSet<string> _broken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _pending = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private DateTime _firstAt;
    // Written by the scan pass only, read through Volatile.
    private int _watching, _waiting;

    private bool _passing, _again, _disposed;

    public FileWatch(Action<IList<string>> changed, Dispatcher dispatcher = null,
      TimeSpan? quiet = null, TimeSpan? retry = null)
    {
      _changed = changed ?? throw new ArgumentNullException("changed");
      _dispatcher = dispatcher ?? Dispatcher.CurrentDispatcher;
      _quiet = quiet ?? Quiet;
      _retry = retry ?? RetryEvery;
      // Both timers are created stopped (-1, -1) and are only ever armed as one-shots.
      _quietTimer = new System.Threading.Timer(_ => QuietEnded(), null, -1, -1);
      _retryTimer = new System.Threading.Timer(_ => Kick(), null, -1, -1);
    }

    /// <summary>Folders with a live watcher.</summary>
    public int Watching { get { return System.Threading.Volatile.Read(ref _watching); } }
    /// <summary>Wanted folders with no folder on disk — waiting until one appears.</summary>
    public int Waiting { get { return System.Threading.Volatile.Read(ref _waiting); } }
    /// <summary>True while a scan pass is running.</summary>
    public bool Busy { get { lock (_sync) return _passing; } }

    /// <summary>
    /// Watches exactly these FILES' folders together with the files themselves (duplicates in any case
    /// collapse — Windows paths are case-insensitive); an empty or null list means not a file watched at all.
    /// </summary>
    public void Watch(IEnumerable<string> files)
    {
      var wanted = new Dictionary<string, Names>(StringComparer.OrdinalIgnoreCase);
      foreach (var file in files ?? new string[0])
      {
        string folder, name;
        if (!Split(file, out folder, out name)) continue;
        Names names;
        if (!wanted.TryGetValue(folder, out names)) wanted[folder] = names = new Names(folder);
        // Two spellings of one file differing only in case map to one entry, and the first one
        // seen is the one reported.
        if (!names.Files.ContainsKey(name)) names.Files[name] = file; // the first SPELLING of that file wins
      }
      // A Watch call after Dispose is ignored, so a disposed instance never starts watching again.
      lock (_sync)
        if (_disposed) return;
        else _wanted = wanted;
      Kick();
    }

    /// <summary>Stops the watching and drops what is still pending — a quit is not a signal about files.</summary>
    public void Dispose()
    {
      lock (_sync)
        if (_disposed) return;
        else
        {
          _disposed = true;
          _wanted = NoFolders;
          _pending.Clear();
        }
      _quietTimer.Change(-1, -1);
      _retryTimer.Change(-1, -1);
      Kick();
    }

    /// <summary>Folder and file NAME of a PATH; anything not rooted is skipped.</summary>
    private static bool Split(string file, out string folder, out string name)
    {
      folder = name = null;
      if (string.IsNullOrWhiteSpace(file)) return false;
      try
      {
        // Rooted paths are the only ones whose folder can be watched without depending on the
        // current directory.
        if (!Path.IsPathRooted(file)) return false; // «C:x\…» is drive-relative — GetFileName would split it apart
        name = Path.GetFileName(file);
        folder = Path.GetDirectoryName(file);
      }
      catch (ArgumentException) { return false; }
      if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(folder)) return false;
      // Trimming makes "C:\a\" and "C:\a" one key.
      folder = folder.TrimEnd('\\', '/');
      // Trimming "C:\" leaves "C:", which means the drive's current directory, so the backslash is
      // put back.
      if (folder.Length == 2 && folder[1] == ':') folder += "\\"; // a drive root survives its trimming
      return true;
    }

    /// <summary>One scan at a time: a request during a running scan makes it go round once more.</summary>
    private void Kick()
    {
      lock (_sync)
        if (_passing) { _again = true; return; }
        else _passing = true;
      // The scan runs on the pool because opening watchers on missing or network folders can
      // block.
      System.Threading.Tasks.Task.Run(() => Pass());
    }

    /// <summary>Keeps scanning until no newer request arrived during the last round.</summary>
    private void Pass()
    {
      for (;;)
      {
        Dictionary<string, Names> wanted;
        string[] broken;
        lock (_sync)
        {
          _again = false;
          wanted = _wanted;
          broken = new string[_broken.Count];
          _broken.CopyTo(broken);
          // The broken set is emptied under the same lock, so a folder breaking during this round
          // is handled in the next.
          _broken.Clear();
        }
        try { Apply(wanted, broken); }
        catch { /* an inaccessible folder must not kill the watch — the next pass re-scans it */ }
        lock (_sync)
          if (!_again) { _passing = false; return; }
      }
    }

    /// <summary>Brings the live watchers in line with the wanted set and reports the files of folders that returned.</summary>
    private void Apply(Dictionary<string, Names> wanted, string[] broken)
    {
      foreach (var key in broken)
      {
        Folder folder;
        if (!_live.TryGetValue(key, out folder)) continue;
        _live.Remove(key);
        Release(folder);
        // Folders no longer wanted are simply dropped, not tracked as missing.
        if (wanted.ContainsKey(key)) _missing.Add(key); // still wanted — re-opened on the retry grid
      }
      foreach (var key in new List<string>(_live.Keys))
        if (!wanted.ContainsKey(key))
        {
          var folder = _live[key];
          _live.Remove(key);
          Release(folder);
        }
      _missing.RemoveWhere(key => !wanted.ContainsKey(key)); // no longer wanted
      var landed = new List<string>();
      foreach (var pair in wanted)
      {
        Folder folder;
        // A live watcher is kept and only its names are swapped; Event reads Names through the
        // volatile field.
        if (_live.TryGetValue(pair.Key, out folder)) folder.Names = pair.Value;
        else
        {
          // A folder that vanished (network share unmounted, folder moved) announces its return.
          bool returning = _missing.Contains(pair.Key);
          folder = Open(pair.Value);
          if (folder == null) _missing.Add(pair.Key); // no folder yet (or not accessible) — the retry grid's
          else
          {
            _live[pair.Key] = folder;
            if (returning) { _missing.Remove(pair.Key); landed.AddRange(pair.Value.Files.Values); }
          }
        }
      }
      bool disposed;
      lock (_sync) disposed = _disposed; // Dispose may have run while the scan did — nothing survives it
      if (disposed)
      {
        // Watchers opened by this very pass are released too, because Dispose ran before they were
        // registered.
        foreach (var dead in _live.Values) Release(dead);
        _live.Clear();
        _missing.Clear();
      }
      System.Threading.Volatile.Write(ref _watching, _live.Count);
      System.Threading.Volatile.Write(ref _waiting, _missing.Count);
      if (landed.Count > 0) Touched(landed);
      // Once disposed the retry timer stays stopped, so no further pass can be kicked from it.
      if (!disposed)
        _retryTimer.Change(_missing.Count > 0 ? _retry : System.Threading.Timeout.InfiniteTimeSpan,
          System.Threading.Timeout.InfiniteTimeSpan);
    }

    private Folder Open(Names names)
    {
      FileSystemWatcher watcher = null;
      Folder folder;
      try
      {
        if (!Directory.Exists(names.Path)) return null;
        watcher = new FileSystemWatcher(names.Path)
        {
          IncludeSubdirectories = false,
          // Names created, renamed or deleted, and content written.
          NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
            | NotifyFilters.CreationTime,
          InternalBufferSize = 32768,
        };
        // The handlers capture the Folder, so each event knows which names to match and whether it
        // was released.
        folder = new Folder(names, watcher);
        watcher.Created += (_, e) => Event(folder, e.Name, null);
        watcher.Changed += (_, e) => Event(folder, e.Name, null);
        watcher.Deleted += (_, e) => Event(folder, e.Name, null);
        watcher.Renamed += (_, e) => Event(folder, e.Name, e.OldName);
        watcher.Error += (_, e) => Broken(folder); // the folder may have gone or become unserviceable
        watcher.EnableRaisingEvents = true;
        return folder;
      }
      catch { watcher?.Dispose(); return null; }
    }

    /// <summary>Stops the folder's reporting and disposes its watcher.</summary>
    private static void Release(Folder folder)
    {
      // The flag is set before disposal, so events racing the dispose are ignored.
      folder.Released = true;
      try
      {
        folder.Watcher.EnableRaisingEvents = false;
        folder.Watcher.Dispose();
      }
      catch { }
    }

    /// <summary>Only wanted files are passed on.</summary>
    private void Event(Folder folder, string name, string oldName)
    {
      if (folder.Released) return;
      var files = folder.Names.Files;
      var hit = new List<string>(2);
      string file;
      if (name != null && files.TryGetValue(name, out file)) hit.Add(file);
      // A rename reports both the new and the old name when each is wanted, but only once if both
      // are the same file.
      if (oldName != null && files.TryGetValue(oldName, out file) && !hit.Contains(file)) hit.Add(file);
      if (hit.Count > 0) Touched(hit);
    }

    /// <summary>The folder is gone or its watcher failed: its files announce their state, and the retry grid decides the rest.</summary>
    private void Broken(Folder folder)
    {
      if (folder.Released) return; // already released or already reported
      // The flag both silences further events and ensures the break is reported only once.
      folder.Released = true;
      Touched(new List<string>(folder.Names.Files.Values));
      lock (_sync)
        if (_disposed) return;
        else _broken.Add(folder.Names.Path);
      Kick();
    }

    /// <summary>
    /// Files touched: the first of them opens the <see cref="Ceiling"/> window, and the delivery waits until
    /// the window shuts or until <see cref="Quiet"/> passes without a new one — whichever comes first.
    /// </summary>
    private void Touched(IEnumerable<string> files)
    {
      lock (_sync)
      {
        if (_disposed) return;
        var now = DateTime.UtcNow;
        // The ceiling window opens with the first pending file only; later files cannot push it
        // back.
        if (_pending.Count == 0) _firstAt = now;
        foreach (var file in files) _pending.Add(file);
        var untilCeiling = Ceiling - (now - _firstAt);
        // The wait is the smaller of the quiet and the time left to the ceiling. For example, 1.9
        // s after the first file the wait is 0.1 s, not 0.3 s.
        var wait = untilCeiling < _quiet ? untilCeiling : _quiet;
        if (wait < TimeSpan.Zero) wait = TimeSpan.Zero;
        _quietTimer.Change(wait, System.Threading.Timeout.InfiniteTimeSpan);
      }
    }

    /// <summary>The silence (or the ceiling) passed: the dispatcher hears it once.</summary>
    private void QuietEnded()
    {
      List<string> files;
      lock (_sync)
      {
        if (_disposed || _pending.Count == 0) return;
        files = new List<string>(_pending);
        _pending.Clear();
      }
      // BeginInvoke throwing because the dispatcher is shutting down loses the batch on purpose.
      try { _dispatcher.BeginInvoke((Action)(() => Deliver(files))); } catch { } // shutting-down dispatcher
    }

    private void Deliver(IList<string> files)
    {
      // Disposal is checked again on the dispatcher thread, because it may have happened after the
      // post.
      lock (_sync) if (_disposed) return; // a Dispose may have overtaken the invoke
      _changed(files);
    }

    /// <summary>A folder's wanted names: file name → owning PATH, in its own spelling.</summary>
    private sealed class Names
    {
      public Names(string path) { Path = path; }
      public string Path { get; private set; }
      public Dictionary<string, string> Files { get; private set; }
        = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>A live folder watching: its watcher and the names it currently serves.</summary>
    private sealed class Folder
    {
      private volatile Names _names;
      private volatile bool _released;
      public Folder(Names names, FileSystemWatcher watcher) { _names = names; Watcher = watcher; }
      public FileSystemWatcher Watcher { get; private set; }
      public Names Names { get { return _names; } set { _names = value; } }
      /// <summary>Stop reporting — set before the watcher is disposed.</summary>
      public bool Released { get { return _released; } set { _released = value; } }
    }
  }
}
