using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Threading;
using Installer = AlraDex.Updater.Installer;

namespace AlraDex.Updater
{
    // Самообновление апдейтера. Новый exe берётся из раздачи и сверяется по манифесту
    // (Manifest.Updater). Замена: текущий exe → .old, копия нового на его место, перезапуск.
    //
    // Новый апдейтер проходит пробу: прежний exe хранится в .old, пока новый не отметится
    // проходом цикла (ConfirmHealthy). Если новый не запускается, выходит на старте, не отметившись,
    // или в режиме наблюдения стартует больше MaxTrialStarts раз без единого цикла, прежний exe
    // возвращается на место (RollBack), а провалившийся образец запоминается на FailedPause.
    internal static class SelfUpdater
    {
        // Сколько запусков подряд даём новому апдейтеру, не получив от него ни одного цикла.
        internal const int MaxTrialStarts = 3;

        // Сколько раз подряд пробуем запустить апдейтер после самообновления, с паузой между попытками.
        internal const int LaunchAttempts = 4;

        // За это время перезапущенный новый апдейтер должен отметиться на пробе.
        internal static readonly TimeSpan LaunchWait = TimeSpan.FromSeconds(60);

        // Сколько не брать снова образец, который был откачен.
        internal static readonly TimeSpan FailedPause = TimeSpan.FromDays(1);

        // Самообновление заменило exe, и апдейтер нужно перезапустить (RelaunchAndConfirm).
        public static bool RestartRequested { get; private set; }

        // Живой файл апдейтера: файл запущенной программы (Environment.ProcessPath), а не её сборка,
        // которая на .NET 8 лежит рядом отдельным .dll.
        public static string CurrentExe
        {
            // Null when the path is unknown or the lookup throws; every caller treats null
            // or empty as "nothing to update or relaunch".
            get
            {
                try { return Environment.ProcessPath; }
                catch { return null; }
            }
        }

        // Прибирает .bad и .old, оставшиеся от самообновления. Пока идёт проба нового апдейтера,
        // .old не трогается.
        internal static void CleanupOld(string exe)
        {
            try
            {
                if (string.IsNullOrEmpty(exe)) return;
                // .bad — откаченный образец.
                try { if (File.Exists(exe + ".bad")) File.Delete(exe + ".bad"); }
                catch { /* занят — уберём при следующем старте */ }
                // A trial is live while the record holds a sha; deleting .old then would leave
                // nothing to roll back to.
                var old = exe + ".old";
                // Пока идёт проба нового апдейтера, .old нужен для возврата.
                if (ReadTrial().Sha.Length > 0 && File.Exists(old)) return;
                if (File.Exists(old)) File.Delete(old);
            }
            catch
            {
                // OnStart повторит прибирание при следующем старте.
            }
        }

        // Состояние пробы нового апдейтера, в папке настроек апдейтера.
        internal static string TrialPath =>
            Path.Combine(UpdaterConfig.Dir, "selfupdate-trial.txt");

        /// <summary>
        /// Mirrors the key=value lines of TrialPath. An empty Sha means no trial is running, and an
        /// empty FailedSha means nothing is blocked.
        /// </summary>
        internal sealed class Trial
        {
            public string Sha = string.Empty;
            public int Starts;
            public string FailedSha = string.Empty;
            public DateTime FailedAt;
        }

        /// <summary>
        /// Lines without '=' or starting with '=' are skipped, and unknown keys are ignored. A
        /// missing or unreadable file yields an empty Trial, which reads as "no trial".
        /// </summary>
        internal static Trial ReadTrial()
        {
            var t = new Trial();
            try
            {
                if (!File.Exists(TrialPath)) return t;
                foreach (var raw in File.ReadAllLines(TrialPath))
                {
                    var eq = raw.IndexOf('=');
                    if (eq <= 0) continue;
                    var key = raw.Substring(0, eq).Trim();
                    var val = raw.Substring(eq + 1).Trim();
                    // Hashes are lowercased on read so they compare directly with BeginTrial's
                    // value.
                    if (key == "sha") t.Sha = val.ToLowerInvariant();
                    else if (key == "starts") int.TryParse(val, NumberStyles.None, CultureInfo.InvariantCulture, out t.Starts);
                    else if (key == "failedSha") t.FailedSha = val.ToLowerInvariant();
                    else if (key == "failedAt") DateTime.TryParse(val, CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out t.FailedAt);
                }
            }
            catch { /* файл не прочитан — считаем, что пробы нет */ }
            return t;
        }

