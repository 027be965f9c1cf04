/*
 * Runs one pass of automatic node selection against the local proxy core's controller. AutoTick
 * keeps passes from overlapping and polls live connections through AutoPoll and
 * AutoReadConnections, which feed a traffic meter and may store a switch signal. It runs the
 * heavier AutoTickCore only when a start, signal, trigger, five-second interval or connect retry
 * is due. AutoTickCore reads the proxy groups, resolves the current node and then tries a series
 * of checks in a fixed order, most of them returning after the first that acts. A background
 * thread streams warning logs into the same meter, so state shared with it (autoSignal,
 * autoCurrentId, the meter) is read and written under autoGate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.ServiceProcess;
using System.Globalization;
using System.Management;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace BraroLin
{
    internal sealed partial class LanvilinForm : Form
    {
        /// <summary>
        /// One pass of automatic selection; every exit path below leaves autoBusy at 0 again.
        /// </summary>
        private void AutoTick()
        {
            if (!AutoModeOn())
            {
                // Clearing autoWasActive makes the next active pass take the first-activation path
                // in AutoTickCore, which sets autoNeedStart; clearing autoLogRun ends the log
                // reader loop after its current read.
                autoWasActive = false;
                autoLogRun = false;
                return;
            }

            // Atomically sets autoBusy from 0 to 1; if it was already 1, another pass is still
            // running and this one returns without touching anything.
            if (Interlocked.CompareExchange(ref autoBusy, 1, 0) != 0)
            {
                return;
            }

            try
            {
                List<AutoConn> conns = AutoPoll();
                if (conns != null)
                {
                    // Connections reach the service poll only when AutoPoll actually read them,
                    // not when it was skipped or failed.
                    AutoSvcPoll(conns);
                }
                // The log reader is started only once selection has been active with the core
                // running; it is restarted if its thread has ended.
                if (autoWasActive && mihomoShouldRun)
                {
                    AutoEnsureLogReader();
                }

                // For example, with the last full pass at 10000 ms and now at 14000 ms, 4000 <
                // 5000, so the core pass runs only if a start, signal, trigger or due retry asks
                // for it; a retry time of 0 means none is scheduled.
                if (autoNeedStart || !string.IsNullOrEmpty(autoSignal) || !string.IsNullOrEmpty(autoTrigger)
                    || AutoNow() - autoLastFullMs >= 5000L
                    || (autoConnectRetryAtMs > 0L && AutoNow() >= autoConnectRetryAtMs))
                {
                    AutoTickCore();
                }
            }
            catch (Exception ex)
            {
                // The error is logged and swallowed so later passes still run, and the finally
                // block still releases autoBusy.
                HostLog("[auto] tick failed: " + ex.Message);
            }
            finally
            {
                Interlocked.Exchange(ref autoBusy, 0);
            }
        }

        /// <summary>
        /// Returns null when polling is skipped (inactive, core off or starting) or the read
        /// failed, otherwise the connection list, after feeding it to the meter under autoGate.
        /// </summary>
        private List<AutoConn> AutoPoll()
        {
            if (!autoWasActive || !mihomoShouldRun || coreStartInProgress)
            {
                return null;
            }

            List<AutoConn> conns = AutoReadConnections();
            if (conns == null)
            {
                return null;
            }

            lock (autoGate)
            {
                long now = AutoNow();
                autoMeter.Feed(now, conns);
                List<string> leaves = AutoCurrentLeaves();
                // With no current leaves there is nothing to measure a signal against, but the
                // list is still returned for the service poll.
                if (leaves.Count == 0)
                {
                    return conns;
                }

                // autoMainSignalMs records the latest time any signal was seen, pending or fresh
                // from the meter, even when the checks below refuse to store it.
                if (!string.IsNullOrEmpty(autoSignal) || autoMeter.Signal(now, leaves, autoParams) != null)
                {
                    autoMainSignalMs = now;
                }

                // the whitelist block is exited by the IP check, and a signal here would only accumulate unused
                if (autoWhitelist || !string.IsNullOrEmpty(autoSignal) || !autoGap.Allowed(now) || (now - autoConnectMs) < 20000L)
                {
                    return conns;
                }
                // A signal is stored only outside the whitelist, with no pending signal, when the
                // gap allows it and 20 s after the last connect; e.g. connect at 100000 and now
                // 115000 gives 15000 < 20000, so nothing is stored.
                string sig = autoMeter.Signal(now, leaves, autoParams);
                if (sig == null)
                {
                    return conns;
                }

                autoSignal = sig;
                autoMeter.Consumed(leaves);
            }
            return conns;
        }

        private static List<AutoConn> AutoReadConnections()
        {
            // Null means no usable answer (empty body or parse failure); an empty list means the
            // answer held no connections array, which callers treat as valid data.
            string body = ReadControllerJson(ControllerConnectionsUrl, 2000);
            if (string.IsNullOrEmpty(body))
            {
                return null;
            }

            Dictionary<string, object> root;
            try
            {
                // The serializer's default length limit would make a large connection list fail to
                // parse and return null.
                var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                root = serializer.Deserialize<Dictionary<string, object>>(body);
            }
            catch
            {
                return null;
            }

            var conns = new List<AutoConn>();
            if (root == null || !root.TryGetValue("connections", out object raw) || !(raw is System.Collections.IEnumerable arr))
            {
                return conns;
            }

            foreach (object rawConn in arr)
            {
                var conn = rawConn as Dictionary<string, object>;
                if (conn == null)
                {
                    continue;
                }
                // the first entry of chains is the leaf node
                System.Collections.IEnumerable chains = conn.ContainsKey("chains") ? conn["chains"] as System.Collections.IEnumerable : null;
                // FirstOrDefault gives null for an empty chain list, which Convert.ToString turns
                // into an empty string, so such a connection gets an empty leaf.
                string leaf = chains != null ? Convert.ToString(chains.Cast<object>().FirstOrDefault()) : "";
                var meta = conn.ContainsKey("metadata") ? conn["metadata"] as Dictionary<string, object> : null;
                // Tcp is true when metadata is missing or the network is anything but "udp" in any
                // casing; Down and Up fall back to 0.
                conns.Add(new AutoConn
                {
                    Id = Get(conn, "id"),
                    Leaf = leaf ?? "",
                    Chains = chains != null ? chains.Cast<object>().Select(x => Convert.ToString(x)).ToList() : new List<string>(),
                    Process = meta != null ? Get(meta, "process") : "",
                    Tcp = meta == null || !string.Equals(Get(meta, "network"), "udp", StringComparison.OrdinalIgnoreCase),
                    Down = AutoLong(conn, "download"),
                    Up = AutoLong(conn, "upload"),
                    StartMs = AutoParseStartMs(Get(conn, "start"))
                });
            }
            return conns;
        }

        /// <summary>
        /// Returns 0 for a missing or null key, an unconvertible value, or a number outside the
        /// long range, since every conversion error is caught.
        /// </summary>
        private static long AutoLong(Dictionary<string, object> o, string key)
        {
            try
            {
                return o.TryGetValue(key, out object v) && v != null ? Convert.ToInt64(v, CultureInfo.InvariantCulture) : 0L;
            }
            catch
            {
                return 0L;
            }
        }

        internal static long AutoParseStartMs(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return 0L;
            }
            // .NET keeps seven fractional digits of Go's nanoseconds
            string norm = Regex.Replace(text.Trim(), @"(\.\d{7})\d+", "$1");
            DateTimeOffset when;
            // AssumeUniversal treats text without an offset as UTC; text that still fails to parse
            // gives 0, the same as empty input.
            if (!DateTimeOffset.TryParse(norm, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out when))
            {
                return 0L;
            }
            // Milliseconds since the Unix epoch; the cast drops any fractional millisecond.
            return (long)(when.UtcDateTime - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }

        /// <summary>
        /// Starts at most one reader at a time; a thread that has ended is replaced. The run flag
        /// is set before Start so the new loop's condition holds at once.
        /// </summary>
        private void AutoEnsureLogReader()
        {
            if (autoLogThread != null && autoLogThread.IsAlive)
            {
                return;
            }
            autoLogRun = true;
            // A background thread does not keep the process alive at exit.
            var thread = new Thread(AutoLogLoop) { IsBackground = true, Name = "auto-core-logs" };
            autoLogThread = thread;
            thread.Start();
        }

        /// <summary>
        /// Keeps one streaming log request open, reconnecting after a 1 s pause whenever it ends or
        /// fails, and idles in 1 s steps while the core is down or starting.
        /// </summary>
        private void AutoLogLoop()
        {
            while (autoLogRun && AutoModeOn())
            {
                if (!mihomoShouldRun || coreStartInProgress)
                {
                    Thread.Sleep(1000);
                    continue;
                }
                try
                {
                    var req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + ControllerPort + "/logs?level=warning");
                    req.Method = "GET";
                    // Proxy is cleared so the loopback request goes directly to the controller.
                    // Timeout bounds waiting for the response, while ReadWriteTimeout makes a
                    // stream with no line for 60 s throw and reconnect.
                    req.Proxy = null;
                    req.KeepAlive = false;
                    req.Headers[HttpRequestHeader.Authorization] = "Bearer " + MihomoControllerSecret;
                    req.Timeout = 5000;
                    req.ReadWriteTimeout = 60000;
                    using (var resp = req.GetResponse())
                    using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    {
                        string line;
                        // The run and core flags are rechecked only as each line arrives, so
                        // stopping takes effect after the next line or the read timeout.
                        while (autoLogRun && mihomoShouldRun && (line = reader.ReadLine()) != null)
                        {
                            AutoOnCoreLog(line);
                        }
                    }
                }
                catch
                {
                }
                // Read errors are ignored above; this pause keeps a failing controller from being
                // retried in a tight loop.
                if (autoLogRun)
                {
                    Thread.Sleep(1000);
                }
            }
        }

        private void AutoOnCoreLog(string line)
        {
            // Only lines containing "error" anywhere, in any casing, are processed; the rest are
            // dropped before any parsing.
            if (string.IsNullOrEmpty(line) || line.IndexOf("error", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return;
            }
            // a JSON log line carries the original text under payload
            string payload = line;
            // A line that is not JSON, or has no payload key, is matched as raw text.
            try
            {
                var envelope = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(line);
                if (envelope != null && envelope.ContainsKey("payload"))
                {
                    payload = Convert.ToString(envelope["payload"]);
                }
            }
            catch
            {
            }
            lock (autoGate)
            {
                // Maps each leaf to the names a log line may mention: the leaf itself plus its
                // endpoint when AutoEndpoint returns one. Current leaves are added first; service
                // leg leaves are added only if not already present.
                var targets = new Dictionary<string, List<string>>(StringComparer.Ordinal);
                foreach (string leaf in AutoCurrentLeaves())
                {
                    var expected = new List<string> { leaf };
                    string ep = AutoEndpoint(leaf);
                    if (ep.Length > 0) expected.Add(ep);
                    targets[leaf] = expected;
                }
                foreach (AutoService svc in autoServices)
                {
                    foreach (AutoSvcLeg leg in svc.Legs)
                    {
                        foreach (string leaf in leg.Leaves())
                        {
                            if (!targets.ContainsKey(leaf))
                            {
                                var expected = new List<string> { leaf };
                                string ep = AutoEndpoint(leaf);
                                if (ep.Length > 0) expected.Add(ep);
                                targets[leaf] = expected;
                            }
                        }
                    }
                }
                // With no leaves to match against, the meter is not fed at all.
                if (targets.Count > 0)
                {
                    autoMeter.FeedLog(AutoNow(), payload, targets);
                }
            }
        }

        /// <summary>
        /// Returns the pending signal, preferring autoSignal over autoTrigger, or null when both
        /// are empty, and clears both so each signal is acted on at most once.
        /// </summary>
        private string AutoTakeSignal()
        {
            lock (autoGate)
            {
                string sig = !string.IsNullOrEmpty(autoSignal) ? autoSignal : (string.IsNullOrEmpty(autoTrigger) ? null : autoTrigger);
                autoSignal = null;
                autoTrigger = "";
                return sig;
            }
        }

        private void AutoTickCore()
        {
            // These gates clear autoWasActive, so the next pass that gets past them is treated as
            // a fresh start.
            if (!mihomoShouldRun || coreStartInProgress || !string.IsNullOrEmpty(anonModeServer) || string.IsNullOrEmpty(autoGroupName))
            {
                autoWasActive = false;
                autoNeedsProfile = false;
                return;
            }
            Dictionary<string, object> proxies = ReadControllerProxies();
            if (proxies == null)
            {
                return;
            }
            // The proxy snapshot is kept for the service code, which reads it between passes.
            autoSvcProxies = proxies;
            // Selection is managed only while the primary selector points at the auto group;
            // choosing something else switches it off.
            if (AutoPrimarySelected(proxies) != autoGroupName)
            {
                autoWasActive = false;
                autoNeedsProfile = false;
                return;
            }
            if (!AutoProfileGate(proxies))
            {
                autoWasActive = false;
                return;
            }
            // The first active pass sets autoNeedStart so the start selection below runs on this
            // same pass.
            if (!autoWasActive)
            {
                autoWasActive = true;
                autoNeedStart = true;
            }

            long now = AutoNow();
            // autoLastFullMs is set only after the gates above pass, so while any of them fails,
            // AutoTick keeps calling this method on every pass.
            autoLastFullMs = now;
            List<AutoNode> pool = AutoUsablePool(proxies);
            if (pool.Count == 0)
            {
                return;
            }

            string netKey = AutoNetworkKey();
            long bytesDown;
            long bytesUp;
            bool hasConnections;
            // The idle state is updated only when a traffic sample was read; otherwise autoIdleNow
            // keeps its previous value.
            if (ReadCoreTrafficSample(out bytesDown, out bytesUp, out hasConnections))
            {
                autoIdleNow = autoIdle.Sample(bytesDown, false, now, autoParams);
            }

            string autoLeaf = FindWatchdogLeaf(proxies, autoGroupName);
            AutoNode current = pool.FirstOrDefault(n => n.Names.Contains(autoLeaf));
            // In shadow mode the node shown by the core is followed and only recorded. Otherwise
            // autoCurrentId wins, and the node shown by the core is adopted only when the stored
            // id is no longer in the pool.
            if (autoShadow)
            {
                autoLegacyCur = current != null ? current.Id : autoLeaf;
                if (current != null)
                {
                    lock (autoGate)
                    {
                        autoCurrentId = current.Id;
                        autoCurrentName = autoLeaf;
                    }
                }
            }
            else
            {
                AutoNode byId = pool.FirstOrDefault(n => n.Id == autoCurrentId);
                if (byId != null)
                {
                    current = byId;
                }
                else if (current != null)
                {
                    lock (autoGate)
                    {
                        autoCurrentId = current.Id;
                        autoCurrentName = autoLeaf;
                    }
                }
            }

            // The start pass selects and initializes services, then returns so no other check runs
            // on stale state.
            if (autoNeedStart)
            {
                autoNeedStart = false;
                AutoStartSelection(pool, proxies, autoStartWhy);
                AutoSvcOnStart(proxies);
                return;
            }
            if (current == null)
            {
                // Without a known current node, a new selection is made at most once per 60 s
                // after the last start, and only outside shadow mode.
                if (!autoShadow && (now - autoLastStartMs) >= 60000L)
                {
                    AutoStartSelection(pool, proxies, autoPoolChanged ? "pool_change" : "start");
                    autoPoolChanged = false;
                }
                return;
            }
            autoPoolChanged = false;

            // A node flagged for reconnect has its open connections closed and is re-pinned, and
            // the meter is reset so traffic counted before the reconnect cannot raise a signal.
            if (autoReconnectId == current.Id)
            {
                autoReconnectId = "";
                if (!autoShadow)
                {
                    List<string> closed = ConnectionIdsThrough(autoCurrentName);
                    if (closed.Count > 0)
                    {
                        CloseConnectionIds(closed);
                    }
                    AutoPin(autoCurrentName, proxies);
                }
                lock (autoGate) { autoMeter.Reset(now); }
                HostLog("[auto] \"" + autoCurrentName + "\" reconnected after its entry address changed");
                return;
            }

            string pickedFb = null;
            if (!autoShadow && autoPinned && AutoPickTemplate(proxies))
            {
                var pick = proxies[AutoPickGroup] as Dictionary<string, object>;
                string fbNow = pick != null && pick.ContainsKey("now")
                    ? FindWatchdogLeaf(proxies, AutoPickGroup) : "";
                var liveGroup = proxies[autoGroupName] as Dictionary<string, object>;
                string liveGroupNow = liveGroup != null && liveGroup.ContainsKey("now")
                    ? Convert.ToString(liveGroup["now"]) : "";
                // If the pick group was reset to another leaf while the current node is still
                // reachable through it, the current node is pinned again; if the live group has
                // moved off the pick group for 10 s since the last pin, that counts as an "fb"
                // signal.
                if (fbNow.Length > 0 && fbNow != autoCurrentName && AutoPathTo(proxies, AutoPickGroup, autoCurrentName, 0) != null)
                {
                    HostLog("[auto] \"" + AutoPickGroup + "\" was reset to \"" + fbNow + "\" - putting \"" + autoCurrentName + "\" back");
                    AutoPin(autoCurrentName, proxies);
                    return;
                }
                else if (liveGroupNow.Length > 0 && liveGroupNow != AutoPickGroup && (now - autoLastPinMs) >= 10000L)
                {
                    pickedFb = "fb";
                }
            }

            if (autoPrefsChanged || (autoCountryRetryAtMs > 0L && now >= autoCountryRetryAtMs))
            {
                // A preference change also clears the country-down flag; a due country retry runs
                // the same re-evaluation without clearing it.
                if (autoPrefsChanged)
                {
                    autoCountryDown = false;
                }
                autoPrefsChanged = false;
                autoCountryRetryAtMs = 0L;
                AutoPrefsCountry(pool, proxies, current);
                return;
            }

            AutoNetMemory mem = AutoNet(true);
            if (autoWhitelist)
            {
                // the block is left by the IP check, not by a signal: a pending signal is dropped so it
                // cannot force a switch on a later tick
                AutoTakeSignal();
                if ((now - autoLastWlMs) >= ((long)autoParams.WlExitCheckSec * 1000L))
                {
                    AutoWhitelistExitCheck();
                }
                // other moves stay off in this mode
            }
            else
            {
                // A due connect recheck takes priority over signals and ends the pass.
                if ((autoConnectRetryAtMs > 0L && now >= autoConnectRetryAtMs))
                {
                    autoConnectRetryAtMs = 0L;
                    AutoConnectRecheck(pool, proxies, current);
                    return;
                }
                // An explicit signal wins over the pick-group signal; AutoCutNote is told on every
                // pass whether the pick-group signal is present.
                string signalReason = AutoTakeSignal() ?? pickedFb;
                AutoCutNote(current, pickedFb != null, now);
                if (signalReason != null && autoGap.Allowed(now))
                {
                    AutoConfirmCurrent(pool, proxies, current, signalReason);
                    return;
                }
                // While the gap forbids acting, the skipped signal is logged at most once per 60
                // s.
                if (signalReason != null && (now - autoLastSkipLogMs) >= 60000L)
                {
                    autoLastSkipLogMs = now;
                    HostLog("[auto] signal " + signalReason + " on \"" + autoCurrentName + "\" inside the confirmation pause - waiting");
                }
                if (pickedFb == "fb")
                {
                    AutoRetestInsidePause(proxies, current, now);
                }
                if (AutoCutCheck(pool, proxies, current))
                {
                    return;
                }
                if (autoFlaky.InTrial && AutoFlakyTick(pool, proxies, current))
                {
                    return;
                }
                if (current.Tier == "bridge")
                {
                    // The first pass on a bridge node schedules a return time through OnBridge; a
                    // later pass past that time runs the return check.
                    if (mem.BridgeNextMs <= 0L)
                    {
                        AutoSelectorCore.OnBridge(mem, autoParams, now);
                    }
                    else if (now >= mem.BridgeNextMs)
                    {
                        AutoReturnCheck(pool, proxies, current, mem);
                        return;
                    }
                }
                // A node marked for shedding is left only when traffic is idle, 10 minutes have
                // passed since the last shed and no UDP flow would be cut.
                if (current.Shed && autoIdleNow && (now - autoLastShedMs) >= 600000L && !AutoHasUdpFlows())
                {
                    AutoShedMove(pool, proxies, current, mem);
                    return;
                }
                // For example, CountryRecheckMin of 5 retries the preferred country every 300000
                // ms while on a fallback.
                if (autoCountryFallback && (now - autoLastCountryMs) >= ((long)autoParams.CountryRecheckMin * 60000L))
                {
                    AutoCountryBack(pool, proxies);
                    return;
                }
                if (autoFaster || autoParams.ImproveOn)
                {
                    if ((now - autoLastImproveMs) >= AutoSelectorCore.Minutes(autoParams.ImproveGapMin))
                    {
                        AutoImprove(pool, proxies, current, mem);
                    }
                }
            }

            // Once a minute, if the current leaves received data within the last 60 s, this node
            // is remembered as the last working one in the network memory.
            if ((now - autoLastSeenRxMs) >= 60000L)
            {
                autoLastSeenRxMs = now;
                lock (autoGate)
                {
                    if (autoMeter.ReceivedAfter(AutoCurrentLeaves(), now - 60000L))
                    {
                        mem.LastNode = current.Id;
                        mem.LastMs = now;
                    }
                }
            }
            if ((now - autoLastSaveMs) >= 120000L)
            {
                autoLastSaveMs = now;
                // Pruning runs under autoGate; saving to disk runs outside it, at most every 2
                // minutes.
                lock (autoGate) { AutoStore().Prune(now); }
                AutoStore().Save(AutoMemoryPath());
            }
            // A change of network since the session began is handed to the network-change handler
            // at the end of the pass.
            if (autoSessionNet.Length > 0 && netKey != autoSessionNet)
            {
                AutoOnNetworkChanged(false);
            }
        }

        /// <summary>
        /// The cut counter restarts whenever the current node changes, and gets a signal only on
        /// the rising edge of the pick-group signal on a non-bridge node; e.g. successive passes
        /// with fb false, true, true give one signal.
        /// </summary>
        private void AutoCutNote(AutoNode current, bool fb, long now)
        {
            lock (autoGate)
            {
                if (autoCutNodeId != current.Id)
                {
                    autoCut.Reset();
                    autoCutNodeId = current.Id;
                    autoFbOn = false;
                }
                if (fb && !autoFbOn && current.Tier != "bridge")
                {
                    autoCut.Signal(now);
                }
                autoFbOn = fb;
            }
        }

        private void AutoRetestInsidePause(Dictionary<string, object> proxies, AutoNode current, long now)
        {
            // Retests are spaced at least 20 s apart and only run when the current node passed a
            // check less than 10 minutes ago.
            if (now - autoLastPauseRetestMs < 20000L)
            {
                return;
            }
            AutoCheck rec;
            lock (autoGate)
            {
                autoChecks.TryGetValue(current.Id, out rec);
            }
            if (rec == null || !rec.Passed || (now - rec.AtMs) >= 600000L)
            {
                return;
            }
            autoLastPauseRetestMs = now;
            HostLog("[auto] \"" + autoGroupName + "\" left \"" + autoCurrentName + "\" inside the pause - retesting the group");
            AutoRetestAuto(proxies);
        }

        /// <summary>
        /// Returns true only after the cut is confirmed and the dead-flow handling has run; every
        /// other path returns false so the pass continues.
        /// </summary>
        private bool AutoCutCheck(List<AutoNode> pool, Dictionary<string, object> proxies, AutoNode current)
        {
            lock (autoGate)
            {
                if (autoShadow || !autoCut.SampleDue(AutoNow()))
                {
                    return false;
                }
            }
            // Egress URLs are preferred; probe URLs are used when none are set.
            var urls = autoParams.EgressUrls.Count > 0 ? autoParams.EgressUrls : autoParams.ProbeUrls;
            if (urls.Count == 0)
            {
                // With nothing to probe, the cut state is reset rather than left due.
                lock (autoGate) { autoCut.Reset(); }
                return false;
            }
            // The index is read before it is incremented, rotating URLs across checks; e.g. with 3
            // URLs and index 4, urls[1] is used.
            string url = urls[autoCutUrlIndex++ % urls.Count];
            int timeout = autoParams.ProbeFarCountries.Contains(current.Country)
                ? autoParams.ProbeTimeoutFarMs : autoParams.ProbeTimeoutMs;
            AutoProbe probe = AutoHeadCheck(autoCurrentName, url, timeout, 1, AutoNow() + timeout * 2);
            // An answered probe counts as reachable even if not ok; without a head probe result,
            // the controller delay test decides, passing when its delay is positive.
            bool ok = probe != null ? (probe.Ok || probe.Answered)
                : DelayOf(ReadControllerWithStatus("http://127.0.0.1:" + ControllerPort + "/proxies/"
                    + Uri.EscapeDataString(autoCurrentName) + "/delay?url=" + Uri.EscapeDataString(url)
                    + "&timeout=" + timeout, timeout + 1000, out int status), status) > 0;
            bool cut;
            lock (autoGate)
            {
                cut = autoCut.Sample(ok, AutoNow());
            }
            HostLog("[auto] cut check through \"" + autoCurrentName + "\": " + (ok ? "ok" : "failed") + (cut ? " - cutting confirmed" : ""));
            if (!cut)
            {
                return false;
            }
            AutoDeadFlow(pool, proxies, current, "fb", null, null, true, false);
            return true;
        }
    }
}
