/*
 * Starts the setup program and picks one of three paths from the command line: removing an
 * install, installing without a window, or opening the main window. Each run first deletes stale
 * uninstaller copies from the temp folder, then appends a header line to a log file there. When
 * removal is started from inside the install folder, the program copies itself to the temp folder
 * and exits, and the copy does the removal after waiting for it. `ConsoleReporter` sends install
 * progress both to that log and to the console, and drops repeated step states.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using Jore.Shared;

namespace JoreSetup
{
    public partial class App
    {
        /// <summary>
        /// The log file and the header line are named after the setup executable, without its
        /// extension.
        /// </summary>
        private static readonly string SetupName = Path.GetFileNameWithoutExtension(SetupEngine.SetupExeName);
        public static string LogPath { get; } = Path.Combine(Path.GetTempPath(), SetupName + ".log");
        /// <summary>
        /// Makes appends from different callers of `Log` take turns on the one log file.
        /// </summary>
        private static readonly object LogLock = new object();

        /// <summary>
        /// Called with -1 to attach to the parent process's console, so that in silent mode
        /// `Console.WriteLine` reaches the terminal that started setup. The return value is
        /// ignored.
        /// </summary>
        [DllImport("kernel32.dll")] private static extern bool AttachConsole(int dwProcessId);

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            var args = new Args(e.Args);
            CleanOldUninstallCopies();
            Log($"--- {SetupName} {SetupEngine.Version} {DateTime.Now:yyyy-MM-dd HH:mm:ss}: {string.Join(" ", e.Args)}");

            // Removal is checked before the options are built, so `--target` and the other install
            // switches have no effect with `--uninstall`.
            if (args.Has("--uninstall")) { StartUninstall(args); return; }

            // For each setting the first non-null value wins: the command line, then the
            // environment variable, then the default. With no `--target`, an already registered
            // install folder is used before the default target. `--old-jotac` is only read when
            // the layout is not JO:TAC.
            var options = new SetupOptions
            {
                TargetDirectory = args.Value("--target") ?? Uninstaller.RegisteredFolder() ?? SetupOptions.DefaultTarget,
                SourceUrl = args.Value("--source") ?? Environment.GetEnvironmentVariable("JORE_SETUP_SOURCE") ?? SetupOptions.DefaultSourceUrl,
                CatalogUrl = args.Value("--catalog") ?? Environment.GetEnvironmentVariable("JORE_SETUP_CATALOG") ?? SetupOptions.DefaultCatalogUrl,
                DesktopShortcut = !args.Has("--no-shortcut"),
                StartMenuShortcut = !args.Has("--no-start-menu"),
                OldJotacFolder = SetupEngine.Layout.IsJotac ? null : OldJotacFolder(args.Value("--old-jotac"))
            };

            // `--silent` and `/S` are treated the same. The install's return value becomes the
            // process exit code.
            if (args.Has("--silent") || args.Has("/S"))
            {
                AttachConsole(-1);
                Shutdown(SilentInstall(options));
                return;
            }

            // Interactive:
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            // Interactive mode: the application ends when this window closes.
            var window = new MainWindow(options);
            MainWindow = window;
            window.Show();
        }

        /// <summary>Runs the whole install without a window; returns the exit code.</summary>
        private static int SilentInstall(SetupOptions options)
        {
            var reporter = new ConsoleReporter();
            var engine = new SetupEngine(options, reporter);
            try
            {
                // The order matters: the plan is built first because it supplies
                // `NeededWhileInstalling`, then the folder and space checks run, and only then the
                // install. Exit codes: 0 for success, 3 when programs are still running, 1 for any
                // other error.
                var plan = engine.PrepareAsync(CancellationToken.None).GetAwaiter().GetResult();
                var folderProblem = SetupEngine.CheckFolder(options.TargetDirectory)
                                    ?? SetupEngine.CheckOutsideOldJotac(options.TargetDirectory, options.OldJotacFolder);
                if (folderProblem != null) throw new SetupException(folderProblem);
                var free = SetupEngine.FreeBytes(options.TargetDirectory);
                // A negative free value skips the space check. Example: 5 GB free against 8 GB
                // needed throws before anything is installed.
                if (free >= 0 && free < plan.NeededWhileInstalling)
                    throw new SetupException($"Not enough space: {SetupEngine.Gb(plan.NeededWhileInstalling)} needed, {SetupEngine.Gb(free)} free.");
                engine.RunAsync(plan, CancellationToken.None).GetAwaiter().GetResult();
                // Only suggested when the old folder still exists after the install.
                if (options.OldJotacFolder != null && Directory.Exists(options.OldJotacFolder))
                    reporter.Log($"You can now delete the old JO:TAC folder: {options.OldJotacFolder}");
                Console.WriteLine("OK");
                return 0;
            }
            catch (ProgramsRunningException ex) { reporter.Log("ERROR: " + ex.Message); return 3; }
            catch (Exception ex) { reporter.Log("ERROR: " + ex.Message); Console.WriteLine("ERROR: " + ex.Message); return 1; }
        }

        /// <summary>When started from inside the install folder, runs off a copy in the temp folder so the folder can be removed.</summary>
        private void StartUninstall(Args args)
        {
            string running = System.Reflection.Assembly.GetExecutingAssembly().Location;
            string? runningFolder = Path.GetDirectoryName(running);
            // The folder comes from `--dir`, then the registered folder, then the executable's own
            // folder if it is an install.
            string? folder = args.Value("--dir") ?? Uninstaller.RegisteredFolder()
                             ?? (Uninstaller.IsInstall(runningFolder) ? runningFolder : null);
            bool silent = args.Has("--silent");

            // Inside the folder: start a copy that waits for this process to exit.
            bool runningInsideFolder = folder != null && running.StartsWith(Path.GetFullPath(folder).TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
            // A backslash is added after the trimmed folder, so `C:\Games\JORE2\x.exe` does not
            // count as inside `C:\Games\JORE`.
            if (runningInsideFolder)
                try
                {
                    // The prefix lets `CleanOldUninstallCopies` find this copy on a later run, and
                    // the GUID keeps each name unique.
                    string copy = Path.Combine(Path.GetTempPath(), $"{UninstallCopyPrefix}{Guid.NewGuid():N}.exe");
                    File.Copy(running, copy);
                    var quiet = silent ? " --silent" : "";
                    // The trailing backslash is trimmed because a backslash right before the
                    // closing quote would escape the quote when Windows parses the command line.
                    // The copy gets this process's ID so it can wait for it, and `--silent` is
                    // passed on.
                    Process.Start(new ProcessStartInfo(copy, $"--uninstall --dir \"{folder!.TrimEnd('\\')}\" --wait-pid {Process.GetCurrentProcess().Id}" + quiet)
                        { UseShellExecute = false });
                    // This process exits at once so that the copy, which waits up to 15 seconds,
                    // can delete the folder holding this executable.
                    Shutdown(0);
                }
                catch (Exception ex)
                {
                    Log("Could not start the uninstaller copy: " + ex.Message);
                    if (!silent) MessageBox.Show("Setup could not start the removal: " + ex.Message,
                        SetupEngine.Layout.ProductName, MessageBoxButton.OK, MessageBoxImage.Error);
                    Shutdown(1);
                }
            else
            {
                 // If the PID is missing or invalid, there is no wait. Errors such as the process
                 // having already exited are ignored.
                 if (int.TryParse(args.Value("--wait-pid"), out int pid))
                    try { using var p = Process.GetProcessById(pid); p.WaitForExit(15000); } catch { }

                // Silent removal exit codes: 1 for a folder problem or an error, 3 when programs
                // in the folder are still running, 0 for success.
                if (silent)
                {
                    AttachConsole(-1);
                    var reporter = new ConsoleReporter();
                    try
                    {
                        var problem = Uninstaller.CheckFolder(folder!);
                        if (problem != null) { reporter.Log(problem); Shutdown(1); return; }
                        var runningPrograms = Uninstaller.RunningPrograms(folder!);
                        if (runningPrograms.Count > 0) { reporter.Log("Close these programs first: " + string.Join(", ", runningPrograms)); Shutdown(3); return; }
                        // Progress callbacks are dropped; only log lines reach the console.
                        Uninstaller.RemoveAsync(folder!, (f, s) => { }, reporter.Log, CancellationToken.None).GetAwaiter().GetResult();
                        Shutdown(0);
                    }
                    catch (Exception ex) { reporter.Log("ERROR: " + ex.Message); Shutdown(1); }
                    return;
                }

                // interactive:
                ShutdownMode = ShutdownMode.OnMainWindowClose;
                // An empty string is passed when no folder could be found.
                var window = new MainWindow(folder ?? "");
                MainWindow = window;
                window.Show();
            }
        }
        /// <summary>
        /// Trims spaces and quotes, makes the path absolute and drops any trailing backslash. A
        /// whole drive such as `D:\` is refused, since it equals its own root. A path that
        /// `GetFullPath` rejects is logged and also gives null.
        /// </summary>
        private static string? OldJotacFolder(string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            try
            {
                string folder = Path.GetFullPath(value.Trim().Trim('"'));
                if (string.Equals(folder.TrimEnd('\\'), Path.GetPathRoot(folder)?.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                { Log("Ignored --old-jotac on a whole drive: " + value); return null; }
                return folder.TrimEnd('\\');
            }
            catch { Log("Ignored an invalid --old-jotac: " + value); return null; }
        }

        private static readonly string UninstallCopyPrefix =
            SetupEngine.Layout.IsJotac ? "JOTAC_Uninstall_" : "JORE_Uninstall_";

        /// <summary>
        /// Copies created within the last hour are kept, and so is the running executable. Any
        /// error, such as a copy that is still in use, is ignored.
        /// </summary>
        private static void CleanOldUninstallCopies()
        {
            // Skips the running copy and copies made within the last hour.
            try
            {
                string mine = System.Reflection.Assembly.GetExecutingAssembly().Location;
                foreach (string f in Directory.GetFiles(Path.GetTempPath(), UninstallCopyPrefix + "*.exe"))
                    if (!string.Equals(f, mine, StringComparison.OrdinalIgnoreCase)
                        && File.GetCreationTimeUtc(f) < DateTime.UtcNow.AddHours(-1))
                        File.Delete(f);
            }
            catch { }
        }

        /// <summary>
        /// Write errors are swallowed, so a failed log write never stops setup.
        /// </summary>
        public static void Log(string line)
        {
            try
            {
                lock (LogLock) File.AppendAllText(LogPath, $"[{DateTime.Now:HH:mm:ss}] {line}{Environment.NewLine}");
            }
            catch { }
        }

        /// <summary>Case-insensitive lookup of command line switches and their values.</summary>
        private sealed class Args
        {
            private readonly string[] args;
            public Args(string[] args) => this.args = args;
            public bool Has(string name) => args.Any(a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));
            /// <summary>
            /// Returns the word after the first match. For example `--target C:\X` gives `C:\X`,
            /// while a switch that is the last word gives null. The next word is returned even if
            /// it is itself a switch.
            /// </summary>
            public string? Value(string name)
            {
                int i = Array.FindIndex(args, a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));
                return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
            }
        }
    }

    /// <summary>Writes progress to the log and the console, skipping repeated step states and logging overall progress in steps of ten percent.</summary>
    internal sealed class ConsoleReporter : ISetupReporter
    {
        /// <summary>
        /// Holds the last state/detail key logged for each step, and is locked when used.
        /// </summary>
        private readonly Dictionary<StepId, string> last = new Dictionary<StepId, string>();
        private int lastPercent = -1;

        public void Step(StepId id, StepState state, string detail, double? fraction, string note = null)
        {
            // Detail is left out of the key while a step is Active, so progress text on an active
            // step is logged only once. In other states, a change of detail is logged again.
            // `fraction` and `note` are not used.
            string key = state + "|" + (state == StepState.Active ? "" : detail);
            lock (last)
            {
                if (last.TryGetValue(id, out string known) && known == key) return;
                last[id] = key;
            }
            Log($"{id}: {state} {detail}");
        }

        public void Overall(double fraction, TimeSpan? timeLeft)
        {
            int percent = (int)(fraction * 100);
            // Compares tens of percent, and -1 / 10 is 0 in integer math, so the first line is
            // logged at 10 %. Example: 9 is skipped, 12 logs "Overall 12 %", 19 is skipped, 20 is
            // logged.
            if (percent / 10 == lastPercent / 10) return;
            lastPercent = percent;
            Log($"Overall {percent} %");
        }

        public void ConnectionLost(int attempt, int secondsLeft, long keptBytes)
        {
            // Logs only when the countdown reaches zero, so one line is written per retry.
            if (secondsLeft == 0) Log($"Connection lost (attempt {attempt}); {SetupEngine.Gb(keptBytes)} kept, trying again.");
        }

        public void ConnectionBack() => Log("Connection back.");

        public void Log(string line)
        {
            App.Log(line);
            // Console errors are ignored, for example when no console is attached.
            try { Console.WriteLine(line); } catch { }
        }
    }
}