        internal static void WriteTrial(Trial t)
        {
            try
            {
                Directory.CreateDirectory(UpdaterConfig.Dir);
                // failedAt is written in round-trip "o" format only when a failed sha exists.
                // ReadTrial reads it back as UTC for the FailedPause comparison.
                File.WriteAllLines(TrialPath, new[]
                {
                    "sha=" + t.Sha,
                    "starts=" + t.Starts.ToString(CultureInfo.InvariantCulture),
                    "failedSha=" + t.FailedSha,
                    "failedAt=" + (t.FailedSha.Length > 0
                        ? t.FailedAt.ToString("o", CultureInfo.InvariantCulture)
                        : string.Empty),
                });
            }
            catch { /* не записалось — состояние пробы не сохранено */ }
        }

        // Открывает пробу для того exe, что только что поставили из раздачи. Запускает его RelaunchAndConfirm.
        internal static void BeginTrial(string sha)
        {
            var t = ReadTrial();
            // FailedSha and FailedAt are kept, so a past failure stays blocked while a different
            // sample is on trial.
            t.Sha = (sha ?? string.Empty).ToLowerInvariant();
            t.Starts = 0;
            WriteTrial(t);
        }

        // Вызывается на старте апдейтера. Если проба не идёт (нет записи, нет .old или sha exe не тот),
        // снимает запись и прибирает оставшиеся файлы. Иначе считает запуск и в режиме наблюдения
        // после MaxTrialStarts запусков без цикла возвращает прежний exe.
        public static bool OnStart(bool watchMode) => OnStart(CurrentExe, watchMode);

        internal static bool OnStart(string exe, bool watchMode)
        {
            try
            {
                if (string.IsNullOrEmpty(exe) || !File.Exists(exe)) return false;
                var trial = ReadTrial();
                // The trial counts only if all three hold: a recorded sha, .old on disk, and the
                // live exe hashing to that sha. Anything else means the trial already ended
                // (rollback or replacement), so the stale record is cleared.
                if (trial.Sha.Length == 0 || !File.Exists(exe + ".old")
                    || !string.Equals(SafeSha(exe), trial.Sha, StringComparison.OrdinalIgnoreCase))
                {
                    if (trial.Sha.Length > 0) { trial.Sha = string.Empty; trial.Starts = 0; WriteTrial(trial); }
                    CleanupOld(exe);
                    return false;
                }

                // The count is persisted before the rollback check, so a crash-looping exe still
                // advances it. With MaxTrialStarts 3, the fourth start in watch mode rolls back.
                trial.Starts++;
                WriteTrial(trial);
                Log.Info("новый апдейтер на пробе: запуск " + trial.Starts + ", прежний exe пока хранится");

                // Откат по счётчику запусков — только в режиме наблюдения.
                if (watchMode && trial.Starts > MaxTrialStarts)
                    return RollBack(exe, "за " + MaxTrialStarts + " запуска не прошёл ни одного цикла");
                return false;
            }
            catch (Exception ex)
            {
                Log.Warn("проба нового апдейтера: " + ex.Message);
                return false;
            }
        }

        // Новый апдейтер прошёл цикл, и теперь снимает пробу и убирает запасной .old.
        public static void ConfirmHealthy() => ConfirmHealthy(CurrentExe);

        internal static void ConfirmHealthy(string exe)
        {
            try
            {
                // Экземпляр, который ждёт перезапуска, пробу не снимает.
                if (RestartRequested || string.IsNullOrEmpty(exe)) return;
                // Nothing to confirm without a trial; .old is then removed by CleanupOld on the
                // next start.
                var trial = ReadTrial();
                if (trial.Sha.Length == 0) return;
                trial.Sha = string.Empty;
                trial.Starts = 0;
                WriteTrial(trial);
                try { if (File.Exists(exe + ".old")) File.Delete(exe + ".old"); } catch { /* занят — убрано при следующем старте */ }
                Log.Info("новый апдейтер прошёл цикл: проба снята, прежний exe убран");
            }
            catch { /* пробу не снять сейчас — снимется позже */ }
        }

