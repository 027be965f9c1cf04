using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using System.Text;
using System.Web.Script.Serialization;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Globalization;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace BraroLin
{
    internal sealed partial class LanvilinForm : Form
    {
        // ===== Smart auto-select: act-first controller =====

        // Runs on every /configs event from the core. Without a running core the mode log is flushed; otherwise
        // the profile gate is taken once the profile is ready or the primary group already points at the auto group.
        private void AutoProfileOnConfigure()
        {
            // The controller is read only while the core should run and is not mid-start; a null
            // snapshot means no usable core, so the pending mode log is flushed and nothing else
            // happens.
            Dictionary<string, object> snapshot = mihomoShouldRun && !coreStartInProgress ? ReadControllerProxies() : null;
            if (snapshot == null) { AutoFlushModeLog(); return; }
            if (string.IsNullOrEmpty(autoGroupName)) return;
            // An anonymous-mode server overrides auto-selection, so the profile gate is not taken
            // while one is set.
            if (!string.IsNullOrEmpty(anonModeServer)) return;
            if (AutoProfileReady(snapshot) || AutoPrimarySelected(snapshot) == autoGroupName)
                AutoProfileGate(snapshot);
        }

        private string AutoPrimarySelected(Dictionary<string, object> proxies)
        {
            string primary = watchdogPrimaryGroup;
            // An empty string means "unknown" and never equals a non-empty auto group name, so a
            // missing primary group or a group without "now" cannot trigger the gate.
            if (string.IsNullOrEmpty(primary) || !proxies.ContainsKey(primary)) return "";
            Dictionary<string, object> group = proxies[primary] as Dictionary<string, object>;
            if (group == null || !group.ContainsKey("now")) return "";
            return Convert.ToString(group["now"]);
        }

        private static bool SameSet(HashSet<string> a, HashSet<string> b)
        {
            // Two nulls count as equal; one null against a set, even an empty one, counts as
            // different.
            if (a == null || b == null) return a == null && b == null;
            return a.SetEquals(b);
        }

        private static string Get(Dictionary<string, object> o, string key)
        {
            object v;
            // A missing key, a null map and a null value all read as an empty string, so callers
            // compare against "" instead of checking for null.
            if (o == null || !o.TryGetValue(key, out v) || v == null) return "";
            return Convert.ToString(v);
        }

        // Assemble state under the selector's gate so the HTTP side never sees a half-written state.
        private object AutoStateSnapshot()
        {
            AutoMemoryStore store = AutoStore();
            List<object> history = new List<object>();
            bool gateTaken = false;
            try
            {
                // The gate is entered with the ref flag so the finally block releases it only when
                // it was actually taken, even if Enter throws.
                Monitor.Enter(autoGate, ref gateTaken);
                foreach (AutoHistoryItem item in store.History)
                    history.Add(new Dictionary<string, object> { { "t", item.T }, { "from", item.From }, { "fromCountry", item.FromCountry }, { "to", item.To }, { "toCountry", item.ToCountry }, { "why", item.Why }, { "shadow", item.Shadow } });
                List<AutoNode> pool = AutoPool();
                AutoNode cur = pool.FirstOrDefault(n => n.Id == autoCurrentId);
                List<object> countries = new List<object>();
                // Countries are collected in pool order with duplicates dropped; only two-letter
                // codes are listed, and a node without a country name falls back to showing its
                // code.
                foreach (AutoNode node in AutoPool())
                    if (node.Country.Length == 2 && !countries.Cast<Dictionary<string, object>>().Any(c => (string)c["code"] == node.Country))
                        countries.Add(new Dictionary<string, object> { { "code", node.Country }, { "name", node.CountryName.Length > 0 ? node.CountryName : node.Country } });
                return new Dictionary<string, object>
                {
                    { "countries", countries }, { "mode", autoMode }, { "shadow", autoShadow }, { "active", AutoEngineOn() }, { "current", autoCurrentId }, { "currentName", autoCurrentName },
                    { "currentCountry", cur != null ? cur.Country : "" }, { "lastSwitchMs", autoLastSwitchMs }, { "whitelist", autoWhitelist }, { "countryFallback", autoCountryFallback ? autoFallbackCountry : null }, { "countryDown", autoCountryDown }, { "countrySwitching", autoCountrySwitching }, { "allowOthers", autoAllowOthers },
                    { "history", history }, { "idle", autoIdleNow }, { "netChangeMs", autoNetChangeMs }, { "circuit", autoCircuit.Held(AutoNow()) }, { "needsProfile", autoNeedsProfile },
                };
            }
            finally { if (gateTaken) Monitor.Exit(autoGate); }
        }

        // Everything '/auto/debug' returns as one document: the same state the tab renders, plus the raw material a report needs.
        private string AutoDiagJson()
        {
            // The serializer's default length limit would throw on a large memory or history, so
            // it is lifted to the maximum.
            JavaScriptSerializer js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            AutoNetMemory net;
            bool taken = false;
            // Only the memory lookup is done under the gate; AutoStateSnapshot takes the gate
            // itself, so it is called after the gate is released here.
            try { Monitor.Enter(autoGate, ref taken); AutoStore().Networks.TryGetValue(AutoNetworkKey(), out net); }
            finally { if (taken) Monitor.Exit(autoGate); }
            return js.Serialize(new Dictionary<string, object>
            {
                { "state", AutoStateSnapshot() }, { "network", AutoNetworkKey() }, { "memory", net },
                { "checks", autoChecks }, { "lastBadPress", autoLastBadPress }, { "circuitUntil", autoCircuit.HoldUntilMs },
                { "pinned", autoPinned }, { "confirmNext", autoGap.NextMs }, { "controlDead", autoControlDead },
            });
        }

        private void AutoPostState()
        {
            // A failed state event is logged and dropped so a reporting error never breaks the
            // caller.
            try { PostProbeEvent("auto_state", AutoStateSnapshot()); } catch (Exception ex) { HostLog("[auto] state event skipped: " + ex.Message); }
        }

        // Deltas for the telemetry beat.
        private object AutoTakeTelemetry()
        {
            return autoTelemetry.Take(AutoCurNow(), autoWhitelist, AutoSvcCur());
        }

        // The current node and, where we have it, which endpoint serves it - only while it received traffic in the last minute.
        private object AutoCurNow()
        {
            bool taken = false;
            try
            {
                Monitor.Enter(autoGate, ref taken);
                AutoNode node = AutoPool().FirstOrDefault(n => n.Id == autoCurrentId);
                // A node that received nothing in the last 60000 ms reports as null, so telemetry
                // does not credit an idle connection to it.
                if (node == null || !autoMeter.ReceivedAfter(AutoCurrentLeaves(), AutoNow() - 60000)) return null;
                // Without a known endpoint only the node id is returned; otherwise a map with node
                // and endpoint.
                if (string.IsNullOrEmpty(node.Ep)) return node.Id;
                return new Dictionary<string, object> { { "node", node.Id }, { "ep", node.Ep } };
            }
            finally { if (taken) Monitor.Exit(autoGate); }
        }

        private object AutoAllowOtherCountries()
        {
            bool taken = false;
            // Allowing other countries also clears the country-down flag and marks preferences as
            // changed so the selector picks this up on its next decision.
            try { Monitor.Enter(autoGate, ref taken); autoAllowOthers = true; autoCountryDown = false; autoPrefsChanged = true; }
            finally { if (taken) Monitor.Exit(autoGate); }
            return AutoStateSnapshot();
        }

        /// Starts the decision timer on first use, never before: AutoTick runs once a second after a 3 s delay.
        private void EnsureAutoTimer()
        {
            if (autoTimer != null) { return; }
            // The first tick comes 3000 ms after creation and then every 1000 ms.
            System.Threading.Timer created = new System.Threading.Timer(delegate { AutoTick(); }, null, 3000, 1000);
            // Two clients can ask for the timer at once; the loser disposes its duplicate so no second cadence is left running.
            if (Interlocked.CompareExchange(ref autoTimer, created, null) != null) { created.Dispose(); }
        }

        private void AutoOnCoreStarted()
        {
            bool taken = false;
            try
            {
                Monitor.Enter(autoGate, ref taken);
                autoNeedStart = true;
                autoNeedsProfile = false;
                autoStartWhy = "start";
                // The current node is cleared so the first tick after a start treats no node as
                // already chosen.
                autoCurrentId = autoCurrentName = "";
                autoChecks.Clear();
                // Meter, gap, cut and flaky trackers restart from now so nothing measured by the
                // previous core run counts toward this one.
                autoMeter.Reset(AutoNow());
                autoGap.Reset();
                autoCut.Reset();
                autoFlaky.Reset();
                autoFbOn = false; autoLastPauseRetestMs = 0;                // clean start: no pause
                autoSignal = null; autoTrigger = ""; autoEndpointsAtMs = 0;
                autoLastSwitchMs = autoLastFullMs = 0;
                autoPinned = false; autoLastPinMs = 0;                      // a clean start judges every pin afresh
                autoConnectMs = AutoNow(); autoConnectRetryAtMs = 0; autoConnectRetries = 0;   // primary connect watchdog arms anew
            }
            finally { if (taken) Monitor.Exit(autoGate); }
        }

        private void AutoOnCoreStopped()
        {
            bool taken = false;
            try
            {
                Monitor.Enter(autoGate, ref taken);
                // The layer-2 answer dies with the tunnel it was about - the next start re-asks the selector.
                autoAllowOthers = false;
                autoCountryDown = false;
                autoCountryFallback = false;
                autoWhitelist = false;
                autoWasActive = false;
                autoLogRun = false;
            }
            finally { if (taken) Monitor.Exit(autoGate); }
            // Memory is saved outside the gate so file I/O never holds up the tick or the HTTP
            // side.
            if (autoMemory != null) autoMemory.Save(AutoMemoryPath());
        }

        // The network came back after a drop or a sleep: re-check the current node and forget measurements from the old network.
        private void AutoOnNetworkChanged(bool resume)
        {
            // With auto mode off, a network change leaves all auto state untouched.
            if (!AutoModeOn()) return;
            long now;
            bool taken = false;
            try
            {
                Monitor.Enter(autoGate, ref taken);
                now = AutoNow();
                autoNetKeyAtMs = 0;                   // the old network is gone - recompute the key now
                autoNetChangeMs = now;
                autoNeedStart = true;                       // restart: re-check the current node
                // A resume is reported as an ordinary start; only a real network change is tagged
                // "network_change".
                autoStartWhy = resume ? "start" : "network_change";
                autoMeter.Reset(now);                       // a measurement begun on the old network is no evidence about the new one
                autoGap.Reset();
                autoCut.Reset();
                autoFlaky.Reset();
                autoFbOn = false;
                autoSignal = null;
                autoConnectMs = now; autoConnectRetryAtMs = 0; autoConnectRetries = 0;   // the connect watchdog judges the new network too
                if (resume) autoResumeMs = now;
            }
            finally { if (taken) Monitor.Exit(autoGate); }
        }

        // True when a sleep or resume overlaps a measurement that began at startMs.
        private bool AutoSleepSpoiled(long startMs)
        {
            if (startMs <= 0) return false;
            // A measurement that began before resume + 10000 ms is spoiled, e.g. with a resume at
            // 50000 any start before 60000 is rejected.
            if (autoResumeMs > 0 && startMs < autoResumeMs + 10000) return true;     // began inside the warmup window after a resume
            if (powerSuspendedAt != DateTime.MinValue)
            {
                // The suspend time is turned into Unix epoch milliseconds to compare with startMs;
                // if the suspend came at or after the start, the measurement spans a sleep.
                long suspended = (long)(powerSuspendedAt - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
                return suspended >= startMs;
            }
            return false;
        }

        // The real uplink, not the VPN adapter.
        private static bool AutoPhysicalInterface(out int ifIndex, out IPAddress local, out IPAddress gateway)
        {
            PhysicalPick pick = PickPhysicalIpv4();
            ifIndex = pick != null ? pick.IfIndex : -1;
            local = pick != null ? pick.Local : null;
            gateway = pick != null ? pick.Gateway : null;
            return pick != null;
        }

        // The local UTC offset in whole minutes, 0 when it cannot be read.
        private static int AutoTzMinutes()
        {
            try { return (int)Math.Round(TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow).TotalMinutes); }
            catch { return 0; }
        }

        private string AutoNetworkKey()
        {
            long now = AutoNow();
            // The key is reused for 30000 ms; callers force a recompute by zeroing autoNetKeyAtMs.
            if (!string.IsNullOrEmpty(autoNetKey) && now - autoNetKeyAtMs < 30000) return autoNetKey;
            string raw = "none";
            int ifIndex; IPAddress local, gateway;
            if (AutoPhysicalInterface(out ifIndex, out local, out gateway))
            {
                // The gateway IP alone is shared by many networks; the gateway's link-layer address is preferred when it can be resolved.
                raw = "gw:" + gateway;
                try
                {
                    byte[] mac = new byte[6]; uint len = 6;
                    // The address bytes are read in network order as a little-endian uint, which
                    // is the layout the ARP call takes; only a full 6-byte answer replaces the
                    // gateway-IP form.
                    if (SendARP(BitConverter.ToUInt32(gateway.GetAddressBytes(), 0), 0, mac, ref len) == 0 && len == 6)
                        raw = "mac:" + BitConverter.ToString(mac);
                }
                catch { }
            }
            // The UTC offset is mixed in so two networks behind the same gateway address in
            // different time zones get different keys.
            raw += "|tz:" + AutoTzMinutes().ToString(CultureInfo.InvariantCulture);
            string key;
            using (SHA256 sha = SHA256.Create())
                key = "pc" + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("lanvilin-net:" + raw)), 0, 8).Replace("-", "").ToLowerInvariant();
            autoNetKey = key; autoNetKeyAtMs = now;
            return key;
        }

        // One probed address through one named node. A passing delay answer is cross-checked against the node's
        // own alive flag and, when head checks are on, against a real HEAD request through the probe inlet.
        private AutoProbe AutoDelayThrough(string name, string url, int timeoutMs) { return AutoDelayUntil(name, url, timeoutMs, 0); }

        private AutoProbe AutoDelayUntil(string name, string url, int timeoutMs, long deadlineMs)
        {
            string path = "http://127.0.0.1:" + ControllerPort + "/proxies/" + Uri.EscapeDataString(name);
            int status;
            Stopwatch call = Stopwatch.StartNew();
            // The HTTP wait is the probe timeout plus a margin so the controller can answer with
            // its own timeout before the client gives up.
            string answer = ReadControllerWithStatus(path + "/delay?url=" + Uri.EscapeDataString(url) + "&expected=204&timeout=" + timeoutMs, timeoutMs + 1000, out status);
            int round = (int)call.ElapsedMilliseconds;
            int rtt = DelayOf(answer, status);
            if (rtt <= 0)
            {
                // A 503 is judged by a HEAD through the node; anything else is a dead node.
                if (status != 503) return AutoProbe.Failed(false, 0);
                return AutoHeadCheck(name, url, AutoHeadBudgetMs(name), round, deadlineMs) ?? AutoProbe.Failed(false, 0);
            }
            bool? coreAlive = AutoAliveFor(name, url);
            // A positive delay is still rejected when the core flags the url as not alive for this
            // node; the rtt is kept in the failed result.
            if (coreAlive == false) return AutoProbe.Failed(true, rtt);
            if (!autoParams.HeadCheck) return AutoProbe.Pass(rtt, "");
            // A HEAD check that could not be made leaves the delay answer's pass standing.
            return AutoHeadCheck(name, url, AutoHeadBudgetMs(name), rtt, deadlineMs) ?? AutoProbe.Pass(rtt, "");
        }

        /// The head budget for a probe: far countries get their own timeout.
        private int AutoHeadBudgetMs(string name)
        {
            AutoNode node = AutoPool().FirstOrDefault(n => n.Names.Contains(name));
            if (node != null && autoParams.ProbeFarCountries.Contains(node.Country)) return autoParams.ProbeTimeoutFarMs;
            return autoParams.ProbeTimeoutMs;
        }

        // The delay of the answer, or 0 when the call failed or carried no delay.
        private static int DelayOf(string answer, int status)
        {
            // Only status 200 counts; any other status or an empty body means no
            // delay.
            if (status != 200 || string.IsNullOrEmpty(answer)) return 0;
            try
            {
                Dictionary<string, object> got = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(answer);
                // Negative delays are clamped to 0, which callers read as failure.
                return got != null && got.ContainsKey("delay") ? Math.Max(0, Convert.ToInt32(got["delay"])) : 0;
            }
            catch { return 0; }
        }

        /// Sends a real HEAD through the pinned node over the probe inlet and judges the answer.
        /// Returns null when the check could not be made, and the caller falls back to its own verdict.
        private AutoProbe AutoHeadCheck(string name, string url, int timeoutMs, int rtt, long deadlineMs)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || (uri.Scheme != "http" && uri.Scheme != "https")) return null; // unfamiliar scheme
            // With a deadline, waiting for the probe inlet takes at most three timeouts and leaves
            // 1000 ms before the deadline, never going below 0; without one it is three timeouts.
            int budget = deadlineMs > 0
                ? Math.Min(timeoutMs * 3, Math.Max(0, (int)(deadlineMs - AutoNow()) - 1000))
                : timeoutMs * 3;
            // One HEAD check at a time can use the shared probe inlet; a busy inlet skips the
            // check instead of queueing past the budget.
            if (!Monitor.TryEnter(autoSpeedGate, budget)) { AutoHeadSkipped("probe inlet is busy"); return null; }
            try
            {
                // At least 500 ms is left for reads even when the deadline has nearly passed.
                int remaining = deadlineMs > 0 ? Math.Max(500, (int)(deadlineMs - AutoNow())) : timeoutMs * 3;
                int guardWait = Math.Min(timeoutMs, remaining);
                if (!IsLocalTcpEndpointReachable(AutoProbePort)) { AutoHeadSkipped("probe inlet " + AutoProbePort + " is not listening"); return null; }
                string selectorPath = "http://127.0.0.1:" + ControllerPort + "/proxies/" + Uri.EscapeDataString(AutoProbeGroup);
                // The probe group is pointed at this node first; otherwise the HEAD would leave
                // through whatever node it last held.
                if (!SendControllerRequest("PUT", selectorPath, new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "name", name } }), 3000)) { AutoHeadSkipped("group __probe refused " + name); return null; }
                Stopwatch head = Stopwatch.StartNew();
                bool gotHead = false; int gotStatus = 0; int gotBytes = 0; string gotSeen = "";
                using (TcpClient connection = new TcpClient())
                {
                    try
                    {
                        connection.NoDelay = true;
                        if (!connection.ConnectAsync(IPAddress.Loopback, AutoProbePort).Wait(Math.Min(timeoutMs, 2000))) return AutoProbe.Failed(false, 0);
                        NetworkStream stream = connection.GetStream();
                        stream.ReadTimeout = guardWait; stream.WriteTimeout = timeoutMs;
                        string target = uri.Host + ":" + uri.Port.ToString(CultureInfo.InvariantCulture);
                        byte[] leave = Encoding.ASCII.GetBytes("CONNECT " + target + " HTTP/1.1\r\nHost: " + target + "\r\n\r\n");
                        stream.Write(leave, 0, leave.Length);
                        bool connectHead; int connectStatus, connectBytes; string connectSeen;
                        AutoHead.Read(stream, out connectHead, out connectStatus, out connectBytes, out connectSeen, guardWait);
                        // The tunnel must be opened with the success status before anything is
                        // sent through it.
                        if (!connectHead || connectStatus != 200) return AutoProbe.Failed(false, 0);
                        Stream channel = stream;
                        if (uri.Scheme == "https")
                        {
                            SslStream tls = new SslStream(stream, false);
                            // Certificate revocation is not checked and only TLS 1.2 is offered; a
                            // handshake not done within the timeout fails the node.
                            if (!tls.AuthenticateAsClientAsync(uri.Host, null, SslProtocols.Tls12, false).Wait(timeoutMs)) return AutoProbe.Failed(false, 0);
                            channel = tls;
                        }
                        channel.ReadTimeout = guardWait;
                        byte[] request = Encoding.ASCII.GetBytes("HEAD " + uri.PathAndQuery + " HTTP/1.1\r\nHost: " + uri.Host + (uri.IsDefaultPort ? "" : ":" + uri.Port.ToString(CultureInfo.InvariantCulture)) + "\r\nUser-Agent: ZenneMex\r\nAccept: */*\r\nConnection: close\r\n\r\n");
                        channel.Write(request, 0, request.Length);
                        AutoHead.Read(channel, out gotHead, out gotStatus, out gotBytes, out gotSeen, Math.Min(timeoutMs * 3, remaining));
                    }
                    catch (AggregateException) { return AutoProbe.Failed(false, 0); }
                    catch (IOException) { }         // connection closed before a full head
                    catch (SocketException) { }
                    catch (ObjectDisposedException) { }
                }
                // rtt is raised to at least 1 so the outcome always has a positive delay to
                // report.
                AutoProbe verdict = AutoHead.Outcome(gotHead, gotStatus, gotBytes, gotSeen, Math.Max(rtt, 1), autoParams.ProbeMinBytes);
                if (!verdict.Ok) HostLog("[auto] probe headers via \"" + name + "\" " + uri.Host + ": " + (gotHead ? "HTTP " + gotStatus + ", " + gotBytes + " B" : "cut after " + gotBytes + " B") + " in " + head.ElapsedMilliseconds + " ms" + (gotSeen.Length > 0 ? ", x-sm-p " + gotSeen : ""));
                return verdict;
            }
            finally { Monitor.Exit(autoSpeedGate); }
        }

        /// At most one line every ten minutes with the reason the head check was skipped.
        private void AutoHeadSkipped(string why)
        {
            long now = AutoNow();
            // At most one skip line per 600000 ms, i.e. ten minutes.
            if (now - autoHeadSkipLogMs < 600000) return;
            autoHeadSkipLogMs = now;
            HostLog("[auto] probe header size not checked (" + why + ") - a 204 from the core still passes, a 503 counts as no answer");
        }

        /// One delay question asked outside the tunnel through the core's DIRECT policy.
        /// With an expected status, a pass is discarded when the core itself marks the url as not alive.
        private int AutoDirectDelay(string url, int timeoutMs, string expected)
        {
            int status;
            string answer = ReadControllerWithStatus("http://127.0.0.1:" + ControllerPort + "/proxies/DIRECT/delay?url=" + Uri.EscapeDataString(url)
                + (string.IsNullOrEmpty(expected) ? "" : "&expected=" + expected) + "&timeout=" + timeoutMs, timeoutMs + 1000, out status);
            int rtt = DelayOf(answer, status);
            // A pass is dropped only when the core explicitly says not alive; an unknown flag
            // keeps it.
            if (rtt > 0 && !string.IsNullOrEmpty(expected) && AutoAliveFor("DIRECT", url) == false) return 0;
            return rtt;
        }

        /// The core's own alive flag for the url through the named proxy, or null when unknown.
        private static bool? AutoAliveFor(string name, string url)
        {
            string answer = ReadControllerJson("http://127.0.0.1:" + ControllerPort + "/proxies/" + Uri.EscapeDataString(name), 1000);
            if (string.IsNullOrEmpty(answer)) return null;
            try
            {
                Dictionary<string, object> got = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(answer);
                object extra, probe, alive;
                // Each level is type-checked so an unexpected controller shape returns null
                // instead of throwing.
                if (got != null && got.TryGetValue("extra", out extra) && extra is Dictionary<string, object>
                    && ((Dictionary<string, object>)extra).TryGetValue(url, out probe) && probe is Dictionary<string, object>
                    && ((Dictionary<string, object>)probe).TryGetValue("alive", out alive) && alive is bool) return (bool)alive;
            }
            catch { }
            return null;
        }

        /// The control url through DIRECT, asked twice before it is declared dead.
        private bool AutoControlCheck()
        {
            // The second ask runs only when the first failed, so a healthy control url costs one
            // call.
            bool ok = AutoDirectDelay(autoParams.ControlUrl, 3000, AutoAnyOk) > 0
                || AutoDirectDelay(autoParams.ControlUrl, 3000, AutoAnyOk) > 0;
            autoControlDead = !ok;
            return ok;
        }

        /// What the network outside the tunnel allows: the control url and the whitelist lanes are asked through DIRECT,
        /// up to two rounds, and the rule turns the answers into "node", "wl" or "none".
        private string AutoNetVerdict()
        {
            List<string> wanted = new List<string> { autoParams.ControlUrl };
            foreach (string url in autoParams.WlAllowed.Concat(autoParams.WlOpen))
                if (!wanted.Contains(url)) wanted.Add(url);
            HashSet<string> passed = new HashSet<string>(StringComparer.Ordinal);
            Func<string, bool> been = (u) => passed.Contains(u);
            string verdict = "node";
            bool control = false, anyObf = false, anyOpen = false;
            for (int tries = 0; tries < 2; tries++)
            {
                // Every unchecked url is asked at once, so a slow service does not hold up the others.
                Dictionary<string, Task<bool>> asked = wanted.Where(u => !passed.Contains(u)).ToList().ToDictionary(u => u, u => Task.Factory.StartNew(() => AutoDirectDelay(u, 3000, AutoAnyOk) > 0, TaskCreationOptions.LongRunning));
                // After 6000 ms, unfinished asks are left running and count as failed this round.
                Task.WaitAll(asked.Values.Cast<Task>().ToArray(), 6000);
                foreach (KeyValuePair<string, Task<bool>> done in asked)
                    if (done.Value.IsCompleted && done.Value.Result) passed.Add(done.Key);
                control = been(autoParams.ControlUrl);
                anyObf = autoParams.WlAllowed.Any(been);
                anyOpen = autoParams.WlOpen.Any(been);
                verdict = AutoNetRule.Verdict(control, anyObf, anyOpen);
                // A "node" verdict ends at once; "wl" or "none" gets one more round that asks only
                // the urls that have not passed.
                if (verdict == "node") break;
            }
            // Only a "none" verdict marks the control url dead; "wl" clears that flag.
            autoControlDead = verdict == "none";
            if (verdict != "node") HostLog("[auto] checks outside the tunnel: control " + (control ? "ok" : "dead") + ", allowed " + (anyObf ? "ok" : "dead") + ", open " + (anyOpen ? "ok" : "dead") + " -> " + (verdict == "wl" ? "whitelist" : "no internet"));
            return verdict;
        }

        // Proxy endpoints by name, read from the active profile and cached for two minutes.
        // Never fatal: a missing or unreadable profile yields an empty map.
        private Dictionary<string, string> AutoEndpointsNow()
        {
            long now = AutoNow();
            // An empty map is never served from cache, so a missing profile is reread on every
            // call.
            if (now - autoEndpointsAtMs < 120000 && autoEndpoints.Count > 0) return autoEndpoints;
            try
            {
                string activePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZenneMex", "profiles", "active.yaml");
                autoEndpoints = AutoSelectorCore.ProxyEndpoints(File.Exists(activePath) ? File.ReadAllText(activePath, Encoding.UTF8) : "");
            }
            catch { autoEndpoints = new Dictionary<string, string>(StringComparer.Ordinal); }
            autoEndpointsAtMs = now;
            return autoEndpoints;
        }

        private string AutoEndpoint(string name)
        {
            string ep;
            return AutoEndpointsNow().TryGetValue(name, out ep) ? ep : "";
        }

        // Checks up to two names of a node in parallel against one shared deadline.
        private AutoCheck AutoCheckNode(AutoNode node)
        {
            List<string> urls = autoParams.ProbeUrls;
            int threshold = autoParams.ProbeFarCountries.Contains(node.Country) ? autoParams.ProbeTimeoutFarMs : autoParams.ProbeTimeoutMs;
            // The shared budget is twice the threshold but never under 10000 ms, e.g. a 3000 ms
            // threshold gives 10000 and 8000 gives 16000.
            int budget = Math.Max(threshold * 2, 10000);
            long startMs = AutoNow();
            long deadline = startMs + budget;
            // Only the first two names are probed, each on its own long-running task so the waits
            // run in parallel.
            string[] checkedNames = node.Names.Take(2).ToArray();
            AutoProbe[] results = new AutoProbe[checkedNames.Length];
            Task[] probes = new Task[checkedNames.Length];
            for (int slot = 0; slot < checkedNames.Length; slot++)
            {
                // The slot and name are copied into locals so each delegate keeps its own values
                // and not the final loop value.
                int pin = slot; string name = checkedNames[slot];
                probes[slot] = Task.Factory.StartNew(delegate { results[pin] = AutoConfirm.Run((u, t) => AutoDelayUntil(name, u, t, deadline), urls, autoParams.ConfirmStaggerMs, threshold, budget - threshold); }, TaskCreationOptions.LongRunning);
            }
            Task.WaitAll(probes);
            AutoCheck check = new AutoCheck { AtMs = AutoNow(), StartMs = startMs, Name = checkedNames.Length > 0 ? checkedNames[0] : node.Id };
            // A real pass wins; the first passing name in order is recorded.
            for (int pin = 0; pin < checkedNames.Length; pin++) if (results[pin] != null && results[pin].Ok) { check.Ok = true; check.Rtt = results[pin].Rtt; check.Name = checkedNames[pin]; check.Tag = results[pin].Tag; break; }
            // Without a real pass, a name whose addresses all answered fast still counts as alive,
            // flagged AllFast.
            for (int pin = 0; pin < checkedNames.Length && !check.Ok; pin++) if (results[pin] != null && results[pin].AllFast) { check.Ok = true; check.AllFast = true; check.Rtt = results[pin].Rtt; check.Name = checkedNames[pin]; HostLog("[auto] \"" + check.Name + "\": no probe address passed, but they answered through it - path alive (fast_all)"); }
            // On failure the light url is tried through the first name when it was not among the
            // probe urls, using at least 1000 ms but no more than the probe timeout.
            if (!check.Ok && checkedNames.Length > 0 && !urls.Any(u => string.Equals(u, autoParams.LightUrl, StringComparison.OrdinalIgnoreCase))) { AutoProbe curtain = AutoLightThrough(checkedNames[0], autoParams.LightUrl, Math.Min(autoParams.ProbeTimeoutMs, Math.Max(1000, (int)(deadline - AutoNow())))); check.Curtain = curtain.Ok; }   // the light url is measured anyway
            { bool taken = false; try { Monitor.Enter(autoGate, ref taken); autoChecks[node.Id] = check; } finally { if (taken) Monitor.Exit(autoGate); } }
            return check;
        }

        // Both probes must pass through the named node before the bridge is left.
        private bool AutoQuietCheck(AutoNode node, string name)
        {
            int threshold = autoParams.ProbeFarCountries.Contains(node.Country) ? autoParams.ProbeTimeoutFarMs : autoParams.ProbeTimeoutMs;
            // The deadline adds the confirm stagger to the usual budget so the second, staggered
            // probe still has its full time.
            long deadline = AutoNow() + Math.Max(threshold * 2, 10000) + autoParams.ConfirmStaggerMs;
            bool bothPassed = AutoConfirm.Both((u, t) => AutoDelayUntil(name, u, t, deadline), autoParams.ProbeUrls, autoParams.ConfirmStaggerMs, threshold, 300);
            HostLog("[auto] quiet check of \"" + name + "\" before leaving the bridge: " + (bothPassed ? "both probes passed" : "a probe failed - staying on the bridge"));
            return bothPassed;
        }
    }
}
