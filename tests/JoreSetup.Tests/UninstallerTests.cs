/*
 * Checks the uninstaller against a real install: removal deletes the game files but leaves files
 * the user added and clears the registered folder, while folder checks reject a null folder and
 * one with only a game directory.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Jore.Shared;
using Xunit;

namespace JoreSetup.Tests
{
    public class UninstallerTests
    {
        [Fact]
        public async Task RemovesTheGameAndKeepsOtherFiles()
        {
            string target = await InstallTests.Install(Stubs.NewFolder(), Path.Combine(Stubs.Download, "setup.json"));
            File.WriteAllText(Path.Combine(target, "notes.txt"), "mine");
            // A null result means the folder passes the check.
            Assert.Null(Uninstaller.CheckFolder(target));

            var kept = await Uninstaller.RemoveAsync(target, (f, s) => { }, _ => { }, CancellationToken.None);

            // Kept entries come back as bare names, not full paths.
            Assert.Equal(new[] { "notes.txt" }, kept);
            Assert.Equal(new[] { Path.Combine(target, "notes.txt") }, Directory.GetFileSystemEntries(target));
            Assert.Null(Uninstaller.RegisteredFolder());
        }

        [Fact]
        public void FindsNothingToRemoveWithoutALauncher()
        {
            string folder = Stubs.NewFolder();
            // Only the game directory exists here, so the check must return a non-null result.
            Directory.CreateDirectory(InstallLayout.Current.GameDir(folder, "jotac"));
            Assert.NotNull(Uninstaller.CheckFolder(folder));
            Assert.NotNull(Uninstaller.CheckFolder(null));
        }
    }
}
