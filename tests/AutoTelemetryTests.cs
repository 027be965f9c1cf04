/*
 * Checks that telemetry aggregates probes, speeds, service bursts and events between beats. Each
 * Take hands them out in one dictionary and starts empty, and the event list is capped by dropping
 * the oldest.
 */
using System.Collections.Generic;
using System.Linq;
using BraroLin;
using Xunit;

namespace BraroLin.Tests
{
    public class AutoTelemetryTests
    {
        static List<Dictionary<string, object>> List(Dictionary<string, object> beat, string key)
        {
            // Beat lists hold one string-keyed dictionary per aggregated item.
            return ((IEnumerable<object>)beat[key]).Cast<Dictionary<string, object>>().ToList();
        }

        [Fact]
        public void TakeHandsOverWhatHappenedSinceTheLastBeatAndStartsAfresh()
        {
            var t = new AutoTelemetry();
            var node = new AutoNode { Id = "de-1", Ep = "1.2.3.4:443" };
            t.Probe(node, true, 120, false, false, "ok", false);
            t.Probe(node, true, 80, false, false, "ok", false);
            t.Probe(node, false, 0, true, true, "timeout", false);
            t.Speed(node, 30);
            t.Speed(node, 50);
            t.Event(100, "de-1", "nl-2", "hard_fail", node.Ep, false, null, null, false, "dead");
            t.SwitchFail(101, "nl-2", "fr-3", "circuit", "slow", "5.6.7.8:443");
            t.SvcEvent(102, "svc_slow", "yt", "leg-a", "leg-b", "slow", true, new Dictionary<string, object> { { "mbps", 1.5 } });
            t.SvcProbe("dc", "leg-u", new AutoBurst { Sent = 10, Got = 8, RttMs = 40, JitterMs = 4 }, true);
            t.SvcProbe("dc", "leg-u", new AutoBurst { Sent = 10, Got = 10, RttMs = 60, JitterMs = 6 }, false);

            var beat = t.Take("de-1", true, new Dictionary<string, object> { { "yt", "leg-b" } });

            Assert.Equal("de-1", beat["cur"]);
            Assert.Equal(true, beat["whitelist"]);
            var probe = List(beat, "probes").Single();
            // Three probes of one node fold into one row: rtt is the mean of the two successes,
            // 120 and 80.
            Assert.Equal(2, probe["ok"]);
            Assert.Equal(1, probe["fail"]);
            Assert.Equal(1, probe["aliveFail"]);
            Assert.Equal(100L, probe["rtt"]);
            Assert.Equal(1, ((Dictionary<string, int>)probe["tags"])["timeout"]);
            // Speeds 30 and 50 average to 40.
            Assert.Equal(40.0, List(beat, "speeds").Single()["mbps"]);
            var burst = List(beat, "svcProbes").Single();
            Assert.Equal("leg-u", burst["step"]);
            // Bursts for one step merge: good counts bursts flagged good, got sums 8 and 10, and
            // rttMs averages 40 and 60.
            Assert.Equal(1, burst["good"]);
            Assert.Equal(18, burst["got"]);
            Assert.Equal(50.0, burst["rttMs"]);
            var events = List(beat, "events");
            // Events keep call order, and SvcEvent's extra dictionary is merged in.
            Assert.Equal(new[] { "auto", "switch_fail", "svc_slow" }, events.Select(e => (string)e["type"]).ToArray());
            Assert.Equal(1.5, events[2]["mbps"]);

            var next = t.Take(null, false, null);
            Assert.Empty(List(next, "probes"));
            Assert.Empty(List(next, "events"));
        }

        [Fact]
        public void EventsBeyondTheCapDropTheOldest()
        {
            var t = new AutoTelemetry();
            for (int i = 0; i < AutoTelemetry.MaxEvents + 3; i++) t.Event(i, "a", "b", "why", null, false, null, null, false, null);
            var events = List(t.Take(null, false, null), "events");
            Assert.Equal(AutoTelemetry.MaxEvents, events.Count);
            // Of MaxEvents+3 events, 0 to 2 are dropped.
            Assert.Equal(3L, events[0]["t"]);
        }
    }
}