        // Ставит обратно прежний .old и помнит провалившийся образец, чтобы его не брали снова.
        internal static bool RollBack(string exe, string why)
        {
            var old = exe + ".old";
            var bad = exe + ".bad";
            try
            {
                if (!File.Exists(old))
                {
                    Log.Error("вернуть прежний апдейтер нельзя, прежнего exe нет: " + why);
                    return false;
                }
                var trial = ReadTrial();
                // The recorded sha names the failed sample. The fallback hashes the exe before it
                // is moved aside, which is still the new one.
                var sha = trial.Sha.Length > 0 ? trial.Sha : SafeSha(exe);

                try { if (File.Exists(bad)) File.Delete(bad); } catch { /* занят — Move ниже сообщит */ }
                // Order matters: the new exe vacates the name before the old one takes it. If
                // restoring fails, the new one goes back only into an empty slot, and the rethrow
                // skips the record update, so the trial stays open for a later attempt.
                File.Move(exe, bad); // новый exe убран в .bad
                try
                {
                    File.Move(old, exe);
                }
                catch
                {
                    // прежний вернуть не вышло: кладём новый обратно, если место пустое
                    try { if (!File.Exists(exe)) File.Move(bad, exe); } catch { }
                    throw;
                }
                try { File.Delete(bad); } catch { /* уберёт CleanupOld при следующем старте */ }

                // The record is cleared only after the files are swapped. FailedAt in UTC makes
                // RecentlyFailed block this sample for FailedPause.
                trial.Sha = string.Empty;
                trial.Starts = 0;
                trial.FailedSha = sha;
                trial.FailedAt = DateTime.UtcNow;
                WriteTrial(trial);
                Log.Error("новый апдейтер откачен на прежний: " + why);
                return true;
            }
            catch (Exception ex)
            {
                // пробу не снимаем
                Log.Error("вернуть прежний апдейтер не удалось (" + why + "): " + ex.Message);
                return false;
            }
        }

        // Этот образец недавно откатили, и его не берём повторно до истечения FailedPause.
        internal static bool RecentlyFailed(string sha, DateTime nowUtc)
        {
            var trial = ReadTrial();
            // Example: a rollback at 10:00 UTC blocks the same sha until 10:00 UTC the next day.
            // Other hashes are never blocked.
            return trial.FailedSha.Length > 0 && !string.IsNullOrEmpty(sha)
                && string.Equals(trial.FailedSha, sha, StringComparison.OrdinalIgnoreCase)
                && nowUtc - trial.FailedAt < FailedPause;
        }

        // Перезапущенный новый апдейтер отметился: проба снята или сменилась, либо он уже посчитал
        // свой запуск.
        internal static bool LaunchConfirmed(string trialSha, Trial now)
        {
            // A null state or no trial counts as confirmed, so Launch stops waiting.
            if (now == null || string.IsNullOrEmpty(trialSha)) return true;
            // Confirmed if the new process counted a start (OnStart writes Starts >= 1), or if Sha
            // changed (ConfirmHealthy or RollBack blanked it, or a new trial began).
            return !string.Equals(now.Sha, trialSha, StringComparison.OrdinalIgnoreCase) || now.Starts >= 1;
        }

        private static string SafeSha(string file)
        {
            try { return Installer.Sha256(file); }
            catch { return string.Empty; }
        }

        internal static bool Decide(string ownSha, Version ownVersion,
                                    string manifestSha, Version manifestVersion)
        {
            // Without a hash on either side, there is no update.
            if (string.IsNullOrEmpty(ownSha) || string.IsNullOrEmpty(manifestSha)) return false;
            // An identical hash means the published file is already in place, whatever the version
            // numbers say.
            if (string.Equals(ownSha, manifestSha, StringComparison.OrdinalIgnoreCase)) return false;
            // An unparsable version on either side blocks the update, so the comparison below
            // never sees null.
            if (ownVersion == null || manifestVersion == null) return false;
            // только строго новее: на старую версию не откатываемся
            return manifestVersion > ownVersion;
        }

        internal static bool WouldUpdate(Manifest manifest)
        {
            try
            {
                var u = manifest?.Updater;
                var exe = CurrentExe;
                if (u == null || string.IsNullOrEmpty(exe) || !File.Exists(exe)) return false;
                // Same decision as RunIfNeeded but without downloading; any exception reads as "no
                // update".
                return Decide(Installer.Sha256(exe), OwnVersion(), u.Sha256, Installer.ParseVersion(u.Version));
            }
            catch { return false; }
        }

