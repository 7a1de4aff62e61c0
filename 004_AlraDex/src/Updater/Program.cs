/*
 * Runs the AlraDex update cycle, either once (check mode) or in an endless loop that sleeps
 * between passes. Main reads the config and runs Cycle under a named lock, so only one updater
 * process works at a time. A cycle reads and checks the manifest, may update the updater itself,
 * and compares the release with each installed Revit year. It then downloads the needed packages
 * into pending and installs them once Revit is closed. Install works from whatever is in pending,
 * even when this pass got no manifest. Pending metadata, the shown-notice marks and the
 * self-update flag carry state between cycles and between runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using AlraDex.Core.Views;

namespace AlraDex.Updater
{
    /// <summary>
    /// Старт AlraDex.Updater.exe. Расширение запускает его как «--check --pid &lt;pid Revit&gt;»: один цикл,
    /// установка — когда этот Revit закроется. «--check» без pid — только проверка (код выхода 10: есть
    /// обновление; итог — строкой в updater.log). Без аргументов — наблюдение: цикл раз в CheckMinutes,
    /// установка, когда Revit закрыт.
    /// Цикл: настройки, манифест (подпись, граница выпусков), самообновление, сравнение по годам Revit,
    /// скачивание в pending, ожидание закрытия Revit, установка, итоговое окно, отправка статистики.
    /// </summary>
    internal static class Program
    {
        internal const int UpdateAvailableCode = 10;
        private const string CycleMutex = "Local\\AlraDex.Updater.Cycle";
        private const string Title = "AlraDex: обновление";

        [STAThread]
        private static int Main(string[] args)
        {
            Log.Init();
            // Taken once at start and passed to every pass, so the wait for the Revit process
            // measures from the moment the updater was launched.
            DateTime signaledAt = DateTime.Now;
            bool check = args.Contains("--check");
            int? pid = RevitExit.ParsePid(args);
            Log.Info("старт: " + string.Join(" ", args));
            // Новый апдейтер не прижился и прежний exe вернулся на место: работает дальше он.
            if (SelfUpdater.OnStart(!check)) return SelfUpdater.Relaunch(args) ? 0 : 1;
            if (!check) Shortcuts.EnsureStartMenu();
            int code = 0;
            while (true)
            {
                UpdaterConfig cfg = UpdaterConfig.Load();
                // With "--check --pid 1234", checkOnly is false, so the run downloads and
                // installs; only "--check" without a pid is a pure check. When the lock is not
                // taken, the lambda does not run and code keeps its previous value (0 on the first
                // pass).
                if (!RevitExit.RunExclusive(CycleMutex, TimeSpan.FromMinutes(1), () => code = Cycle(cfg, check && pid == null, pid, signaledAt)))
                    Log.Info("другой апдейтер уже работает, пропуск");
                // A self-update was staged during the cycle: the new exe is started, and any
                // failure to relaunch ends the process with 1.
                if (SelfUpdater.RestartRequested) return SelfUpdater.RelaunchAndConfirm(args) ? code : 1;
                SelfUpdater.ConfirmHealthy();
                if (check) return code;
                // Waits at least one minute, even if CheckMinutes is zero or negative.
                Thread.Sleep(TimeSpan.FromMinutes(Math.Max(1, cfg.CheckMinutes)));
            }
        }

        internal static int Cycle(UpdaterConfig cfg, bool checkOnly, int? pid, DateTime signaledAt)
        {
            CheckResult result = null;
            using (HttpClient http = Http(cfg))
            {
                // A pure check still runs when updates are disabled, so a caller can learn that a
                // release exists.
                if (cfg.Enabled || checkOnly)
                {
                    Manifest manifest = Read(cfg, http, out result);
                    if (manifest != null && !checkOnly) SelfUpdater.RunIfNeeded(manifest, cfg, http);
                    // Returns before install and telemetry; Main sees the flag and relaunches the
                    // new updater.
                    if (SelfUpdater.RestartRequested) return 0;
                    if (manifest != null)
                    {
                        List<string> years;
                        // Replaces any earlier result, so a release below the floor is reported as
                        // Rejected with no years to act on.
                        result = Compare(manifest, out years);
                        string why;
                        if (!checkOnly && years.Count > 0)
                        {
                            // A release that needs a newer updater is only logged; nothing is
                            // downloaded.
                            if (!SelfUpdater.MeetsMinVersion(manifest, out why)) Log.Warn(why);
                            else if (Download(manifest, years, Feed.ManifestOf(cfg.Source), http).Count > 0
                                && (pid.HasValue || Installer.IsRevitRunning()))
                                Offer(result);
                        }
                    }
                    // Runs even when the manifest was not read, so packages downloaded on an
                    // earlier pass still get installed.
                    if (!checkOnly) Announce(Install(pid, signaledAt));
                }
                else Log.Info("автообновление выключено в настройках");
                // Sent whether or not updates are enabled.
                Telemetry.TrySend(cfg, http);
            }
            // Exit code 10 only for an Available result; every other outcome, including failures,
            // gives 0.
            return result != null && result.Outcome == CheckOutcome.Available ? UpdateAvailableCode : 0;
        }

        internal static HttpClient Http(UpdaterConfig cfg)
        {
            System.Net.IWebProxy proxy = Proxy.Resolve(cfg);
            // A null proxy from Proxy.Resolve turns proxy use off for the client.
            return new HttpClient(new HttpClientHandler { Proxy = proxy, UseProxy = proxy != null });
        }

        /// <summary>Манифест из раздачи, разобранный и с проверенной подписью; иначе null и причина.</summary>
        internal static Manifest Read(UpdaterConfig cfg, HttpClient http, out CheckResult failed)
        {
            failed = null;
            // Checks run in order: source, fetch, parse, channel, signature; the first failure
            // sets the reason and the rest are skipped.
            if (string.IsNullOrWhiteSpace(cfg.Source))
            {
                failed = Result(CheckOutcome.NotConfigured, "не задан источник обновлений (source в " + UpdaterConfig.Path + ")");
                return null;
            }
            string at = Feed.ManifestOf(cfg.Source), text, error;
            try { text = Feed.ReadText(at, http); }
            catch (Exception ex)
            {
                failed = Result(CheckOutcome.Unavailable, "манифест недоступен (" + Feed.SafeUrl(at) + "): " + ex.Message);
                return null;
            }
            Manifest m = Manifest.Parse(text, out error);
            if (m == null) failed = Result(CheckOutcome.Broken, "манифест не разобран: " + error);
            else if (!string.Equals(m.Channel, cfg.Channel, StringComparison.OrdinalIgnoreCase))
                failed = Result(CheckOutcome.Rejected, "манифест канала " + m.Channel + ", а выбран " + cfg.Channel + ": пропуск");
            else if (!m.VerifySignature(out error)) failed = Result(CheckOutcome.Rejected, "манифест отвергнут: " + error);
            return failed == null ? m : null;
        }

        /// <summary>
        /// За проверкой подписи: граница выпусков (без отката на старую версию) и годы Revit, где стоит
        /// версия ниже манифеста.
        /// </summary>
        internal static CheckResult Compare(Manifest m, out List<string> years)
        {
            years = new List<string>();
            string floor;
            // Rejects a version below the floor already recorded for the channel; otherwise the
            // floor may be raised to this version.
            if (!ManifestFloor.CheckAndRaise(m.Channel, m.Version, m.ReleasedAt, out floor))
                return Result(CheckOutcome.Rejected, "манифест отвергнут: версия " + m.Version + " ниже уже виденной " + floor);
            Version target = Installer.ParseVersion(m.Version);
            foreach (string year in Installer.InstalledYears())
            {
                // A year with no package in the manifest is only logged. A covered year is added
                // when Installer.Superseded returns false for its installed version against the
                // target.
                if (!m.ByYear.ContainsKey(year)) Log.Warn("в манифесте нет комплекта для Revit " + year);
                else if (!Installer.Superseded(Installer.InstalledVersion(year), target)) years.Add(year);
            }
            CheckResult r = years.Count > 0
                ? Result(CheckOutcome.Available, "проверка: доступна версия " + m.Version + (m.NotesUrl.Length > 0 ? " | " + m.NotesUrl : string.Empty))
                : Result(CheckOutcome.UpToDate, "проверка: установлена последняя версия (" + m.Version + ")");
            r.Version = m.Version;
            r.Notes = m.Notes;
            r.NotesUrl = m.NotesUrl;
            r.Changes = m.Changes;
            return r;
        }

        private static CheckResult Result(CheckOutcome outcome, string text)
        {
            // Available and UpToDate are logged as info; every other outcome is logged as an
            // error.
            if (outcome == CheckOutcome.Available || outcome == CheckOutcome.UpToDate) Log.Info(text);
            else Log.Error(text);
            return new CheckResult { Outcome = outcome, Text = text };
        }

        /// <summary>Скачивает комплекты годов в pending (размер и sha256 из манифеста); возвращает годы, что ждут установки.</summary>
        internal static List<string> Download(Manifest m, List<string> years, string manifestUrl, HttpClient http)
        {
            Pending.Meta meta = Pending.ReadMeta();
            // Pending files belong to a single version. A new version wipes them and starts fresh
            // metadata.
            if (meta.Version != m.Version)
            {
                Pending.Clear();
                meta = new Pending.Meta { Version = m.Version };
            }
            meta.Notes = m.Notes;
            meta.NotesUrl = m.NotesUrl;
            meta.Changes = m.Changes;
            Directory.CreateDirectory(Pending.Dir);
            ProgressThrottle throttle = new ProgressThrottle(TimeSpan.FromSeconds(5));
            foreach (string year in years)
            {
                Manifest.Entry e = m.ByYear[year];
                string zip = Pending.ZipFor(year), part = zip + ".part", error;
                Tuple<string, long> have;
                // Skips a year whose pending zip still exists and whose recorded sha256 matches
                // the manifest, so a repeated pass downloads nothing again.
                if (meta.ByYear.TryGetValue(year, out have) && have.Item1 == e.Sha256 && File.Exists(zip)) continue;
                string url = Feed.TryResolve(manifestUrl, e.Url, out error);
                if (url == null)
                {
                    Log.Error("комплект для Revit " + year + ": " + error);
                    continue;
                }
                try
                {
                    Feed.FetchLimited(url, part, http, (done, total) =>
                    {
                        // Percent is whole bytes scaled: 30 000 000 of 120 000 000 gives 25. With
                        // an unknown total, the byte count is logged instead. The throttle keeps
                        // the log lines about five seconds apart.
                        int? percent = total > 0 ? (int?)(done * 100 / total) : null;
                        if (throttle.ShouldShow("AlraDex " + year, m.Version, ProgressStage.Download, percent, DateTime.UtcNow))
                            Log.Info("скачивание для Revit " + year + ": " + (percent.HasValue ? percent + "%" : done + " байт"));
                    }, e.Size);
                    long size = new FileInfo(part).Length;
                    // A size of 0 in the manifest skips the size check; the sha256 comparison
                    // ignores case.
                    if (e.Size > 0 && size != e.Size) throw new InvalidDataException("размер " + size + " вместо " + e.Size);
                    if (!string.Equals(Installer.Sha256(part), e.Sha256, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("sha256 не совпал");
                    // Only a verified file replaces the zip, so a broken download never leaves a
                    // zip that looks ready.
                    File.Move(part, zip, true);
                    meta.ByYear[year] = Tuple.Create(e.Sha256, size);
                    Log.Info("скачан комплект " + m.Version + " для Revit " + year);
                }
                catch (Exception ex)
                {
                    Log.Error("скачивание для Revit " + year + " (" + Feed.SafeUrl(url) + "): " + ex.Message);
                }
                finally
                {
                    // The partial file is removed after success, failure or skip by exception; a
                    // failure here is ignored.
                    try { if (File.Exists(part)) File.Delete(part); } catch { }
                }
            }
            // Metadata is written even when every year failed, keeping the notes and the hashes of
            // earlier downloads.
            Pending.WriteMeta(meta);
            // Lists every pending year, including years downloaded on earlier passes, not only
            // this one.
            return Pending.Years();
        }

        /// <summary>
        /// Ставит скачанное, когда Revit закрыт: с pid — ждёт выхода этого Revit, без него — ставит, только
        /// если Revit не запущен. Null — ничего не поставлено.
        /// </summary>
        internal static InstallReport Install(int? pid, DateTime signaledAt)
        {
            List<string> years = Pending.Years();
            if (years.Count == 0) return null;
            Pending.Meta meta = Pending.ReadMeta();
            // With a pid, waits for that Revit to exit. Without one, proceeds only if no Revit is
            // running at all.
            RevitExitOutcome exit = pid.HasValue
                ? RevitExit.Await(pid.Value, Installer.RevitProcessName, RevitExit.ExitTimeout, signaledAt)
                : (Installer.IsRevitRunning() ? RevitExitOutcome.OtherRevitOpen : RevitExitOutcome.Proceed);
            if (exit != RevitExitOutcome.Proceed)
            {
                Log.Info("установка " + meta.Version + " отложена: " + (exit == RevitExitOutcome.TimedOut ? "Revit не закрыт" : "открыт Revit"));
                return null;
            }
            InstallReport report = new InstallReport { ReleaseVersion = meta.Version, Notes = meta.Notes, NotesUrl = meta.NotesUrl, Changes = meta.Changes };
            List<string> done = new List<string>();
            foreach (string year in years)
            {
                string locked, error;
                // A busy year is skipped and its zip stays pending for a later pass.
                if (Installer.IsYearBusy(year, out locked))
                {
                    Log.Warn("Revit " + year + ": занят " + locked + ", установка позже");
                    continue;
                }
                Version from = Installer.InstalledVersion(year);
                if (!Installer.InstallPackage(Pending.ZipFor(year), year, null, out error))
                {
                    Log.Error("установка для Revit " + year + " не удалась: " + error);
                    continue;
                }
                Log.Info("✓ AlraDex " + meta.Version + " установлен для Revit " + year);
                // Removing the zip drops the year from Pending.Years, so it is not installed
                // twice.
                File.Delete(Pending.ZipFor(year));
                done.Add(year);
                // The previous plugin version is taken from the first installed year that had one,
                // in three parts such as 1.4.2.
                if (from != null && report.PluginFrom.Length == 0) report.PluginFrom = from.ToString(3);
            }
            // Clears pending and its metadata once no year is left.
            if (Pending.Years().Count == 0) Pending.Clear();
            if (done.Count == 0) return null;
            report.PluginVersion = meta.Version;
            report.Years = string.Join(", ", done);
            return report;
        }

        // Скачанная версия ждёт закрытия Revit: сказать об этом один раз на версию.
        private static void Offer(CheckResult r)
        {
            if (AvailableUpdateNotice.AlreadyShown(r.Version)) return;
            try
            {
                TrayAnswer("Скачана версия AlraDex " + r.Version + ". Она установится, когда Revit будет закрыт.",
                    null, "Понятно", "доступна " + r.Version, r.Changes);
                // Marked only after the dialog returns, so a dialog that threw is shown again on
                // the next cycle.
                AvailableUpdateNotice.MarkShown(r.Version);
            }
            catch (Exception ex) { Log.Warn("окно ответа: " + ex.Message); }
        }

        // Итог: что обновлено (плагин и сам апдейтер) и что нового, если ещё не показывали.
        private static void Announce(InstallReport report)
        {
            // Reads and removes the record of a self-update, so the updater's own change is
            // announced once.
            OwnUpdate own = OwnUpdate.ReadAndClear();
            if (report == null && own == null) return;
            // When only the updater changed, an empty plugin report carries its versions.
            report = report ?? new InstallReport();
            if (own != null)
            {
                report.UpdaterVersion = own.To;
                report.UpdaterFrom = own.From;
            }
            InstalledCard.Result card = InstalledCard.Compose(report, ReleaseNotesNotice.ShownFor());
            try
            {
                // The "Что нового" button is offered only when the notes link is non-empty;
                // choosing it opens the link through the shell.
                bool notes = TrayAnswer(card.Message, report.NotesUrl.Length > 0 ? "Что нового" : null,
                    "Закрыть", "установка " + report.ReleaseVersion, card.Changes);
                ReleaseNotesNotice.MarkShown(card.NotesShownFor);
                if (notes) Process.Start(new ProcessStartInfo(report.NotesUrl) { UseShellExecute = true })?.Dispose();
            }
            catch (Exception ex) { Log.Warn("окно ответа: " + ex.Message); }
        }

        // Окно — отдельно от Offer и Announce: где WPF не загружается, сбой случается в их try, а не при
        // компиляции их самих, и цикл идёт дальше.
        private static bool TrayAnswer(string message, string actionText, string closeText, string what, List<ReleaseChanges> changes)
        {
            // Creates the WPF application and theme first, because the dialog's resources live in
            // them.
            Ui.EnsureReady();
            return TelretiaDialog.TrayAnswer(message, Title, actionText, closeText, what, changes);
        }
    }
}
