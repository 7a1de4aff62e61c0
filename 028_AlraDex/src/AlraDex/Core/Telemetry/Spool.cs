/*
 * Buffers telemetry lines in memory and appends them to a newline-delimited file from one
 * background thread. Add enqueues under Gate, starts the writer on first use and pulses it. Loop
 * waits, drains the whole queue into a batch and writes it outside the lock through Flush, which
 * then calls Trim to cut the file back once it exceeds MaxBytes. Stop sets the flag and waits
 * briefly. The writer clears _writer when it exits, so a later Add starts a new thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace AlraDex.Core.Telemetry
{
    /// <summary>
    /// Очередь телеметрии (NDJSON). События пишутся в файл фоновым потоком с низким приоритетом,
    /// чтобы запись не тормозила интерфейс. Размер файла ограничен.
    /// </summary>
    public static class Spool
    {
        private const long MaxBytes = 2097152; // 2 МБ

        /// <summary>
        /// Shared between callers and the writer thread, and always accessed under Gate.
        /// </summary>
        private static readonly Queue<string> Pending = new Queue<string>();
        private static readonly object Gate = new object();
        private static Thread _writer;
        private static bool _stop;

        public static string Folder
        {
            get { return ProfileFolder.PathOf("telemetry"); }
        }

        public static string QueueFile
        {
            get { return Path.Combine(Folder, "queue.ndjson"); }
        }

        public static void Add(string json)
        {
            if (string.IsNullOrEmpty(json)) return;
            lock (Gate)
            {
                // Caps memory use: once the queue holds more than 5000 lines, the oldest is
                // dropped before the new one is added.
                if (Pending.Count > 5000) Pending.Dequeue();
                Pending.Enqueue(json);
                if (_writer == null)
                {
                    // Reset here so a writer started after Stop does not exit at once.
                    _stop = false;
                    _writer = new Thread(Loop) { IsBackground = true, Name = "AlraDex telemetry", Priority = ThreadPriority.BelowNormal };
                    _writer.Start();
                }

                Monitor.Pulse(Gate);
            }
        }

        /// <summary>Удалить очередь: после запрета ничего из накопленного не остаётся.</summary>
        public static void Clear()
        {
            // The memory queue is emptied under the lock before the file is removed; a failed
            // delete is ignored.
            lock (Gate) Pending.Clear();
            try
            {
                if (File.Exists(QueueFile)) File.Delete(QueueFile);
            }
            catch
            {
            }
        }

        /// <summary>Дописать остаток при выгрузке. Окно ожидания ограничено, чтобы выход из Revit не подвисал.</summary>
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
                // Waits at most 500 ms. If the writer is still flushing after that, Stop returns
                // anyway, and the background thread does not keep the process alive.
                if (writer != null) writer.Join(TimeSpan.FromMilliseconds(500));
            }
            catch
            {
            }
        }

        private static void Loop()
        {
            while (true)
            {
                List<string> batch = new List<string>();
                // The wait ends on a Pulse from Add or Stop, or after 5 seconds. The thread exits
                // only when it is stopped and has nothing left, so pending lines are written
                // first.
                lock (Gate)
                {
                    while (Pending.Count == 0 && !_stop) Monitor.Wait(Gate, TimeSpan.FromSeconds(5));
                    while (Pending.Count > 0) batch.Add(Pending.Dequeue());
                    if (batch.Count == 0 && _stop)
                    {
                        _writer = null;
                        break;
                    }
                }

                // File I/O happens outside the lock, so Add never waits on the disk.
                Flush(batch);
            }
        }

        private static void Flush(List<string> batch)
        {
            if (batch.Count == 0) return;
            try
            {
                Directory.CreateDirectory(Folder);
                StringBuilder sb = new StringBuilder();
                foreach (string line in batch) sb.Append(line).Append('\n');
                // FileShare.ReadWrite allows other handles to the file to stay open meanwhile.
                using (FileStream fs = new FileStream(QueueFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                using (StreamWriter writer = new StreamWriter(fs, new UTF8Encoding(false)))
                    writer.Write(sb.ToString());
                // Errors are swallowed, and that batch is not retried.
                Trim();
            }
            catch
            {
            }
        }

        /// <summary>Когда очередь перерастает лимит, оставляем последний 1 МБ целыми строками.</summary>
        private static void Trim()
        {
            try
            {
                FileInfo info = new FileInfo(QueueFile);
                if (!info.Exists || info.Length <= MaxBytes) return;
                string[] lines = File.ReadAllLines(QueueFile);
                List<string> keep = new List<string>();
                long size = 0;
                // Walks from the newest line backwards, keeping lines while the running total
                // stays within MaxBytes / 2. Each line counts its characters plus one for the
                // newline. With 100-character lines, the last 10,381 are kept, since 10,381 × 101
                // = 1,048,481.
                for (int i = lines.Length - 1; i >= 0; i--)
                {
                    size += lines[i].Length + 1;
                    if (size > MaxBytes / 2) break;
                    keep.Add(lines[i]);
                }

                keep.Reverse();
                // The kept lines are written to a temporary file first, which then replaces the
                // queue file.
                string tmp = QueueFile + ".tmp";
                File.WriteAllLines(tmp, keep, new UTF8Encoding(false));
                File.Delete(QueueFile);
                File.Move(tmp, QueueFile);
            }
            catch
            {
            }
        }
    }
}
