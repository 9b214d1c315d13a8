namespace JoreSetup
{
    // A setup plan names the launcher package and the TORVOMEX package to install.
    public sealed class SetupPlan
    {
        /// <summary>
        /// Example: downloads of 50 and 300 MB unpacking to 120 and 900 MB need 1,370 MB during
        /// install.
        /// </summary>
        public PackageInfo Launcher = new PackageInfo();
        public PackageInfo Jotac = new PackageInfo();

        // Download payload of both packages.
        public long DownloadBytes => Launcher.SizeBytes + Jotac.SizeBytes;

        // Space the two packages' unpacked contents occupy.
        public long InstalledBytes => Launcher.UnpackedBytes + Jotac.UnpackedBytes;

        // Peak during install: both downloaded packages + the installed tree.
        public long NeededWhileInstalling => DownloadBytes + InstalledBytes;
    }
}
