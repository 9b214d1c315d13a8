/*
 * Checks PrepareAsync against the stub plan read from disk and over loopback HTTP, the case of a
 * game already present, an HTTP error and a plan missing a package. It then checks the static
 * folder checks and the size and time formats. Prepare builds a fresh engine each time, with a
 * recording reporter that these tests ignore.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Jore.Shared;
using Xunit;

namespace JoreSetup.Tests
{
    public class SetupEngineTests
    {
        private static Task<SetupPlan> Prepare(string target, string source)
            => new SetupEngine(Stubs.Options(target, source), new Reporter()).PrepareAsync(CancellationToken.None);

        [Fact]
        public async Task PrepareReadsALocalPlan()
        {
            var plan = await Prepare(Stubs.NewFolder(), Path.Combine(Stubs.Download, "setup.json"));
            // A relative entry in a local plan resolves to a full local path beside setup.json.
            Assert.Equal(Path.Combine(Stubs.Download, "launcher.zip"), plan.Launcher.Url);
            Assert.Equal("jotac.zip", plan.Jotac.FileName);
            // The target holds no game, so the planned size is kept, and it must match the stub
            // zip's real size.
            Assert.Equal(new FileInfo(Path.Combine(Stubs.Download, "jotac.zip")).Length, plan.Jotac.SizeBytes);
        }

        [Fact]
        public async Task PrepareReadsAPlanOverHttp()
        {
            using var server = new LoopbackServer(Stubs.Download);
            var plan = await Prepare(Stubs.NewFolder(), server.Url + "setup.json");
            // Over HTTP the same entry resolves against the server's address, and the file name
            // comes from the URL.
            Assert.Equal(server.Url + "launcher.zip", plan.Launcher.Url);
            Assert.Equal("launcher.zip", plan.Launcher.FileName);
        }

        [Fact]
        public async Task PrepareKeepsAGameAlreadyInTheTarget()
        {
            string target = Stubs.NewFolder();
            string game = InstallLayout.Current.GameDir(target, "jotac");
            Directory.CreateDirectory(game);
            // One file anywhere in the game folder is enough for the game to count as installed.
            File.WriteAllText(Path.Combine(game, "data.pak"), "x");
            var plan = await Prepare(target, Path.Combine(Stubs.Download, "setup.json"));
            Assert.Equal(0, plan.Jotac.SizeBytes);
            Assert.Equal(0, plan.Jotac.UnpackedBytes);
            // Only the game sizes are zeroed; the launcher is still downloaded.
            Assert.True(plan.Launcher.SizeBytes > 0);
        }

        [Fact]
        public async Task PrepareFailsWithTheHttpStatus()
        {
            using var server = new LoopbackServer(Stubs.Download);
            // ThrowsAnyAsync also accepts a type derived from HttpStatusException.
            var e = await Assert.ThrowsAnyAsync<HttpStatusException>(() => Prepare(Stubs.NewFolder(), server.Url + "missing.json"));
            Assert.Equal(HttpStatusCode.NotFound, e.StatusCode);
        }

        [Fact]
        public async Task PrepareNamesAPackageWithoutUrl()
        {
            string source = Path.Combine(Stubs.NewFolder(), "setup.json");
            // A plan with only a launcher passes the launcher check and fails on the game package,
            // whose label the message must name.
            File.WriteAllText(source, "{\"Launcher\": {\"Url\": \"launcher.zip\"}}");
            var e = await Assert.ThrowsAsync<SetupException>(() => Prepare(Stubs.NewFolder(), source));
            Assert.Contains("JO:TAC", e.Message);
        }

        [Fact]
        public void FolderChecksNameTheProblem()
        {
            string folder = Stubs.NewFolder();
            string file = Path.Combine(folder, "file.txt");
            File.WriteAllText(file, "");
            // An empty name, a relative path, a drive root and an existing file are each refused,
            // while a folder that doesn't exist yet is accepted.
            Assert.NotNull(SetupEngine.CheckFolder(""));
            Assert.NotNull(SetupEngine.CheckFolder("Games"));
            Assert.NotNull(SetupEngine.CheckFolder(Path.GetPathRoot(folder)!));
            Assert.NotNull(SetupEngine.CheckFolder(file));
            Assert.Null(SetupEngine.CheckFolder(Path.Combine(folder, "JOTAC")));

            Assert.Null(SetupEngine.CheckOutsideOldJotac(folder, null));
            // The old folder itself and a folder inside it are both refused.
            Assert.NotNull(SetupEngine.CheckOutsideOldJotac(folder, folder));
            Assert.NotNull(SetupEngine.CheckOutsideOldJotac(Path.Combine(folder, "New"), folder));
            // A sibling whose name starts with the old folder's name is accepted, because
            // FolderPrefix adds a separator to both paths.
            Assert.Null(SetupEngine.CheckOutsideOldJotac(folder + "New", folder));
        }

        [Fact]
        public void FormatsSizesAndTimes()
        {
            Assert.Equal("1.5 GB", SetupEngine.Gb(1536L * 1024 * 1024));
            Assert.Equal("40 S", SetupEngine.FormatTime(TimeSpan.FromSeconds(40)));
            Assert.Equal("12 MIN", SetupEngine.FormatTime(TimeSpan.FromMinutes(12)));
            // 65 minutes splits into hours and zero-padded minutes.
            Assert.Equal("1 H 05 MIN", SetupEngine.FormatTime(TimeSpan.FromMinutes(65)));
        }
    }
}
