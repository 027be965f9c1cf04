/*
 * Tests how game launcher installs are recognised and how launcher paths are gathered. The first
 * test checks the name-and-publisher rule on its own. The second builds an in-memory set of paths
 * that stands for the file system. Its `Contains` method is passed as the existence check, so
 * install folders and running processes can be resolved without touching the disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace BraroLin.Tests
{
    public class GameLauncherPathsTests
    {
        /// <summary>
        /// The rows fix the expected answers. A bare product name counts whether the publisher is
        /// null or empty. A name that only resembles a product fails even with a matching-looking
        /// publisher. The agent name counts only together with the matching publisher string.
        /// </summary>
        [Theory]
        [InlineData("War Thunder", null, true)]
        [InlineData("Enlisted Launcher", "", true)]
        [InlineData("WarThunder", "Gaijin", false)]
        [InlineData("My Crossout mod", null, false)]
        [InlineData("Gaijin Agent", "Gaijin Network Ltd", true)]
        [InlineData("Gaijin Agent", "Someone", false)]
        public void GaijinInstallByProductOrByNameAndPublisher(string name, string publisher, bool gaijin)
        {
            Assert.Equal(gaijin, GameLauncherPaths.IsGaijinInstall(name, publisher));
        }

        [Fact]
        public void FindsExistingLaunchersOnceFromInstallsAndRunningProcesses()
        {
            string root = Path.Combine(Path.GetTempPath(), "WT");
            string inRoot = Path.GetFullPath(Path.Combine(root, "launcher.exe"));
            string inSub = Path.GetFullPath(Path.Combine(root, @"launcher\launcher.exe"));
            string other = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "CO", "launcher.exe"));
            string plain = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "x", "launcher.exe"));
            var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { inRoot, inSub, other, plain };
            // The first location is padded and quoted, and is still expected to resolve to both
            // the root launcher and the one in its `launcher` subfolder. The relative location and
            // the temp-root install add nothing to the result.
            var installs = new[] {
                new LauncherInstall { Name = "War Thunder", Location = "  \"" + root + "\" " },
                new LauncherInstall { Name = "Enlisted", Location = "relative" + Path.DirectorySeparatorChar + "dir" },
                new LauncherInstall { Name = "Other game", Location = Path.GetTempPath() } };
            // The upper-cased path repeats an install result and must not appear twice. The
            // process whose product names a known game is kept, while the "Game" product is not.
            // The bare relative file name is not in the existence set, so it is dropped.
            var running = new[] {
                new LauncherExecutable { Path = inRoot.ToUpperInvariant(), Company = "Gaijin Entertainment" },
                new LauncherExecutable { Path = other, Company = "Someone", Product = "Crossout 2" },
                new LauncherExecutable { Path = plain, Company = "Someone", Product = "Game" },
                new LauncherExecutable { Path = "launcher.exe", Company = "Gaijin" } };
            // The expected result is each path once, sorted case-insensitively, so `other` comes
            // before the `WT` paths.
            Assert.Equal(new[] { other, inRoot, inSub }.OrderBy(p => p, StringComparer.OrdinalIgnoreCase),
                GameLauncherPaths.FindGaijinPaths(installs, running, existing.Contains));
        }
    }
}
