extern alias updater;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using AlraDex.Core.Updates;
using updater::AlraDex.Updater;
using Xunit;

namespace AlraDex.Tests
{
    // The updater program (004). Its folders come from the environment: Revit's Addins and the profile lie in
    // ApplicationData (TestProfile), the updater's own folder in LocalApplicationData/AlraDex (XDG_DATA_HOME here).
    [Collection("profile")]
    public class UpdaterTests : IDisposable
    {
        private readonly TestProfile _profile = new TestProfile();
        private readonly string _root;
        private readonly Dictionary<string, string> _saved = new Dictionary<string, string>();

        public UpdaterTests()
        {
            _root = _profile.Root;
            foreach (string name in new[] { "XDG_DATA_HOME", "ALRADEX_PROFILE_DIR", "ALRADEX_UPDATER_DIR" })
            {
                _saved[name] = Environment.GetEnvironmentVariable(name);
                Environment.SetEnvironmentVariable(name, null);
            }
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(_profile.PathOf("local")).FullName);
        }

        public void Dispose()
        {
            foreach (KeyValuePair<string, string> kv in _saved) Environment.SetEnvironmentVariable(kv.Key, kv.Value);
            _profile.Dispose();
        }

        private string Addins(string year) { return Path.Combine(Installer.AddinsRoot, year); }

        private static string Sha(byte[] data) { return Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant(); }

        private static string ManifestJson(string version, string entries)
        {
            return "{ \"version\": \"" + version + "\", \"channel\": \"stable\", \"releasedAt\": \"2026-12-01T00:00:00Z\","
                + " \"changes\": [ { \"release\": \"" + version + "\", \"items\": [\"Лента: новый раздел\"] } ],"
                + " \"signatureV2\": \"c2ln\"" + entries + " }";
        }

        private static string Entry(string year, string url, string sha, long size)
        {
            return ", \"" + year + "\": { \"url\": \"" + url + "\", \"sha256\": \"" + sha + "\", \"size\": " + size + " }";
        }

        private static Manifest Parse(string json)
        {
            string error;
            Manifest m = Manifest.Parse(json, out error);
            Assert.True(m != null, error);
            return m;
        }

