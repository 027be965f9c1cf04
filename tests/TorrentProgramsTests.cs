/*
 * Checks how TorrentPrograms turns a rule profile into a set of torrent program names, and how
 * Classify sorts a program into torrent, launcher or other from its file name, description,
 * product and company.
 */
using System.Linq;
using Xunit;

namespace BraroLin.Tests
{
    public class TorrentProgramsTests
    {
        [Fact]
        public void ProfileRulesWithATorrentPolicyNameTheirPrograms()
        {
            // Only process rules whose policy name reads as torrent or P2P count, in any case or
            // script. A PROCESS-PATH rule yields just its file name, while the DOMAIN rule and the
            // Games policy are left out.
            string profile = "rules:\n  - PROCESS-NAME,qbt-custom.exe,🧲 P2P\n"
                + "  - PROCESS-PATH,\"C:/Apps/Foo/foo.exe\",ТОРРЕНТЫ\n"
                + "  - PROCESS-NAME,bar.exe,uTorrent group\n"
                + "  - PROCESS-NAME,game.exe,Games\n"
                + "  - DOMAIN,torrent.example,Torrents\n";
            Assert.Equal(new[] { "bar.exe", "foo.exe", "qbt-custom.exe" }, TorrentPrograms.FromProfile(profile).OrderBy(x => x));
            var clients = TorrentPrograms.FromProfile(profile);
            // Matching a program against the profile's names ignores case.
            Assert.Equal("torrent", TorrentPrograms.Classify("FOO.EXE", null, null, null, clients));
        }

        [Theory]
        [InlineData("QBitTorrent.exe", null, null, null, "torrent")]
        [InlineData("launcher.exe", "Torrent launcher", null, null, "torrent")]
        [InlineData("x.exe", null, "Мой Торрент", null, "torrent")]
        [InlineData("launcher.exe", null, null, null, "launcher")]
        [InlineData("x.exe", "Game Center", null, null, "launcher")]
        [InlineData("x.exe", null, null, "Lesta Games", "launcher")]
        [InlineData("x.exe", "Editor", "Suite", "Example Corp", "other")]
        [InlineData(null, null, null, null, "other")]
        public void ClassifyChecksTorrentSignsBeforeLauncherSigns(string exe, string description, string product, string company, string kind)
        {
            Assert.Equal(kind, TorrentPrograms.Classify(exe, description, product, company, null));
        }
    }
}
