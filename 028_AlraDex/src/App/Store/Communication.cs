/*
 * Holds two static helpers: UpdateChecker runs an installed updater from a per-user local folder
 * and interprets its outcome, and LogQueue appends JSON lines to a shared queue file.
 * UpdateChecker reads key=value settings from a config file next to the updater, starts it with a
 * fixed argument, waits with a timeout, then parses only the log text written after the run
 * started. LogQueue buffers lines in memory under Gate. A single background thread drains them and
 * writes them while holding a named mutex derived from the file path, so processes using the same
 * file take turns. The file is trimmed past 2 MiB and deleted or emptied once logging is turned
 * off.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using Batching;
using la;
namespace App.Store
{
    /// <summary>
    /// Every path is derived from Dir, so the updater, its config and its log always sit in the
    /// same folder.
    /// </summary>
    public static class UpdateChecker
    {
        public static string Dir
        {
            // Recomputed on every access; nothing here is cached.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Messages.J()); }
        }
        public static string ExePath
        {
            get { return Path.Combine(Dir, Messages.bb()); }
        }
        private static string ConfigPath
        {
            get { return Path.Combine(Dir, Messages.gl()); }
        }
        private static string LogPath
        {
            get { return Path.Combine(Dir, Messages.gM()); }
        }
        public static bool IsInstalled
        {
            get { return File.Exists(ExePath); }
        }
        /// <summary>
        /// Returns the value of the first line whose key, trimmed and lower-cased, equals either
        /// accepted key. Blank lines, lines starting with the comment prefix and lines with nothing
        /// before '=' are skipped. A missing file or any read error gives an empty string.
        /// </summary>
        public static string ReadChannel()
        {
            try
            {
                if (!File.Exists(ConfigPath))
                    return string.Empty;
                foreach (string raw in File.ReadAllLines(ConfigPath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith(Messages.gm()))
                        continue;
                    int eq = line.IndexOf('=');
                    if (eq <= 0)
                        continue;
                    string key = line.Substring(0, eq).Trim().ToLowerInvariant();
                    if (key == Messages.gN() || key == Messages.gn())
                        return line.Substring(eq + 1).Trim();
                }
            }
            catch { }
            return string.Empty;
        }
        /// <summary>
        /// Defaults to true: with no file, no matching key or a read error, updates stay on. Only
        /// the first matching key counts. Its value turns updates off when it equals either of two
        /// set values, the first compared without regard to case.
        /// </summary>
        public static bool IsUpdateEnabled()
        {
            try
            {
                if (!File.Exists(ConfigPath))
                    return true;
                foreach (string raw in File.ReadAllLines(ConfigPath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith(Messages.gm()))
                        continue;
                    int eq = line.IndexOf('=');
                    if (eq <= 0 || line.Substring(0, eq).Trim().ToLowerInvariant() != Messages.gO())
                        continue;
                    string value = line.Substring(eq + 1).Trim();
                    return !value.Equals(Messages.eI(), StringComparison.OrdinalIgnoreCase)
                        && value != Messages.CU();
                }
            }
            catch { }
            return true;
        }
        /// <summary>
        /// Error stays empty on success. Callers tell outcomes apart by which of Error,
        /// AvailableVersion and UpdateAvailable is set.
        /// </summary>
        public sealed class UpdateResult
        {
            public bool UpdateAvailable;
            public string AvailableVersion = string.Empty;
            public string NotesUrl = string.Empty;
            public string Error = string.Empty;
        }
        public static UpdateResult CheckForUpdate(TimeSpan timeout)
        {
            UpdateResult result = new UpdateResult();
            if (!IsInstalled)
            {
                result.Error = Messages.go();
                return result;
            }
            // The log's length before the run is saved so that ReadOutcome reads only what this
            // run appends. With no log yet it stays 0, which means the whole file is read.
            long offset = 0;
            try
            {
                if (File.Exists(LogPath))
                    offset = new FileInfo(LogPath).Length;
            }
            catch { }
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(ExePath, Messages.gP());
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                using (Process process = Process.Start(psi))
                {
                    if (process == null)
                    {
                        result.Error = Messages.gp();
                        return result;
                    }
                    // On timeout the process is killed on a best-effort basis and the log is not
                    // read at all.
                    if (!process.WaitForExit((int)timeout.TotalMilliseconds))
                    {
                        try { process.Kill(); }
                        catch { }
                        result.Error = Messages.gQ();
                        return result;
                    }
                    // Only exit code 10 sets UpdateAvailable. Any other exit code leaves it false,
                    // and the log text decides the rest.
                    result.UpdateAvailable = process.ExitCode == 10;
                }
            }
            catch (Exception ex)
            {
                result.Error = Messages.gq() + ex.Message;
                return result;
            }
            ReadOutcome(offset, result);
            // When neither the exit code nor the log produced a version or an error, a generic
            // error is filled in.
            if (result.Error.Length == 0 && result.AvailableVersion.Length == 0 && !result.UpdateAvailable)
                result.Error = Messages.gR();
            return result;
        }
        /// <summary>
        /// The patterns come from Messages. ReadOutcome tries them in a fixed order, and the first
        /// that matches decides the result.
        /// </summary>
        private static readonly Regex UpdateLine =
            new Regex(Messages.gv(), RegexOptions.IgnoreCase | RegexOptions.Multiline);
        private static readonly Regex UpToDateLine =
            new Regex(Messages.gW(), RegexOptions.IgnoreCase);
        private static readonly Regex SourceMissingLine =
            new Regex(Messages.gw(), RegexOptions.IgnoreCase);
        private static readonly Regex SignatureRejectedLine =
            new Regex(Messages.gX(), RegexOptions.IgnoreCase | RegexOptions.Multiline);
        private static readonly Regex ManifestUnavailableLine =
            new Regex(Messages.gx(), RegexOptions.IgnoreCase);
        private static readonly Regex ManifestParseErrorLine =
            new Regex(Messages.gY(), RegexOptions.IgnoreCase);
        private static readonly Regex ChannelMismatchLine =
            new Regex(Messages.gy(), RegexOptions.IgnoreCase);
        /// <summary>
        /// Fills out_result from the new log text. An unreadable or empty tail leaves the result as
        /// it was.
        /// </summary>
        private static void ReadOutcome(long offset, UpdateResult out_result)
        {
            string text;
            try
            {
                using (FileStream fs = new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // A log shorter than the saved offset has been truncated or recreated, so it
                    // is read from the start. FileShare.ReadWrite allows the updater to keep it
                    // open.
                    if (offset > fs.Length)
                        offset = 0;
                    fs.Seek(offset, SeekOrigin.Begin);
                    using (StreamReader reader = new StreamReader(fs, Encoding.UTF8))
                        text = reader.ReadToEnd();
                }
            }
            catch
            {
                return;
            }
            if (string.IsNullOrEmpty(text))
                return;
            // An available-update line wins over an up-to-date line, and both win over every error
            // pattern. So a run that logged an error before finding a version still reports the
            // version.
            Match match = UpdateLine.Match(text);
            if (match.Success)
            {
                // Groups are looked up by name. A name the pattern does not define yields an empty
                // Value rather than an exception.
                out_result.AvailableVersion = match.Groups[Messages.gr()].Value;
                out_result.NotesUrl = match.Groups[Messages.gS()].Value;
                return;
            }
            match = UpToDateLine.Match(text);
            if (match.Success)
            {
                out_result.AvailableVersion = match.Groups[Messages.gr()].Value;
                return;
            }
            if (SourceMissingLine.IsMatch(text))
            {
                out_result.Error = Messages.gs();
                return;
            }
            match = SignatureRejectedLine.Match(text);
            if (match.Success)
            {
                // The captured group text is placed between two fixed message parts.
                out_result.Error = Messages.gT() + match.Groups[Messages.gt()].Value + Messages.g();
                return;
            }
            if (ManifestUnavailableLine.IsMatch(text))
            {
                out_result.Error = Messages.gU();
                return;
            }
            if (ManifestParseErrorLine.IsMatch(text))
            {
                out_result.Error = Messages.gu();
                return;
            }
            if (ChannelMismatchLine.IsMatch(text))
            {
                out_result.Error = Messages.gV();
                return;
            }
        }
    }
    /// <summary>
    /// Only the writer thread touches the file. Enqueue, Notify, TryClear and Stop change the
    /// in-memory state under Gate and wake that thread.
    /// </summary>
    public static class LogQueue
    {
        /// <summary>
        /// 2 MiB is 2,097,152 bytes. When the file exceeds this, TrimIfHuge keeps about the last 1
        /// MiB.
        /// </summary>
        private const long MaxBytes = 2L * 1024 * 1024;
        /// <summary>
        /// The writer waits up to 2 s for the cross-process mutex, while TryClear, called from the
        /// UI, waits only 1 s (UiWaitMs).
        /// </summary>
        private const int WriterWaitMs = 2000;
        private const int UiWaitMs = 1000;
        private static readonly Queue<string> Pending = new Queue<string>();
        private static readonly object Gate = new object();
        private static Thread _writer;
        private static bool _stop;
        /// <summary>
        /// Set when a clear could not finish at once. The writer then wakes every second instead of
        /// every five and retries the removal.
        /// </summary>
        private static volatile bool _clearPending;
        private static readonly object MutexGate = new object();
        private static Mutex _mutex;
        private static string _mutexName;
        public static string Folder
        {
            get { return AlraDex.Core.ProfileFolder.PathOf(new string[] { Messages.gZ() }); }
        }
        public static string QueueFile
        {
            get { return Path.Combine(Folder, Messages.gz()); }
        }
        public static void Enqueue(string fieldsJson)
        {
            if (string.IsNullOrEmpty(fieldsJson))
                return;
            lock (Gate)
            {
                // The oldest entry is dropped once more than 5000 are waiting. At 5000 the new
                // line makes 5001; at 5001 one is dropped and one added, so the queue never
                // exceeds 5001.
                if (Pending.Count > 5000)
                    Pending.Dequeue();
                Pending.Enqueue(fieldsJson);
                // Starts the writer lazily, on first use or after a previous writer has exited.
                EnsureWriter();
                Monitor.Pulse(Gate);
            }
        }
        internal static void Notify()
        {
            lock (Gate)
            {
                EnsureWriter();
                Monitor.Pulse(Gate);
            }
        }
        /// <summary>
        /// The in-memory queue is emptied first, so nothing pending is written back afterwards. If
        /// the file cannot be removed within 1 s, the writer retries later and false is returned.
        /// </summary>
        public static bool TryClear()
        {
            lock (Gate)
                Pending.Clear();
            if (RemoveQueueFile(UiWaitMs))
            {
                _clearPending = false;
                return true;
            }
            _clearPending = true;
            Notify();
            return false;
        }
        /// <summary>
        /// Waits at most 500 ms. The writer keeps draining and flushing pending lines before it
        /// exits, so Stop may return while it is still writing.
        /// </summary>
        public static void Stop()
        {
            Thread writer;
            lock (Gate)
            {
                _stop = true;
                writer = _writer;
                Monitor.Pulse(Gate);
            }
            try
            {
                if (writer != null)
                    writer.Join(TimeSpan.FromMilliseconds(500));
            }
            catch { }
        }
        /// <summary>
        /// Called only with Gate held, so two callers cannot both start a thread. Resetting _stop
        /// lets an Enqueue after a finished Stop start a fresh writer.
        /// </summary>
        private static void EnsureWriter()
        {
            if (_writer != null)
                return;
            _stop = false;
            _writer = new Thread(Run) { IsBackground = true, Name = Messages.HA(), Priority = ThreadPriority.BelowNormal };
            _writer.Start();
        }
        /// <summary>
        /// Each pass takes everything pending, first waiting up to 5 s (1 s while a clear is
        /// pending) if nothing is there. It exits only when stopping with an empty batch, clearing
        /// _writer under Gate. Flush runs outside the lock even for an empty batch, which is how a
        /// pending clear is retried on timed wake-ups.
        /// </summary>
        private static void Run()
        {
            while (true)
            {
                List<string> batch = new List<string>();
                lock (Gate)
                {
                    if (Pending.Count == 0 && !_stop)
                        Monitor.Wait(Gate, TimeSpan.FromSeconds(_clearPending ? 1 : 5));
                    while (Pending.Count > 0)
                        batch.Add(Pending.Dequeue());
                    if (batch.Count == 0 && _stop)
                    {
                        _writer = null;
                        break;
                    }
                }
                try
                {
                    Flush(batch);
                }
                catch { }
            }
        }
        /// <summary>
        /// While logging is off on disk, the batch is discarded. If the user opted out, the file is
        /// also removed; a failed removal keeps _clearPending set for the next pass.
        /// </summary>
        private static void Flush(List<string> batch)
        {
            if (!UsageLog.IsEnabledOnDisk())
            {
                if (UsageLog.OptedOut && (_clearPending || File.Exists(QueueFile)))
                {
                    if (RemoveQueueFile(WriterWaitMs))
                        _clearPending = false;
                }
                return;
            }
            _clearPending = false;
            if (batch.Count > 0)
                WriteBatch(batch);
        }
        private static void WriteBatch(List<string> batch)
        {
            // If the mutex cannot be created or taken within 2 s, the batch is lost rather than
            // requeued.
            Mutex gate = QueueMutex();
            if (gate == null || !WaitForQueue(gate, WriterWaitMs))
                return;
            // Пока мьютекс очереди удерживается, поток работает с обычным приоритетом.
            Thread thread = Thread.CurrentThread;
            ThreadPriority oldPriority = thread.Priority;
            try
            {
                thread.Priority = ThreadPriority.Normal;
            }
            catch { }
            try
            {
                // Checked again after the mutex is taken, so logging switched off during the wait
                // prevents the write.
                if (!UsageLog.IsEnabledOnDisk())
                    return;
                Directory.CreateDirectory(Folder);
                StringBuilder sb = new StringBuilder();
                // Each entry becomes one '\n'-terminated line, encoded as UTF-8 without a BOM and
                // appended in a single write.
                foreach (string fields in batch)
                    sb.Append(fields).Append('\n');
                byte[] bytes = new UTF8Encoding(false).GetBytes(sb.ToString());
                using (FileStream fs = new FileStream(QueueFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                    fs.Write(bytes, 0, bytes.Length);
                // Runs while the mutex is still held, so no other holder of it appends during the
                // trim.
                TrimIfHuge();
                return;
            }
            catch { }
            finally
            {
                ReleaseQueue(gate);
                try
                {
                    thread.Priority = oldPriority;
                }
                catch { }
            }
        }
        private static void TrimIfHuge()
        {
            try
            {
                FileInfo fi = new FileInfo(QueueFile);
                if (!fi.Exists || fi.Length <= MaxBytes)
                    return;
                using (FileStream fs = new FileStream(QueueFile, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    if (fs.Length <= MaxBytes)
                        return;
                    byte[] data = new byte[fs.Length];
                    int read = 0;
                    while (read < data.Length)
                    {
                        int n = fs.Read(data, read, data.Length - read);
                        if (n <= 0)
                            return;
                        read += n;
                    }
                    // Worked example: a 3,000,000-byte file gives start = 3,000,000 − 1,048,576 =
                    // 1,951,424.
                    int start = (int)(data.Length - MaxBytes / 2);
                    // Byte 10 is '\n'. The search starts one byte before the cut, so if a line
                    // ends exactly there, the kept part begins at the cut.
                    int nl = Array.IndexOf(data, (byte)10, start - 1);
                    // With no newline after the cut, nothing is kept and the file ends up empty.
                    int from = nl < 0 ? data.Length : nl + 1;
                    fs.Position = 0;
                    fs.Write(data, from, data.Length - from);
                    // The kept tail is copied to the front and the file is shortened to its
                    // length.
                    fs.SetLength(data.Length - from);
                }
            }
            catch { }
        }
        /// <summary>
        /// Returns true when the file is gone or emptied. Returns false when the mutex was not
        /// taken in time or the file could be neither deleted nor truncated.
        /// </summary>
        private static bool RemoveQueueFile(int timeoutMs)
        {
            try
            {
                if (!File.Exists(QueueFile))
                    return true;
                Mutex gate = QueueMutex();
                if (gate == null || !WaitForQueue(gate, timeoutMs))
                    return false;
                try
                {
                    // Up to three delete attempts, 30 ms apart, on IOException. Access denied
                    // stops retrying at once. If deletion fails, the file is truncated to zero
                    // length instead.
                    for (int attempt = 0; attempt < 3; attempt++)
                    {
                        try
                        {
                            if (!File.Exists(QueueFile))
                                return true;
                            File.Delete(QueueFile);
                            return true;
                        }
                        catch (IOException)
                        {
                            Thread.Sleep(30);
                        }
                        catch (UnauthorizedAccessException)
                        {
                            break;
                        }
                    }
                    try
                    {
                        using (FileStream fs = new FileStream(QueueFile, FileMode.Open, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete))
                            fs.SetLength(0);
                        return true;
                    }
                    catch (FileNotFoundException)
                    {
                        // A file that disappeared in the meantime counts as removed.
                        return true;
                    }
                    catch (DirectoryNotFoundException)
                    {
                        return true;
                    }
                    catch
                    {
                        return false;
                    }
                }
                finally
                {
                    ReleaseQueue(gate);
                }
            }
            catch
            {
                return false;
            }
        }
        private static Mutex QueueMutex()
        {
            // The name joins a fixed prefix with a hash of the upper-cased path, so processes
            // naming the same file in any letter case open the same named mutex.
            string name = Messages.Ha() + Hash(QueueFile.ToUpperInvariant());
            lock (MutexGate)
            {
                // One Mutex object is reused while the name stays the same. A different path
                // replaces the cached one.
                if (_mutex != null && _mutexName == name)
                    return _mutex;
                try
                {
                    Mutex mutex = new Mutex(false, name);
                    _mutex = mutex;
                    _mutexName = name;
                    return mutex;
                }
                catch
                {
                    return null;
                }
            }
        }
        private static bool WaitForQueue(Mutex gate, int timeoutMs)
        {
            try
            {
                return gate.WaitOne(timeoutMs);
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex is still acquired by the waiting thread, so it counts as
                // taken.
                return true;
            }
            catch
            {
                return false;
            }
        }
        private static void ReleaseQueue(Mutex gate)
        {
            try
            {
                // Errors are ignored, for example releasing a mutex this thread does not own.
                gate.ReleaseMutex();
            }
            catch { }
        }
        private static string Hash(string text)
        {
            unchecked
            {
                // 64-bit FNV-1a over the string's UTF-16 chars, each char XORed in whole.
                // Unchecked lets the multiplication wrap.
                ulong hash = 14695981039346656037UL;
                foreach (char ch in text)
                {
                    hash ^= ch;
                    hash *= 1099511628211UL;
                }
                return hash.ToString(Messages.HB(), CultureInfo.InvariantCulture);
            }
        }
    }
}
