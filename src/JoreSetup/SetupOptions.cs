namespace JoreSetup
{
    public sealed class SetupOptions
    {
        public const string DefaultCatalogUrl = "https://launcher.example/launcher/mods.php";

        public static readonly string FolderName =
            Jore.Shared.InstallLayout.Current.IsJotac ? "TORVOMEX" : "JORE";

        /// <summary>
        /// Static initializers run in textual order, so FolderName must stay above this line. If it
        /// came later, it would still be null here and the default would be just C:\Games\.
        /// </summary>
        public static readonly string DefaultTarget = string.Concat(@"C:\Games\", FolderName);

        public string? OldJotacFolder { get; set; }

        public string TargetDirectory { get; set; } = DefaultTarget;

        public bool DesktopShortcut { get; set; } = true;

        public bool StartMenuShortcut { get; set; } = true;

        // Path (local) or http(s) URL of a setup.json that names the launcher
        // and TORVOMEX packages to stage.
        public string SourceUrl { get; set; } = DefaultSourceUrl;
        public static readonly string DefaultSourceUrl =
            Jore.Shared.InstallLayout.Current.IsJotac
                ? "https://launcher.example/files/installer/torvomex/setup.json"
                : "https://launcher.example/files/installer/setup.json";

        public string CatalogUrl { get; set; } = DefaultCatalogUrl;
    }

    // One staged package together with the sizes used to work out disk space.
    public sealed class PackageInfo
    {
        /// <summary>
        /// These strings start empty, not null, so fields left unset by a plan still read as
        /// strings.
        /// </summary>
        public string Url = "";
        public string FileName = "";
        public string Sha256 = "";
        public long SizeBytes;
        public long UnpackedBytes;
        public string Version = "";
    }
}
