using System;
using System.Collections.Generic;
using System.Linq;

namespace BraroLin
{
    /// <summary>
    /// What automatic selection saw between two telemetry beats: probe and speed tallies per node,
    /// UDP burst tallies per service step, and the switch events. Take hands all of it over and
    /// starts afresh. Calls come from the tick, background checks and the beat, so one lock guards it.
    /// </summary>
    internal sealed class AutoTelemetry
    {
        /// <summary>Events kept for one beat; past this the oldest go, so a beat that never comes cannot grow the list.</summary>
        internal const int MaxEvents = 200;

        private sealed class NodeTally { public string Ep = ""; public int Ok, Fail, AliveFail, Curtain, AllFast, RttN, SpeedN; public long RttSum; public double SpeedSum; public Dictionary<string, int> Tags = new Dictionary<string, int>(StringComparer.Ordinal); }
        private sealed class BurstTally { public string Svc = "", Step = ""; public int N, Good, Sent, Got; public double RttSum, JitterSum; }

        private readonly object gate = new object();
        private Dictionary<string, NodeTally> nodes = new Dictionary<string, NodeTally>(StringComparer.Ordinal);
        private Dictionary<string, BurstTally> bursts = new Dictionary<string, BurstTally>(StringComparer.Ordinal);
        private List<object> events = new List<object>();

        /// <summary>One light check of a node. An all-fast pass comes with rtt 0 and is counted apart; aliveFail is a failure on a node the server lists as alive.</summary>
        internal void Probe(AutoNode node, bool ok, int rtt, bool aliveFail, bool curtain, string tag, bool allFast)
        {
            lock (gate)
            {
                NodeTally t = Tally(node);
                if (ok) t.Ok++; else t.Fail++;
                if (aliveFail) t.AliveFail++;
                if (curtain) t.Curtain++;
                if (allFast) t.AllFast++;
                if (ok && rtt > 0) { t.RttN++; t.RttSum += rtt; }
                if (!string.IsNullOrEmpty(tag)) { int n; t.Tags.TryGetValue(tag, out n); t.Tags[tag] = n + 1; }
            }
        }

        internal void Speed(AutoNode node, double mbps)
        {
            lock (gate)
            {
                NodeTally t = Tally(node);
                t.SpeedN++;
                t.SpeedSum += mbps;
            }
        }

        /// <summary>A switch (or a note on the current node when to is null); t is in Unix seconds.</summary>
        internal void Event(long t, string from, string to, string why, string ep, bool shadow, string legacyCur,
            string kind, bool fastAll, string reason)
        {
            var e = new Dictionary<string, object> { { "t", t }, { "type", "auto" }, { "from", from }, { "to", to }, { "why", why }, { "ep", ep }, { "shadow", shadow } };
            if (!string.IsNullOrEmpty(legacyCur)) e["legacy"] = legacyCur;
            if (kind != null) e["kind"] = kind;
            if (fastAll) e["fastAll"] = true;
            if (reason != null) e["reason"] = reason;
            Add(e);
        }

        /// <summary>A switch that did not happen; reason is what stopped it (circuit, pin).</summary>
        internal void SwitchFail(long t, string from, string to, string reason, string why, string ep)
        {
            Add(new Dictionary<string, object> { { "t", t }, { "type", "switch_fail" }, { "from", from }, { "to", to }, { "reason", reason }, { "why", why }, { "ep", ep } });
        }

        /// <summary>A service event (svc_switch, svc_slow); extra's entries go into the event as they are.</summary>
        internal void SvcEvent(long t, string type, string svc, string from, string to, string why, bool shadow,
            Dictionary<string, object> extra)
        {
            var e = new Dictionary<string, object> { { "t", t }, { "type", type }, { "svc", svc }, { "from", from }, { "to", to }, { "why", why }, { "shadow", shadow } };
            if (extra != null) foreach (KeyValuePair<string, object> kv in extra) e[kv.Key] = kv.Value;
            Add(e);
        }

        /// <summary>One UDP echo burst of a service step and whether it was good for a call.</summary>
        internal void SvcProbe(string svc, string step, AutoBurst burst, bool good)
        {
            if (burst == null) return;
            lock (gate)
            {
                string key = AutoSvcRules.Key(svc, step);
                BurstTally t;
                if (!bursts.TryGetValue(key, out t)) bursts[key] = t = new BurstTally { Svc = svc, Step = step };
                t.N++;
                if (good) t.Good++;
                t.Sent += burst.Sent;
                t.Got += burst.Got;
                t.RttSum += burst.RttMs;
                t.JitterSum += burst.JitterMs;
            }
        }

        /// <summary>
        /// The deltas for one beat, with the current node (null while it carries no traffic), the
        /// whitelist flag and the current step per service; everything tallied so far is handed over.
        /// </summary>
        internal Dictionary<string, object> Take(object cur, bool whitelist, Dictionary<string, object> svcCur)
        {
            Dictionary<string, NodeTally> n;
            Dictionary<string, BurstTally> b;
            List<object> e;
            lock (gate)
            {
                n = nodes; b = bursts; e = events;
                nodes = new Dictionary<string, NodeTally>(StringComparer.Ordinal);
                bursts = new Dictionary<string, BurstTally>(StringComparer.Ordinal);
                events = new List<object>();
            }
            var probes = new List<object>();
            var speeds = new List<object>();
            foreach (KeyValuePair<string, NodeTally> kv in n)
            {
                NodeTally t = kv.Value;
                if (t.Ok + t.Fail > 0)
                    probes.Add(new Dictionary<string, object> {
                        { "node", kv.Key }, { "ep", t.Ep }, { "ok", t.Ok }, { "fail", t.Fail }, { "aliveFail", t.AliveFail },
                        { "curtain", t.Curtain }, { "allFast", t.AllFast }, { "rtt", t.RttN > 0 ? (object)(t.RttSum / t.RttN) : null },
                        { "tags", t.Tags } });
                if (t.SpeedN > 0)
                    speeds.Add(new Dictionary<string, object> { { "node", kv.Key }, { "ep", t.Ep }, { "n", t.SpeedN }, { "mbps", Math.Round(t.SpeedSum / t.SpeedN, 2) } });
            }
            var svcProbes = b.Select(kv => (object)new Dictionary<string, object> {
                { "svc", kv.Value.Svc }, { "step", kv.Value.Step }, { "n", kv.Value.N }, { "good", kv.Value.Good }, { "sent", kv.Value.Sent }, { "got", kv.Value.Got },
                { "rttMs", Math.Round(kv.Value.RttSum / kv.Value.N, 1) }, { "jitterMs", Math.Round(kv.Value.JitterSum / kv.Value.N, 1) } }).ToList();
            return new Dictionary<string, object> {
                { "cur", cur }, { "whitelist", whitelist }, { "svcCur", svcCur ?? new Dictionary<string, object>() },
                { "probes", probes }, { "speeds", speeds }, { "svcProbes", svcProbes }, { "events", e } };
        }

        private NodeTally Tally(AutoNode node)
        {
            NodeTally t;
            if (!nodes.TryGetValue(node.Id, out t)) nodes[node.Id] = t = new NodeTally();
            t.Ep = node.Ep ?? "";
            return t;
        }

        private void Add(Dictionary<string, object> e)
        {
            lock (gate)
            {
                events.Add(e);
                if (events.Count > MaxEvents) events.RemoveAt(0);
            }
        }
    }
}
