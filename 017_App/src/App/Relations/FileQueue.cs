/*
 * Buffers text rows and appends them, in order, to a shared destination file, keeping them through
 * write failures and across processes. Enqueue puts rows in an in-memory list, and Reconcile
 * appends that list to a local queue file at the constructor's path. TryFlush appends the
 * queue-file rows and then the memory rows to the destination, and Forget removes the same count
 * from the front of each. Two named system mutexes derived from the queue path coordinate all
 * processes that use the same queue: one guards the queue file and one lets a single flush run at
 * a time. A destination write whose outcome is unknown is recorded and checked on the next append,
 * so its rows are not written twice.
 */
using System;

namespace App.Relations
{
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using Strings;

    public sealed class FileQueue
    {
        private readonly string _queuePath;
        private readonly Mutex _queueLock;
        private readonly Mutex _flushLock;
        /// <summary>
        /// The _unsure fields describe one destination write whose result is unknown: its path, the
        /// byte offset where it began, its exact bytes and the number of rows they hold. A null
        /// _unsureBytes means no such write is pending.
        /// </summary>
        private string _unsurePath;
        private long _unsureOffset;
        private byte[] _unsureBytes;
        private int _unsureCount;

        public FileQueue(string queuePath)
        {
            _queuePath = queuePath;

            // The name joins a prefix from the string table with a hash of the upper-cased full
            // path. Different spellings or casings of one path therefore reach the same named
            // mutexes in every process, while other queue paths get other mutexes.
            string hash = StringTable.GetString621() + ValueHash(System.IO.Path.GetFullPath(queuePath).ToUpperInvariant());
            _queueLock = new Mutex(false, hash);
            // The flush mutex extends the queue mutex name with a suffix, giving a separate lock.
            // TryFlush holds it through the whole append, but it takes the queue mutex only for
            // short reads and rewrites, so Enqueue and Pending are not held up for the length of a
            // flush.
            _flushLock = new Mutex(false, hash + StringTable.GetString622());
        }

        // --- Слой 1: то, что записать не удалось (диск полон, файл занят, сети нет) ---
        private readonly List<string> _memory = new List<string>();
        /// <summary>
        /// Guards every access to _memory; it is held only for list copies and edits, never while a
        /// file is open.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// Keeps Reconcile from moving memory rows to the queue file while a flush holds a
        /// snapshot of them.
        /// </summary>
        private readonly object _reconcileGate = new object();

        /// <summary>
        /// Runs TryFlush calls on this instance one at a time, which also keeps _random,
        /// _forgetFailed and the unsure record to one flushing thread.
        /// </summary>
        private readonly object _writeGate = new object();
        /// <summary>
        /// Set by Forget when rows could not be removed from the queue file. Used only while
        /// _writeGate is held.
        /// </summary>
        private bool _forgetFailed;
        private readonly Random _random = new Random();

        /// <summary>
        /// How long short queue-file operations wait for the queue mutex before giving up for now.
        /// </summary>
        private static readonly TimeSpan QueueWait = TimeSpan.FromSeconds(3);

        public int Pending
        {
            get
            {
                int onDisk = 0;
                // If the mutex is not obtained within QueueWait, onDisk stays 0 and only memory
                // rows are counted; an unreadable file also counts as 0.
                Lock(_queueLock, QueueWait, () => { onDisk = Read().Count; });
                lock (_gate) return onDisk + _memory.Count;
            }
        }

        public void Enqueue(IEnumerable<string> lines)
        {
            // Null input counts as empty, and null or empty strings are dropped before anything is
            // queued.
            List<string> accepted = (lines ?? Enumerable.Empty<string>()).Where(line => !string.IsNullOrEmpty(line)).ToList();
            if (accepted.Count == 0) return;

            // Rows go to memory first, so they are kept even when the queue file cannot be
            // written; Reconcile then tries to move them into the file.
            lock (_gate) _memory.AddRange(accepted);
            Reconcile();
        }