        public static bool MeetsMinVersion(Manifest manifest, out string error)
        {
            error = null;
            var min = manifest?.MinUpdaterVersion;
            if (string.IsNullOrEmpty(min)) return true;
            var need = Installer.ParseVersion(min);
            var have = OwnVersion();
            // A missing or unparsable version on either side does not block; only a parsed own
            // version below the minimum does.
            if (need == null || have == null || have >= need) return true;
            error = "комплекты требуют апдейтер " + min + ", а у нас " + have + "; ждём самообновления";
            return false;
        }

        // onBytes(done, total) показывает прогресс скачивания нового exe.
        public static void RunIfNeeded(Manifest manifest, UpdaterConfig cfg, HttpClient http,
                                       Action<long, long> onBytes = null, Action<string> onFailed = null)
        {
            try
            {
                var u = manifest?.Updater;
                var exe = CurrentExe;
                if (u == null || string.IsNullOrEmpty(exe) || !File.Exists(exe)) return;
                var own = OwnVersion();
                var ownSha = Installer.Sha256(exe);
                if (!Decide(ownSha, own, u.Sha256, Installer.ParseVersion(u.Version))) return;

                // Недавно откаченный образец не качаем снова до истечения паузы.
                if (RecentlyFailed(u.Sha256, DateTime.UtcNow))
                {
                    Log.Info("самообновление до " + u.Version + " недавно не прижилось, повтор через сутки после возврата");
                    return;
                }

                string whyNoUrl;
                var url = Feed.TryResolve(Feed.ManifestOf(cfg.Source), u.Url, out whyNoUrl);
                if (url == null)
                {
                    Log.Error("самообновление: " + whyNoUrl + ", пропуск");
                    return;
                }

                Log.Info("самообновление апдейтера до " + u.Version + " ← " + Feed.SafeUrl(url));

                var tempExe = Path.Combine(Path.GetTempPath(),
                    "AlraDex_updater_" + Guid.NewGuid().ToString("N") + ".exe");
                try
                {
                    // The manifest size is passed as a limit; the exact size is checked again
                    // below.
                    Feed.FetchLimited(url, tempExe, http, onBytes, u.Size);

                    var downloaded = new FileInfo(tempExe).Length;
                    // A size of 0 or less skips the size check, but the sha256 check below always
                    // runs.
                    if (u.Size > 0 && downloaded != u.Size)
                    {
                        Log.Error("самообновление: размер " + downloaded + " вместо " + u.Size + ", пропуск");
                        if (onFailed != null) onFailed("Апдейтер скачался повреждённым. Попробуем позже сами.");
                        return;
                    }
                    if (!string.Equals(Installer.Sha256(tempExe), u.Sha256,
                        StringComparison.OrdinalIgnoreCase))
                    {
                        Log.Error("самообновление: sha256 не совпал, пропуск");
                        if (onFailed != null) onFailed("Апдейтер скачался повреждённым. Попробуем позже сами.");
                        return;
                    }

                    // Replacement happens only after both checks, from the temp copy; Apply
                    // copies, so the temp file remains for the finally block.
                    if (!Apply(tempExe, exe, out var applyErr))
                    {
                        Log.Error("самообновление: замена не удалась: " + applyErr);
                        if (onFailed != null) onFailed("Не удалось заменить файл апдейтера. Попробуем позже сами.");
                        return;
                    }
                    Log.Info("✓ апдейтер обновлён до " + u.Version + ", перезапуск");
                    // BeginTrial follows Apply so the recorded sha matches the file now on disk.
                    // RestartRequested is set last and keeps ConfirmHealthy in this process from
                    // ending the trial.
                    SelfUpdateNotice.Write(u.Version, own != null ? own.ToString(3) : null);
                    BeginTrial(u.Sha256);
                    RestartRequested = true;
                }
                finally
                {
                    // The temp file is removed on every path, including failed checks and
                    // exceptions.
                    try { if (File.Exists(tempExe)) File.Delete(tempExe); } catch { }
                }
            }
            catch (Exception ex)
            {
                Log.Error("самообновление: " + ex.Message);
            }
        }

