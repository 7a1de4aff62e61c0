using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace Common
{
    // fire-and-forget launch of the auto-updater and refresh of its installed copy
    internal static class Updater
    {
        private static string UpdaterDir =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlraDex");
        private static string UpdaterExe => Path.Combine(UpdaterDir, "AlraDex.Updater.exe");

        // bundled updater inside the folder this assembly was loaded from
        private static string KitExe
        {
            get
            {
                try
                {
                    var asmDir = Path.GetDirectoryName(typeof(Updater).Assembly.Location);
                    return string.IsNullOrEmpty(asmDir) ? null : Path.Combine(asmDir, "AlraDex.Catalog", "AlraDex.Updater", "AlraDex.Updater.exe");
                }
                catch { return null; }
            }
        }

        // Launches the detached updater process. Exceptions are swallowed — never breaks the plugin.
        public static void StartUpdater()
        {
            try
            {
                var exe = UpdaterExe;
                // Only the installed copy is launched; if it was never installed, nothing runs.
                if (!File.Exists(exe)) return;

                // pass the current process id to the updater
                int ownerPid;
                // The process is disposed at once; only its id is kept and passed to the updater.
                using (var me = Process.GetCurrentProcess()) ownerPid = me.Id;

                Process.Start(new ProcessStartInfo(exe, "--check --pid " + ownerPid)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                });
            }
            catch
            {
                // never break the plugin over an update check
            }
        }

        // refresh the installed updater from the bundled kit in the background
        public static void ScheduleUpdateCheck()
        {
            // Runs on the thread pool; failures inside the copy are swallowed there and never
            // reach the caller.
            try { Task.Run(() => CopyIfNewer(KitExe, UpdaterExe)); } catch { }
        }

        // copy the kit's bundled updater over the installed one when the kit's version is newer
        internal static void CopyIfNewer(string kitExe, string dataExe)
        {
            try
            {
                if (string.IsNullOrEmpty(kitExe) || !File.Exists(kitExe)) return;
                // An installed copy must already exist; this only refreshes it and never performs
                // a first install.
                if (string.IsNullOrEmpty(dataExe) || !File.Exists(dataExe)) return;
                // An unreadable kit version never replaces; an unreadable installed version counts
                // as older.
                if (!IsNewerVersion(VersionOf(kitExe), VersionOf(dataExe))) return;
                SafeCopy(kitExe, dataExe);
            }
            catch { }
        }

        // true iff kitVer is a real version greater than insVer (a missing installed version counts as older).
        internal static bool IsNewerVersion(Version kitVer, Version insVer)
            => kitVer != null && (insVer == null || kitVer > insVer);

        // copy src over dest — overwrite; if the file is locked, rename it aside (.old) and copy
        internal static void SafeCopy(string src, string dest)
        {
            try
            {
                try
                {
                    File.Copy(src, dest, true);
                }
                catch
                {
                    // Any earlier .old file is removed first so the move aside cannot fail on an
                    // existing target.
                    var aside = dest + ".old";
                    try { if (File.Exists(aside)) File.Delete(aside); } catch { }
                    // A running file can often be renamed though not overwritten, so it is moved
                    // aside and the new copy written to the freed name.
                    try { File.Move(dest, aside); File.Copy(src, dest); }
                    catch
                    {
                        // restore the original if the replace still failed — don't leave the tool missing
                        try { if (!File.Exists(dest) && File.Exists(aside)) File.Move(aside, dest); } catch { }
                    }
                }
            }
            catch { }
        }

        private static Version VersionOf(string path)
        {
            try
            {
                // A missing or unparsable file version yields null rather than throwing.
                return Version.TryParse(FileVersionInfo.GetVersionInfo(path).FileVersion ?? string.Empty, out var v) ? v : null;
            }
            catch { return null; }
        }
    }
}
