/*
 * Installs a launcher and a game from a JSON plan read from a file or over HTTP, and provides the
 * folder checks and formats a setup window shows. PrepareAsync comes first: it reads the plan,
 * resolves each package's address against the plan's own location, and zeroes the game sizes when
 * a game is already present. RunAsync then runs four steps in order on a worker thread, each
 * through StepAsync, which reports it to the ISetupReporter. Downloads resume from partial files
 * in a _setup staging folder and wait out lost connections with a countdown that TryNow can end.
 * All progress goes through Progress, which uses byte counters and a clock held in fields, so one
 * engine runs one install at a time.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Jore.Shared;
using Microsoft.Win32;

namespace JoreSetup
{
    /// <summary>
    /// Reads the plan, downloads and unpacks the launcher and the game, and makes the shortcuts and
    /// the Installed apps entry. It touches no WPF type, so it runs without a window.
    /// </summary>
    public sealed class SetupEngine
    {
        public static InstallLayout Layout => InstallLayout.Current;
        public static string SetupExeName => Layout.SetupExe;
        /// <summary>
        /// Version of the setup assembly itself; Register writes it as the entry's DisplayVersion.
        /// </summary>
        public static string Version => typeof(SetupEngine).Assembly.GetName().Version.ToString();

        /// <summary>The Installed apps entry, under HKEY_CURRENT_USER.</summary>
        internal static string UninstallKey => @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + Layout.ShortcutName;
        /// <summary>
        /// Per-user desktop and Start menu Programs folders, with the link named after the layout's
        /// shortcut name, like the Installed apps key.
        /// </summary>
        internal static string DesktopShortcut => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Layout.ShortcutName + ".lnk");
        internal static string StartMenuShortcut => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), Layout.ShortcutName + ".lnk");

        /// <summary>
        /// MaxAttempts counts lost connections in a row for one download, since the counter resets
        /// once data flows again; CountdownSeconds is the wait before each new try.
        /// </summary>
        private const int MaxAttempts = 10, CountdownSeconds = 10;
        /// <summary>
        /// One client shared by every request, both the plan read and the downloads.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();

        private readonly SetupOptions options;
        private readonly ISetupReporter reporter;
        /// <summary>
        /// Set only while CountdownAsync waits, so TryNow can end that wait; it is disposed when
        /// the wait ends.
        /// </summary>
        private CancellationTokenSource? countdown;

        // Bytes of finished downloads and unpacks, out of all there are to do; for Overall.
        private long doneBytes, totalBytes;
        /// <summary>
        /// Bytes received from the network in this run, kept bytes of a resume excluded; only the
        /// time-left estimate uses it.
        /// </summary>
        private long downloadedNow;
        /// <summary>
        /// Restarted by RunAsync; it drives both the report throttle and the download rate.
        /// </summary>
        private readonly Stopwatch clock = new Stopwatch();
        /// <summary>
        /// Starts a second back so the first Progress call always reports.
        /// </summary>
        private long lastReport = -1000;

        public SetupEngine(SetupOptions options, ISetupReporter reporter)
        {
            this.options = options;
            this.reporter = reporter;
        }

        // --- Plan ---

        public async Task<SetupPlan> PrepareAsync(CancellationToken token)
        {
            string source = options.SourceUrl;
            reporter.Log("Reading " + source);
            string json;
            // No await here comes back to the caller's thread: App's silent install waits on that thread.
            if (IsHttp(source))
                using (var response = await GetAsync(new HttpRequestMessage(HttpMethod.Get, source), token).ConfigureAwait(false))
                    json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            else
                json = File.ReadAllText(source);

            // A plan that deserializes to null is refused here; a package missing from it is
            // caught in the loop below.
            var plan = new JavaScriptSerializer().Deserialize<SetupPlan>(json)
                       ?? throw new SetupException("The setup plan " + source + " is empty.");
            // Relative download addresses are taken from where setup.json itself is.
            var baseUri = IsHttp(source) ? new Uri(source) : new Uri(Path.GetFullPath(source));
            // The launcher is checked before the game, so a plan missing both names only the
            // launcher in its error.
            foreach (var (name, package) in new[] { ("launcher", plan.Launcher), ("JO:TAC", plan.Jotac) })
            {
                if (package == null || string.IsNullOrWhiteSpace(package.Url))
                    throw new SetupException($"The setup plan names no download for the {name} package.");
                // Relative entries resolve against the plan's folder: with the plan at
                // dl/setup.json, launcher.zip becomes dl/launcher.zip, stored as a plain local
                // path for a local plan and as an absolute URI over HTTP; an absolute entry stays
                // as written.
                var url = new Uri(baseUri, package.Url.Trim());
                package.Url = url.IsFile ? url.LocalPath : url.AbsoluteUri;
                // With no file name given, the last segment of the address is used, unescaped for
                // HTTP, so an address ending in game%20files.zip stores game files.zip.
                if (string.IsNullOrEmpty(package.FileName))
                    package.FileName = Path.GetFileName(url.IsFile ? url.LocalPath : Uri.UnescapeDataString(url.AbsolutePath));
            }

            // A game already in the target is kept: the run repairs the launcher around it.
            var gameDir = Layout.GameDir(options.TargetDirectory, "jotac");
            // A game folder counts as present only when it holds at least one file in any
            // subfolder; an empty folder is installed over.
            bool repair = Directory.Exists(gameDir) && Directory.EnumerateFiles(gameDir, "*", SearchOption.AllDirectories).Any();
            // Zero sizes make RunAsync skip the game download, and therefore its unpack too.
            if (repair) plan.Jotac.SizeBytes = plan.Jotac.UnpackedBytes = 0;
            reporter.Log($"Launcher {plan.Launcher.Version}: {plan.Launcher.Url} ({Gb(plan.Launcher.SizeBytes)}); " +
                         (repair ? "JO:TAC already installed in " + gameDir : $"JO:TAC {plan.Jotac.Version}: {plan.Jotac.Url} ({Gb(plan.Jotac.SizeBytes)})"));
            return plan;
        }

        // --- Checks and formats ---

        public static string? CheckFolder(string target)
        {
            // Each check returns a message for the user, or null when the folder is fine; the
            // folder need not exist yet.
            if (string.IsNullOrWhiteSpace(target)) return "Choose a folder to install to.";
            if (!Path.IsPathRooted(target)) return "Choose a full path, such as " + SetupOptions.DefaultTarget + ".";
            string full;
            // GetFullPath throws on paths it can't parse, such as ones with invalid characters,
            // and that becomes a message instead.
            try { full = Path.GetFullPath(target); }
            catch (Exception e) { return "This is not a valid folder: " + e.Message; }
            // Trailing separators are trimmed on both sides, so C:\ equals its root and is
            // refused, while C:\Games does not.
            if (string.Equals(Trim(full), Trim(Path.GetPathRoot(full) ?? ""), StringComparison.OrdinalIgnoreCase))
                return "Choose a folder, not a whole drive.";
            // Only an existing file blocks; a missing folder is created later by RunAsync.
            if (File.Exists(full)) return "A file has that name: choose a folder.";
            return null;
        }

        public static string? CheckOutsideOldJotac(string target, string? oldJotacFolder)
        {
            if (string.IsNullOrEmpty(oldJotacFolder)) return null;
            // With old folder C:\Games\JOTAC, both that folder and C:\Games\JOTAC\New are refused,
            // but C:\Games\JOTACNew is allowed, because FolderPrefix ends both paths with a
            // separator.
            return FolderPrefix(target).StartsWith(FolderPrefix(oldJotacFolder), StringComparison.OrdinalIgnoreCase)
                ? "Choose a folder outside the old JO:TAC folder: that folder is to be deleted after the move."
                : null;
        }

        /// <summary>Free bytes on the target's drive, or -1 when they can't be read.</summary>
        public static long FreeBytes(string target)
        {
            // Any failure, such as a path GetFullPath rejects or a drive that isn't ready, gives
            // -1, so callers must read a negative value as unknown.
            try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(target))).AvailableFreeSpace; }
            catch { return -1; }
        }

        /// <summary>
        /// Binary gigabytes with one decimal and a dot in every culture: 1536 MiB gives 1.5 GB.
        /// </summary>
        public static string Gb(long bytes)
            => (bytes / (1024.0 * 1024 * 1024)).ToString("0.0", CultureInfo.InvariantCulture) + " GB";

        public static string FormatTime(TimeSpan time)
        {
            // Under a minute, whole seconds are shown truncated: 59.9 s shows 59 S.
            if (time.TotalSeconds < 60) return $"{(int)time.TotalSeconds} S";
            // Otherwise minutes are rounded, so 59 min 40 s becomes 60 and shows as 1 H 00 MIN,
            // and 65 minutes gives 1 H 05 MIN.
            int minutes = (int)Math.Round(time.TotalMinutes);
            return minutes < 60 ? $"{minutes} MIN" : $"{minutes / 60} H {minutes % 60:00} MIN";
        }

        public static string? FindLauncherExe(string dir)
        {
            string exe = Path.Combine(dir, Layout.LauncherExe);
            return File.Exists(exe) ? Path.GetFullPath(exe) : null;
        }

        private static string Trim(string path) => path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        /// <summary>The full path with one separator at its end, so a prefix test stops at whole folder names.</summary>
        internal static string FolderPrefix(string folder) => Trim(Path.GetFullPath(folder)) + Path.DirectorySeparatorChar;
        /// <summary>
        /// A missing file counts as zero bytes, which is how DownloadAsync and FetchAsync tell a
        /// fresh download from a partial one.
        /// </summary>
        private static long Length(string file) => File.Exists(file) ? new FileInfo(file).Length : 0;
        /// <summary>
        /// Case-insensitive scheme test; every other source is treated as a local path.
        /// </summary>
        private static bool IsHttp(string url)
            => url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

        // --- Install ---

        /// <summary>Runs the four steps on a worker thread; a cancelled token keeps _setup for the next run.</summary>
        public Task RunAsync(SetupPlan plan, CancellationToken token) => Task.Run(async () =>
        {
            string target = Path.GetFullPath(options.TargetDirectory);
            // Checked before anything is created, so a refusal leaves the target untouched.
            var running = Uninstaller.RunningPrograms(target);
            if (running.Count > 0) throw new ProgramsRunningException("Close these programs first: " + string.Join(", ", running));

            // Every step shows as waiting before the first one begins.
            foreach (StepId id in Enum.GetValues(typeof(StepId))) reporter.Step(id, StepState.Waiting, "", null);
            // Staging lives in the target and is deleted only after all steps succeed, so a failed
            // or cancelled run leaves partial downloads for the next run to resume.
            string staging = Path.Combine(target, "_setup");
            Directory.CreateDirectory(staging);
            // Counters start fresh for each run; totalBytes, the plan's download and installed
            // byte counts together, is the base for the overall fraction.
            doneBytes = downloadedNow = 0;
            totalBytes = plan.DownloadBytes + plan.InstalledBytes;
            clock.Restart();

            // Steps run strictly in order; the first one to throw stops the rest and faults the
            // returned task.
            await StepAsync(StepId.Launcher, async () =>
            {
                string zip = await DownloadAsync(StepId.Launcher, plan.Launcher, staging, token);
                // Only the last part of each entry's path, its file name, goes through
                // Layout.ProgramFileName, so files can land under other names than in the zip
                // while their folders are kept.
                await UnpackAsync(StepId.Launcher, zip, target,
                    parts => parts[parts.Length - 1] = Layout.ProgramFileName(parts[parts.Length - 1]), token);
                // The running setup program copies itself into the target, where the Installed
                // apps entry's uninstall command points; the copy is skipped when it already runs
                // from there, as copying a file onto itself would fail.
                string setup = Assembly.GetExecutingAssembly().Location;
                string copy = Path.Combine(target, Layout.SetupExe);
                if (!string.Equals(Path.GetFullPath(setup), copy, StringComparison.OrdinalIgnoreCase))
                    File.Copy(setup, copy, true);
                return "Version " + plan.Launcher.Version;
            });

            // Set only when the game was downloaded; the Unpack step reads it to know whether
            // there is anything to unpack.
            string? gameZip = null;
            await StepAsync(StepId.GameFiles, async () =>
            {
                // A zero size is PrepareAsync's sign that a game is already in place.
                if (plan.Jotac.SizeBytes == 0) return "Already installed";
                gameZip = await DownloadAsync(StepId.GameFiles, plan.Jotac, staging, token);
                return "Version " + plan.Jotac.Version;
            });

            await StepAsync(StepId.Unpack, async () =>
            {
                if (gameZip == null) return "Already installed";
                // Entries go under target\Game, and each entry's first folder is renamed by
                // Layout.GameFolderForZipFolder; a file at the zip's top level keeps its name.
                await UnpackAsync(StepId.Unpack, gameZip, Path.Combine(target, "Game"), parts =>
                {
                    if (parts.Length > 1) parts[0] = Layout.GameFolderForZipFolder("jotac", parts[0]);
                }, token);
                return Layout.GameDir(target, "jotac");
            });

            await StepAsync(StepId.Shortcuts, () =>
            {
                string launcher = Path.Combine(target, Layout.LauncherExe);
                if (options.DesktopShortcut) MakeShortcut(DesktopShortcut, launcher, target);
                if (options.StartMenuShortcut) MakeShortcut(StartMenuShortcut, launcher, target);
                // The entry is registered whatever the shortcut choices are.
                Register(target, launcher);
                // The launcher reads the mods catalog's address from here.
                Directory.CreateDirectory(Layout.AppDataDir);
                // Overwritten on every run, with a newline after the address.
                File.WriteAllText(Path.Combine(Layout.AppDataDir, "catalog.txt"), options.CatalogUrl + Environment.NewLine);
                return Task.FromResult("Installed apps entry made");
            });

            // Reached only when every step succeeded.
            Directory.Delete(staging, true);
            reporter.Log("Installed in " + target);
            reporter.Overall(1, null);
        });

        /// <summary>Ends the wait after a lost connection at once.</summary>
        public void TryNow()
        {
            // The countdown source is disposed when a wait ends, so a late call is ignored; with
            // no wait running, this does nothing.
            try { countdown?.Cancel(); } catch (ObjectDisposedException) { }
        }

        private async Task StepAsync(StepId id, Func<Task<string>> work)
        {
            // Each step goes Active, then Done with the detail its work returned and a full
            // fraction, or Failed with the exception's message, after which the same exception
            // goes on to RunAsync.
            reporter.Step(id, StepState.Active, "", null);
            try { reporter.Step(id, StepState.Done, await work(), 1); }
            catch (Exception e)
            {
                reporter.Step(id, StepState.Failed, e.Message, null);
                throw;
            }
        }

        /// <summary>Reports a step's progress and, ten times a second at most, the overall one.</summary>
        private void Progress(StepId id, string detail, long current, long size)
        {
            long now = clock.ElapsedMilliseconds;
            // Reports are dropped when less than 100 ms have passed since the last one, except the
            // one that reaches the size, so each bar always shows its end.
            if (now - lastReport < 100 && current < size) return;
            lastReport = now;
            // An unknown size (zero) gives no fraction rather than a division by zero.
            reporter.Step(id, StepState.Active, detail, size > 0 ? Math.Min(1, (double)current / size) : (double?)null);
            // Overall adds this item's bytes to the finished ones: 1000 MB finished of 3000 MB
            // plus 500 MB of the current item gives 0.5.
            double done = doneBytes + current;
            // Time left divides the bytes still to go, unpacking included, by the network rate so
            // far: 500 MB received in 50 s is 10 MB/s, so 1500 MB left gives 150 s; with no
            // network bytes yet there is no estimate.
            double rate = downloadedNow / clock.Elapsed.TotalSeconds;
            reporter.Overall(totalBytes > 0 ? Math.Min(1, done / totalBytes) : 0,
                downloadedNow > 0 && totalBytes > done ? TimeSpan.FromSeconds((totalBytes - done) / rate) : (TimeSpan?)null);
        }

        private static async Task CopyAsync(Stream from, Stream to, Action<int> copied, CancellationToken token)
        {
            // The callback gets each piece's byte count after it has been written to the target
            // stream; a zero-byte read ends the copy.
            var buffer = new byte[81920];
            int n;
            while ((n = await from.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
            {
                await to.WriteAsync(buffer, 0, n, token);
                copied(n);
            }
        }

        // --- Downloads ---

        /// <summary>Downloads a package into the staging folder, going on from a partial file; returns its path.</summary>
        private async Task<string> DownloadAsync(StepId id, PackageInfo package, string staging, CancellationToken token)
        {
            string file = Path.Combine(staging, package.FileName);
            string detail = "Downloading " + package.FileName;
            // A file of exactly the planned size counts as finished and is not fetched again,
            // though it still goes through the hash check; an unknown size (zero) always
            // downloads.
            bool complete = package.SizeBytes > 0 && Length(file) == package.SizeBytes;
            if (complete) reporter.Log(package.FileName + " is already downloaded.");
            else if (!IsHttp(package.Url))
            {
                // A local package is copied whole every time, replacing any partial file.
                long have = 0;
                using (var from = File.OpenRead(package.Url))
                using (var to = File.Create(file))
                    await CopyAsync(from, to, n => Progress(id, detail, have += n, package.SizeBytes), token);
            }
            else
            {
                // attempt counts failures since data last flowed; the first piece of a new
                // response resets it and tells the reporter the connection is back.
                int attempt = 0;
                while (true)
                {
                    try
                    {
                        await FetchAsync(id, package, file, detail, () =>
                        {
                            if (attempt == 0) return;
                            attempt = 0;
                            reporter.ConnectionBack();
                        }, token);
                        break;
                    }
                    catch (Exception e)
                    {
                        // A cancel by the caller ends the download at once, even though a
                        // cancellation would otherwise count as a lost connection.
                        token.ThrowIfCancellationRequested();
                        // Other errors, such as a 404, fail at once; a lost connection is retried,
                        // and the tenth loss in a row is thrown.
                        if (!IsConnectionLost(e) || ++attempt >= MaxAttempts) throw;
                        reporter.Log($"Connection lost (attempt {attempt}): {e.Message}");
                        // The countdown also shows how many bytes are kept for the resume.
                        await CountdownAsync(attempt, Length(file), token);
                    }
                }
            }

            // An empty hash in the plan skips the check.
            if (package.Sha256.Length > 0)
            {
                string hash;
                using (var sha = SHA256.Create())
                using (var stream = File.OpenRead(file))
                    hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
                // BitConverter gives upper-case hex with dashes; with the dashes removed, it
                // compares to the plan's hash regardless of case.
                if (!string.Equals(hash, package.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    // The damaged file is deleted so the next run downloads it again instead of
                    // taking it as complete by its size.
                    File.Delete(file);
                    throw new SetupException($"{package.FileName} arrived damaged (its SHA-256 does not match). Retry downloads it again.");
                }
            }
            // The package's planned size, not the bytes actually moved, counts toward the overall
            // fraction.
            doneBytes += package.SizeBytes;
            return file;
        }

        /// <summary>One request for the rest of the file; dataFlows is called on every piece that arrives.</summary>
        private async Task FetchAsync(StepId id, PackageInfo package, string file, string detail, Action dataFlows, CancellationToken token)
        {
            // Starts from whatever is on disk: nothing for a new file, or the kept length, which
            // becomes a Range from that byte to the end.
            long have = Length(file);
            var request = new HttpRequestMessage(HttpMethod.Get, package.Url);
            if (have > 0) request.Headers.Range = new RangeHeaderValue(have, null);
            // Cancelling the token disposes the response, which ends a read that would otherwise
            // wait on a silent connection.
            using (var response = await GetAsync(request, token))
            using (token.Register(response.Dispose))
            {
                // A server that ignores the range sends the whole file again.
                bool resume = have > 0 && response.StatusCode == HttpStatusCode.PartialContent;
                // Without a 206 the file is rewritten from the start and progress counts from
                // zero; with it, say with 500 MB kept, writing appends and progress starts at 500
                // MB.
                if (!resume) have = 0;
                else reporter.Log($"Going on with {package.FileName} from {Gb(have)}.");
                using (var from = await response.Content.ReadAsStreamAsync())
                using (var to = new FileStream(file, resume ? FileMode.Append : FileMode.Create, FileAccess.Write))
                    await CopyAsync(from, to, n =>
                    {
                        // Called before counting, so the reconnection is announced on the first
                        // piece that arrives.
                        dataFlows();
                        downloadedNow += n;
                        Progress(id, detail, have += n, package.SizeBytes);
                    }, token);
            }
        }

        private static async Task<HttpResponseMessage> GetAsync(HttpRequestMessage request, CancellationToken token)
        {
            // Returns once the headers arrive, so the body can be streamed to disk instead of
            // buffered in memory; ConfigureAwait(false) keeps PrepareAsync's continuations off the
            // caller's thread.
            var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
            if (response.IsSuccessStatusCode) return response;
            // A failed answer is disposed here and turned into an HttpStatusException carrying the
            // status code, so a missing plan gives NotFound.
            response.Dispose();
            throw new HttpStatusException(response.StatusCode,
                $"{request.RequestUri} answered {(int)response.StatusCode} {response.ReasonPhrase}.");
        }

        /// <summary>A network error or a server error (5xx) is a lost connection; any other answer is not.</summary>
        private static bool IsConnectionLost(Exception e) => e is HttpStatusException status
            ? (int)status.StatusCode >= 500
            : e is HttpRequestException || e is IOException || e is WebException || e is OperationCanceledException;

        private async Task CountdownAsync(int attempt, long keptBytes, CancellationToken token)
        {
            // Linked to the caller's token, so either a cancel by the caller or TryNow ends the
            // wait; it is stored in countdown for TryNow.
            using (countdown = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // Reports each second from 10 down to 1; a cancelled delay is swallowed, and the
                // loop condition then ends the wait.
                for (int seconds = CountdownSeconds; seconds > 0 && !countdown.IsCancellationRequested; seconds--)
                {
                    reporter.ConnectionLost(attempt, seconds, keptBytes);
                    try { await Task.Delay(1000, countdown.Token); } catch (OperationCanceledException) { }
                }
            }
            // Only the caller's cancel escapes; after TryNow the download goes on to its next
            // attempt, following a last report with zero seconds left.
            token.ThrowIfCancellationRequested();
            reporter.ConnectionLost(attempt, 0, keptBytes);
        }

        // --- Unpack ---

        /// <summary>Unpacks a zip under root; place may change the parts of each entry's path.</summary>
        private async Task UnpackAsync(StepId id, string zip, string root, Action<string[]> place, CancellationToken token)
        {
            using (var archive = ZipFile.OpenRead(zip))
            {
                // Progress for the zip is measured in uncompressed bytes, summed over all entries.
                long size = archive.Entries.Sum(e => e.Length), done = 0;
                foreach (var entry in archive.Entries)
                {
                    token.ThrowIfCancellationRequested();
                    // Both separators split the entry name and empty parts drop out, so a leading
                    // slash or a doubled separator still gives plain names; an entry with no name
                    // parts is skipped.
                    var parts = entry.FullName.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 0) continue;
                    place(parts);
                    string path = Path.Combine(root, Path.Combine(parts));
                    // Names ending in a slash are folder entries, and only the folder is made.
                    if (entry.FullName.EndsWith("/")) { Directory.CreateDirectory(path); continue; }
                    // Parent folders are made for every file, since a zip need not list its folder
                    // entries.
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    // File.Create replaces an existing file, so a rerun or a repair overwrites the
                    // old files.
                    using (var from = entry.Open())
                    using (var to = File.Create(path))
                        await CopyAsync(from, to, n => Progress(id, "Unpacking " + entry.FullName, done += n, size), token);
                }
                // Added once the whole zip is unpacked, taking over from the running count that
                // Progress used.
                doneBytes += size;
            }
        }

        // --- Shortcuts and the Installed apps entry ---

        /// <summary>A .lnk through Windows Script Host.</summary>
        private static void MakeShortcut(string path, string launcher, string folder)
        {
            // The shell object is reached late-bound through COM, so a missing Windows Script Host
            // fails here with a message instead of at a later call.
            var type = Type.GetTypeFromProgID("WScript.Shell") ?? throw new SetupException("Windows Script Host is missing, so no shortcut can be made.");
            dynamic shell = Activator.CreateInstance(type)!;
            // The COM object is released in finally whether or not the link was saved.
            try
            {
                dynamic link = shell.CreateShortcut(path);
                link.TargetPath = launcher;
                // The launcher starts in the install folder, and the link shows the launcher's own
                // icon.
                link.WorkingDirectory = folder;
                link.IconLocation = launcher;
                link.Save();
            }
            finally { Marshal.FinalReleaseComObject(shell); }
        }

        private static void Register(string target, string launcher)
        {
            // CreateSubKey opens the key when it already exists, so a new install overwrites the
            // values of the old entry.
            using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey)!)
            {
                // The path is quoted so a target with spaces still runs; the silent form adds
                // --silent to the same command.
                string setup = $"\"{Path.Combine(target, Layout.SetupExe)}\" --uninstall";
                key.SetValue("DisplayName", Layout.ProductName);
                key.SetValue("DisplayVersion", Version);
                key.SetValue("DisplayIcon", launcher);
                key.SetValue("InstallLocation", target);
                key.SetValue("UninstallString", setup);
                key.SetValue("QuietUninstallString", setup + " --silent");
                // NoModify and NoRepair set to 1 leave only Uninstall on the Installed apps entry.
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
        }
    }
}
