using System;
using System.IO;

namespace Jore.Shared
{
    /// <summary>Names and folders for the two products: JORE and JO:TAC.</summary>
    public sealed class InstallLayout
    {
        /// <summary>
        /// These two fields are declared before Current, so they are already set when DetectCurrent
        /// runs.
        /// </summary>
        public static readonly InstallLayout Jore = new InstallLayout(false);
        public static readonly InstallLayout Jotac = new InstallLayout(true);

        /// <summary>JORE, Or JOTAC.</summary>
        public static InstallLayout Current { get; } = DetectCurrent();

        /// <summary>
        /// The constructor is private, so only the Jore and Jotac instances exist.
        /// </summary>
        private InstallLayout(bool isJotac) { IsJotac = isJotac; }
        public bool IsJotac { get; }

        /// <summary>Layout key for folders and such things: jore or jotac. Never JORE or JOTAC.</summary>
        public string Key => IsJotac ? "jotac" : "jore";

        /// <summary>Whats the launchers name</summary>
        public string LauncherExe => IsJotac ? "JOTAC.exe" : "JORE.exe";

        /// <summary>Updater name</summary>
        public string UpdaterExe => IsJotac ? "jotacupdate.exe" : "joreupdater.exe";

        /// <summary>The starter name</summary>
        public string StarterExe => IsJotac ? "jotacstarter.exe" : "jorestarter.exe";

        /// <summary>Mumble and voip</summary>
        public string MumbleExe => IsJotac ? "jotacmumble.exe" : "joremumble.exe";

        /// <summary>The setup's file name.</summary>
        public string SetupExe => IsJotac ? "JOTAC_Setup.exe" : "JORE_Setup.exe";

        // Process names, without the extension.
        public string LauncherProcess => Path.GetFileNameWithoutExtension(LauncherExe);
        public string UpdaterProcess => Path.GetFileNameWithoutExtension(UpdaterExe);
        public string StarterProcess => Path.GetFileNameWithoutExtension(StarterExe);
        public string MumbleProcess => Path.GetFileNameWithoutExtension(MumbleExe);

        /// <summary>Maps a JORE program file name to this layout's name.</summary>
        public string ProgramFileName(string fileName)
        {
            // The JORE layout keeps every name. Under JO:TAC only the starter and Mumble are
            // renamed, for example "jorestarter.exe" to "jotacstarter.exe". Any other name passes
            // through.
            if (!IsJotac) return fileName;
            if (string.Equals(fileName, Jore.StarterExe, StringComparison.OrdinalIgnoreCase)) return StarterExe;
            if (string.Equals(fileName, Jore.MumbleExe, StringComparison.OrdinalIgnoreCase)) return MumbleExe;
            return fileName;
        }

        /// <summary>Folder of the JO:TAC game.</summary>
        public string JotacFolder => IsJotac ? "JO" : "JOTAC";

        /// <summary>Folder of the JO:TAC beta.</summary>
        public string JotacBetaFolder => JotacFolder + "_beta";

        /// <summary>Folder of the base game: JO, or JOTR under JO:TAC.</summary>
        public string JoBaseFolder => IsJotac ? "JOTR" : "JO";

        /// <summary>Which folder a known game is.</summary>
        public string? GameFolderFor(string game) => (game ?? "").Trim().ToUpperInvariant() switch
        {
            "JOTAC" => JotacFolder,
            "JO" => JoBaseFolder,
            "AW2" => "AW2",
            "BOTOPS" => "BotOps",
            _ => null,
        };
        /// <summary>From a game or mods key; beta may be passed literally if needed.</summary>
        public string GameFolderForKey(string key)
            => string.Equals(key, "JOTAC_beta", StringComparison.OrdinalIgnoreCase) ? JotacBetaFolder : GameFolderFor(key) ?? key;
        /// <summary>
        /// For example, key "jo" under JO:TAC gives root\Game\JOTR. An unknown key is used as the
        /// folder name itself.
        /// </summary>
        public string GameDir(string root, string key) => Path.Combine(root, "Game", GameFolderForKey(key));

        /// <summary>Zips may still call jotac folder JO.</summary>
        public string GameFolderForZipFolder(string list, string zipFolder)
        {
            // List names compare exactly, including case. A zip folder "JO" means the JO:TAC game
            // only in the "jotac" and "jotac-beta" lists, and the base game otherwise.
            bool jotacList = list == "jotac" || list == "jotac-beta";
            if (string.Equals(zipFolder, "JOTAC", StringComparison.OrdinalIgnoreCase))
                return JotacFolder;
            if (string.Equals(zipFolder, "JO", StringComparison.OrdinalIgnoreCase))
                return jotacList ? JotacFolder : JoBaseFolder;
            return zipFolder;
        }
        public string LauncherList => IsJotac ? "launcher-jotac" : "launcher";
        public string UpdaterList => IsJotac ? "updater-jotac" : "updater";

        /// <summary>Shared settings folder in the roaming application data.</summary>
        public static string SharedAppDataDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JORE_no_Steam");

        /// <summary>JO:TAC gets a subfolder of its own.</summary>
        public string AppDataDir => IsJotac ? Path.Combine(SharedAppDataDir, "jotac") : SharedAppDataDir;

        // Names shown to the user:
        public string ProductName => IsJotac ? "Joint Operations: Tactical Assault Coalition" : "Joint Operations: Revival Edition";
        public string ShortName => IsJotac ? "JO:TAC" : "JORE";

        /// <summary>Name for shortcuts, without a colon.</summary>
        public string ShortcutName => IsJotac ? "Joint Operations Tactical Assault Coalition" : "Joint Operations Revival Edition";

        /// <summary>This build is JO:TAC.</summary>
        private static InstallLayout DetectCurrent()
        {
           return Jotac;
        }
    }
}
