/*
 * Checks that UpdateInstallerCleanup deletes old versioned installers from an updates folder and
 * leaves everything else in place.
 */
using System;
using System.IO;
using System.Linq;
using BraroLin;
using Xunit;

namespace BraroLin.Tests
{
    public class UpdateInstallerCleanupTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets a fresh folder under the temp path, and Dispose removes it with
        /// all its contents.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "i9-updates-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        [Fact]
        public void RemovesOnlyInstallersNotNewerThanTheRunningVersion()
        {
            Directory.CreateDirectory(dir);
            // Only 0.4.99 and 0.4.105 are removed. The partial .download file, the manifest, the
            // non-numeric beta build and setup.exe all stay, as none is an .exe with a numeric
            // version after the prefix.
            string[] names = {
                "lanvilin_win_0.4.99.exe", "lanvilin_win_0.4.105.exe", "lanvilin_win_0.4.110.exe",
                "lanvilin_win_0.4.110.exe.download", "lanvilin_win_latest.json", "lanvilin_win_beta.exe", "setup.exe" };
            foreach (string name in names) File.WriteAllText(Path.Combine(dir, name), "x");

            // The running version is 0.4.105: only 0.4.110 is newer.
            int removed = UpdateInstallerCleanup.Run(dir, v => new Version(v) > new Version("0.4.105"));

            Assert.Equal(2, removed);
            Assert.Equal(
                new[] { "lanvilin_win_0.4.110.exe", "lanvilin_win_0.4.110.exe.download", "lanvilin_win_beta.exe", "lanvilin_win_latest.json", "setup.exe" },
                Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray());
        }

        [Fact]
        public void MissingFolderRemovesNothing()
        {
            // The folder is never created in this test, so Run must return 0 rather than throw.
            Assert.Equal(0, UpdateInstallerCleanup.Run(dir, v => false));
        }
    }
}
