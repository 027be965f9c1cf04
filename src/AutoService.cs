using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BraroLin
{
    /// <summary>
    /// One service of the auto config (yt, dc): its selector group, the legs it may be put on and
    /// the main step, which goes through the main node. A leg's step name is its Select.
    /// </summary>
    internal sealed class AutoService
    {
        public string Id = "";
        public string Select = "";
        /// <summary>The selector entry that is the main step; empty when the config names none.</summary>
        public string Main = "";
        /// <summary>host:port of the UDP echo the dc bursts are sent to.</summary>
        public string UdpEcho = "";
        public List<AutoSvcLeg> Legs = new List<AutoSvcLeg>();

        /// <summary>The legs in config order, then main as the last resort.</summary>
        internal List<string> Steps()
        {
            var steps = Legs.Select(l => l.Select).ToList();
            steps.Add("main");
            return steps;
        }

        /// <summary>The leg of a step, or null for main and unknown steps.</summary>
        internal AutoSvcLeg Leg(string step)
        {
            return step == "main" ? null : Legs.FirstOrDefault(l => l.Select == step);
        }

        /// <summary>The entry the selector is put on for a step; empty when the step has none.</summary>
        internal string Target(string step)
        {
            if (step == "main") return Main;
            return Leg(step) != null ? step : "";
        }

        /// <summary>
        /// The step a connection went through: the chains run from the leaf outwards, so the entry
        /// just inside the selector is what the selector picked. Empty when the chain does not pass
        /// the selector or the pick is neither a leg nor main.
        /// </summary>
        internal string StepOf(List<string> chains)
        {
            int at = chains == null ? -1 : chains.IndexOf(Select);
            if (at <= 0) return "";
            string picked = chains[at - 1];
            if (Leg(picked) != null) return picked;
            return Main.Length > 0 && picked == Main ? "main" : "";
        }

        /// <summary>
        /// Reads the services list of the auto config. Entries without an id or a selector, and a
        /// repeated id, are left out; legs without a selector are left out.
        /// </summary>
        internal static List<AutoService> Parse(IEnumerable raw)
        {
            var list = new List<AutoService>();
            if (raw == null || raw is string) return list;
            foreach (object o in raw)
            {
                var d = o as Dictionary<string, object>;
                if (d == null) continue;
                var svc = new AutoService { Id = Get(d, "id"), Select = Get(d, "select"), Main = Get(d, "main"), UdpEcho = Get(d, "udp_echo") };
                if (svc.Id.Length == 0 || svc.Select.Length == 0 || list.Any(s => s.Id == svc.Id)) continue;
                object legs;
                if (d.TryGetValue("legs", out legs) && legs is IEnumerable && !(legs is string))
                    foreach (object l in (IEnumerable)legs)
                    {
                        var ld = l as Dictionary<string, object>;
                        if (ld == null) continue;
                        var leg = new AutoSvcLeg { Select = Get(ld, "select") };
                        // A repeated leg would be an unreachable second step of the same name.
                        if (leg.Select.Length == 0 || leg.Select == "main" || svc.Leg(leg.Select) != null) continue;
                        object v;
                        leg.Udp = ld.TryGetValue("udp", out v) && v is bool && (bool)v;
                        if (ld.TryGetValue("names", out v) && v is IEnumerable && !(v is string))
                            foreach (object n in (IEnumerable)v)
                            {
                                string name = Convert.ToString(n, CultureInfo.InvariantCulture);
                                if (!string.IsNullOrEmpty(name) && !leg.Names.Contains(name)) leg.Names.Add(name);
                            }
                        svc.Legs.Add(leg);
                    }
                list.Add(svc);
            }
            return list;
        }

        private static string Get(Dictionary<string, object> o, string key)
        {
            object v;
            return o.TryGetValue(key, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture).Trim() : "";
        }
    }

    /// <summary>
    /// A leg of a service: Select is the selector entry (a group or a single proxy), Names the
    /// proxies behind it, Udp whether it carries UDP.
    /// </summary>
    internal sealed class AutoSvcLeg
    {
        public string Select = "";
        public List<string> Names = new List<string>();
        public bool Udp;

        /// <summary>The leaf names the stall meter knows the leg by: its proxies, or its entry when it names none.</summary>
        internal List<string> Leaves()
        {
            return Names.Count > 0 ? new List<string>(Names) : new List<string> { Select };
        }
    }

    /// <summary>Per-service state of one run; not kept in the network memory.</summary>
    internal sealed class AutoSvcState
    {
        /// <summary>The observed step, the one with the highest recent transfer rate.</summary>
        public string Step = "";
        /// <summary>Per step, [time ms, bytes received since the previous poll] samples.</summary>
        public Dictionary<string, List<long[]>> Rx = new Dictionary<string, List<long[]>>(StringComparer.Ordinal);
        /// <summary>Per connection id, its [down, up] counters at the previous poll.</summary>
        public Dictionary<string, long[]> Prev = new Dictionary<string, long[]>(StringComparer.Ordinal);
        public string TrialTo = "", TrialFrom = "";
        public double TrialFromMbps;
        public long TrialStartMs;
        public int LossStreak;
        public long StepRxMs, RepinMs, LastSeenMs, KeepNextMs, CallSinceMs, StallMs, SlowEventMs;
        public bool Checked;
        /// <summary>UDP bytes on the observed step in the last poll, the larger direction.</summary>
        public long UdpBps;
    }

    /// <summary>A step chosen for a service on one network, kept until UntilMs.</summary>
    internal sealed class AutoSvcPick
    {
        public string Step = "";
        public long UntilMs;
        public string Why = "";
    }

    /// <summary>The outcome of one UDP echo burst.</summary>
    internal sealed class AutoBurst
    {
        public int Sent, Got;
        public int Lost { get { return Sent - Got; } }
        public double LossPct { get { return Sent == 0 ? 100 : Lost * 100.0 / Sent; } }
        /// <summary>Median round trip of the answered packets, ms.</summary>
        public double RttMs;
        /// <summary>Mean change of round trip between answered packets in send order, ms.</summary>
        public double JitterMs;

        /// <summary>Good for a call: something answered and loss, round trip and jitter are within the dc limits.</summary>
        internal bool Good(AutoParams p)
        {
            return Got > 0 && LossPct <= p.DcMaxLoss && RttMs <= p.DcMaxRttMs && JitterMs <= p.DcMaxJitterMs;
        }

        /// <summary>Builds the result from per-packet round trips; null marks a lost packet.</summary>
        internal static AutoBurst From(double?[] rtts)
        {
            var got = rtts.Where(r => r.HasValue).Select(r => r.Value).ToList();
            var b = new AutoBurst { Sent = rtts.Length, Got = got.Count };
            if (got.Count == 0) return b;
            b.RttMs = Math.Max(0, AutoSelectorCore.Median(got));
            double sum = 0;
            for (int i = 1; i < got.Count; i++) sum += Math.Abs(got[i] - got[i - 1]);
            b.JitterMs = got.Count > 1 ? sum / (got.Count - 1) : 0;
            return b;
        }
    }
}
