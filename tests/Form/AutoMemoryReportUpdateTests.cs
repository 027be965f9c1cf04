using System.Collections.Generic;
using System.Linq;
using BraroLin;
using Xunit;

namespace BraroLin.Tests
{
    public class AutoMemoryReportUpdateTests
    {
        [Theory]
        [InlineData(false, "direct github mirror mirror")]
        [InlineData(true, "direct tunnel github mirror mirror")]
        public void UpdateCheckTriesItsOwnHostThenTheMirrorsBehindTheReleaseHost(bool tunnelUp, string expected)
        {
            IEnumerable<UpdateCheckAttempt> routes = LanvilinForm.UpdateAsset.RoutesFor(
                "https://downloads.vendor.example/dl/lanvilin_win_latest.json", 20000, tunnelUp,
                new[] { "lanvilin", "mirror" }, new[] { "https://a.example", "https://b.example/" });

            Assert.Equal(expected, string.Join(" ", routes.Select(r => r.Route)));
        }

        [Theory]
        [InlineData("yt-leg", "yt-leg|YT|MATCH", true)]
        [InlineData("main", "de-1|YT|MATCH", true)]
        [InlineData("main", "yt-leg|YT|MATCH", false)]
        [InlineData("yt-leg", "yt-leg|OTHER|MATCH", false)]
        public void ServiceConnectionRunsThroughAStepOnlyViaItsSelector(string step, string chains, bool expected)
        {
            var svc = new AutoService { Id = "yt", Select = "YT", Main = "de-1" };
            svc.Legs.Add(new AutoSvcLeg { Select = "yt-leg" });
            var groups = new HashSet<string> { "YT", "MATCH" };
            var connection = new AutoConn { Id = "1", Chains = chains.Split('|').ToList() };

            Assert.Equal(expected, LanvilinForm.AutoSvcConnThrough(svc, step, groups, connection));
        }
    }
}