        /// <summary>
        /// Appends every queued row to the destination at queuePath. It returns true once neither
        /// the queue file nor memory holds rows; otherwise problem holds the latest reason.
        /// patience bounds the wait for the flush mutex and sets the deadline for retries.
        /// </summary>
        public bool TryFlush(string queuePath, TimeSpan patience, out string problem)
        {
            problem = null;
            if (string.IsNullOrWhiteSpace(queuePath))
            {
                problem = StringTable.GetString623();
                return false;
            }

            lock (_writeGate)
            {
                // The deadline is taken before the flush-mutex wait, so that wait uses part of the
                // same budget. Example: with patience 60 s and the mutex obtained after 10 s, 50 s
                // remain for retries.
                DateTime deadline = DateTime.UtcNow + patience;
                if (!Lock(_flushLock, patience))
                {
                    problem = StringTable.GetString624();
                    return false;
                }

                try
                {
                    while (true)
                    {
                        // Moves memory rows into the queue file when it can, so they outlive the
                        // process. Rows it cannot move are still taken from memory below.
                        Reconcile();
                        List<string> batch = null;
                        if (!Lock(_queueLock, QueueWait, () => { batch = Read(); }))
                        {
                            problem = StringTable.GetString625();
                            if (DateTime.UtcNow >= deadline) return false;
                            // Random.Next excludes its upper bound, so the pause is 50 to 299 ms;
                            // the spread keeps contending processes from retrying in step.
                            Thread.Sleep(_random.Next(50, 300));
                            continue;
                        }

                        string appendProblem;
                        int persisted;
                        // While _reconcileGate is held, Reconcile cannot move memory rows into the
                        // queue file between the snapshot and Forget. Forget removes rows by count
                        // from the front of the file and of memory, so such a move would make it
                        // remove the wrong rows.
                        lock (_reconcileGate)
                        {
                            string[] memory;
                            lock (_gate) memory = _memory.ToArray();

                            string[] snapshot = batch.Concat(memory).ToArray();
                            // The loop ends when nothing is queued, the deadline has passed, or
                            // appended rows cannot leave the queue.
                            if (snapshot.Length == 0) return true;

                            if (TryAppend(queuePath, snapshot, out appendProblem, out persisted))
                            {
                                // Persisted rows are counted against the file batch first and then
                                // against memory. Example: batch 3, memory 2, persisted 5 gives
                                // Forget(3, 2); a proven earlier write of 2 rows gives Forget(2,
                                // 0).
                                Forget(Math.Min(persisted, batch.Count), Math.Max(0, persisted - batch.Count));
                                // If appended rows stay in the queue file, another pass would
                                // append them again, so the flush stops here.
                                if (_forgetFailed)
                                {
                                    problem = StringTable.GetString625();
                                    return false;
                                }
                                // Goes round again to take rows that arrived during the append.
                                continue;
                            }
                        }

                        // The append failed; its reason is kept and the loop retries after a
                        // random pause until the deadline passes.
                        problem = appendProblem;
                        if (DateTime.UtcNow >= deadline) return false;
                        Thread.Sleep(_random.Next(50, 300));
                    }
                }
                finally
                {
                    _flushLock.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Removes rows already appended to the destination. fromMemory rows are removed from the
        /// front of the list, then fromFile rows from the front of the queue file by rewriting the
        /// rest. _forgetFailed tells the caller whether the file part worked.
        /// </summary>
        private void Forget(int fromFile, int fromMemory)
        {
            _forgetFailed = false;
            if (fromMemory > 0)
            {
                lock (_gate) _memory.RemoveRange(0, Math.Min(fromMemory, _memory.Count));
            }

            if (fromFile == 0) return;
            // The longer 30 s wait applies because giving up here leaves appended rows in the
            // queue.
            if (!Lock(_queueLock, TimeSpan.FromSeconds(30), () =>
            {
                List<string> lines = Read();
                // An unreadable file also reads as empty; it must not be deleted.
                if (lines.Count == 0) { _forgetFailed = true; return; }
                Write(lines.Skip(Math.Min(fromFile, lines.Count)).ToList());
            })) _forgetFailed = true;
        }

        private bool TryAppend(string queuePath, string[] lines, out string problem, out int persisted)
        {
            problem = null;
            persisted = 0;
            try
            {
                string directory = System.IO.Path.GetDirectoryName(queuePath);
                // The destination directory is not created; a missing one becomes a problem
                // message and the rows stay queued.
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    problem = StringTable.GetString626();
                    return false;
                }

                // FileShare.None keeps other readers and writers out while the file is checked and
                // appended.
                using (FileStream file = new FileStream(queuePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                {
                    // A remembered write that is proven complete counts as this append. Its rows
                    // are reported as persisted and nothing new is written in this pass.
                    int proven = AcceptUnsure(queuePath, file, lines.Length);
                    if (proven > 0) { persisted = proven; return true; }

                    StringBuilder appended = new StringBuilder();
                    byte[] bom = new byte[0];
                    Encoding encoding;
                    long originalLength = file.Length;
                    // A new or empty file gets a UTF-8 byte-order mark and the header row before
                    // the rows.
                    if (originalLength == 0)
                    {
                        encoding = new UTF8Encoding(false);
                        bom = new UTF8Encoding(true).GetPreamble();
                        appended.Append(CsvLog.HeaderLine()).Append(StringTable.GetString606());
                    }
                    else
                    {
                        byte[] head = new byte[(int)Math.Min(originalLength, 64 * 1024)];
                        file.Seek(0, SeekOrigin.Begin);
                        int read = ReadFully(file, head);
                        // An existing file keeps its own encoding, detected from at most its first
                        // 64 KB.
                        encoding = CsvLog.DetectEncoding(head, read);

                        file.Seek(-1, SeekOrigin.End);
                        // If the file does not end with '\n', the row terminator is written first
                        // so the first new row starts on its own line.
                        if (file.ReadByte() != '\n') appended.Append(StringTable.GetString606());
                    }

                    foreach (string line in lines) appended.Append(line).Append(StringTable.GetString606());

                    byte[] content = encoding.GetBytes(appended.ToString());
                    byte[] data = new byte[bom.Length + content.Length];
                    System.Buffer.BlockCopy(bom, 0, data, 0, bom.Length);
                    System.Buffer.BlockCopy(content, 0, data, bom.Length, content.Length);

                    file.Seek(0, SeekOrigin.End);
                    try
                    {
                        file.Write(data, 0, data.Length);
                        // Flush(true) pushes the data to disk before the rows are treated as
                        // persisted and removed from the queue.
                        file.Flush(true);
                    }
                    catch
                    {
                        try
                        {
                            // After a failed write, the file is cut back to its original length so
                            // no partial row remains.
                            file.SetLength(originalLength);
                            file.Flush(true);
                        }
                        catch
                        {
                            // If truncation also fails, the attempt is recorded so the next
                            // TryAppend can check whether these bytes reached the file.
                            Remember(queuePath, originalLength, data, lines.Length);
                        }

                        throw;
                    }
                }
                persisted = lines.Length;
                return true;
            }
            catch (IOException exception)
            {
                // IOException and other errors are logged with a shortened message; denied access
                // only sets the problem.
                ProblemNumber.Log(StringTable.GetString627() + Safe(exception.Message));
                problem = StringTable.GetString628();
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                problem = StringTable.GetString629();
                return false;
            }
            catch (Exception exception)
            {
                ProblemNumber.Log(StringTable.GetString630() + Safe(exception.Message));
                problem = StringTable.GetString631();
                return false;
            }
        }

        /// <summary>
        /// Only one unsure write is kept; a later one replaces it.
        /// </summary>
        private void Remember(string queuePath, long offset, byte[] content, int count)
        {
            _unsurePath = queuePath;
            _unsureOffset = offset;
            _unsureBytes = content;
            _unsureCount = count;
        }

        /// <summary>
        /// Returns the remembered write's row count when all its bytes are found at its offset and
        /// it holds no more rows than wanted; otherwise 0. The record is cleared before the check,
        /// so it is judged once. Example: with 100 remembered bytes and 100 matching bytes after
        /// the offset, the write is proven. With only 40 matching bytes that end the file, the file
        /// is cut back to the offset and 0 is returned, so a full append follows.
        /// </summary>
        private int AcceptUnsure(string queuePath, FileStream file, int wanted)
        {
            if (_unsureBytes == null || !string.Equals(_unsurePath, queuePath, StringComparison.OrdinalIgnoreCase)) return 0;

            long offset = _unsureOffset;
            byte[] bytes = _unsureBytes;
            int count = _unsureCount;
            _unsureBytes = null;
            _unsurePath = null;

            if (file.Length <= offset) return 0;

            int length = (int)Math.Min(file.Length - offset, bytes.Length);
            byte[] proof = new byte[length];
            file.Seek(offset, SeekOrigin.Begin);
            if (ReadFully(file, proof) != length) return 0;
            for (int i = 0; i < length; i++)
            {
                if (proof[i] != bytes[i]) return 0;
            }

            if (length == bytes.Length)
            {
                return count <= wanted ? count : 0;
            }

            // A matching prefix is removed only when it is the file's tail; when other data
            // follows it, the file is left as it is.
            if (offset + length == file.Length) file.SetLength(offset);
            return 0;
        }

        /// <summary>
        /// Records a destination write that the caller could not confirm, starting at byte
        /// alreadyFile, with no byte-order mark, so the next append checks it.
        /// </summary>
        public void StageUnsureWrite(string queuePath, long alreadyFile, string[] lines, Encoding encoding)
        {
            StringBuilder text = new StringBuilder();
            foreach (string line in lines) text.Append(line).Append(StringTable.GetString606());
            Remember(queuePath, alreadyFile, encoding.GetBytes(text.ToString()), lines.Length);
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked, so this loops until the buffer is full or
        /// the stream ends, and returns the count read.
        /// </summary>
        private static int ReadFully(Stream stream, byte[] buffer)
        {
            int total = 0;
            while (total < buffer.Length)
            {
                int count = stream.Read(buffer, total, buffer.Length - total);
                if (count <= 0) break;
                total += count;
            }

            return total;
        }

        /// <summary>
        /// Copies the memory rows, appends the copy to the queue file under the queue mutex, then
        /// removes exactly that many rows from the front of memory. Enqueue adds only at the end,
        /// so rows added meanwhile stay in memory.
        /// </summary>
        private void Reconcile()
        {
            // While a flush holds its snapshot the rows stay in memory, and the flush takes them
            // next; waiting here would hold the caller for the whole append.
            if (!Monitor.TryEnter(_reconcileGate)) return;
            try
            {
                string[] memory;
                lock (_gate) memory = _memory.ToArray();
                if (memory.Length == 0) return;

                bool saved = false;
                Lock(_queueLock, QueueWait, () => { saved = Write(memory); });
                if (!saved) return;

                lock (_gate) _memory.RemoveRange(0, Math.Min(memory.Length, _memory.Count));
            }
            finally
            {
                Monitor.Exit(_reconcileGate);
            }
        }

        private bool Write(string[] lines)
        {
            try
            {
                string directory = Path.GetDirectoryName(_queuePath);
                // Unlike the destination directory, a missing queue directory is created.
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

                using (FileStream file = new FileStream(_queuePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read))
                {
                    StringBuilder whole = new StringBuilder();
                    if (file.Length > 0)
                    {
                        file.Seek(-1, SeekOrigin.End);
                        if (file.ReadByte() != '\n') whole.Append(StringTable.GetString606());
                    }

                    foreach (string line in lines) whole.Append(line).Append(StringTable.GetString606());

                    byte[] data = new UTF8Encoding(false).GetBytes(whole.ToString());
                    file.Seek(0, SeekOrigin.End);
                    file.Write(data, 0, data.Length);
                    file.Flush(true);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Skips empty lines. A missing or unreadable file reads as an empty list, which callers
        /// such as Forget must not take for an emptied queue.
        /// </summary>
        private List<string> Read()
        {
            try
            {
                if (!File.Exists(_queuePath)) return new List<string>();
                return File.ReadAllLines(_queuePath, Encoding.UTF8)
                          .Where(line => line.Length > 0)
                          .ToList();
            }
            catch
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// Deletes the file when no lines remain. Otherwise it writes a staging file beside it and
        /// swaps it in with File.Replace, so the queue file is not left half written. Failures set
        /// _forgetFailed.
        /// </summary>
        private void Write(List<string> lines)
        {
            try
            {
                if (lines.Count == 0)
                {
                    if (File.Exists(_queuePath)) File.Delete(_queuePath);
                    return;
                }

                string staging = _queuePath + StringTable.GetString632();
                File.WriteAllLines(staging, lines, new UTF8Encoding(false));
                if (File.Exists(_queuePath)) File.Replace(staging, _queuePath, null);
                else File.Move(staging, _queuePath);
            }
            catch
            {
                _forgetFailed = true;
            }
        }

        /// <summary>
        /// Runs work while owning the mutex and releases it in finally; returns false without
        /// running work when the mutex is not obtained within patience.
        /// </summary>
        private static bool Lock(Mutex mutex, TimeSpan patience, Action work)
        {
            if (!Lock(mutex, patience)) return false;
            try { work(); }
            finally { mutex.ReleaseMutex(); }
            return true;
        }

        private static bool Lock(Mutex mutex, TimeSpan patience)
        {
            try
            {
                return mutex.WaitOne(patience);
            }
            catch (AbandonedMutexException)
            {
                // The wait has succeeded, and ownership has passed from a thread that ended while
                // holding the mutex, so it counts as acquired.
                return true;
            }
        }

        private static string ValueHash(string value)
        {
            unchecked
            {
                // Each UTF-16 code unit is XORed into a 64-bit value, which is then multiplied by
                // a fixed constant; unchecked lets the products wrap. The result is formatted with
                // a format string from the table under the invariant culture.
                ulong hash = 14695981039346656037;
                foreach (char symbol in value)
                {
                    hash ^= symbol;
                    hash *= 1099511628211;
                }

                return hash.ToString(StringTable.GetString633(), System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        private static string Safe(string message)
        {
            message = (message ?? string.Empty).Replace(StringTable.GetString634(), StringTable.GetString123()).Replace(StringTable.GetString592(), StringTable.GetString123()).Trim();
            // Two strings are replaced by a third, the result is trimmed, and anything over 80
            // characters is cut. Example: a 120-character message becomes its first 80 characters
            // plus a suffix.
            return message.Length <= 80 ? message : message.Substring(0, 80) + StringTable.GetString635();
        }
    }
}
