/*
 * Runs whole installs with the stub packages into fresh temp folders: from a local plan, from a
 * loopback server that cuts each zip download once, with a wrong package hash, and with a program
 * from the target still running. Install runs PrepareAsync and then RunAsync on one engine, and
 * wires the reporter's lost-connection callback to TryNow so no test sits through a countdown. The
 * installs write the user's Installed apps entry and catalog file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jore.Shared;
using Xunit;

namespace JoreSetup.Tests
{
    public class InstallTests
    {
        private static readonly InstallLayout Layout = InstallLayout.Current;

        internal static async Task<string> Install(string target, string source, Reporter? reporter = null)
        {
            reporter ??= new Reporter();
            var engine = new SetupEngine(Stubs.Options(target, source), reporter);
            // Each ConnectionLost report ends the wait at once, as pressing TRY NOW would.
            reporter.OnLost = engine.TryNow;
            await engine.RunAsync(await engine.PrepareAsync(CancellationToken.None), CancellationToken.None);
            return target;
        }

        [Fact]
        public async Task InstallsFromALocalPlan()
        {
            var reporter = new Reporter();
            string target = await Install(Stubs.NewFolder(), Path.Combine(Stubs.Download, "setup.json"), reporter);

            // Each program from the launcher zip must arrive under its layout name, and the setup
            // program must have been copied in.
            foreach (string exe in new[] { Layout.LauncherExe, Layout.UpdaterExe, Layout.StarterExe, Layout.MumbleExe, Layout.SetupExe })
                Assert.True(File.Exists(Path.Combine(target, exe)), exe);
            Assert.False(File.Exists(Path.Combine(target, "jorestarter.exe")));
            Assert.True(File.Exists(Path.Combine(Layout.GameDir(target, "jotac"), "readme.txt")));
            // Staging is gone after a successful run.
            Assert.False(Directory.Exists(Path.Combine(target, "_setup")));
            Assert.Equal(target, Uninstaller.RegisteredFolder());
            // Options sets no catalog address, so catalog.txt must hold the default.
            Assert.Equal(SetupOptions.DefaultCatalogUrl, File.ReadAllText(Path.Combine(Layout.AppDataDir, "catalog.txt")).Trim());
            Assert.All(Enum.GetValues(typeof(StepId)).Cast<StepId>(), id => Assert.Equal(StepState.Done, reporter.Steps[id]));
            // The last overall report is the full one sent after the final step.
            Assert.Equal(1, reporter.LastOverall);
        }

        [Fact]
        public async Task ResumesADownloadCutHalfway()
        {
            using var server = new LoopbackServer(Stubs.Download, cutFirst: true);
            var reporter = new Reporter();
            var clock = Stopwatch.StartNew();
            string target = await Install(Stubs.NewFolder(), server.Url + "setup.json", reporter);

            Assert.True(File.Exists(Path.Combine(Layout.GameDir(target, "jotac"), "readme.txt")));
            // One Range request per zip, because each zip is cut once and then resumed.
            Assert.Equal(2, server.Ranges.Count);
            // The first loss reports attempt 1 with ten seconds; OnLost calls TryNow inside that
            // report, so the delay is cancelled at once and the zero-second report follows, and
            // the first piece of the resumed response then reports back.
            Assert.Equal(new[] { "lost 1 10", "lost 1 0", "back" }, reporter.Calls.Take(3));
            // Two full countdowns would take about 20 seconds, so finishing under the bound shows
            // that TryNow ended them.
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(8), "TRY NOW ends the countdown");
        }

        [Fact]
        public async Task RefusesAPackageWithTheWrongHash()
        {
            string target = Stubs.NewFolder();
            var engine = new SetupEngine(Stubs.Options(target, Path.Combine(Stubs.Download, "setup.json")), new Reporter());
            var plan = await engine.PrepareAsync(CancellationToken.None);
            plan.Jotac.Sha256 = new string('0', 64);
            // The hash check fails right after the game download, inside RunAsync.
            await Assert.ThrowsAsync<SetupException>(() => engine.RunAsync(plan, CancellationToken.None));
            // The damaged zip is deleted, while staging itself stays, as it does after any failed
            // run.
            Assert.False(File.Exists(Path.Combine(target, "_setup", "jotac.zip")));
        }

        [Fact]
        public async Task StopsWhileAProgramRunsFromTheTarget()
        {
            string target = Stubs.NewFolder();
            string program = Path.Combine(target, Layout.LauncherExe);
            bool unix = Environment.OSVersion.Platform == PlatformID.Unix;
            // A system program that runs for about 30 seconds is copied to the launcher's name in
            // the target and started, so a program is running from there.
            File.Copy(unix ? "/bin/sleep" : Path.Combine(Environment.SystemDirectory, "PING.EXE"), program);
            using var process = Process.Start(program, unix ? "30" : "-n 30 127.0.0.1");
            try
            {
                // Gives the process time to start before the check.
                await Task.Delay(300);
                Assert.Contains(Layout.LauncherExe, Uninstaller.RunningPrograms(target));
                var engine = new SetupEngine(Stubs.Options(target, Path.Combine(Stubs.Download, "setup.json")), new Reporter());
                var plan = await engine.PrepareAsync(CancellationToken.None);
                await Assert.ThrowsAsync<ProgramsRunningException>(() => engine.RunAsync(plan, CancellationToken.None));
                // The running-programs check comes before staging is made, so nothing was created.
                Assert.False(Directory.Exists(Path.Combine(target, "_setup")));
            }
            finally { process.Kill(); }
        }
    }
}