        private static byte[] Package(bool withDll)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                {
                    foreach (string name in withDll ? new[] { "AlraDex.dll", "AlraDex/modules/Module.dll", "AlraDex.addin" } : new[] { "AlraDex/modules/Module.dll" })
                        using (StreamWriter w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write("new " + name);
                }
                return ms.ToArray();
            }
        }

        private static UpdaterConfig Config(string source)
        {
            return new UpdaterConfig { Source = source, Proxy = "none" };
        }

        [Fact]
        public void CheckFeed_FromFolderAndLoopback_RefusesUnsignedManifest_ComparesPerYear()
        {
            string feed = Path.Combine(_root, "feed");
            Directory.CreateDirectory(feed);
            string json = ManifestJson("1.2.0", Entry("2024", "AlraDex_2024.zip", "ab", 1) + Entry("2025", "AlraDex_2025.zip", "cd", 1));
            File.WriteAllText(Path.Combine(feed, "manifest.json"), json);
            using (Loopback server = new Loopback(new Dictionary<string, byte[]> { { "manifest.json", Encoding.UTF8.GetBytes(json) } }))
            {
                foreach (string source in new[] { feed, server.Url })
                {
                    UpdaterConfig cfg = Config(source);
                    CheckResult failed;
                    using (HttpClient http = Program.Http(cfg))
                        Assert.Null(Program.Read(cfg, http, out failed));
                    Assert.Equal(CheckOutcome.Rejected, failed.Outcome);
                    Assert.Contains("не вшит открытый ключ", failed.Text);
                }
            }

            // Behind the signature: 2024 holds an older AlraDex.dll (1.0), 2023 one the manifest has no package for.
            foreach (string year in new[] { "2023", "2024" })
            {
                Directory.CreateDirectory(Addins(year));
                File.Copy(typeof(Program).Assembly.Location, Path.Combine(Addins(year), "AlraDex.dll"));
            }
            List<string> years;
            CheckResult result = Program.Compare(Parse(json), out years);
            Assert.Equal(CheckOutcome.Available, result.Outcome);
            Assert.Equal(new[] { "2024" }, years);
            Assert.Equal("1.2.0", result.Version);
        }

        [Fact]
        public void Download_KeepsPackageInPending_RefusesWrongHashOversizeAndOtherHost()
        {
            byte[] package = Package(true);
            Dictionary<string, byte[]> files = new Dictionary<string, byte[]> { { "AlraDex_2024.zip", package }, { "AlraDex_2025.zip", package }, { "AlraDex_2026.zip", package } };
            using (Loopback server = new Loopback(files))
            using (HttpClient http = Program.Http(Config(server.Url)))
            {
                Manifest m = Parse(ManifestJson("1.2.0",
                    Entry("2024", "AlraDex_2024.zip", Sha(package), package.Length)
                    + Entry("2025", "AlraDex_2025.zip", Sha(new byte[] { 1 }), package.Length)
                    + Entry("2026", "AlraDex_2026.zip", Sha(package), 10)
                    + Entry("2027", "https://elsewhere.invalid/AlraDex_2027.zip", Sha(package), package.Length)));
                List<string> ready = Program.Download(m, new List<string> { "2024", "2025", "2026", "2027" }, server.Url + "manifest.json", http);

                Assert.Equal(new[] { "2024" }, ready);
                Assert.Equal(package, File.ReadAllBytes(Pending.ZipFor("2024")));
                Pending.Meta meta = Pending.ReadMeta();
                Assert.Equal("1.2.0", meta.Version);
                Assert.Equal(Sha(package), meta.ByYear["2024"].Item1);
                Assert.Single(meta.Changes);
            }
        }

        [Fact]
        public void Install_SwapsDllFolderAndAddin_KeepsUserFamilies_RollsBackWithoutDll()
        {
            string dir = Addins("2024");
            Directory.CreateDirectory(Path.Combine(dir, "AlraDex", "families"));
            File.WriteAllText(Path.Combine(dir, "AlraDex.dll"), "old");
            File.WriteAllText(Path.Combine(dir, "AlraDex", "families", "Own.rfa"), "user");
            Directory.CreateDirectory(Pending.Dir);
            byte[] package = Package(true);
            File.WriteAllBytes(Pending.ZipFor("2024"), package);
            Pending.WriteMeta(new Pending.Meta { Version = "1.2.0", ByYear = { { "2024", Tuple.Create(Sha(package), (long)package.Length) } } });

            InstallReport report = Program.Install(null, DateTime.Now);

            Assert.Equal("2024", report.Years);
            Assert.Equal("new AlraDex.dll", File.ReadAllText(Path.Combine(dir, "AlraDex.dll")));
            Assert.True(File.Exists(Path.Combine(dir, "AlraDex", "modules", "Module.dll")));
            Assert.True(File.Exists(Path.Combine(dir, "AlraDex", "families", "Own.rfa")));
            Assert.True(File.Exists(Path.Combine(dir, "AlraDex.addin")));
            Assert.False(Directory.Exists(Path.Combine(dir, "AlraDex.bak")));
            Assert.False(Pending.Any());
            Assert.Contains("обновлён до версии 1.2.0", InstalledCard.Compose(report, string.Empty).Message);

            string broken = Path.Combine(_root, "broken.zip");
            File.WriteAllBytes(broken, Package(false));
            string error;
            Assert.False(Installer.InstallPackage(broken, "2024", null, out error));
            Assert.Equal("в комплекте нет AlraDex.dll или папки AlraDex", error);
            Assert.Equal("new AlraDex.dll", File.ReadAllText(Path.Combine(dir, "AlraDex.dll")));
            Assert.True(File.Exists(Path.Combine(dir, "AlraDex", "modules", "Module.dll")));
        }

        [Fact]
        public void Install_StopsAndKeepsTheOldFolder_WhenAUserFamilyCannotBeCarriedOver()
        {
            string dir = Addins("2024");
            string own = Path.Combine(dir, "AlraDex", "families", "Own.rfa");
            Directory.CreateDirectory(Path.GetDirectoryName(own));
            File.WriteAllText(Path.Combine(dir, "AlraDex.dll"), "old");
            File.WriteAllText(own, "user");
            string zip = Path.Combine(_root, "package.zip");
            File.WriteAllBytes(zip, Package(true));
            string error;
            using (new FileStream(own, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                Assert.False(Installer.InstallPackage(zip, "2024", null, out error));
            Assert.Equal("user", File.ReadAllText(own));
            Assert.Equal("old", File.ReadAllText(Path.Combine(dir, "AlraDex.dll")));
        }

        [Fact]
        public void FloorCheck_IsRefusedAndKeepsOtherChannels_WhileTheFloorFileCannotBeRead()
        {
            string path = Path.Combine(_root, "manifest-floor.txt"), floor;
            File.WriteAllText(path, "stable=2.0.0\nbeta=1.0.0\n");
            using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                Assert.False(ManifestFloor.CheckAndRaise(path, "beta", "1.5.0", string.Empty, out floor));
            Assert.Contains("stable=2.0.0", File.ReadAllText(path));
        }

        [Fact]
        public void SelfUpdate_TrialRollsBackAfterStartsWithoutCycle_AndBlocksThatSample()
        {
            string exe = Path.Combine(_root, "AlraDex.Updater.exe"), fresh = Path.Combine(_root, "download.exe"), error;
            File.WriteAllText(exe, "v1");
            File.WriteAllText(fresh, "v2");
            Assert.True(SelfUpdater.Apply(fresh, exe, out error), error);
            string sha = Installer.Sha256(exe);
            SelfUpdater.BeginTrial(sha);

            // Watch mode: three starts without a cycle are allowed, the fourth puts the old exe back.
            for (int i = 0; i < SelfUpdater.MaxTrialStarts; i++) Assert.False(SelfUpdater.OnStart(exe, true));
            Assert.True(SelfUpdater.OnStart(exe, true));
            Assert.Equal("v1", File.ReadAllText(exe));
            Assert.True(SelfUpdater.RecentlyFailed(sha, DateTime.UtcNow));
            Assert.True(SelfUpdater.LaunchConfirmed(sha, SelfUpdater.ReadTrial()));

            // A sample that passes a cycle keeps its place and drops the old exe.
            File.WriteAllText(fresh, "v3");
            Assert.True(SelfUpdater.Apply(fresh, exe, out error), error);
            SelfUpdater.BeginTrial(Installer.Sha256(exe));
            Assert.False(SelfUpdater.OnStart(exe, true));
            SelfUpdater.ConfirmHealthy(exe);
            Assert.Equal("v3", File.ReadAllText(exe));
            Assert.False(File.Exists(exe + ".old"));
            Assert.Equal(string.Empty, SelfUpdater.ReadTrial().Sha);
        }

        [Fact]
        public void Telemetry_PostsQueueToLoopback_TrimsSent_HonoursRefusal()
        {
            string queue = Path.Combine(_root, "AlraDex", "telemetry", "queue.ndjson");
            Directory.CreateDirectory(Path.GetDirectoryName(queue));
            File.WriteAllText(queue, "{\"e\":1}\n{\"e\":2}\n{\"e\":3");
            using (Loopback server = new Loopback(new Dictionary<string, byte[]>()))
            using (HttpClient http = new HttpClient())
            {
                UpdaterConfig cfg = Config(string.Empty);
                cfg.Telemetry = server.Url + "events";
                Telemetry.TrySend(cfg, http);
                Assert.Equal(new[] { "{\"e\":1}\n{\"e\":2}\n" }, server.Posts);
                Assert.Equal("{\"e\":3", File.ReadAllText(queue));

                File.WriteAllText(Path.Combine(_root, "AlraDex", "telemetry.json"), "{\"chosen\": true, \"enabled\": false}");
                File.AppendAllText(queue, "\n");
                Telemetry.TrySend(cfg, http);
                Assert.False(File.Exists(queue));
                Assert.Single(server.Posts);
            }
        }

        [Fact]
        public void Toast_SitsInWorkAreaCorner_AndProgressIsThrottled()
        {
            ToastPlacement.Rect r = ToastPlacement.Corner(new ToastPlacement.Rect(0, 0, 1920, 1040), 360, 120);
            Assert.Equal((1556.0, 916.0, 360.0), (r.Left, r.Top, r.Width));
            Assert.Equal(100.0, ToastPlacement.Corner(new ToastPlacement.Rect(100, 0, 300, 600), 360, 120).Left);

            DateTime t = new DateTime(2026, 12, 15, 12, 0, 0);
            ProgressThrottle throttle = new ProgressThrottle(TimeSpan.FromSeconds(5));
            Assert.True(throttle.ShouldShow("AlraDex", "1.2.0", ProgressStage.Download, 1, t));
            Assert.False(throttle.ShouldShow("AlraDex", "1.2.0", ProgressStage.Download, 40, t.AddSeconds(1)));
            Assert.True(throttle.ShouldShow("AlraDex", "1.2.0", ProgressStage.Download, 100, t.AddSeconds(2)));
            Assert.True(throttle.ShouldShow("AlraDex", "1.2.0", ProgressStage.Install, null, t.AddSeconds(3)));
            Assert.True(throttle.ShouldShow("AlraDex", "1.2.0", ProgressStage.Install, null, t.AddSeconds(8)));
        }

        [Fact]
        public void Rules_ConfigSharedWithCore_PidArgument_FloorAndBrokenManifest_NotesOnce()
        {
            // One updater.config: what the updater saves, the add-in's UpdaterStatus reads.
            UpdaterConfig cfg = Config("https://updates.alradex.cloud/stable");
            cfg.Enabled = false;
            Assert.True(cfg.Save());
            Assert.Equal(cfg.Source, UpdaterStatus.ReadSource());
            Assert.False(UpdaterStatus.ReadEnabled());
            Assert.Equal("https://updates.alradex.cloud/stable", UpdaterConfig.Load().Source);

            Assert.Equal(4242, RevitExit.ParsePid(new[] { "--check", "--pid", "4242" }));
            Assert.Equal(7, RevitExit.ParsePid(new[] { "--pid=7" }));

            // No downgrade below a version already seen on the channel.
            List<string> years;
            Assert.Equal(CheckOutcome.UpToDate, Program.Compare(Parse(ManifestJson("1.3.0", string.Empty)), out years).Outcome);
            CheckResult older = Program.Compare(Parse(ManifestJson("1.2.0", string.Empty).Replace("2026-12-01", "2026-11-01")), out years);
            Assert.Equal(CheckOutcome.Rejected, older.Outcome);
            Assert.Contains("ниже уже виденной 1.3.0", older.Text);

            string feed = Path.Combine(_root, "feed");
            Directory.CreateDirectory(feed);
            File.WriteAllText(Path.Combine(feed, "manifest.json"), "{ \"channel\": \"stable\" }");
            CheckResult failed;
            using (HttpClient http = new HttpClient())
                Assert.Null(Program.Read(Config(feed), http, out failed));
            Assert.Equal(CheckOutcome.Broken, failed.Outcome);
            Assert.Contains("в манифесте нет версии", failed.Text);

            // Notes: the changes of releases skipped since the installed one, shown once per release.
            List<ReleaseChanges> changes = new List<ReleaseChanges>
            {
                new ReleaseChanges { Version = "1.3.0", Items = { "a" } },
                new ReleaseChanges { Version = "1.2.0", Items = { "b" } },
                new ReleaseChanges { Version = "1.1.0", Items = { "c" } },
            };
            InstallReport report = new InstallReport { PluginVersion = "1.3.0", PluginFrom = "1.1.0", ReleaseVersion = "1.3.0", Changes = changes };
            Assert.Equal(new[] { "1.3.0", "1.2.0" }, InstalledCard.Compose(report, string.Empty).Changes.ConvertAll(c => c.Version));
            Assert.Empty(InstalledCard.Compose(report, "1.3.0").Changes);
        }

        [Fact]
        public void Main_CheckPidAndWatch_RunWholeCycles_PastTheNoticeThatCannotShow_TrialConfirmsOrRelaunchesOwnFile()
        {
            // The program itself, copied with its runtime files so that a self-update may replace it.
            string bin = Directory.CreateDirectory(Path.Combine(_root, "bin")).FullName, exe = Path.Combine(bin, "AlraDex.Updater");
            foreach (string f in Directory.GetFiles(AppContext.BaseDirectory, "AlraDex.Updater*")) File.Copy(f, Path.Combine(bin, Path.GetFileName(f)));
            Environment.SetEnvironmentVariable("ALRADEX_UPDATER_DIR", Path.Combine(_root, "updater"));
            string feed = Directory.CreateDirectory(Path.Combine(_root, "feed")).FullName;
            File.WriteAllText(Path.Combine(feed, "manifest.json"), ManifestJson("1.2.0", string.Empty));
            Directory.CreateDirectory(Path.GetDirectoryName(Telemetry.QueueFile));
            using (Loopback server = new Loopback(new Dictionary<string, byte[]>()))
            {
                UpdaterConfig cfg = Config(feed);
                cfg.Telemetry = server.Url + "events";
                Assert.True(cfg.Save());
                Func<string, Process> run = args =>
                {
                    File.WriteAllText(Telemetry.QueueFile, "{\"e\":1}\n");
                    return Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false });
                };

                // --check, and --check --pid as the add-in starts it, with a self-update notice that has no WPF to show it.
                SelfUpdateNotice.Write("1.1.0", "1.0.0");
                foreach (string args in new[] { "--check", "--check --pid " + Environment.ProcessId })
                    using (Process p = run(args))
                    {
                        Assert.True(p.WaitForExit(30000));
                        Assert.Equal(0, p.ExitCode);
                    }
                string log = File.ReadAllText(Path.Combine(UpdaterConfig.Dir, "updater.log"));
                Assert.Contains("манифест отвергнут", log);
                Assert.Contains("окно ответа: Could not load", log);
                Assert.Equal(2, server.Posts.Count);

                // Watch mode with a new updater on trial: the cycle confirms it and the loop sleeps until the next one.
                File.Copy(exe, exe + ".old");
                string sha = Installer.Sha256(exe);
                SelfUpdater.BeginTrial(sha);
                using (Process p = run(string.Empty))
                    try
                    {
                        for (int i = 0; i < 300 && File.Exists(exe + ".old"); i++) Thread.Sleep(100);
                        Assert.False(File.Exists(exe + ".old"));
                        Assert.Equal(string.Empty, SelfUpdater.ReadTrial().Sha);
                        Assert.Equal(3, server.Posts.Count);
                        Assert.False(p.HasExited);
                    }
                    finally { p.Kill(); }

                // A sample on trial past its starts is rolled back, and the program's own file is started again.
                File.WriteAllText(exe + ".old", "#!/bin/sh\necho relaunched > \"$0.ran\"\n");
                File.SetUnixFileMode(exe + ".old", UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
                SelfUpdater.WriteTrial(new SelfUpdater.Trial { Sha = sha, Starts = SelfUpdater.MaxTrialStarts });
                using (Process p = run(string.Empty)) Assert.True(p.WaitForExit(30000));
                for (int i = 0; i < 100 && !File.Exists(exe + ".ran"); i++) Thread.Sleep(100);
                Assert.True(File.Exists(exe + ".ran"));
                Assert.True(SelfUpdater.RecentlyFailed(sha, DateTime.UtcNow));
            }
        }

        // A loopback HTTP server on a free port: serves the given files by path, answers POST with 200 and
        // keeps the bodies; stopped by Dispose.
        private sealed class Loopback : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();
            public readonly string Url;
            public readonly List<string> Posts = new List<string>();

            public Loopback(Dictionary<string, byte[]> files)
            {
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
                probe.Stop();
                _listener.Prefixes.Add(Url);
                _listener.Start();
                new Thread(() => Serve(files)) { IsBackground = true }.Start();
            }

            private void Serve(Dictionary<string, byte[]> files)
            {
                while (true)
                {
                    HttpListenerContext c;
                    try { c = _listener.GetContext(); }
                    catch { return; }
                    byte[] body = null;
                    if (c.Request.HttpMethod == "POST")
                        using (StreamReader r = new StreamReader(c.Request.InputStream)) Posts.Add(r.ReadToEnd());
                    else if (!files.TryGetValue(c.Request.Url.AbsolutePath.TrimStart('/'), out body)) c.Response.StatusCode = 404;
                    if (body != null) c.Response.OutputStream.Write(body, 0, body.Length);
                    c.Response.Close();
                }
            }

            public void Dispose() { _listener.Close(); }
        }
    }
}