        // Ставит newExe на место currentExe, прежний уходит в .old. Если .old от прошлой замены
        // удалить не удалось, замена не делается.
        internal static bool Apply(string newExe, string currentExe, out string error)
        {
            error = null;
            var oldFile = currentExe + ".old";
            try
            {
                // The .old from a previous replacement must be gone first, or the Move below would
                // fail with the current exe half-replaced.
                try { if (File.Exists(oldFile)) File.Delete(oldFile); }
                catch { /* занят — проверим ниже */ }
                if (File.Exists(oldFile))
                {
                    error = "прошлый .old ещё занят";
                    return false;
                }
                // Move then Copy: if Copy fails, the old exe returns only when the name is still
                // free, so a partly written copy is not overwritten.
                File.Move(currentExe, oldFile);
                try { File.Copy(newExe, currentExe); }
                catch (Exception ex)
                {
                    error = ex.Message;
                    try { if (!File.Exists(currentExe)) File.Move(oldFile, currentExe); }
                    catch { }
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        // Отменяет перезапуск после самообновления.
        internal static void CancelRestart()
        {
            RestartRequested = false;
        }

        // Перезапускает апдейтер после самообновления и ждёт, пока новый отметится на пробе.
        public static bool RelaunchAndConfirm(string[] args)
        {
            var exe = CurrentExe;
            if (string.IsNullOrEmpty(exe) || !File.Exists(exe))
            {
                Log.Error("перезапуск после самообновления: файла апдейтера нет на месте");
                return false;
            }
            return Launch(exe, args, ReadTrial().Sha);
        }

        // Перезапуск без пробы.
        public static bool Relaunch(string[] args)
        {
            var exe = CurrentExe;
            return !string.IsNullOrEmpty(exe) && File.Exists(exe) && Launch(exe, args, null);
        }

        // Запускает exe до LaunchAttempts раз. Если идёт проба и новый не запустился или вышел,
        // не отметившись, возвращает прежний exe.
        private static bool Launch(string exe, string[] args, string trialSha)
        {
            Process p = null;
            // The loop stops at the first successful start: at most 4 attempts with 3 pauses of 2
            // s, about 6 s in total.
            for (int i = 1; i <= LaunchAttempts && p == null; i++)
            {
                try
                {
                    p = Process.Start(new ProcessStartInfo(exe, string.Join(" ", args ?? new string[0]))
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                    });
                }
                catch (Exception ex)
                {
                    Log.Warn("перезапуск апдейтера, попытка " + i + ": " + ex.Message);
                    // между попытками ждём 2 с
                    if (i < LaunchAttempts) Thread.Sleep(TimeSpan.FromSeconds(2));
                }
            }
            // Without a trial there is nothing to roll back; the caller only sees false.
            if (p == null)
            {
                // не запустился: возвращаем прежний exe, RollBack заодно снимает пробу.
                if (!string.IsNullOrEmpty(trialSha)) RollBack(exe, "не запустился за " + LaunchAttempts + " попытки");
                return false;
            }
            // Without a trial there is nothing to wait for; the process handle is released
            // immediately.
            if (string.IsNullOrEmpty(trialSha))
            {
                p.Dispose();
                return true;
            }

            using (p)
            {
                var deadline = DateTime.UtcNow + LaunchWait;
                // Polls every 500 ms for up to LaunchWait, about 120 checks in 60 s.
                while (DateTime.UtcNow < deadline)
                {
                    if (LaunchConfirmed(trialSha, ReadTrial())) return true;
                    bool exited;
                    // If HasExited throws, the process is treated as still running and the wait
                    // continues.
                    try { exited = p.HasExited; }
                    catch { exited = false; }
                    if (exited)
                    {
                        // Checked again after exit: the process may have written its state just
                        // before quitting.
                        if (LaunchConfirmed(trialSha, ReadTrial())) return true;
                        RollBack(exe, "вышел на старте, не отметившись");
                        return false;
                    }
                    Thread.Sleep(500);
                }
            }
            // не отметился вовремя, но работает: дальше не ждём.
            Log.Warn("новый апдейтер за " + (int)LaunchWait.TotalSeconds + " с не отметился, но работает, выхожу");
            // Running but unconfirmed still returns true. The trial stays open and OnStart's start
            // counting takes over.
            return true;
        }

        private static Version OwnVersion()
        {
            try
            {
                var exe = CurrentExe;
                if (string.IsNullOrEmpty(exe)) return null;
                var vi = FileVersionInfo.GetVersionInfo(exe);
                // FileVersion is preferred; ProductVersion is used only when it is null.
                return Installer.ParseVersion(vi.FileVersion ?? vi.ProductVersion);
            }
            catch { return null; }
        }
    }
}
