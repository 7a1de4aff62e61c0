/*
 * Appends timestamped lines to updater.log in UpdaterConfig.Dir. At start-up a log over 1 MB is
 * moved to updater.log.old. Init must run first: until it sets the path, every Write is dropped.
 * Every file error is swallowed, so logging calls do not throw on I/O failure.
 */
using System;
using System.IO;

namespace AlraDex.Updater
{
    internal static class Log
    {
        private static readonly object Lock = new object();
        private static string _path;

        public static void Init()
        {
            try
            {
                Directory.CreateDirectory(UpdaterConfig.Dir);
                _path = Path.Combine(UpdaterConfig.Dir, "updater.log");
                // Size is checked only here, so the log can grow past 1 MB within one run, and
                // only one old generation is kept.
                if (File.Exists(_path) && new FileInfo(_path).Length > 1048576)
                {
                    string old = _path + ".old";
                    try { if (File.Exists(old)) File.Delete(old); File.Move(_path, old); } catch { /* резон */ }
                }
            }
            catch { /* резон */ }
        }

        public static void Info(string m) { Write("INFO", m); }
        public static void Warn(string m) { Write("WARN", m); }
        /// <summary>
        /// "ERR " is padded to four characters to line up with INFO and WARN.
        /// </summary>
        public static void Error(string m) { Write("ERR ", m); }

        private static void Write(string level, string message)
        {
            // Время локальное.
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + level + "  " + message;
            try
            {
                // The lock serialises appends from threads in this process.
                lock (Lock)
                    if (_path != null) File.AppendAllText(_path, line + Environment.NewLine);
            }
            catch { /* резон */ }
        }
    }
}
