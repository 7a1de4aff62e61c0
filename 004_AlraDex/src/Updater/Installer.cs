/*
 * Finds Revit add-in year folders under the roaming AppData add-ins root and checks whether the
 * plugin files there are held open by another process. It also reads installed versions and
 * installs a zip package into a year folder. Installs are serialised per folder by a named mutex
 * derived from the full path. InstallLocked then stages the package beside the live files, swaps
 * the AlraDex folder, replaces AlraDex.dll last and copies the .addin manifest, with RollBack
 * restoring the .bak copies on any exception. Leftover .new, .bak and .failed items from an
 * interrupted run are restored or removed at the start of the next install into the same folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

namespace AlraDex.Updater
{
    /// <summary>
    /// Установка плагина в папки Revit (%AppData%\Autodesk\Revit\Addins\&lt;год&gt;\).
    /// </summary>
    internal static class Installer
    {
        internal const string AccessDeniedError = "нет прав на запись";

        public static string AddinsRoot =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Autodesk", "Revit", "Addins");

        /// <summary>Годы, где стоит сборка плагина.</summary>
        public static List<string> InstalledYears()
        {
            var years = new List<string>();
            try
            {
                // A missing root gives an empty list, and an error during enumeration keeps
                // whatever years were already collected.
                if (!Directory.Exists(AddinsRoot)) return years;
                foreach (var dir in Directory.GetDirectories(AddinsRoot))
                {
                    string year = Path.GetFileName(dir);
                    // Only the length and the "20" prefix are checked, so "2024" qualifies and
                    // "R2024" or "2024.1" do not.
                    if (year.Length == 4 && year.StartsWith("20")
                        && File.Exists(Path.Combine(dir, "AlraDex.dll")))
                        years.Add(year);
                }
            }
            catch { /* optional */ }
            // String sort, which for four-digit names matches numeric order.
            years.Sort();
            return years;
        }

        /// <summary>Все годы Revit на машине, и без сборки плагина.</summary>
        public static List<string> AllRevitYears()
        {
            var years = new List<string>();
            try
            {
                if (!Directory.Exists(AddinsRoot)) return years;
                foreach (var dir in Directory.GetDirectories(AddinsRoot))
                {
                    string year = Path.GetFileName(dir);
                    // Same folder-name rule as InstalledYears, but without requiring AlraDex.dll.
                    if (year.Length == 4 && year.StartsWith("20"))
                        years.Add(year);
                }
            }
            catch { /* optional */ }
            years.Sort();
            return years;
        }

        /// <summary>Запущен ли Revit в этом сеансе.</summary>
        public static bool IsRevitRunning()
        {
            // Any failure to list processes gives false, i.e. Revit counts as not running.
            try
            {
                // Every Process object is disposed in the finally block, whether or not a match
                // was found.
                Process[] running = Process.GetProcessesByName(RevitProcessName);
                try
                {
                    // Only processes in this session count, so Revit in another user's session
                    // does not make this true.
                    return running.Any(p => InSession(p, CurrentSessionId));
                }
                finally
                {
                    foreach (Process p in running) p.Dispose();
                }
            }
            catch { return false; }
        }

        // Сеанс текущего процесса; -1, если узнать не удалось.
        internal static int CurrentSessionId
        {
            get
            {
                try
                {
                    using (Process self = Process.GetCurrentProcess())
                        return self.SessionId;
                }
                catch { return -1; }
            }
        }

        /// <summary>
        /// Неизвестный сеанс считается своим.
        /// </summary>
        internal static bool InSession(Process p, int sessionId)
        {
            // With its own session unknown, every process counts, and so does a process whose
            // SessionId cannot be read; doubt leans toward "Revit is running".
            if (sessionId < 0) return true;
            try { return p.SessionId == sessionId; }
            catch { return true; }
        }

        /// <summary>
        /// Имя процесса Revit; при заданном ALRADEX_UPDATER_DIR его можно
        /// подменить через ALRADEX_UPDATER_REVIT_NAME.
        /// </summary>
        public static string RevitProcessName
        {
            get
            {
                // The process-name override works only when ALRADEX_UPDATER_DIR is also set.
                string lab = Environment.GetEnvironmentVariable("ALRADEX_UPDATER_DIR");
                if (!string.IsNullOrEmpty(lab))
                {
                    string snapshot = Environment.GetEnvironmentVariable("ALRADEX_UPDATER_REVIT_NAME");
                    if (!string.IsNullOrEmpty(snapshot)) return snapshot;
                }
                return "Revit";
            }
        }

        /// <summary>
        /// Занята ли сборка плагина этого года: AlraDex.dll и модули.
        /// </summary>
        public static bool IsYearBusy(string year, out string lockedFile)
        {
            return IsBusyIn(Path.Combine(AddinsRoot, year), out lockedFile);
        }

        internal static bool IsBusyIn(string dir, out string lockedFile)
        {
            // The first file that Probe reports as Busy stops the scan and is returned; Denied
            // files are not treated as busy here.
            lockedFile = null;
            try
            {
                foreach (string path in ProbedFiles(dir))
                {
                    if (Probe(path) != FileProbe.Busy) continue;
                    lockedFile = path;
                    return true;
                }
                return false;
            }
            catch
            {
                // If listing files fails, the folder itself is reported as the locked item.
                lockedFile = dir;
                return true;
            }
        }

        /// <summary>
        /// Lazy: the modules folder is listed only as the caller iterates. AlraDex.dll is yielded
        /// even when missing, in which case Probe returns Free.
        /// </summary>
        private static IEnumerable<string> ProbedFiles(string dir)
        {
            yield return Path.Combine(dir, "AlraDex.dll");
            string modules = Path.Combine(dir, "AlraDex", "modules");
            if (Directory.Exists(modules))
                foreach (string dll in Directory.GetFiles(modules, "*.dll"))
                    yield return dll;
        }

        /// <summary>
        /// Пробует открыть файл на запись без совместного доступа.
        /// </summary>
        internal static FileProbe Probe(string path)
        {
            // A missing file, or one that disappears before it is opened, is Free.
            if (!File.Exists(path)) return FileProbe.Free;
            try
            {
                // Opening with FileShare.None succeeds only if no other process holds the file
                // open, so a DLL loaded by Revit shows up as a sharing violation.
                using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    return FileProbe.Free;
            }
            catch (FileNotFoundException) { return FileProbe.Free; }
            catch (DirectoryNotFoundException) { return FileProbe.Free; }
            catch (UnauthorizedAccessException) { return FileProbe.Denied; }
            catch (System.Security.SecurityException) { return FileProbe.Denied; }
            catch (IOException ex) when (IsSharingViolation(ex)) { return FileProbe.Busy; }
            // Прочие ошибки считаются занятостью.
            catch { return FileProbe.Busy; }
        }

        internal static bool IsSharingViolation(IOException ex)
        {
            // The low 16 bits of HResult carry the Win32 error code.
            int code = ex.HResult & 0xFFFF;
            return code == 32 || code == 33; // ERROR_SHARING_VIOLATION || ERROR_LOCK_VIOLATION
        }

        /// <summary>Установленная версия сборки плагина для года.</summary>
        public static Version InstalledVersion(string year)
        {
            try
            {
                string dll = Path.Combine(AddinsRoot, year, "AlraDex.dll");
                if (!File.Exists(dll)) return null;
                var fi = FileVersionInfo.GetVersionInfo(dll);
                // FileVersion is preferred, and ProductVersion is used only when FileVersion is
                // null; any read error gives null.
                return ParseVersion(fi.FileVersion ?? fi.ProductVersion);
            }
            catch { return null; }
        }

        /// <summary>Установленная версия не ниже целевой.</summary>
        internal static bool Superseded(Version installed, Version target)
        {
            return installed != null && target != null && installed >= target;
        }

        public static Version ParseVersion(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            string[] parts = s.Trim().Split(new[] { '.', '+', '-', ' ' });
            var nums = new List<int>();
            foreach (var p in parts)
            {
                if (!int.TryParse(p, out int n)) break;
                nums.Add(n);
                if (nums.Count == 4) break;
            }
            if (nums.Count == 0) return null;
            while (nums.Count < 4) nums.Add(0);
            return new Version(nums[0], nums[1], nums[2], nums[3]);
        }

        public static string Sha256(string file)
        {
            // Lowercase hex with no separators: 64 characters.
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(file))
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Ставит пакет в папку года Revit.
        /// </summary>
        public static bool InstallPackage(string zipPath, string year, string addinSource, out string error)
        {
            return InstallPackageTo(Path.Combine(AddinsRoot, year), zipPath, addinSource, out error);
        }

        internal static bool InstallPackageTo(string dir, string zipPath, string addinSource, out string error)
        {
            error = null;
            // Одна установка в папку за раз; без мьютекса ставим без блокировки.
            Mutex guard = OpenInstallLock(dir);
            if (guard == null) return InstallLocked(dir, zipPath, addinSource, out error);
            using (guard)
            {
                bool mine;
                // Waits up to InstallLockWait. An abandoned mutex means the previous holder exited
                // without releasing it; ownership then passes to this call, and InstallLocked
                // repairs the leftovers at its start.
                try { mine = guard.WaitOne(InstallLockWait); }
                catch (AbandonedMutexException) { mine = true; }
                if (!mine)
                {
                    error = "в эту папку уже идёт другая установка AlraDex";
                    return false;
                }
                // The mutex is released in finally, so a failed install does not hold the folder.
                try { return InstallLocked(dir, zipPath, addinSource, out error); }
                finally { try { guard.ReleaseMutex(); } catch { } }
            }
        }

        /// <summary>
        /// Имя мьютекса папки установки: по хешу полного пути.
        /// </summary>
        internal static string InstallLockName(string dir)
        {
            string full;
            try { full = Path.GetFullPath(dir); }
            catch { full = dir ?? string.Empty; }
            // Case and trailing separators are normalised so "C:\A\" and "c:\a" map to the same
            // lock. The first 8 hash bytes give a 16-hex-digit suffix.
            full = full.TrimEnd('\\', '/').ToUpperInvariant();
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(
                    System.Text.Encoding.UTF8.GetBytes(full));
                return "AlraDex.Install." + BitConverter.ToString(hash, 0, 8).Replace("-", "");
            }
        }

        private static Mutex OpenInstallLock(string dir)
        {
            string name = InstallLockName(dir);
            // The Global name shares the lock across sessions. If it cannot be created, the Local
            // name limits the lock to this session, and null means no lock at all.
            try { return new Mutex(false, "Global\\" + name); }
            catch
            {
                try { return new Mutex(false, "Local\\" + name); }
                catch { return null; }
            }
        }

        private static bool InstallLocked(string dir, string zipPath, string addinSource, out string error)
        {
            error = null;
            // AlraDex.new receives the unpacked package, AlraDex.bak holds the previous folder,
            // and AlraDex.dll.new/.bak are the staged and previous core. RollBack relies on the
            // same names.
            string home = Path.Combine(dir, "AlraDex");
            string stage = home + ".new";
            string backup = home + ".bak";
            string coreDll = Path.Combine(dir, "AlraDex.dll");
            string coreStage = coreDll + ".new";
            string coreBackup = coreDll + ".bak";
            // These flags tell RollBack how far the swap got.
            bool homeSwapped = false;
            bool coreReplaced = false;
            try
            {
                Directory.CreateDirectory(dir);
                // Без прав на запись установку не начинаем.
                foreach (string path in ProbedFiles(dir))
                {
                    // Only Denied stops the install at this step; Busy files do not.
                    if (Probe(path) != FileProbe.Denied) continue;
                    error = "нет прав на запись " + path + ": снимите атрибут"
                        + " «только чтение» или проверьте права папки";
                    return false;
                }
                // Остатки прерванной установки: вернуть прежнюю версию и
                // убрать лишнее.
                DeleteDirectory(stage);
                // If a previous run stopped between moving the old folder to .bak and moving the
                // new one in, the old folder is restored before anything is deleted.
                if (!Directory.Exists(home) && Directory.Exists(backup))
                    Directory.Move(backup, home);
                DeleteDirectory(backup);
                DeleteDirectory(home + ".failed");
                DeleteFile(coreStage);
                // Same recovery for the core: a lone .bak becomes AlraDex.dll again.
                if (!File.Exists(coreDll) && File.Exists(coreBackup))
                    File.Move(coreBackup, coreDll);
                DeleteFile(coreBackup);

                // Stage was cleared first because extraction throws on files that already exist;
                // any extraction error reaches the catch.
                ZipFile.ExtractToDirectory(zipPath, stage);
                string newCore = Path.Combine(stage, "AlraDex.dll");
                string newHome = Path.Combine(stage, "AlraDex");
                // The package must have AlraDex.dll and an AlraDex folder at its root.
                if (!File.Exists(newCore) || !Directory.Exists(newHome))
                {
                    error = "в комплекте нет AlraDex.dll или папки AlraDex";
                    DeleteDirectory(stage);
                    return false;
                }
                // Семейства пользователя переносятся в новую папку.
                KeepUserFamilies(home, newHome);

                // A failure between these two moves leaves only AlraDex.bak with no live folder,
                // and RollBack's second branch moves it back.
                if (Directory.Exists(home)) Directory.Move(home, backup);
                Directory.Move(newHome, home);
                homeSwapped = true;

                // Ядро заменяется последним.
                File.Copy(newCore, coreStage, true);
                // File.Replace consumes the staged copy and keeps the old core as AlraDex.dll.bak;
                // on a first install the staged copy is simply renamed.
                if (File.Exists(coreDll))
                    File.Replace(coreStage, coreDll, coreBackup, true);
                else
                    File.Move(coreStage, coreDll);
                coreReplaced = true;

                string manifest = Path.Combine(stage, "AlraDex.addin");
                // The .addin from the package takes precedence and addinSource is the fallback. If
                // neither exists, the current .addin is left untouched.
                string source = File.Exists(manifest) ? manifest : addinSource;
                if (!string.IsNullOrEmpty(source) && File.Exists(source))
                    File.Copy(source, Path.Combine(dir, "AlraDex.addin"), true);

                // The delete helpers swallow errors, so a successful install still returns true
                // and the next run removes any leftovers.
                DeleteDirectory(stage);
                DeleteDirectory(backup);
                DeleteFile(coreBackup);
                return true;
            }
            catch (Exception ex)
            {
                // The exception message becomes the error text, then the previous version is
                // restored and the stage removed.
                error = ex.Message;
                RollBack(dir, homeSwapped, coreReplaced);
                DeleteDirectory(stage);
                return false;
            }
        }

        private static void RollBack(string dir, bool homeSwapped, bool coreReplaced)
        {
            string home = Path.Combine(dir, "AlraDex");
            string backup = home + ".bak";
            string failed = home + ".failed";
            string coreDll = Path.Combine(dir, "AlraDex.dll");
            string coreBackup = coreDll + ".bak";
            // core stays true unless restoring AlraDex.dll failed or had no .bak to restore from.
            bool core = true;
            try
            {
                // After a replace, the .bak copy is copied over the new core and kept until the
                // end. Without a .bak, core becomes false and the new folder is left in place.
                if (coreReplaced) { if (File.Exists(coreBackup)) File.Copy(coreBackup, coreDll, true); else core = false; }
                else if (!File.Exists(coreDll) && File.Exists(coreBackup)) File.Move(coreBackup, coreDll);
            }
            catch { core = false; }
            // Папка возвращается, только если ядро вернулось.
            if (core)
                try
                {
                    if (homeSwapped && Directory.Exists(backup))
                    {
                        DeleteDirectory(failed);
                        // The failed new folder is moved aside before the backup is renamed in, so
                        // the name "AlraDex" is never taken twice.
                        Directory.Move(home, failed);
                        Directory.Move(backup, home);
                        DeleteDirectory(failed);
                    }
                    else if (!Directory.Exists(home) && Directory.Exists(backup))
                        Directory.Move(backup, home);
                }
                catch
                {
                    // If the swap broke halfway, the failed copy is put back so that a AlraDex
                    // folder still exists.
                    try { if (!Directory.Exists(home) && Directory.Exists(failed)) Directory.Move(failed, home); }
                    catch { }
                }
            // The staged core is always removed. The .bak core is deleted only when AlraDex.dll
            // exists, so the last good copy is never dropped.
            DeleteFile(coreDll + ".new");
            if (File.Exists(coreDll)) DeleteFile(coreBackup);
        }

        /// <summary>
        /// Переносит семейства (*.rfa) пользователя из старой папки в новую,
        /// не затирая файлы из пакета.
        /// </summary>
        private static void KeepUserFamilies(string oldHome, string newHome)
        {
            // A failed copy stops the install, so the old folder with its families is kept.
            string oldFam = Path.Combine(oldHome, "families");
            // Without an old families folder, nothing is carried over.
            if (!Directory.Exists(oldFam)) return;
            string newFam = Path.Combine(newHome, "families");
            Directory.CreateDirectory(newFam);
            foreach (string rfa in Directory.GetFiles(oldFam, "*.rfa"))
            {
                string target = Path.Combine(newFam, Path.GetFileName(rfa));
                // Package files win on a name clash: a user family with the same name as one in
                // the package is not copied.
                if (!File.Exists(target)) File.Copy(rfa, target);
            }
        }

        private static void DeleteDirectory(string path)
        {
            // Best-effort: errors are ignored, leaving the item for the next install's cleanup.
            try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch { /* резон */ }
        }

        private static void DeleteFile(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { /* резон */ }
        }

        /// <summary>
        /// Результат пробы файла перед записью.
        /// </summary>
        internal enum FileProbe { Free, Busy, Denied }

        /// <summary>
        /// Сколько ждать мьютекс в <see cref="InstallPackageTo"/>.
        /// </summary>
        internal static TimeSpan InstallLockWait = TimeSpan.FromMinutes(2);
    }
}
