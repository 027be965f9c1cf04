/*
 * Checks that the per-network memory of the automatic selector survives a save and load, and that
 * a missing or broken file yields an empty store. It also checks that pruning and the history
 * limit drop the oldest entries. Each test works in its own temporary folder, removed in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BraroLin;
using Xunit;

namespace BraroLin.Tests
{
    public class AutoMemoryStoreTests : IDisposable
    {
        const long Day = 24L * 60 * 60 * 1000;
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets a fresh folder name under
        /// the temp path.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "i9-memory-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        [Fact]
        public void SavedMemoryLoadsBackWithItsMarksPicksAndHistory()
        {
            string path = Path.Combine(dir, "auto-memory.json");
            var store = AutoMemoryStore.Load(path);
            AutoNetMemory net = store.Net("mac:AA|tz:180", true, 1000);
            net.LastNode = "de-1";
            net.Bad["e:1.2.3.4"] = new AutoBadMark { UntilMs = 5000, Level = 2, LastMs = 900 };
            net.Slow["nl-2"] = 7000;
            net.SvcPick["yt"] = new AutoSvcPick { Step = "yt-leg", UntilMs = 9000, Why = "slow" };
            store.AddHistory(new AutoHistoryItem { T = 1000, From = "Germany", To = "Netherlands", ToCountry = "NL", Why = "hard_fail", Shadow = true });
            store.Save(path);

            var back = AutoMemoryStore.Load(path);
            // Asking with false returns the stored entry. With false and an unknown key the result
            // is null, as the damaged-file test shows.
            AutoNetMemory got = back.Net("mac:AA|tz:180", false, 2000);
            Assert.Equal("de-1", got.LastNode);
            Assert.Equal(2, got.Bad["e:1.2.3.4"].Level);
            Assert.Equal(5000, got.Bad["e:1.2.3.4"].UntilMs);
            Assert.Equal(7000, got.Slow["nl-2"]);
            Assert.Equal("yt-leg", got.SvcPick["yt"].Step);
            Assert.Equal("Netherlands", back.History.Single().To);
            Assert.True(back.History.Single().Shadow);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void MissingOrDamagedFileGivesAnEmptyStore(bool damaged)
        {
            string path = Path.Combine(dir, "auto-memory.json");
            // The damaged case writes JSON cut off inside an array, which must load as an empty
            // store rather than throw.
            if (damaged) { Directory.CreateDirectory(dir); File.WriteAllText(path, "{\"Networks\": [1, "); }
            var store = AutoMemoryStore.Load(path);
            Assert.Empty(store.Networks);
            Assert.Empty(store.History);
            Assert.Null(store.Net("none", false, 1));
        }

        [Fact]
        public void PruneForgetsNetworksUnseenForMemoryDaysThenKeepsTheMostRecent()
        {
            long now = 100 * Day;
            var store = new AutoMemoryStore();
            // "stale" was last seen one millisecond beyond MemoryDays and goes. "edge", exactly
            // MemoryDays old, stays, so the age limit is inclusive.
            store.Net("stale", true, now - AutoSelectorCore.MemoryDays * Day - 1);
            store.Net("edge", true, now - AutoSelectorCore.MemoryDays * Day);
            store.Prune(now);
            Assert.Equal(new[] { "edge" }, store.Networks.Keys.ToArray());

            // This makes MaxNetworks + 1 networks, all within the age limit, so only the count
            // rule can remove one.
            for (int i = 0; i < AutoSelectorCore.MaxNetworks; i++) store.Net("n" + i, true, now - 1000 + i);
            store.Prune(now);
            Assert.Equal(AutoSelectorCore.MaxNetworks, store.Networks.Count);
            // The least recently seen one goes once there are more than MaxNetworks.
            Assert.False(store.Networks.ContainsKey("edge"));
        }

        [Fact]
        public void HistoryKeepsTheLastHistoryLimitSwitches()
        {
            var store = new AutoMemoryStore();
            // After HistoryLimit + 5 additions the first five (T 0 to 4) are gone and the oldest
            // kept item has T = 5.
            for (int i = 0; i < AutoSelectorCore.HistoryLimit + 5; i++) store.AddHistory(new AutoHistoryItem { T = i });
            Assert.Equal(AutoSelectorCore.HistoryLimit, store.History.Count);
            Assert.Equal(5, store.History[0].T);
        }
    }
}
