/*
 * Drives the auto selector's rules with fixed millisecond times that the tests pass in. A small
 * server pool is parsed and ordered into a ladder, then candidate waves are drawn from it.
 * Usability is decided by bad marks, shed flags, hints and country sets. The stateful helpers
 * (bridge return gaps, circuit, flaky trial, idle tracker) are stepped call by call. Most tests
 * build their ladder from the shared Pool data, so editing that data shifts expectations in
 * several tests.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

namespace BraroLin.Tests
{
    public class AutoSelectorTests
    {
        /// <summary>
        /// Lets JSON be written with single quotes inside C# strings; JavaScriptSerializer turns
        /// arrays into object arrays and objects into string-keyed dictionaries, which the selector
        /// reads as IEnumerable.
        /// </summary>
        static object Json(string json) { return new JavaScriptSerializer().DeserializeObject(json.Replace('\'', '"')); }

        static List<AutoNode> Pool()
        {
            // The entry with tier lte and the one without an id should drop out; nl repeats a
            // name, de uses the single name key and a capitalised tier, and fi and nl share entry
            // e1.
            return AutoSelectorCore.ServerPool((IEnumerable)Json("[{'id':'nl','names':['nl-1','nl-1'],'country':'nl','entry':'e1','prio':'12'}," +
                "{'id':'de','name':'de-1','tier':'Bridge'},{'id':'x','names':['x'],'tier':'lte'},{'names':['y']}," +
                "{'id':'fi','names':['fi-1'],'entry':'e1','prio':'1'},{'id':'se','names':['se-1']}]"));
        }

        [Fact]
        public void ServerPoolAndLadderOrderRankedThenMainsByPrioThenBridges()
        {
            List<AutoNode> pool = Pool();
            // Source order survives parsing.
            Assert.Equal(new[] { "nl", "de", "fi", "se" }, pool.Select(n => n.Id));
            Assert.Equal(new[] { "nl-1" }, pool[0].Names);
            // The country is upper-cased, the prio string "12" is read as 9 and the tier is
            // lower-cased.
            Assert.Equal(new object[] { "NL", 9, "bridge" }, new object[] { pool[0].Country, pool[0].Prio, pool[1].Tier });
            // The ranked se comes first, with the unknown zz and the repeated se ignored; then fi
            // (prio 1) before nl (prio 9), and the bridge de last.
            Assert.Equal(new[] { "se", "fi", "nl", "de" }, AutoSelectorCore.Ladder(pool, new[] { "se", "zz", "se" }).Select(n => n.Id));
        }

        [Fact]
        public void WaveTakesMainsOfDistinctEntriesAndABridgeAfterEnoughFailures()
        {
            List<AutoNode> ladder = AutoSelectorCore.Ladder(Pool(), new[] { "se" });
            Assert.Equal(new[] { "se", "fi" }, AutoSelectorCore.NextMains(ladder, null, null, 2).Select(n => n.Id));
            var p = new AutoParams();
            // se is excluded as already tried; with zero failures no bridge joins.
            Assert.Equal(new[] { "fi", "nl" }, AutoSelectorCore.Wave(ladder, new[] { "se" }, null, 0, p, false).Select(n => n.Id));
            // Under default params one failure is enough to add the bridge de.
            Assert.Equal(new[] { "fi", "nl", "de" }, AutoSelectorCore.Wave(ladder, new[] { "se" }, null, 1, p, false).Select(n => n.Id));
            // With every main excluded, the bridge is offered even at zero failures.
            Assert.Equal(new[] { "de" }, AutoSelectorCore.Wave(ladder, new[] { "se", "fi", "nl" }, null, 0, p, false).Select(n => n.Id));
            // An "e:" key excludes a whole entry, so e1 removes both fi and nl.
            Assert.Equal(new[] { "se" }, AutoSelectorCore.NextMains(ladder, null, new[] { "e:e1" }, 2).Select(n => n.Id));
        }

        [Fact]
        public void UsableAndStartNodeHonourBadMarksHintsCountriesAndShed()
        {
            List<AutoNode> ladder = AutoSelectorCore.Ladder(Pool(), null);
            AutoNode se = ladder[0], fi = ladder[1], nl = ladder[2];
            var net = new AutoNetMemory { LastNode = "nl" };
            long now = 1000000;
            Func<AutoNode, bool> usable = n => AutoSelectorCore.Usable(n, net, null, null, now);
            bool known;
            // The network's remembered node wins while it is usable, and known reports that it was
            // used.
            Assert.Same(nl, AutoSelectorCore.StartNode(ladder, net, usable, out known));
            Assert.True(known);
            // A bad mark is kept per entry: fi and nl share e1.
            Assert.Equal(now + 600000, AutoSelectorCore.MarkBad(net, fi, new AutoParams(), now));
            Assert.False(usable(nl));
            // With the remembered node unusable, the first usable ladder node is taken and known
            // turns false.
            Assert.Same(se, AutoSelectorCore.StartNode(ladder, net, usable, out known));
            Assert.False(known);
            se.Shed = true;
            // With se shed and e1 marked, only the bridge de is left.
            Assert.Equal("de", AutoSelectorCore.StartNode(ladder, net, usable, out known).Id);
            // The hint without a node is dropped and the state is matched regardless of case;
            // until becomes milliseconds since the Unix epoch.
            var hints = AutoSelectorCore.Hints((IEnumerable)Json("[{'node':'se','state':'Blocked','until':'2001-09-09T01:46:40Z'},{'state':'blocked'}]"));
            Assert.Equal(1000000000000L, Assert.Single(hints).UntilMs);
            // One millisecond before until, se is blocked; at exactly until it is usable again.
            Assert.False(AutoSelectorCore.Usable(se, null, hints, null, 999999999999L));
            Assert.True(AutoSelectorCore.Usable(se, null, hints, null, 1000000000000L));
            // A country set holding only NL rules out se.
            Assert.False(AutoSelectorCore.Usable(se, null, null, new HashSet<string> { "NL" }, now));
            // Forgetting nl clears the e1 mark, so fi is usable again.
            AutoSelectorCore.ForgetNode(new[] { net }, nl);
            Assert.True(usable(fi));
        }

        [Fact]
        public void BridgeReturnGapsClimbAndARefusalWaitsForTheServerHold()
        {
            var net = new AutoNetMemory();
            var p = new AutoParams();   // return gaps 10, 30, 120, 360 min
            AutoSelectorCore.OnBridge(net, p, 0);
            // The first gap after going to a bridge at time 0 is 10 min, 600000 ms.
            Assert.Equal(600000, net.BridgeNextMs);
            AutoSelectorCore.ReturnFailed(net, p, 0);
            // A failed return climbs to the next gap, 30 min.
            Assert.Equal(1800000, net.BridgeNextMs);
            AutoSelectorCore.ReturnRefused(net, p, 0, 99000000);
            // A refusal waits for the server's hold instead of the next gap.
            Assert.Equal(99000000, net.BridgeNextMs);
        }

        [Fact]
        public void ProxyEndpointsReadFlowAndBlockEntriesOfTheProxiesSection()
        {
            string yaml = "port: 7890\r\nproxies:\r\n  - { name: 'a', servername: x, server: a.example, port: 443 }\r\n" +
                "  - name: \"b\"\r\n    type: vless\r\n    server: b.example\r\n    port: 8443\r\n    ws-opts:\r\n      server: inner\r\n\r\n" +
                "  - name: a\r\n    server: dup\r\n    port: 1\r\nproxy-groups:\r\n  - name: g\r\n    server: z\r\n    port: 2\r\n";
            var eps = AutoSelectorCore.ProxyEndpoints(yaml);
            // Only each entry's own server and port count: the nested ws-opts server, servername,
            // the repeated a and proxy-groups are ignored.
            Assert.Equal(new[] { "a=a.example:443", "b=b.example:8443" }, eps.Select(kv => kv.Key + "=" + kv.Value).OrderBy(s => s));
        }

        /// <summary>
        /// A regional-indicator pair gives the country code; the name is the text after the leading
        /// emoji, up to " · ".
        /// </summary>
        [Theory]
        [InlineData("\U0001F1F3\U0001F1F1 Нидерланды · 1", "NL", "Нидерланды")]
        [InlineData("Plain · x", "", "Plain")]
        [InlineData("\U0001F3AE Discord", "", "Discord")]
        public void CountryComesFromTheLeadingFlag(string name, string country, string countryName)
        {
            Assert.Equal(country, AutoSelectorCore.CountryFromName(name));
            Assert.Equal(countryName, AutoSelectorCore.CountryNameFromName(name));
        }

        [Fact]
        public void ConfigPoolCollectsLeavesOfTheAutoGroupWithoutUdpSubgroupsAndLte()
        {
            var proxies = (Dictionary<string, object>)Json("{'Auto':{'all':['g2','DIRECT','n1','UDP g','lte 1']},'g2':{'all':['n2','мост 1','n1']}," +
                "'UDP g':{'all':['u1']},'n1':{'type':'Shadowsocks'},'n2':{'type':'Vless'},'мост 1':{'type':'Vless'},'lte 1':{'type':'Vless'}}");
            List<AutoNode> pool = AutoSelectorCore.ConfigPool(proxies, "Auto");
            // Subgroups expand in place; DIRECT, the UDP subgroup and the lte leaf are left out;
            // the repeated n1 keeps its first place; мост 1 gets tier bridge.
            Assert.Equal(new[] { "n2/main", "мост 1/bridge", "n1/main" }, pool.Select(n => n.Id + "/" + n.Tier));
        }

        [Fact]
        public void CircuitTripsOnSwitchesOrDistinctHardFailsAndReleasesOnTheSameDeadPick()
        {
            var p = new AutoParams();   // 6 switches an hour, 3 entries, 60 min hold, release after 3
            var c = new AutoCircuit();
            for (int i = 0; i < 5; i++) c.Switched(i);
            Assert.False(c.TripOnSwitch(10, p));
            c.Switched(10);
            // The sixth switch trips it, and the hold runs 60 min from the trip.
            Assert.True(c.TripOnSwitch(11, p));
            Assert.Equal(11 + 3600000, c.HoldUntilMs);
            // Release needs the same dead pick three times in a row: the third b releases.
            Assert.False(c.ReleaseOnHeldDead("a", 20, p));
            Assert.False(c.ReleaseOnHeldDead("b", 21, p));
            Assert.False(c.ReleaseOnHeldDead("b", 22, p));
            Assert.True(c.ReleaseOnHeldDead("b", 23, p));
            Assert.False(c.Held(24));
            // After release the earlier switches no longer count.
            Assert.False(c.TripOnSwitch(25, p));
            // Hard fails count distinct entries: e1 twice and e2 make two, e3 trips.
            Assert.False(c.TripOnHardFail("e1", 30, p));
            Assert.False(c.TripOnHardFail("e1", 31, p));
            Assert.False(c.TripOnHardFail("e2", 32, p));
            Assert.True(c.TripOnHardFail("e3", 33, p));
        }

        [Fact]
        public void FlakyTrialComesBackOnStallsKeepsAfterItsTimeOrEndsWhenGone()
        {
            var p = new AutoParams();   // 4 signals in 120 min, 60 min trial, 180 min gap
            var f = new AutoFlaky();
            long min = 60000, t = 100 * min;
            for (int i = 0; i < 4; i++) f.Note("a", t + i, p);
            Assert.True(f.TrialDue("a", t + 10, p));
            // The trial moves from a to b and sets a limit of 2 signals.
            f.StartTrial("a", "b", t + 10, p);
            Assert.Equal(2, f.TrialLimit);
            Assert.False(f.TrialDue("a", t + 20, p));
            // An active trial has no verdict yet; another current node ends it as gone.
            Assert.Null(f.Verdict("b", t + 20, p));
            Assert.Equal("gone", f.Verdict("c", t + 20, p));
            Assert.Equal("kept", f.Verdict("b", t + 10 + 60 * min, p));
            f.Note("b", t + 30, p);
            f.Note("b", t + 40, p);
            // Two signals on b reach the limit and the trial ends as back.
            Assert.Equal("back", f.Verdict("b", t + 50, p));
        }

        [Fact]
        public void IdleTrackerCountsQuietOnlyWithoutUdpAndUnderTheRate()
        {
            var p = new AutoParams();   // 50 kbit/s for 60 s
            var idle = new AutoIdleTracker();
            // Sample takes cumulative bytes, a UDP flag and the time; the first sample only starts
            // the quiet window.
            Assert.False(idle.Sample(0, false, 1000, p));
            Assert.False(idle.Sample(1000, false, 31000, p));
            // After 60 s, 2000 bytes is about 0.27 kbit/s, so the link counts as idle.
            Assert.True(idle.Sample(2000, false, 61000, p));
            Assert.False(idle.Sample(2000 + 125000, false, 62000, p));   // 1000 kbit/s
            // A UDP flag ends the quiet spell whatever the bytes.
            Assert.False(idle.Sample(2000 + 125000, true, 200000, p));
            Assert.False(idle.Sample(2000 + 125000, false, 201000, p));
            // Quiet restarts at 201000 ms and reaches 60 s at 261000.
            Assert.True(idle.Sample(2000 + 125000, false, 261000, p));
        }
    }
}
