/*
 * Per-service routing for YouTube ("yt") and Discord ("dc"), driven by polled connection
 * snapshots. AutoSvcOnStart clears per-service state, keeps the proxies map and re-applies
 * remembered per-network picks. Each AutoSvcPoll turns connection byte counters into per-step rate
 * history through AutoSvcFeed, then runs the YouTube or Discord logic. YouTube moves a stalled leg
 * to "main" and runs timed trials of another step when a leg is slow. Discord picks a step with
 * UDP echo bursts on first use and re-probes during calls. Network memory (SvcPick, SvcHold,
 * SvcBad) and the meter are touched under autoGate, and bursts are serialized by autoSvcProbeGate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Security.Cryptography;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using System.Security.Principal;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace BraroLin
{
    sealed partial class LanvilinForm : Form
    {
        /// <summary>
        /// States are cleared before the empty-service check, so nothing from an earlier run
        /// survives even with no services. The proxies map is stored here because AutoSvcPoll does
        /// nothing until it is set. Remaining minutes use integer division: 90000 ms left logs "1
        /// min".
        /// </summary>
        void AutoSvcOnStart(Dictionary<string, object> proxies)
        {
            lock (autoGate) autoSvcStates.Clear();
            if (autoServices.Count == 0) return;
            autoSvcProxies = proxies;
            AutoNetMemory net = AutoSvcNet();
            long now = AutoNow();
            foreach (AutoService svc in autoServices)
            {
                AutoSvcPick remembered; lock (autoGate) net.SvcPick.TryGetValue(svc.Id, out remembered);
                if (remembered != null && remembered.UntilMs > now)
                {
                    // "dc" is marked checked before the skip checks below, so its first-use probe
                    // stays off while a remembered pick is valid, even when the pick is not
                    // re-applied.
                    if (svc.Id == "dc") AutoSvcStateOf(svc.Id).Checked = true;
                    // Picks recorded with Why "slow_trial" are not re-applied, and neither are
                    // picks for which AutoSvcShadow returns true. A pick that AutoSvcPut refuses
                    // is skipped without a log line.
                    if (AutoSvcShadow(svc.Id == "dc") || remembered.Why == "slow_trial") continue;
                    if (!AutoSvcPut(svc, remembered.Step)) continue;
                    HostLog("[svc] " + svc.Id + ": remembered choice \"" + svc.Target(remembered.Step) + "\" for this network until " + ((remembered.UntilMs - now) / 60000) + " min");
                }
            }
        }

        /// <summary>
        /// Feed always runs before the per-service logic, so Step, Rx and UdpBps are current when
        /// the yt or dc code reads them. Any service id other than "yt" takes the Discord path.
        /// </summary>
        void AutoSvcPoll(List<AutoConn> conns)
        {
            // Polling needs services, a connection list, and both autoWasActive and
            // mihomoShouldRun set.
            if (autoServices.Count == 0 || conns == null || !autoWasActive || !mihomoShouldRun) return;
            Dictionary<string, object> proxies = autoSvcProxies;
            if (proxies == null) return;
            long now = AutoNow();
            foreach (AutoService svc in autoServices)
            {
                // A service whose Select group is missing from the loaded proxies is skipped for
                // this poll, and its state is not fed.
                if (!proxies.ContainsKey(svc.Select)) continue;
                AutoSvcState st = AutoSvcStateOf(svc.Id);
                AutoSvcFeed(svc, st, conns, proxies, now);
                try
                {
                    // A failure in one service's logic is logged and does not stop the remaining
                    // services.
                    if (svc.Id == "yt") AutoYtPoll(svc, st, now);
                    else AutoDcPoll(svc, st, now);
                }
                catch (Exception ex) { HostLog("[svc] " + svc.Id + " poll failed: " + ex.Message); }
            }
        }

        /// <summary>
        /// Returns the service's Select group plus every proxy entry whose "all" list names Select
        /// directly. If group "X" lists ["a", Select], the result is {Select, "X"}. Groups that
        /// only contain "X" are not added.
        /// </summary>
        static HashSet<string> AutoSvcGroups(AutoService svc, Dictionary<string, object> proxies)
        {
            HashSet<string> groups = new HashSet<string>(StringComparer.Ordinal);
            groups.Add(svc.Select);
            foreach (KeyValuePair<string, object> kv in proxies)
            {
                Dictionary<string, object> p = kv.Value as Dictionary<string, object>;
                // Entries that are not dictionaries, or have no "all" member, count as having no
                // members.
                IEnumerable members = p != null && p.ContainsKey("all") ? p["all"] as IEnumerable : null;
                if (members != null && System.Linq.Enumerable.Cast<object>(members).Any(
                    delegate(object x) { return Convert.ToString(x) == svc.Select; })) groups.Add(kv.Key);
            }
            return groups;
        }

        /// <summary>
        /// Per connection, the byte delta since the previous poll is added to the step its chain
        /// maps to. Each step known now or before gets one [now, bytes] sample, and the step with
        /// the highest positive interval rate becomes st.Step.
        /// </summary>
        void AutoSvcFeed(AutoService svc, AutoSvcState st, List<AutoConn> conns, Dictionary<string, object> proxies, long now)
        {
            HashSet<string> groups = AutoSvcGroups(svc, proxies);
            Dictionary<string, long> rx = new Dictionary<string, long>(StringComparer.Ordinal);
            Dictionary<string, long[]> prevNext = new Dictionary<string, long[]>(StringComparer.Ordinal);
            long udpDown = 0, udpUp = 0;
            bool any = false;
            foreach (AutoConn c in conns)
            {
                // Connections whose chain touches none of the service's groups, or that map to no
                // step, do not count and do not mark the service as seen.
                if (!c.Chains.Any(groups.Contains)) continue;
                string step = svc.StepOf(c.Chains);
                if (step.Length == 0) continue;
                any = true;
                long[] was;
                // When the id is new, the whole counter is the delta and `was` stays null, which
                // is what the next line relies on. With was = [1000, 200] and Down = 1500, dd is
                // 500. A counter that went back down gives 0, not a negative value.
                long dd = st.Prev.TryGetValue(c.Id, out was) ? Math.Max(0, c.Down - was[0]) : c.Down;
                long du = was != null ? Math.Max(0, c.Up - was[1]) : c.Up;
                prevNext[c.Id] = new long[] { c.Down, c.Up };
                long sum; rx.TryGetValue(step, out sum); rx[step] = sum + dd;
                // TCP on a UDP service's network is the normal to-edge dial of a Discord media connection - link selection, not health
                if (!c.Tcp && step == st.Step) { udpDown += dd; udpUp += du; }
            }
            // Prev is replaced with only this poll's connections, so closed connections drop out
            // and the map does not grow.
            st.Prev = prevNext;
            if (any) st.LastSeenMs = now;
            // The union of keys gives steps with no traffic this poll a zero sample, so their rate
            // decays. ToList is needed because st.Rx gains keys inside the loop.
            foreach (string step in rx.Keys.Concat(st.Rx.Keys).Distinct().ToList())
            {
                List<long[]> samples; if (!st.Rx.TryGetValue(step, out samples)) st.Rx[step] = samples = new List<long[]>();
                long v; rx.TryGetValue(step, out v);
                samples.Add(new long[] { now, v });
                // The sample just added has age 0 and is never pruned, so each list stays
                // non-empty and the [Count - 1] lookup below is valid.
                samples.RemoveAll(delegate(long[] s) { return now - s[0] > AutoSvcRules.RateHistoryMs; });
            }
            string top = st.Rx.Keys.Where(delegate(string s) { return now - st.Rx[s][st.Rx[s].Count - 1][0] <= AutoSvcRules.RateHistoryMs; })
                .Select(delegate(string s) { return new KeyValuePair<string, long>(s, AutoSvcRules.IntervalRate(st.Rx[s], now)); })
                .Where(delegate(KeyValuePair<string, long> kv) { return kv.Value > 0; })
                .OrderByDescending(delegate(KeyValuePair<string, long> kv) { return kv.Value; })
                .Select(delegate(KeyValuePair<string, long> kv) { return kv.Key; }).FirstOrDefault();
            // When no step has a positive rate, Step and StepRxMs keep their old values.
            if (top != null) { st.Step = top; st.StepRxMs = now; }
            // UDP bytes were matched against the step current before this poll's update. The value
            // is the larger of this poll's down and up deltas, not a per-second figure.
            st.UdpBps = Math.Max(udpDown, udpUp);
        }

        // ----- YouTube: stall signal and transfer comparison, on the channel memory -----
        void AutoYtPoll(AutoService svc, AutoSvcState st, long now)
        {
            // Order matters here. A running trial blocks all else until it ends. An expired pick
            // is dropped, and a live pick is re-pinned and stops everything when it is "main". A
            // stall signal is then acted on, and the slow check runs only when no pick is in
            // force.
            AutoNetMemory net = AutoSvcNet();
            AutoSvcPick pick; lock (autoGate) net.SvcPick.TryGetValue(svc.Id, out pick);

            if (st.TrialTo.Length > 0)
            {
                // With YtTrialS = 30, the trial ends on the first poll at least 30000 ms after it
                // started.
                if (now - st.TrialStartMs >= autoParams.YtTrialS * 1000L) AutoYtTrialEnd(svc, st, net, now);
                return;
            }

            // An expired pick is unpinned only outside shadow mode, but it is removed from memory
            // either way.
            if (pick != null && pick.UntilMs <= now)
            {
                lock (autoGate) net.SvcPick.Remove(svc.Id);
                if (!AutoSvcShadow(false)) AutoSvcUnpick(svc);
                HostLog("[svc] yt: choice \"" + svc.Target(pick.Step) + "\" expired - the core decides again");
                pick = null;
            }
            if (pick != null)
            {
                AutoSvcRepin(svc, st, pick, now);
                if (pick.Step == "main") return;
            }

            string step = st.Step;
            // Nothing is judged with no known step, with the step already "main", or when the
            // service's traffic was last seen over 60 s ago.
            if (step.Length == 0 || step == "main" || now - st.LastSeenMs > 60000) return;
            AutoSvcLeg leg = svc.Leg(step);
            List<string> leaves = leg.Leaves();
            string kind;
            lock (autoGate) kind = autoMeter.Signal(now, leaves, autoParams);
            // A stall is acted on at most once per 10 s. The leaves are reported to the meter as
            // consumed before the switch is made.
            if (kind != null && now - st.StallMs >= 10000)
            {
                st.StallMs = now;
                lock (autoGate) autoMeter.Consumed(leaves);
                AutoYtStall(svc, st, net, step, kind, now);
                return;
            }
            // A live non-"main" pick still allows stall handling above, but no slow trial.
            if (pick == null) AutoYtSlow(svc, st, net, step, now);
        }

        /// <summary>
        /// A stall is blamed on the leg only when main is healthy. This means no main signal in the
        /// last 20 s, autoWhitelist and autoControlDead both false, and AutoControlCheck passing.
        /// </summary>
        void AutoYtStall(AutoService svc, AutoSvcState st, AutoNetMemory net, string leg, string kind, long now)
        {
            if (now - autoMainSignalMs < 20000 || autoWhitelist || autoControlDead)
            {
                HostLog("[svc] yt: signal " + kind + " on \"" + leg + "\", but the main node has trouble too - YouTube left alone");
                return;
            }
            if (!AutoControlCheck())
            {
                HostLog("[svc] yt: signal " + kind + " on \"" + leg + "\", but there is no internet - YouTube left alone");
                return;
            }
            AutoBadMark mark;
            // The bad mark's UntilMs, not YtBadHoldMin directly, sets both the logged minutes and
            // how long the switch to "main" lasts.
            lock (autoGate) mark = AutoSvcRules.Hold(net.SvcBad, AutoSvcRules.Key(svc.Id, leg), autoParams.YtBadHoldMin, now);
            HostLog("[svc] yt: leg \"" + leg + "\" stalled (" + kind + ") - YouTube through the main node for " + ((mark.UntilMs - now) / 60000) + " min");
            AutoSvcSwitch(svc, st, leg, "main", "stall", mark.UntilMs, false,
                new Dictionary<string, object> { { "kind", kind } }, true);
        }

        /// <summary>
        /// A leg that Slow reports as slow gets a timed trial on the next step that NextStep
        /// allows. No trial starts while a "trial" hold from an earlier failed trial is live.
        /// </summary>
        void AutoYtSlow(AutoService svc, AutoSvcState st, AutoNetMemory net, string leg, long now)
        {
            List<long[]> samples; if (!st.Rx.TryGetValue(leg, out samples)) return;
            double mbps;
            if (!AutoSvcRules.Slow(samples, now, autoParams, out mbps)) return;
            if (AutoSvcRules.Held(net.SvcHold, AutoSvcRules.HoldKey(svc.Id, "trial", ""), now)) return;
            AutoNode cur = AutoPool().FirstOrDefault(delegate(AutoNode n) { return n.Id == autoCurrentId; });
            // "main" is excluded as a target while the current node's tier is not "main". If the
            // current id is not in the pool, cur is null and main stays allowed.
            bool mainWeak = cur != null && cur.Tier != "main";
            string target = AutoSvcRules.NextStep(svc, leg, delegate(string s)
            {
                return AutoSvcSkip(svc, net, s, now) || (s == "main" && mainWeak);
            });
            if (target == null) return;
            if (AutoSvcShadow(true))
            {
                // In shadow mode, slow events are only logged and sent to telemetry, at most once
                // per YtTrialGapMin.
                if (now - st.SlowEventMs < AutoSelectorCore.Minutes(autoParams.YtTrialGapMin)) return;
                st.SlowEventMs = now;
                HostLog("[svc] yt: leg \"" + leg + "\" slow (" + mbps.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " Mbit/s for " + autoParams.YtSlowWindowS + " s) - shadow, would try \"" + target + "\"");
                autoTelemetry.SvcEvent(now / 1000, "svc_slow", svc.Id, leg, target, "slow", true, new Dictionary<string, object> { { "mbps", Math.Round(mbps, 2) } });
                return;
            }
            HostLog("[svc] yt: leg \"" + leg + "\" slow (" + mbps.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " Mbit/s) - trying \"" + target + "\" for " + autoParams.YtTrialS + " s");
            // The switch lasts 30 s longer than the trial (YtTrialS = 30 gives now + 60000), so it
            // is still in force when AutoYtTrialEnd runs.
            if (!AutoSvcSwitch(svc, st, leg, target, "slow", now + autoParams.YtTrialS * 1000L + 30000, true,
                new Dictionary<string, object> { { "mbps", Math.Round(mbps, 2) } }, true)) return;
            // Trial fields are set only when the switch succeeded, so a refused switch starts no
            // trial.
            st.TrialFrom = leg; st.TrialTo = target; st.TrialStartMs = now; st.TrialFromMbps = mbps;
        }

        /// <summary>
        /// Throughput is measured on the trial target after the switch and compared with the rate
        /// that triggered the trial. The result either keeps the target for YtSlowHoldMin or
        /// reverts and blocks new trials for YtTrialGapMin.
        /// </summary>
        void AutoYtTrialEnd(AutoService svc, AutoSvcState st, AutoNetMemory net, long now)
        {
            string from = st.TrialFrom, to = st.TrialTo;
            List<long[]> samples; st.Rx.TryGetValue(to, out samples);
            // Only samples taken after TrialStartMs count. 45,000,000 bytes over 30 s gives 45e6 ×
            // 8 / 30 / 1e6 = 12 Mbit/s, and the elapsed time is floored at 1 s.
            long bytes = samples == null ? 0 : samples.Where(delegate(long[] s) { return s[0] > st.TrialStartMs; }).Sum(delegate(long[] s) { return s[1]; });
            double toMbps = bytes * 8.0 / Math.Max(1.0, (now - st.TrialStartMs) / 1000.0) / 1e6;
            double fromMbps;
            // Slow is evaluated on the target's own samples. If it does not report slow, any bytes
            // count as better. Otherwise the target must reach TrialFromMbps × YtTrialRatio, so
            // 2.0 with a ratio of 1.5 needs at least 3.0.
            bool fromSlow = AutoSvcRules.Slow(samples, now, autoParams, out fromMbps);
            bool better = bytes > 0 && (!fromSlow || toMbps >= st.TrialFromMbps * autoParams.YtTrialRatio);
            // The trial fields are cleared before branching, so the next poll does not return to
            // the trial branch.
            st.TrialFrom = st.TrialTo = "";
            // On success, the old leg gets a "slow" hold and the target a pick with the same end
            // time.
            if (better)
            {
                long until;
                lock (autoGate)
                {
                    until = now + AutoSelectorCore.Minutes(autoParams.YtSlowHoldMin);
                    net.SvcHold[AutoSvcRules.HoldKey(svc.Id, "slow", from)] = until;
                    net.SvcPick[svc.Id] = new AutoSvcPick { Step = to, UntilMs = until, Why = "slow" };
                }
                HostLog("[svc] yt: \"" + to + "\" is better (" + toMbps.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " Mbit/s) - staying for " + autoParams.YtSlowHoldMin + " min");
                return;
            }
            // On failure, the pick is removed and a "trial" hold is set, which makes AutoYtSlow
            // return early until it ends.
            lock (autoGate) { net.SvcPick.Remove(svc.Id); net.SvcHold[AutoSvcRules.HoldKey(svc.Id, "trial", "")] = now + AutoSelectorCore.Minutes(autoParams.YtTrialGapMin); }
            AutoSvcUnpick(svc);
            AutoSvcCloseStep(svc, to);
            HostLog("[svc] yt: \"" + to + "\" is no better - back to the core's choice, next try in " + autoParams.YtTrialGapMin + " min");
            autoTelemetry.SvcEvent(now / 1000, "svc_switch", svc.Id, to, from, "slow_revert", false, null);
        }

        /// <summary>
        /// A step is skipped while any of three marks is live: a bad mark, a "slow" hold or a
        /// "dislike" hold.
        /// </summary>
        static bool AutoSvcSkip(AutoService svc, AutoNetMemory net, string step, long now)
        {
            return AutoSvcRules.Held(net.SvcBad, AutoSvcRules.Key(svc.Id, step), now)
                || AutoSvcRules.Held(net.SvcHold, AutoSvcRules.HoldKey(svc.Id, "slow", step), now)
                || AutoSvcRules.Held(net.SvcHold, AutoSvcRules.HoldKey(svc.Id, "dislike", step), now);
        }

        // ----- Discord: first-use check and call keepalives -----
        void AutoDcPoll(AutoService svc, AutoSvcState st, long now)
        {
            // Nothing happens until AutoSvcFeed has seen this service's traffic at least once.
            if (st.LastSeenMs == 0) return;
            AutoNetMemory net = AutoSvcNet();
            AutoSvcPick pick; lock (autoGate) net.SvcPick.TryGetValue(svc.Id, out pick);
            if (pick != null && pick.UntilMs > now)
            {
                st.Checked = true;
                // A valid pick counts as checked even in shadow mode, but it is re-pinned only
                // outside it.
                if (!AutoSvcShadow(true)) AutoSvcRepin(svc, st, pick, now);
            }

            if (!st.Checked)
            {
                string observed = st.Step;
                // Checked is set only when AutoSvcBackground accepts the task, so a refused start
                // is retried on the next poll. The observed step is captured now.
                if (AutoSvcBackground(delegate { AutoDcFirstUse(svc, st, observed); })) st.Checked = true;
                return;
            }

            // The threshold is DcCallPps × 60, so 50 gives 3000. Leaving a call resets the call
            // start and the loss streak.
            bool inCall = st.UdpBps >= autoParams.DcCallPps * 60L && st.Step.Length > 0;
            if (!inCall) { st.CallSinceMs = 0; st.LossStreak = 0; return; }
            // The first poll of a call only schedules the first keepalive, DcKeepaliveS seconds
            // later.
            if (st.CallSinceMs == 0) { st.CallSinceMs = now; st.KeepNextMs = now + autoParams.DcKeepaliveS * 1000L; return; }
            if (now < st.KeepNextMs) return;
            // The next time is set before the background probe starts, so a slow probe is not
            // started again on the next poll.
            st.KeepNextMs = now + autoParams.DcKeepaliveS * 1000L;
            string step = st.Step;
            AutoSvcBackground(delegate { AutoDcKeepalive(svc, st, step); });
        }

        /// <summary>
        /// Runs in the background. DcChoose probes the candidates that are not skipped and reports
        /// each burst to telemetry. The chosen step is remembered for DcMemoH hours and switched
        /// to.
        /// </summary>
        void AutoDcFirstUse(AutoService svc, AutoSvcState st, string observed)
        {
            long now = AutoNow();
            AutoNetMemory net = AutoSvcNet();
            string step = AutoSvcRules.DcChoose(svc, observed,
                delegate(string s) { return AutoSvcSkip(svc, net, s, now); },
                delegate(string s) { return AutoDcBurst(svc, s, autoParams.DcBurstN, autoParams.DcBurstMs); },
                autoParams, delegate(string s, AutoBurst b) { autoTelemetry.SvcProbe(svc.Id, s, b, b.Good(autoParams)); });
            if (step == null) { HostLog("[svc] dc: no step to choose"); return; }
            // The time is read again after probing, so the memory counts from then. DcMemoH = 6
            // gives 21,600,000 ms.
            long until = AutoNow() + (long)Math.Round(autoParams.DcMemoH * 3600000.0);
            lock (autoGate) net.SvcPick[svc.Id] = new AutoSvcPick { Step = step, UntilMs = until, Why = "first_use" };
            HostLog("[svc] dc: first use - \"" + step + "\" chosen" + (observed.Length > 0 ? " (traffic went through \"" + observed + "\")" : "") + (AutoSvcShadow(true) ? ", shadow" : ""));
            // The pick is stored even in shadow mode. The last argument is true only when traffic
            // went through a different step than the one chosen.
            AutoSvcSwitch(svc, st, observed, step, "first_use", until, true, null, observed.Length > 0 && observed != step);
        }

        /// <summary>
        /// During a call, a short burst runs at each keepalive. Two lossy keepalives in a row
        /// trigger a full burst. A failed full burst marks the step bad and moves to the best other
        /// step.
        /// </summary>
        void AutoDcKeepalive(AutoService svc, AutoSvcState st, string step)
        {
            int fast = autoParams.DcKeepaliveN;
            // The short burst spans at most 100 ms per probe: DcKeepaliveN = 10 with DcBurstMs =
            // 3000 gives 1000 ms.
            AutoBurst fb = AutoDcBurst(svc, step, fast, Math.Min(autoParams.DcBurstMs, fast * 100));
            if (fb == null) return;
            // A keepalive counts as lossy at 3 or more lost replies. Any less lossy result resets
            // the streak.
            st.LossStreak = fb.Lost >= 3 ? st.LossStreak + 1 : 0;
            if (st.LossStreak < 2) return;
            st.LossStreak = 0;
            // The streak resets before the full burst, so another full burst needs two more lossy
            // keepalives.
            AutoBurst b = AutoDcBurst(svc, step, autoParams.DcBurstN, autoParams.DcBurstMs);
            if (b == null) return;
            bool good = b.Good(autoParams);
            autoTelemetry.SvcProbe(svc.Id, step, b, good);
            if (good) return;
            long now = AutoNow();
            AutoNetMemory net = AutoSvcNet();
            AutoBadMark mark;
            lock (autoGate) mark = AutoSvcRules.Hold(net.SvcBad, AutoSvcRules.Key(svc.Id, step), autoParams.DcBadHoldMin, now);
            // No observed step is passed, and the current step is excluded along with the held
            // ones.
            string alt = AutoSvcRules.DcChoose(svc, null,
                delegate(string s) { return s == step || AutoSvcSkip(svc, net, s, now); },
                delegate(string s) { return AutoDcBurst(svc, s, autoParams.DcBurstN, autoParams.DcBurstMs); },
                autoParams, delegate(string s, AutoBurst p) { autoTelemetry.SvcProbe(svc.Id, s, p, p.Good(autoParams)); });
            HostLog("[svc] dc: UDP loss in a call on \"" + step + "\" (" + b.Lost + "/" + b.Sent + "), held " + ((mark.UntilMs - now) / 60000) + " min" + (alt != null ? " -> \"" + alt + "\"" : ", nothing better"));
            // The new pick and switch happen only when an alternative differs from the lossy step.
            if (alt == null || alt == step) return;
            long until = AutoNow() + (long)Math.Round(autoParams.DcMemoH * 3600000.0);
            lock (autoGate) net.SvcPick[svc.Id] = new AutoSvcPick { Step = alt, UntilMs = until, Why = "udp_loss" };
            AutoSvcSwitch(svc, st, step, alt, "udp_loss", until, true, null, true);
        }

        // ----- probe legs -----
        AutoBurst AutoDcBurst(AutoService svc, string step, int count, int spanMs)
        {
            // "main" probes the current node by name. Any other step probes its leg's proxy, and
            // an empty name means no probe.
            string proxy = step == "main" ? autoCurrentName : AutoSvcLegProxy(svc.Leg(step));
            if (string.IsNullOrEmpty(proxy)) return null;
            return AutoUdpBurst(proxy, svc.UdpEcho, count, spanMs);
        }

        /// <summary>
        /// A leg's first name is used, falling back to its Select when it has no names, and a null
        /// leg gives "".
        /// </summary>
        static string AutoSvcLegProxy(AutoSvcLeg leg) { return leg == null ? "" : (leg.Names.Count > 0 ? leg.Names[0] : leg.Select); }

        // UDP echo check through the chosen proxy: the __probe_svc group is pinned to it, a gate serializes the bursts,
        // and a refused pin means the group is not in the loaded config.
        AutoBurst AutoUdpBurst(string proxy, string echo, int count, int spanMs)
        {
            // Returns null when the inlet is not listening, the pin is refused, the connect
            // exceeds 2 s, UDP ASSOCIATE fails, or an exception occurs. Otherwise it returns
            // per-probe round trips.
            lock (autoSvcProbeGate)
            {
                if (!IsLocalTcpEndpointReachable(AutoSvcProbePort)) { AutoSvcSkipLog("UDP check inlet " + AutoSvcProbePort + " is not listening"); return null; }
                string path = "http://127.0.0.1:" + ControllerPort + "/proxies/" + Uri.EscapeDataString(AutoSvcProbeGroup);
                if (!SendControllerRequest("PUT", path, new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "name", proxy } }), 3000))
                { AutoSvcSkipLog("group " + AutoSvcProbeGroup + " refused " + proxy); return null; }
                // The last colon separates host from port, so a bracketed IPv6 host keeps its
                // inner colons, and the brackets are trimmed.
                int colon = echo.LastIndexOf(':');
                string host = echo.Substring(0, colon).Trim('[', ']');
                int port = int.Parse(echo.Substring(colon + 1), System.Globalization.CultureInfo.InvariantCulture);
                // One slot per sequence number. A slot that gets no accepted reply stays null.
                double?[] rtts = new double?[count];
                try
                {
                    using (TcpClient tcp = new TcpClient())
                    {
                        tcp.NoDelay = true;
                        if (!tcp.ConnectAsync(IPAddress.Loopback, AutoSvcProbePort).Wait(2000)) return null;
                        IPEndPoint relay = AutoSocksUdpAssociate(tcp.GetStream());
                        if (relay == null) { AutoSvcSkipLog("UDP check inlet refused UDP ASSOCIATE"); return null; }
                        using (UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                        {
                            long[] sentAt = new long[count];
                            Stopwatch clock = Stopwatch.StartNew();
                            // The 200 ms receive timeout lets the thread wake to check the stop
                            // flag. A timeout arrives as SocketException and loops.
                            udp.Client.ReceiveTimeout = 200;
                            bool stop = false;
                            Thread rx = new Thread(delegate()
                            {
                                while (!Volatile.Read(ref stop))
                                {
                                    IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                                    byte[] back;
                                    try { back = udp.Receive(ref from); }
                                    catch (SocketException) { continue; }
                                    catch (ObjectDisposedException) { break; }
                                    // Replies are matched by sequence. sentAt is in microseconds,
                                    // so dividing by 1000 gives ms. Only the first reply within
                                    // 1000 ms is recorded.
                                    int seq = AutoUdpSeq(back);
                                    if (seq >= 0 && seq < count)
                                    {
                                        double ms = clock.Elapsed.TotalMilliseconds - sentAt[seq] / 1000.0;
                                        lock (rtts) if (!rtts[seq].HasValue && ms <= 1000) rtts[seq] = Math.Round(ms, 1);
                                    }
                                }
                            }) { IsBackground = true, Name = "svc-udp-burst" };
                            rx.Start();
                            Random rnd = new Random();
                            for (int i = 0; i < count; i++)
                            {
                                // Sends are evenly paced: spanMs 1000 with count 10 sends at 0,
                                // 100, ..., 900 ms.
                                long due = (long)spanMs * i / Math.Max(1, count);
                                long wait = due - clock.ElapsedMilliseconds;
                                if (wait > 0) Thread.Sleep((int)wait);
                                // Each datagram carries its sequence and send time, padded to
                                // 60–100 bytes, since Next(41) gives 0–40.
                                byte[] buf = AutoUdpDatagram(host, port, i, (long)(clock.Elapsed.TotalMilliseconds * 1000), 60 + rnd.Next(41));
                                sentAt[i] = (long)(clock.Elapsed.TotalMilliseconds * 1000);
                                try { udp.Send(buf, buf.Length, relay); } catch (SocketException) { }
                            }
                            // The 1050 ms wait covers the 1000 ms reply window of the last probe.
                            Thread.Sleep(1050);
                            Volatile.Write(ref stop, true);
                            // The join is capped at 500 ms. Disposing the socket afterwards makes
                            // a still-waiting Receive throw ObjectDisposedException, which ends
                            // the thread.
                            rx.Join(500);
                        }
                    }
                }
                catch (Exception ex) { HostLog("[svc] UDP burst through \"" + proxy + "\" failed: " + ex.GetBaseException().Message); return null; }
                // The read is locked because the receive thread may still be running if the join
                // timed out.
                lock (rtts) return AutoBurst.From(rtts);
            }
        }

        void AutoSvcSkipLog(string why)
        {
            // Skip messages are limited to one per 10 minutes, whatever the reason, and others in
            // that window are dropped.
            long now = AutoNow(); if (now - autoSvcSkipLogMs < 600000) return; autoSvcSkipLogMs = now;
            HostLog("[svc] Discord UDP check skipped (" + why + ")");
        }

        /// <summary>
        /// SOCKS5 over the inlet: a greeting offering no-auth, then UDP ASSOCIATE. The relay
        /// endpoint is taken from the reply.
        /// </summary>
        static IPEndPoint AutoSocksUdpAssociate(NetworkStream stream)
        {
            stream.ReadTimeout = 3000; stream.WriteTimeout = 3000;
            // The greeting is version 5 with one method, no authentication, and the reply must be
            // [5, 0].
            stream.Write(new byte[] { 5, 1, 0 }, 0, 3);
            byte[] greet = AutoReadExact(stream, 2);
            if (greet == null || greet[0] != 5 || greet[1] != 0) return null;
            // Command 3 is UDP ASSOCIATE, with an IPv4 all-zero address and port 0 as the client
            // endpoint. A nonzero reply code means failure.
            stream.Write(new byte[] { 5, 3, 0, 1, 0, 0, 0, 0, 0, 0 }, 0, 10);
            byte[] hdr = AutoReadExact(stream, 4);
            if (hdr == null || hdr[1] != 0) return null;
            IPAddress ip;
            // Address type 1 is IPv4 and 4 is IPv6. Anything else is read as a length-prefixed
            // name, which must parse as an IP.
            if (hdr[3] == 1) { byte[] a = AutoReadExact(stream, 4); if (a == null) return null; ip = new IPAddress(a); }
            else if (hdr[3] == 4) { byte[] a = AutoReadExact(stream, 16); if (a == null) return null; ip = new IPAddress(a); }
            else { byte[] ln = AutoReadExact(stream, 1); byte[] name = ln == null ? null : AutoReadExact(stream, ln[0]); if (name == null || !IPAddress.TryParse(Encoding.ASCII.GetString(name), out ip)) return null; }
            byte[] pb = AutoReadExact(stream, 2);
            if (pb == null) return null;
            // A wildcard relay address is replaced with loopback, because the relay is reached
            // through the local inlet.
            if (ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any)) ip = IPAddress.Loopback;
            // The port is big-endian: bytes 0x1F, 0x90 give 8080.
            return new IPEndPoint(ip, (pb[0] << 8) | pb[1]);
        }

        /// <summary>
        /// Reads until exactly count bytes arrive. Returns null on end of stream or IOException,
        /// which includes the 3000 ms read timeout, and count 0 yields an empty array.
        /// </summary>
        static byte[] AutoReadExact(NetworkStream stream, int count)
        {
            byte[] buf = new byte[count]; int got = 0;
            try { while (got < count) { int r = stream.Read(buf, got, count - got); if (r <= 0) return null; got += r; } }
            catch (IOException) { return null; }
            return buf;
        }
    }
}
