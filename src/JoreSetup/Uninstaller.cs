using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace JoreSetup
{
    /// <summary>Finds, checks and removes an install. It touches no WPF type, so it runs without a window.</summary>
    public static class Uninstaller
    {
        /// <summary>The folder of the Installed apps entry that SetupEngine writes, or null.</summary>
        public static string? RegisteredFolder()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(SetupEngine.UninstallKey))
                    return key?.GetValue("InstallLocation") is string folder && folder.Trim().Length > 0 ? folder : null;
            }
            catch { return null; }
        }

        public static bool IsInstall(string? folder)
            => !string.IsNullOrWhiteSpace(folder) && SetupEngine.FindLauncherExe(folder!) != null;

        /// <summary>Null for an install; else why there is nothing to remove.</summary>
        public static string? CheckFolder(string? folder)
        {
            if (string.IsNullOrWhiteSpace(folder))
                return $"{SetupEngine.Layout.ProductName} was not found on this PC. Start the removal from its folder, or name the folder with --dir.";
            return IsInstall(folder) ? null : $"There is no {SetupEngine.Layout.ProductName} in {folder}.";
        }

        /// <summary>The names of running programs whose file lies in the folder or below it, this process left out.</summary>
        public static List<string> RunningPrograms(string folder)
        {
            string root = SetupEngine.FolderPrefix(folder);
            int self = Process.GetCurrentProcess().Id;
            var names = new List<string>();
            foreach (var process in Process.GetProcesses())
                using (process)
                    try
                    {
                        string? file = process.Id == self ? null : process.MainModule?.FileName;
                        if (file != null && file.StartsWith(root, StringComparison.OrdinalIgnoreCase)) names.Add(Path.GetFileName(file));
                    }
                    catch { } // A process that has ended, or that belongs to the system, can't be read.
            return names.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Deletes the game's program files, its Game and _setup folders, the shortcuts, the Installed
        /// apps entry, and the folder when nothing else is left; returns the names of what stays.
        /// </summary>
        public static Task<List<string>> RemoveAsync(string folder, Action<double, string> progress, Action<string> log, CancellationToken token)
            => Task.Run(() =>
            {
                var layout = SetupEngine.Layout;
                string root = Path.GetFullPath(folder);
                var files = new[] { layout.LauncherExe, layout.UpdaterExe, layout.StarterExe, layout.MumbleExe, layout.SetupExe }
                    .Select(name => Path.Combine(root, name)).Where(File.Exists).ToList();
                var dirs = new[] { "Game", "_setup" }.Select(name => Path.Combine(root, name)).Where(Directory.Exists).ToList();
                foreach (string dir in dirs) files.AddRange(Directory.GetFiles(dir, "*", SearchOption.AllDirectories));

                for (int i = 0; i < files.Count; i++)
                {
                    token.ThrowIfCancellationRequested();
                    progress((double)i / files.Count, files[i]);
                    Delete(files[i], () => { File.SetAttributes(files[i], FileAttributes.Normal); File.Delete(files[i]); });
                }
                foreach (string dir in dirs) Delete(dir, () => Directory.Delete(dir, true));
                log($"Deleted {files.Count} files from {root}.");

                foreach (string shortcut in new[] { SetupEngine.DesktopShortcut, SetupEngine.StartMenuShortcut }.Where(File.Exists))
                {
                    Delete(shortcut, () => File.Delete(shortcut));
                    log("Deleted " + shortcut);
                }
                // The entry goes only when it is this folder's, not another install's.
                string? registered = RegisteredFolder();
                if (registered != null && string.Equals(Path.GetFullPath(registered), root, StringComparison.OrdinalIgnoreCase))
                {
                    Registry.CurrentUser.DeleteSubKeyTree(SetupEngine.UninstallKey, false);
                    log("Removed the Installed apps entry.");
                }

                var kept = Directory.Exists(root) ? Directory.GetFileSystemEntries(root).Select(Path.GetFileName).ToList() : new List<string>();
                if (kept.Count == 0 && Directory.Exists(root)) Delete(root, () => Directory.Delete(root));
                else if (kept.Count > 0) log("Kept: " + string.Join(", ", kept));
                progress(1, "");
                return kept;
            });

        private static void Delete(string path, Action delete)
        {
            try { delete(); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                throw new SetupException($"{path} could not be deleted: {e.Message} Close what uses it, then try again.");
            }
        }
    }
}
