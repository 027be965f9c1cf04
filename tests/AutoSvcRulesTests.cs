/*
 * Tests the service rules: parsing services and their legs, mapping a selector chain to a step,
 * averaging byte rates, summing probe bursts, choosing a step from bursts, walking steps,
 * escalating holds, judging a slow stream and building keys. The shared Dc service declares legs
 * u1 (UDP), t1 (TCP) and u2 (UDP), and both DcChoose and NextStep run against it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

namespace BraroLin.Tests
{
    public class AutoSvcRulesTests
    {
        static List<AutoService> Parse(string json)
        {
            return AutoService.Parse(new JavaScriptSerializer().DeserializeObject(json.Replace('\'', '"')) as IEnumerable);
        }

        // Legs u1, u2 (UDP), t1 (TCP), then main.
        static readonly AutoService Dc = Parse("[{'id':'dc','select':'Discord','main':'ZenneMex','udp_echo':'127.0.0.1:7'," +
            "'legs':[{'select':'u1','udp':true},{'select':'t1','names':['t-a']},{'select':'u2','names':['u-a','u-b','u-a'],'udp':true}]}]")[0];

        [Fact]
        public void ParseReadsServicesAndStepOfMapsTheSelectorPickToAStep()
        {
            List<AutoService> list = Parse("[{'id':'dc','select':'Discord','main':'ZenneMex','udp_echo':'127.0.0.1:7'," +
                "'legs':[{'select':'u1','udp':true},{'select':'u1'},{'names':['x']},{'select':'t1','names':['t-a','t-a']}]}," +
                "{'id':'dc','select':'Other'},{'id':'yt','select':' '},'junk']");
            // Only the first item survives: the second repeats id dc, the third has a blank select
            // and the last is not an object.
            AutoService svc = Assert.Single(list);
            Assert.Equal("127.0.0.1:7", svc.UdpEcho);
            // Steps follow leg order and end with main; the repeated u1 leg and the leg with no
            // select are dropped.
            Assert.Equal(new[] { "u1", "t1", "main" }, svc.Steps());
            Assert.True(svc.Leg("u1").Udp);
            // A leg without names has its select as its only leaf; t-a is listed once.
            Assert.Equal(new[] { "u1" }, svc.Leg("u1").Leaves());
            Assert.Equal(new[] { "t-a" }, svc.Leg("t1").Leaves());
            Assert.Null(svc.Leg("main"));
            // Target maps main to the main group, a leg to its own name and an unknown step to "".
            Assert.Equal("ZenneMex", svc.Target("main"));
            Assert.Equal("t1", svc.Target("t1"));
            Assert.Equal("", svc.Target("gone"));
            // Chains run from leaf up; the step is the element just below the service selector,
            // main for the main group, and "" for DIRECT or when the selector is absent.
            Assert.Equal("t1", svc.StepOf(new List<string> { "t-a", "t1", "Discord", "Rules" }));
            Assert.Equal("main", svc.StepOf(new List<string> { "nl-1", "ZenneMex", "Discord" }));
            Assert.Equal("", svc.StepOf(new List<string> { "DIRECT", "Discord" }));
            Assert.Equal("", svc.StepOf(new List<string> { "nl-1", "ZenneMex" }));
        }

        [Fact]
        public void IntervalRateAveragesTheHistoryWindow()
        {
            long now = 1000000;
            var samples = new List<long[]> { new[] { now - AutoSvcRules.RateHistoryMs, 9000000L }, new[] { now - 30000, 300000L }, new[] { now, 300000L } };
            // The sample exactly at the window edge is left out; the two 300000 entries give
            // 600000 bytes over RateHistoryMs, scaled to per second.
            Assert.Equal(600000L * 1000 / AutoSvcRules.RateHistoryMs, AutoSvcRules.IntervalRate(samples, now));
        }

        [Fact]
        public void BurstCountsLossMedianRttAndJitter()
        {
            AutoBurst b = AutoBurst.From(new double?[] { 10, null, 30, 20 });
            // From 10, null, 30, 20: one of four lost is 25%, the median of 10, 20, 30 is 20, and
            // the steps between consecutive answers, 20 and 10, average 15.
            Assert.Equal(new[] { 4, 3, 1 }, new[] { b.Sent, b.Got, b.Lost });
            Assert.Equal(25, b.LossPct);
            Assert.Equal(20, b.RttMs);
            Assert.Equal(15, b.JitterMs);
        }

        [Theory]
        [InlineData(0, 100, 5, true)]
        [InlineData(10, 100, 5, false)]   // loss over dc_max_loss
        [InlineData(0, 300, 5, false)]    // round trip over dc_max_rtt_ms
        [InlineData(0, 100, 60, false)]   // jitter over dc_max_jitter_ms
        [InlineData(100, 0, 0, false)]    // nothing answered
        public void BurstIsGoodOnlyWithinEveryDcLimit(int lossPct, int rtt, int jitter, bool good)
        {
            // Twenty packets: the first lossPct/5 are lost, and answers alternate rtt and
            // rtt+jitter.
            var rtts = Enumerable.Range(0, 20).Select(i => i < lossPct / 5 ? (double?)null : rtt + (i % 2) * jitter).ToArray();
            Assert.Equal(good, AutoBurst.From(rtts).Good(new AutoParams()));
        }

        // spec: step=loss% of a 10-packet burst, '-' for no burst.
        [Theory]
        [InlineData("u2", "", "u2=0", "u2", "u2")]                        // preferred UDP leg first, a good one ends the search
        [InlineData("t1", "", "u1=0", "u1", "u1")]                        // a TCP leg is never put first
        [InlineData("", "", "u1=50,u2=20", "u2", "u1,u2")]                // no good UDP leg: least loss among those that answered
        [InlineData("", "u1", "u2=100,t1=-,main=0", "main", "u2,t1,main")]
        [InlineData("", "", "u1=-,u2=-,t1=100,main=-", "main", "u1,u2,t1,main")] // nothing answered: main unconfirmed
        [InlineData("", "main", "u1=-,u2=-,t1=-", null, "u1,u2,t1")]
        public void DcChooseTriesUdpLegsThenTcpAndMain(string first, string skip, string spec, string expected, string tested)
        {
            // Each spec value builds ten replies at 20 ms with loss/10 of them lost; "-" gives no
            // burst.
            var bursts = spec.Split(',').Select(s => s.Split('=')).ToDictionary(kv => kv[0], kv => kv[1] == "-" ? null
                : AutoBurst.From(Enumerable.Range(0, 10).Select(i => i < int.Parse(kv[1]) / 10 ? (double?)null : 20).ToArray()));
            var order = new List<string>();
            var seen = new List<string>();
            string pick = AutoSvcRules.DcChoose(Dc, first, s => skip.Split(',').Contains(s),
                s => { order.Add(s); AutoBurst b; bursts.TryGetValue(s, out b); return b; }, new AutoParams(), (s, b) => seen.Add(s));
            Assert.Equal(expected, pick);
            Assert.Equal(tested, string.Join(",", order));
            // Each probed step that returned a burst is reported once.
            Assert.Equal(bursts.Where(kv => kv.Value != null && order.Contains(kv.Key)).Select(kv => kv.Key).OrderBy(s => s), seen.OrderBy(s => s));
        }

        [Theory]
        [InlineData("u1", "t1", "u2")]
        [InlineData("u2", "main", null)]
        [InlineData("gone", "", "u1")]
        public void NextStepTakesTheFirstUnskippedStepAfterFrom(string from, string skip, string expected)
        {
            // Steps run u1, t1, u2, main: after u2 only the skipped main is left, so null; an
            // unknown from starts at u1.
            Assert.Equal(expected, AutoSvcRules.NextStep(Dc, from, s => s == skip));
        }

        [Fact]
        public void HoldClimbsTheLadderWithinADayAndStartsOverAfter()
        {
            var marks = new Dictionary<string, AutoBadMark>();
            double[] steps = { 5, 30, 120 };
            long t = 1000000, min = 60000;
            var got = new[] { 0, 1, 2, 3 }.Select(i => AutoSvcRules.Hold(marks, "k", steps, t + i * min).UntilMs - (t + i * min)).ToList();
            // Holds a minute apart climb 5, 30, 120 min and stay on the last step.
            Assert.Equal(new[] { 5 * min, 30 * min, 120 * min, 120 * min }, got);
            Assert.True(AutoSvcRules.Held(marks, "k", t + 3 * min + 119 * min));
            // The hold ends exactly at its until value.
            Assert.False(AutoSvcRules.Held(marks, "k", t + 3 * min + 120 * min));
            // A day after the last hold, the ladder starts over at 5 min.
            Assert.Equal(5 * min, AutoSvcRules.Hold(marks, "k", steps, t + 3 * min + 86400000).UntilMs - (t + 3 * min + 86400000));
        }

        // Defaults: a 20 s window, gaps up to 2 s, slow under 1.5 Mbit/s.
        [Theory]
        [InlineData(1, 0, true, 0.8)]         // 100 kB/s without a pause: 0.8 Mbit/s
        [InlineData(1, 5, false, -1)]         // a 5 s pause: not a steady stream
        [InlineData(100, 0, false, 80)]
        public void SlowNeedsASteadyStreamUnderTheRate(int kbPerPoll100, int pauseS, bool slow, double mbps)
        {
            long now = 100000;
            // Twenty-five samples a second apart; those 8 to 8+pause seconds old are zero. A value
            // of 1 gives 100000 B/s, 0.8 Mbit/s.
            var samples = Enumerable.Range(0, 25).Select(i => now - i * 1000L)
                .Select(t => new[] { t, now - t >= 8000 && now - t < 8000 + pauseS * 1000 ? 0 : kbPerPoll100 * 100000L }).ToList();
            double got;
            // got is the rate in Mbit/s, or -1 when a gap broke the stream.
            Assert.Equal(slow, AutoSvcRules.Slow(samples, now, new AutoParams(), out got));
            Assert.Equal(mbps, got, 3);
        }

        // Fault: the keys were plain joins, so names holding '|' gave two pairs one key.
        [Fact]
        public void KeysOfDifferentPairsDiffer()
        {
            Assert.NotEqual(AutoSvcRules.Key("a|b", "c"), AutoSvcRules.Key("a", "b|c"));
            Assert.NotEqual(AutoSvcRules.HoldKey("yt|slow", "trial", "x"), AutoSvcRules.HoldKey("yt", "slow", "trial|x"));
        }
    }
}
