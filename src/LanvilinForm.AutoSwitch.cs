/*
 * Runs automatic node switching for the form by talking to the mihomo controller's local HTTP API.
 * Light checks and egress checks call the controller's per-proxy delay endpoint. Speed tests pin a
 * node into a hidden probe group, then download through that group's own local mixed port; this
 * works only when EnsureAutoProbe has added the group and its inlet to the profile text before the
 * core loads it. AutoSwitch pins a node by walking the group chain down to the leaf, subject to a
 * switch-rate circuit breaker. It then updates the shared current-node fields under autoGate,
 * reports telemetry and history, and may close old connections and raise a notice.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
namespace BraroLin {
    internal sealed partial class LanvilinForm : Form {
        // The probe inlet rides next to the real direct one.
        private static int AutoProbePort { get { return DirectProxyPort - 1; } }

        // One probe: a light check through the probe lane against the test url.
        private AutoProbe AutoLightThrough(string name, string url, int timeoutMs) {
            // The controller's delay endpoint does the probe; the HTTP read gets one second more
            // than the probe timeout so the controller can report its own timeout instead of the
            // read giving up first.
            int status;
            string body = ReadControllerWithStatus(
                "http://127.0.0.1:" + ControllerPort + "/proxies/" + Uri.EscapeDataString(name) +
                "/delay?url=" + Uri.EscapeDataString(url) + "&expected=204&timeout=" + timeoutMs,
                timeoutMs + 1000, out status);
            // DelayOf folds the body and HTTP status into milliseconds; any value of zero or below
            // counts as a failed probe.
            int ms = DelayOf(body, status);
            if (ms <= 0) { return AutoProbe.Failed(false, 0); }
            return AutoProbe.Pass(ms, "");
        }
        /// <summary>
        /// Returns true when no egress addresses are configured; otherwise true when at least one
        /// address answers through the named node.
        /// </summary>
        private bool AutoEgressCheck(string name, AutoNode node) {
            List<string> urls = autoParams.EgressUrls;
            if (urls.Count == 0) { return true; }
            // Nodes in the far-country list get the longer timeout, which also stretches the
            // overall wait below.
            int timeout = autoParams.ProbeFarCountries.Contains(node.Country)
                ? autoParams.ProbeTimeoutFarMs : autoParams.ProbeTimeoutMs;
            string nodeUrl = "http://127.0.0.1:" + ControllerPort + "/proxies/" + Uri.EscapeDataString(name) + "/delay?url=";
            // One LongRunning task per address, so every address is tried at once on its own
            // thread instead of queuing on the thread pool.
            Task<bool>[] tasks = urls.Select(delegate(string u) {
                return Task.Factory.StartNew<bool>(delegate {
                    int status;
                    string body = ReadControllerWithStatus(nodeUrl + Uri.EscapeDataString(u) +
                        "&timeout=" + timeout, timeout + 1000, out status);
                    return DelayOf(body, status) > 0;
                }, TaskCreationOptions.LongRunning);
            }).ToArray();
            // The wait is bounded by the probe timeout plus three seconds; tasks still running
            // then are not completed and count as dead on the next line.
            Task.WaitAll(tasks, timeout + 3000);
            bool any = tasks.Any(delegate(Task<bool> t) { return t.IsCompleted && t.Result; });
            HostLog("[auto] egress through \"" + name + "\": " +
                (any ? "answers" : "all " + urls.Count + " addresses dead"));
            return any;
        }
        // Light-only pass for many nodes. Probes that already have an answer are reused as they
        // are; only the rest run, a few at a time, so a large pool does not stand still behind
        // one slow node.
        private Dictionary<string, AutoCheck> AutoCheckMany(IEnumerable<AutoNode> nodes,
                Dictionary<string, AutoCheck> known, int parallel = 0) {
            // Keyed by node id with ordinal comparison; every id gets an entry, null until its
            // probe finishes.
            var result = new Dictionary<string, AutoCheck>(StringComparer.Ordinal);
            var pending = new List<AutoNode>();
            foreach (AutoNode node in nodes) {
                // A repeated id is handled only the first time it appears.
                if (result.ContainsKey(node.Id)) { continue; }
                AutoCheck k;
                // Only a non-null known check is reused; a missing or null one sends the node to
                // the pending list.
                if (known != null && known.TryGetValue(node.Id, out k) && k != null) {
                    result[node.Id] = k;
                } else { result[node.Id] = null; pending.Add(node); }
            }
            // Everything was already known, so no tasks are started.
            if (pending.Count == 0) { return result; }
            // A parallel value of zero or less sizes the semaphore to the whole pending list,
            // which means no limit; with 10 pending and parallel 3, at most three AutoCheckNode
            // calls run at once.
            using (var slots = new SemaphoreSlim(parallel > 0 ? parallel : pending.Count)) {
                Task[] tasks = pending.Select(delegate(AutoNode node) {
                    return Task.Factory.StartNew(delegate {
                        // Each task waits for a slot on its own dedicated thread, so the waiting
                        // tasks do not hold thread-pool workers.
                        slots.Wait();
                        try {
                            AutoCheck c;
                            try { c = AutoCheckNode(node); }
                            catch (Exception ex) {
                                HostLog("[auto] probe failed: " + ex.Message);
                                // A throwing probe still leaves an entry: a bare check carrying
                                // only the node's first name, or its id when it has no names.
                                c = new AutoCheck { Name = node.Names.Count > 0 ? node.Names[0] : node.Id };
                            }
                            // Tasks write concurrently, and Dictionary is not thread-safe, hence
                            // the lock.
                            lock (result) { result[node.Id] = c; }
                        } finally { slots.Release(); }
                    }, TaskCreationOptions.LongRunning);
                }).ToArray();
                // No timeout here: the call returns only after every pending probe has ended, and
                // only then is the semaphore disposed.
                Task.WaitAll(tasks);
            }
            return result;
        }
        // Telemetry for one measurement: an answer is recorded as such, a failure marks the node
        // dead only when it was known alive; failures are skipped while the network is
        // whitelisted or the controller is unreachable.
        private void AutoRecord(AutoNode node, AutoCheck check) {
            // Answers are always recorded; a failure is dropped while the network is whitelisted
            // or the controller is down, because then it says nothing about the node.
            if (check == null || (!check.Ok && (autoWhitelist || autoControlDead))) { return; }
            // An all-fast check sends 0 instead of its RTT. The dead mark is passed only for a
            // failure on a node whose Alive is exactly true, so an unknown (null) node is not
            // marked dead.
            autoTelemetry.Probe(node, check.Ok, check.AllFast ? 0 : check.Rtt,
                !check.Ok && node.Alive == true, check.Curtain, check.Tag, check.AllFast);
        }
        private void AutoEvent(string from, string to, string why, string kind = null,
                bool fastAll = false, string reason = null) {
            // The event's endpoint comes from the source node when it is in the pool, else from
            // the target; it is null when neither is found.
            List<AutoNode> pool = AutoPool();
            AutoNode n = pool.FirstOrDefault(delegate(AutoNode x) { return x.Id == from; }) ??
                pool.FirstOrDefault(delegate(AutoNode x) { return x.Id == to; });
            // AutoNow is in milliseconds, so the event time is sent in whole seconds.
            autoTelemetry.Event(AutoNow() / 1000L, from, to, why, n != null ? n.Ep : null,
                autoShadow, autoLegacyCur, kind, fastAll, reason);
        }
        /// <summary>
        /// Returns -1 for a non-success status or any exception, 0 when no bytes arrived, otherwise
        /// Mbit/s rounded to one decimal.
        /// </summary>
        private double AutoDownloadMbps(int port, int maxMs, string url) {
            try {
                // The client timeout is three seconds past the read budget, so the timed loop
                // below normally ends the measurement first.
                using (HttpClient http = CreateProxiedHttpClient(maxMs + 3000, port))
                using (HttpResponseMessage response = http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult()) {
                    if (!response.IsSuccessStatusCode) { return -1.0; }
                    using (Stream stream = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult()) {
                        byte[] buffer = new byte[SpeedProbeBufferBytes];
                        long total = 0;
                        var clock = Stopwatch.StartNew();
                        while (clock.ElapsedMilliseconds < maxMs) {
                            Task<int> read = stream.ReadAsync(buffer, 0, buffer.Length);
                            // Each read may wait only for what is left of the budget, at least 1
                            // ms; a read that misses it ends the loop.
                            if (!read.Wait(Math.Max(1, maxMs - (int)clock.ElapsedMilliseconds))) { break; }
                            if (read.Result <= 0) { break; }
                            total += read.Result;
                        }
                        // Elapsed time is floored at 0.2 s so a tiny, quick transfer cannot
                        // inflate the rate. For example, 5,000,000 bytes in 2.0 s gives 40,000,000
                        // bits / 2 / 1,000,000 = 20.0; 250,000 bytes after 50 ms is divided by 0.2
                        // s and gives 10.0, not 40.0.
                        double seconds = Math.Max(0.2, clock.ElapsedMilliseconds / 1000.0);
                        return total <= 0 ? 0 : Math.Round(total * 8.0 / seconds / 1000000.0, 1);
                    }
                }
            } catch { return -1.0; }
        }
        // One body measurement through the probe proxy. The shared guard serialises all probe
        // users. Backstops: the HTTP timeout and the body-stall clock inside AutoNodeSpeed - a
        // node that stalls mid-body would otherwise block the next cycle.
        private AutoSpeed AutoSpeedThrough(string name, int maxMs) {
            // The probe group has one selection shared by every caller, so the select-then-measure
            // pair must not interleave with another measurement.
            lock (autoSpeedGate) {
                // The inlet exists only when EnsureAutoProbe found the direct listener; without it
                // there is nothing to measure through.
                if (!IsLocalTcpEndpointReachable(AutoProbePort)) { return AutoSpeed.Skip("probe inlet is not listening"); }
                string path = "http://127.0.0.1:" + ControllerPort + "/proxies/" + Uri.EscapeDataString(AutoProbeGroup);
                string payload = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(
                    new Dictionary<string, object> { { "name", name } });
                // Selects the node inside the hidden probe group; traffic on the probe port then
                // leaves through that node.
                if (!SendControllerRequest("PUT", path, payload, 3000)) {
                    return AutoSpeed.Skip("group " + AutoProbeGroup + " refused the node");
                }
                return AutoNodeSpeed(AutoProbePort, maxMs, autoParams);
            }
        }
        private AutoSpeed AutoNodeSpeed(int port, int maxMs, AutoParams p) {
            try {
                // The client timeout covers the read budget plus one stall window plus three
                // seconds. With maxMs 8000 and a 5 s stall window that is 16,000 ms, so the loop's
                // own checks fire before HttpClient's.
                using (HttpClient http = CreateProxiedHttpClient(maxMs + p.SpeedBodyStallS * 1000 + 3000, port))
                using (HttpResponseMessage response = http.GetAsync(p.SpeedUrl, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult()) {
                    // sane is true only when that header is present with at least one non-blank
                    // value.
                    bool sane = response.Headers.TryGetValues("x-sm-p", out var marks)
                        && marks.Any(delegate(string t) { return !string.IsNullOrWhiteSpace(t); });
                    // AutoSpeed.Head judges the status and header first; a non-null verdict ends
                    // the measurement without reading the body.
                    AutoSpeed verdict = AutoSpeed.Head((int)response.StatusCode, sane, p.SpeedFromNode);
                    if (verdict != null) { return verdict; }
                    using (Stream stream = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult()) {
                        byte[] buffer = new byte[SpeedProbeBufferBytes];
                        var meter = new AutoSpeedMeter(p.SpeedMinKbSkip);
                        var clock = Stopwatch.StartNew();
                        int stallMs = p.SpeedBodyStallS * 1000;
                        while (clock.ElapsedMilliseconds < maxMs) {
                            Task<int> read = stream.ReadAsync(buffer, 0, buffer.Length);
                            // Unlike AutoDownloadMbps, a read that waits out the stall window is
                            // reported as a stall, with the byte count so far, rather than ending
                            // the measurement normally.
                            if (!read.Wait(stallMs)) {
                                return new AutoSpeed { Kind = "stall", Why = "body stood " + p.SpeedBodyStallS +
                                    " s after " + meter.Total + " B" };
                            }
                            // End of stream ends the loop early; the rate then covers only what
                            // arrived.
                            if (read.Result <= 0) { break; }
                            meter.Add(clock.ElapsedMilliseconds, read.Result);
                        }
                        // Reached both at end of stream and when the time budget runs out; the
                        // meter supplies the rate from the timed chunks it was given.
                        return new AutoSpeed { Kind = "ok", Mbps = meter.Mbps() };
                    }
                }
            } catch (Exception ex) { return AutoSpeed.Skip(ex.GetBaseException().Message); }
        }
        // Speed for one node under the measurement lock. A stall is not slowness: the node is
        // re-checked, and one that fails there is reported dead rather than slow.
        private double AutoMeasure(AutoNode node, string name, int maxMs, out bool dead) {
            // Returns Mbit/s for a measured node, 0 with dead set for a stalled node that then
            // fails its light check, and -1 when the node should not be judged by speed.
            dead = false;
            AutoSpeed s = AutoSpeedThrough(name, maxMs);
            if (s.Kind == "ok") {
                HostLog("[auto] speed through \"" + name + "\": " + s.Mbps.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " Mbit/s");
                autoTelemetry.Speed(node, s.Mbps);
                return s.Mbps;
            }
            // A stall gets a fresh light check, recorded like any other, to tell a dead node from
            // one that is merely hard to measure.
            if (s.Kind == "stall") {
                HostLog("[auto] speed through \"" + name + "\": " + s.Why + " - not slow, checking p204");
                AutoCheck recheck = AutoCheckNode(node);
                AutoRecord(node, recheck);
                if (!recheck.Ok) { dead = true; return 0; }
                return -1; // alive, unmeasurable — a probe that did not measure is not judged
            }
            // throttled (log at most once per minute)
            long now = AutoNow();
            if (now - autoSpeedSkipLogMs >= 60000) {
                autoSpeedSkipLogMs = now;
                HostLog("[auto] speed through \"" + name + "\" not measured (" + s.Why + ") - the node is not judged by it");
            }
            return -1;
        }
        /// <summary>
        /// Outside auto mode the profile passes through unchanged. Otherwise the DNS policy and the
        /// service probe are applied first, so they run even when the probe group already exists.
        /// </summary>
        private string EnsureAutoProbe(string profile) {
            if (!AutoModeOn()) { return profile; }
            profile = EnsureAutoCheckDns(profile);
            profile = EnsureAutoSvcProbe(profile);
            // The existing group makes the rest idempotent: a profile that already has it is not
            // edited twice.
            if (profile.IndexOf("- name: " + AutoProbeGroup + "\n", StringComparison.Ordinal) >= 0) { return profile; }
            Match head = System.Text.RegularExpressions.Regex.Match(profile, @"(?m)^proxy-groups:[ \t]*\n");
            if (!head.Success) { return profile; }
            // include-all: the probe group sees the same set of nodes as the shown group.
            string block = "- name: " + AutoProbeGroup + "\n  type: select\n  hidden: true\n  include-all: true\n  proxies: []\n";
            int bodyStart = head.Index + head.Length;
            // The next top-level key after the proxy-groups header ends that section; the hidden
            // group is appended there as its last entry, or at the end of the text when no key
            // follows.
            Match next = System.Text.RegularExpressions.Regex.Match(profile.Substring(bodyStart), @"(?m)^[A-Za-z][\w-]*:");
            int insertAt = next.Success ? bodyStart + next.Index : profile.Length;
            // When appending at the very end of a text without a trailing newline, one is added so
            // the block starts on its own line.
            string result = profile.Substring(0, insertAt)
                + (insertAt == profile.Length && !profile.EndsWith("\n") ? "\n" : "")
                + block + profile.Substring(insertAt);
            // Matches the direct listener entry plus its two-space-indented lines; the probe inlet
            // goes right after it. Without that entry no inlet is written, and AutoSpeedThrough
            // later skips because the port is not listening.
            Match inlet = System.Text.RegularExpressions.Regex.Match(result, @"(?m)^- name: lanvilin-direct-" + DirectProxyPort + @"\n(?:  .*\n)*");
            if (inlet.Success) {
                // The probe inlet: a second mixed port from which AutoProbeGroup answers.
                string second = "- name: lanvilin-probe-" + AutoProbePort + "\n" +
                    "  type: mixed\n  port: " + AutoProbePort + "\n  listen: 127.0.0.1\n  proxy: " + AutoProbeGroup + "\n";
                result = result.Substring(0, inlet.Index + inlet.Length) + second
                    + result.Substring(inlet.Index + inlet.Length);
            }
            return result;
        }
        // The open-service probe: exists only when the service list carries the dc service;
        // otherwise the profile is left untouched.
        private string EnsureAutoSvcProbe(string profile) {
            // Nothing is added unless the dc service is listed, and nothing is added twice.
            if (!autoServices.Any(delegate(AutoService s) { return s.Id == "dc"; })
                || profile.IndexOf("- name: " + AutoSvcProbeGroup + "\n", StringComparison.Ordinal) >= 0) {
                return profile;
            }
            Match head = System.Text.RegularExpressions.Regex.Match(profile, @"(?m)^proxy-groups:[ \t]*\n");
            Match inlet = System.Text.RegularExpressions.Regex.Match(profile, @"(?m)^- name: lanvilin-direct-" + DirectProxyPort + @"\n(?:  .*\n)*");
            // Both the groups header and the direct listener entry are required; if either is
            // missing the profile is returned untouched.
            if (!head.Success || !inlet.Success) { return profile; }
            string second = "- name: lanvilin-svc-" + AutoSvcProbePort + "\n" +
                "  type: mixed\n  port: " + AutoSvcProbePort + "\n  listen: 127.0.0.1\n  udp: true\n  proxy: " +
                AutoSvcProbeGroup + "\n";
            // The service inlet is inserted first, with udp enabled; the group block is then
            // placed at the end of the groups section of the new text.
            string result = profile.Substring(0, inlet.Index + inlet.Length) + second
                + profile.Substring(inlet.Index + inlet.Length);
            int bodyStart = head.Index + head.Length;
            Match next = System.Text.RegularExpressions.Regex.Match(result.Substring(bodyStart), @"(?m)^[A-Za-z][\w-]*:");
            int insertAt = next.Success ? bodyStart + next.Index : result.Length;
            string block = "- name: " + AutoSvcProbeGroup + "\n  type: select\n  hidden: true\n  include-all: true\n  proxies: []\n";
            return result.Substring(0, insertAt)
                + (insertAt == result.Length && !result.EndsWith("\n") ? "\n" : "")
                + block + result.Substring(insertAt);
        }
        // The hosts the checks use are resolved through the physical network's DNS instead of
        // the tunnel, when the params ask for it. Runtime copy only.
        private string EnsureAutoCheckDns(string profile) {
            AutoParams p = autoParams;
            // No params, the flag off, or an empty host list all leave the profile as it was.
            if (p == null || !p.NetChecksFromServer) { return profile; }
            List<string> hosts = p.NetCheckHosts();
            if (hosts.Count == 0) { return profile; }
            string result = AppendDirectNameserverPolicy(profile, hosts, PhysicalDnsServers());
            // The log fires only when the helper returned a different string instance from the one
            // it was given.
            if (!ReferenceEquals(result, profile)) {
                HostLog("[auto] checks outside the tunnel resolve through the network's DNS: " + String.Join(", ", hosts.ToArray()));
            }
            return result;
        }
        private static long AutoInputIdleSeconds() {
            try {
                LastInputInfo li = new LastInputInfo();
                // GetLastInputInfo requires cbSize to be set to the structure size before the
                // call.
                li.cbSize = (uint)Marshal.SizeOf(typeof(LastInputInfo));
                if (GetLastInputInfo(ref li)) {
                    // Subtracting as unsigned keeps the elapsed milliseconds right across the tick
                    // counter's wrap; for example, a difference of 125,400 ms gives 125 seconds.
                    return (uint)(Environment.TickCount - (int)li.dwTime) / 1000u;
                }
            } catch { }
            // A failed call or an exception reports zero idle seconds.
            return 0;
        }
        /// <summary>
        /// Any mode other than "server" uses the config pool.
        /// </summary>
        private List<AutoNode> AutoPool() { return autoMode == "server" ? autoServerPool : autoConfigPool; }
        // The working list for the next cycle: keeps only the names mihomo actually serves.
        private List<AutoNode> AutoUsablePool(Dictionary<string, object> proxies) {
            // Config mode rebuilds the pool from the controller's current proxies on every call
            // and keeps it as the new config pool.
            if (autoMode == "config") {
                var pool = AutoSelectorCore.ConfigPool(proxies, autoGroupName);
                // The host part of a name's endpoint becomes the node's entry.
                foreach (AutoNode n in pool) {
                    // The host is everything before the last colon, so "example.org:8443" gives
                    // "example.org"; an endpoint without a colon, or one starting with it, leaves
                    // Entry unchanged.
                    string ep = AutoEndpoint(n.Names[0]);
                    int colon = ep.LastIndexOf(':');
                    if (colon > 0) { n.Entry = ep.Substring(0, colon); }
                }
                autoConfigPool = pool;
                return pool;
            }
            // Server mode works on copies, so the stored pool keeps each node's full name list;
            // nodes with no served names are dropped.
            var usable = new List<AutoNode>();
            foreach (AutoNode n in autoServerPool) {
                List<string> alive = n.Names.Where(delegate(string name) { return proxies.ContainsKey(name); }).ToList();
                if (alive.Count == 0) { continue; }
                AutoNode copy = n.Copy();
                copy.Names = alive;
                usable.Add(copy);
            }
            return usable;
        }
        // The country set AutoFilter applies: the live set while locked, null once the user
        // allowed other countries.
        private ICollection<string> AutoCountryFilter() {
            // The cast gives both branches of the conditional one type.
            return autoAllowOthers ? null : (ICollection<string>)autoCountries;
        }
        // The member names of the node mihomo is on now.
        private List<string> AutoCurrentLeaves() {
            // The current name is added when it is missing from the node's names, for example when
            // the current node is no longer in the pool.
            AutoNode cur = AutoPool().FirstOrDefault(delegate(AutoNode n) { return n.Id == autoCurrentId; });
            var leaves = cur != null ? new List<string>(cur.Names) : new List<string>();
            if (!string.IsNullOrEmpty(autoCurrentName) && !leaves.Contains(autoCurrentName)) { leaves.Add(autoCurrentName); }
            return leaves;
        }
        // True when the user-facing pick exists and is a member of the live group.
        private bool AutoPickTemplate(Dictionary<string, object> proxies) {
            var group = proxies != null && proxies.ContainsKey(autoGroupName) ? proxies[autoGroupName] as Dictionary<string, object> : null;
            var members = group != null && group.ContainsKey("all") ? group["all"] as System.Collections.IEnumerable : null;
            if (members == null || !proxies.ContainsKey(AutoPickGroup)) { return false; }
            // Members arrive as deserialized JSON objects, so each is compared through
            // Convert.ToString.
            return members.Cast<object>().Any(delegate(object m) { return Convert.ToString(m) == AutoPickGroup; });
        }
        // Pin the node behind every group of the path, the deepest first. The path starts at the
        // pick template when it exists, otherwise at the live group.
        private bool AutoPin(string name, Dictionary<string, object> proxies) {
            // Shadow mode reports success without touching the core.
            if (autoShadow) { return true; }
            var group = proxies != null && proxies.ContainsKey(autoGroupName) ? proxies[autoGroupName] as Dictionary<string, object> : null;
            if (group == null) { autoPinWhy = "no group " + autoGroupName; return false; }
            bool templated = AutoPickTemplate(proxies);
            string visible = templated ? AutoPickGroup : autoGroupName;
            var path = AutoPathTo(proxies, visible, name, 0);
            if (path == null) { autoPinWhy = "no path from " + visible; return false; }
            JavaScriptSerializer js = new JavaScriptSerializer();
            lock (mihomoGate) {
                if (!mihomoShouldRun) { autoPinWhy = "core is not running"; return false; }
                // The PUTs go from the deepest group upward. For the path [A, B, leaf], B selects
                // the leaf first and then A selects B, so the outer group only switches once the
                // inner one already points at the target.
                for (int i = path.Count - 2; i >= 0; i--) {
                    int status;
                    bool ok = SendControllerRequest("PUT",
                        "http://127.0.0.1:" + ControllerPort + "/proxies/" + Uri.EscapeDataString(path[i]),
                        js.Serialize(new Dictionary<string, object> { { "name", path[i + 1] } }), 3000, out status);
                    // The first refusal stops the walk and fills autoPinWhy; selections already
                    // PUT are left as they are.
                    if (!ok) {
                        autoPinWhy = "PUT " + path[i] + " -> " + path[i + 1] + ": " +
                            (status > 0 ? "HTTP " + status : "no answer");
                        return false;
                    }
                }
            }
            autoPinned = true;
            autoLastPinMs = AutoNow();
            // After a switch the group is re-tested so its stored delays describe the new node.
            if (templated) { AutoRetestAuto(proxies); }
            return true;
        }
        private void AutoRetestAuto(Dictionary<string, object> proxies) {
            // The live group's own testUrl is used when it has one; otherwise a fixed fallback
            // test address is used, with a 5 s probe inside an 8 s read.
            var group = proxies != null && proxies.ContainsKey(autoGroupName) ? proxies[autoGroupName] as Dictionary<string, object> : null;
            string testUrl = group != null && group.ContainsKey("testUrl") ? Convert.ToString(group["testUrl"]) : "";
            if (string.IsNullOrEmpty(testUrl)) { testUrl = "https://www.gstatic.com/generate_204"; }
            ReadControllerJson("http://127.0.0.1:" + ControllerPort + "/group/" +
                Uri.EscapeDataString(autoGroupName) + "/delay?url=" + Uri.EscapeDataString(testUrl) +
                "&expected=204&timeout=5000", 8000);
            lock (autoGate) { autoFbOn = false; }
        }
        // The path from a group to a target member through inner groups, at most four levels
        // deep; members whose name mentions UDP are not descended into.
        private static List<string> AutoPathTo(Dictionary<string, object> proxies, string group, string target, int depth) {
            // Depths 0 to 3 are allowed, so a path holds at most four groups; the cap also ends
            // any loops between groups.
            if (depth > 3) { return null; }
            var g = proxies.ContainsKey(group) ? proxies[group] as Dictionary<string, object> : null;
            var members = g != null && g.ContainsKey("all") ? g["all"] as System.Collections.IEnumerable : null;
            if (members == null) { return null; }
            var names = new List<string>();
            foreach (object m in members) { names.Add(Convert.ToString(m)); }
            // A direct member wins before any inner group is searched.
            if (names.Contains(target)) { return new List<string> { group, target }; }
            foreach (string n in names) {
                if (n.IndexOf("UDP", StringComparison.OrdinalIgnoreCase) >= 0) { continue; }
                // A member that is not a group with an "all" list yields null and the search moves
                // to the next member; the first path found is returned.
                var tail = AutoPathTo(proxies, n, target, depth + 1);
                if (tail != null) { tail.Insert(0, group); return tail; }
            }
            return null;
        }
        private string AutoText(string key, string fallback) {
            string v;
            // A missing or blank text falls back.
            return autoTexts.TryGetValue(key, out v) && !String.IsNullOrWhiteSpace(v) ? v : fallback;
        }
        // Pin a node and remember it. Every real server change is reported, and the listed
        // reasons go into the history.
        private bool AutoSwitch(AutoNode node, string why, bool emergency, Dictionary<string, object> proxies, string name = null, string reason = null) {
            if (String.IsNullOrEmpty(name)) { name = node.Names[0]; }
            string fromId = autoCurrentId, fromName = autoCurrentName;
            // Only the same node under the same name is a no-op. A different name of the current
            // node still gets pinned, but raises no event because the ids match.
            if (fromId == node.Id && fromName == name) { return true; }
            long now = AutoNow();
            // With no current node yet, this is the first pin; the breaker is neither tripped nor
            // consulted for it.
            bool first = String.IsNullOrEmpty(fromId);
            // The runaway safeguard: too many switches in an hour trip the breaker; while it holds,
            // only the user's own pick or an emergency move to a bridge goes through.
            if (!autoShadow && !first && autoCircuit.TripOnSwitch(now, autoParams)) {
                AutoCircuitTripped("more than " + autoParams.CircuitMaxSwitchesH + " switches in an hour");
            }
            if (!autoShadow && !first && autoCircuit.Held(now) && why != "user_bad" && !(emergency && node.Tier == "bridge")) {
                AutoSwitchFail(fromId, node, why, "circuit");
                HostLog("[auto] circuit held: would switch \"" + fromName + "\" -> \"" + name + "\" (" + why + ")");
                return false;
            }
            if (!autoShadow && !AutoPin(name, proxies)) { // no path / core stopped / PUT refused
                AutoSwitchFail(fromId, node, why, "pin");
                HostLog("[auto] pin \"" + name + "\" refused: " + autoPinWhy);
                return false;
            }
            AutoNode from = AutoPool().FirstOrDefault(delegate(AutoNode x) { return x.Id == fromId; });
            // A first pin at start or after a network change gets no event and no history.
            bool cold = first && (why == "start" || why == "network_change"); // nothing measured yet — not a switch
            if (!cold && fromId != node.Id) {
                AutoEvent(fromId, node.Id, why, null, false, reason);
                // History is kept only for the listed reasons and shows country names when known,
                // else node names.
                if (AutoHistoryWhys.Contains(why)) {
                    lock (autoGate) { AutoStore().AddHistory(new AutoHistoryItem {
                        T = now, From = from != null ? (from.CountryName.Length > 0 ? from.CountryName : fromName) : fromName,
                        FromCountry = from != null ? from.Country : "", To = node.CountryName.Length > 0 ? node.CountryName : name,
                        ToCountry = node.Country, Why = why, Shadow = autoShadow }); }
                }
            }
            // Shadow returns before the current-node fields change, so later decisions still
            // compare against the real current node.
            if (autoShadow) { HostLog("[auto] shadow: would switch \"" + fromName + "\" -> \"" + name + "\" (" + why + ")"); return true; }
            if (!first) { autoCircuit.Switched(now); }
            // The current id, name, switch time and meter reset change together under autoGate so
            // readers never see a half-updated switch.
            lock (autoGate) { autoCurrentId = node.Id; autoCurrentName = name; autoLastSwitchMs = now; autoMeter.Reset(AutoNow()); }
            HostLog("[auto] switched \"" + fromName + "\" -> \"" + name + "\" (" + why + (emergency ? "" : ", soft") + ")");
            AutoPostState();
            // On an emergency, connections still running through the old node are closed so they
            // reconnect through the new one.
            if (emergency && !String.IsNullOrEmpty(fromName) && fromName != name) {
                var ids = ConnectionIdsThrough(fromName);
                if (ids.Count > 0) { CloseConnectionIds(ids); }
            }
            // Only emergencies the user feels get a notice: blocked_here reroutes the site in use,
            // hard_fail loses whatever is in flight.
            if (emergency && (why == "hard_fail" || why == "blocked_here")) { AutoNotify(fromName, name, why); }
            return true;
        }
        private void AutoSwitchFail(string fromId, AutoNode to, string why, string reason) {
            // Telemetry takes the source node's endpoint when the source is in the pool, otherwise
            // the target's.
            AutoNode from = AutoPool().FirstOrDefault(delegate(AutoNode x) { return x.Id == fromId; });
            autoTelemetry.SwitchFail(AutoNow() / 1000L, fromId, to.Id, reason, why,
                from != null ? from.Ep : to.Ep);
        }
        private void AutoNotify(string fromName, string toName, string why) {
            DateTime now = DateTime.UtcNow;
            // AppNotices decides the rate limit from the time of the last switch notice.
            if (!AppNotices.ServerSwitchAllowed(lastServerSwitchNoticeUtc, now)) { return; }
            lastServerSwitchNoticeUtc = now;
            string title, body;
            AppNotices.ServerSwitchText(fromName, toName, out title, out body);
            // A configured "r_" text wins over the built-in default. A non-empty reason replaces
            // the body, with its first letter upper-cased under Russian culture rules.
            string reason = AutoText("r_" + why, AutoReasonDefaults.ContainsKey(why) ? AutoReasonDefaults[why] : "");
            if (reason.Length > 0) { body = char.ToUpper(reason[0], System.Globalization.CultureInfo.GetCultureInfo("ru-RU")) + reason.Substring(1); }
            // The inner catch covers failures while the notice is shown on the UI thread; the
            // outer catch covers a failure to dispatch it there.
            try { RunOnUi(delegate {
                try {
                    ShowNotification(new Dictionary<string, object> { { "title", title }, { "message", body }, { "tag", "server_switch" } });
                } catch (Exception ex) {
                    HostLog("[auto] notice failed: " + ex.Message);
                }
            }); } catch (Exception ex) { HostLog("[auto] notice failed: " + ex.Message); }
        }
        private void AutoCircuitTripped(string reason) {
            HostLog("[auto] circuit breaker: " + reason + " - for " + autoParams.CircuitHoldMin +
                " min only emergency moves to bridges");
            // The breaker event carries no target node and the reason "circuit".
            AutoEvent(autoCurrentId, null, "circuit");
        }
    }
}
