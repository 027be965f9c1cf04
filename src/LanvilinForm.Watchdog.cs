/*
 * Watches the proxy core through its local controller API and moves traffic off a server that has
 * stopped answering. A 10 s timer samples byte counters from the connections endpoint and, when
 * the stall sampler reports a stall, asks for an immediate watchdog check; a 60 s Forms timer
 * drives the regular checks. When the leaf under the primary group stalls,
 * SwitchAutoAwayFromStalledNode walks up the group path, measures the other options of automatic
 * groups and pins the fastest live one with a PUT. It records the stalled leaf and pinned group,
 * and returns the ids of connections still using the old server so a caller can pass them to
 * CloseConnectionIds. Pins are undone after 30 minutes by MaybeReturnAutoFromStallPins, or at once
 * by ResetAutoStallPins. The autoStalledNodes lock guards pin state, and mihomoGate serializes
 * controller changes against the core being stopped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace BraroLin
{
    internal sealed partial class LanvilinForm : Form
    {
        private List<string> SwitchAutoAwayFromStalledNode(string probeUrl)
        {
            // The result holds the ids of connections to close, and it stays empty on every path
            // that makes no switch. Callers can therefore pass it on without checking which path
            // was taken.
            List<string> closeIds = new List<string>();
            string group = watchdogPrimaryGroup;
            if (string.IsNullOrWhiteSpace(group))
            {
                return closeIds;
            }
            Dictionary<string, object> proxies = ReadControllerProxies();
            // Each path entry is read as a group whose current choice is the next entry, and its
            // last entry is the server in use. For example, [Main, Auto, NodeA] means Main picks
            // Auto and Auto picks NodeA.
            List<string> path = WatchdogPath(proxies, group);
            if (path.Count < 2)
            {
                return closeIds;
            }
            string stalledLeaf = path[path.Count - 1];
            if (!IsWatchdogMeasurableLeaf(proxies, stalledLeaf))
            {
                return closeIds;
            }
            // This only acts when an URLTest or Fallback group sits on the chain of current
            // choices below the primary group.
            if (string.IsNullOrEmpty(FindWatchdogAutoGroup(proxies, group)))
            {
                return closeIds;
            }
            // The second probe is the other of the two API probe URLs, so one unreachable check
            // endpoint alone cannot cause a switch. If probeUrl equals CabinetApiProbeUrl, the
            // fallback URL is used; for any other value, the cabinet URL is used.
            string otherProbe = probeUrl == CabinetApiProbeUrl
                ? FallbackApiProbeUrl
                : CabinetApiProbeUrl;
            // A positive delay from either probe means the current server still works. In that
            // case nothing changes, and the exhausted flag is cleared so later stalls are handled
            // again.
            if (MeasureAutoCandidate(stalledLeaf, probeUrl) > 0
                || MeasureAutoCandidate(stalledLeaf, otherProbe) > 0)
            {
                autoStallExhausted = false;
                HostLog("[watchdog] auto stall: current server answered the API check");
                return closeIds;
            }
            // The walk starts at the group just above the leaf and moves toward the primary group,
            // so the closest automatic group gets the first chance to switch. With [Main, Auto,
            // NodeA], i is 1 (Auto) and then 0 (Main).
            for (int i = path.Count - 2; i >= 0; i--)
            {
                Dictionary<string, object> entry = proxies[path[i]] as Dictionary<string, object>;
                if (!IsAutoGroupEntry(entry))
                {
                    continue;
                }
                System.Collections.IEnumerable options = entry.ContainsKey("all") ? entry["all"] as System.Collections.IEnumerable : null;
                if (options == null)
                {
                    continue;
                }
                Dictionary<string, string> optionLeaf = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (object o in options)
                {
                    string optionName = Convert.ToString(o);
                    // Options are skipped when they are the group's current choice (path[i + 1]),
                    // were already marked stalled, or are built-in outbounds that cannot be
                    // measured.
                    if (optionName == path[i + 1] || IsAutoStalled(optionName) || !IsWatchdogMeasurableLeaf(proxies, optionName))
                    {
                        continue;
                    }
                    // An option may itself be a group, so it is resolved to the server it ends on.
                    // Options that lead back to the stalled leaf, or to a stalled or unmeasurable
                    // leaf, are dropped.
                    string leaf = FindWatchdogLeaf(proxies, optionName);
                    if (leaf == stalledLeaf || !IsWatchdogMeasurableLeaf(proxies, leaf) || IsAutoStalled(leaf))
                    {
                        continue;
                    }
                    optionLeaf[optionName] = leaf;
                }
                if (optionLeaf.Count == 0)
                {
                    continue;
                }
                // The code reads every option key from the result and counts a delay of zero or
                // less as no answer.
                Dictionary<string, int> delays = MeasureAutoCandidates(optionLeaf, probeUrl);
                string aliveOption = "";
                // The loop keeps the smallest positive delay, and on a tie the first option seen
                // wins. Example: A gives 0, B gives 320 and C gives 180; A goes to noAnswer and C
                // is chosen at 180 ms.
                int aliveDelay = int.MaxValue;
                List<string> noAnswer = new List<string>();
                foreach (string optionName in optionLeaf.Keys)
                {
                    int delay = delays[optionName];
                    if (delay <= 0)
                    {
                        noAnswer.Add(optionName);
                        continue;
                    }
                    if (delay < aliveDelay)
                    {
                        aliveOption = optionName;
                        aliveDelay = delay;
                    }
                }
                if (noAnswer.Count > 0)
                {
                    HostLog("[watchdog] auto stall: no live answer from " + noAnswer.Count + " of "
                        + optionLeaf.Count + " option(s) in \"" + path[i] + "\": " + string.Join(", ", noAnswer.ToArray()));
                }
                // When no option in this group answered, the loop moves on to the next group up
                // the path.
                if (aliveOption.Length == 0)
                {
                    continue;
                }
                string selectUrl = "http://127.0.0.1:" + ControllerPort + "/proxies/" + Uri.EscapeDataString(path[i]);
                // The PUT body has the form {"name": option} and is sent to the group's controller
                // entry; the group name is escaped for use in the URL.
                string selectBody = new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "name", aliveOption } });
                string achievedLeaf = optionLeaf[aliveOption];
                // All checks are repeated under mihomoGate because measuring takes time. The
                // switch is abandoned entirely if the core was told to stop, if the primary group
                // changed, or if the path no longer matches what was measured.
                lock (mihomoGate)
                {
                    if (!mihomoShouldRun || watchdogPrimaryGroup != group)
                    {
                        return closeIds;
                    }
                    Dictionary<string, object> recheck = ReadControllerProxies();
                    if (!path.SequenceEqual(WatchdogPath(recheck, group)))
                    {
                        return closeIds;
                    }
                    // The chosen option now leads to a different server than the one that was
                    // measured, so this group is skipped and the walk goes on upward.
                    if (FindWatchdogLeaf(recheck, aliveOption) != achievedLeaf)
                    {
                        continue;
                    }
                    // The PUT has a 3 s timeout. A failed PUT leaves this group as it was and lets
                    // a higher group try.
                    if (!SendControllerRequest("PUT", selectUrl, selectBody, 3000))
                    {
                        continue;
                    }
                    // The stalled leaf is remembered so that later runs do not pick it again. Each
                    // group is added to the pinned list at most once, and the timestamp restarts
                    // the 30 minute window used by MaybeReturnAutoFromStallPins.
                    lock (autoStalledNodes)
                    {
                        autoStalledNodes.Add(stalledLeaf);
                        if (!autoStallPinnedGroups.Contains(path[i]))
                        {
                            autoStallPinnedGroups.Add(path[i]);
                        }
                        autoStallPinnedUtc = DateTime.UtcNow;
                    }
                    autoStallExhausted = false;
                }
                // Connections are collected after the gate is released. The list holds every
                // connection whose chain names the stalled leaf, and the caller is expected to
                // close them.
                closeIds = ConnectionIdsThrough(stalledLeaf);
                HostLog("[watchdog] auto left stalled \"" + stalledLeaf + "\": \"" + path[i] + "\" -> \"" + aliveOption + "\" ("
                    + aliveDelay + " ms live" + (achievedLeaf != aliveOption && achievedLeaf.Length > 0 ? ", via \"" + achievedLeaf + "\"" : "")
                    + "), " + closeIds.Count + " connection(s) through the old server to close");
                if (PrimaryOnAuto(group))
                {
                    // The message names the resolved server when one is known, and otherwise the
                    // option name.
                    NotifyServerSwitched(stalledLeaf, achievedLeaf.Length > 0 ? achievedLeaf : aliveOption);
                }
                return closeIds;
            }
            // This point is reached only when no group could switch. The flag is set only if the
            // primary group still resolves to the same stalled leaf and the probe says false; a
            // null verdict means unknown and leaves the flag clear.
            System.Nullable<bool> verdict = ProbeWatchdogNode(out string anyLeaf);
            autoStallExhausted = anyLeaf == stalledLeaf && verdict == false;
            HostLog("[watchdog] auto stall: no candidate answered the API check, staying");
            return closeIds;
        }

        /// <summary>
        /// This waits until at least 30 minutes have passed since the last pin, then unpins every
        /// group recorded in autoStallPinnedGroups on a background task. It does nothing when
        /// AutoReplacesLegacy returns true.
        /// </summary>
        private void MaybeReturnAutoFromStallPins()
        {
            if (AutoReplacesLegacy())
            {
                return;
            }
            List<string> groups;
            DateTime pinned;
            lock (autoStalledNodes)
            {
                pinned = autoStallPinnedUtc;
                // DateTime.MinValue means nothing is pinned. Example: a pin made 29 minutes ago
                // returns here, and a pin made 30 minutes ago goes ahead.
                if (pinned == DateTime.MinValue || (DateTime.UtcNow - pinned).TotalMinutes < 30)
                {
                    return;
                }
                // The group list is copied under the lock, so the background task works on its own
                // copy while new pins may still be added.
                groups = new List<string>(autoStallPinnedGroups);
            }
            // autoStallReturning lets only one return task run at a time, and it is cleared in the
            // finally block whatever happens.
            if (Interlocked.CompareExchange(ref autoStallReturning, 1, 0) != 0)
            {
                return;
            }
            Task.Run(delegate
            {
                try
                {
                    int unpinned = 0;
                    lock (mihomoGate)
                    {
                        if (!mihomoShouldRun)
                        {
                            return;
                        }
                        foreach (string group in groups)
                        {
                            string groupUrl = "http://127.0.0.1:" + ControllerPort + "/proxies/" + Uri.EscapeDataString(group);
                            // A DELETE on the group's controller entry is what this code counts as
                            // unpinning it. The count only feeds the log below.
                            if (SendControllerRequest("DELETE", groupUrl, null, 2000))
                            {
                                unpinned++;
                            }
                        }
                    }
                    lock (autoStalledNodes)
                    {
                        // A new pin made while the DELETEs ran changes the timestamp. In that case
                        // the newer pin state is kept instead of being wiped.
                        if (autoStallPinnedUtc != pinned)
                        {
                            return;
                        }
                        // All stall state is cleared here even if some DELETEs failed, so those
                        // groups may stay pinned without being tracked.
                        autoStallPinnedGroups.Clear();
                        autoStallPinnedUtc = DateTime.MinValue;
                        autoStalledNodes.Clear();
                    }
                    autoStallExhausted = false;
                    HostLog("[watchdog] auto back to its own choice after " + 30 + " min: "
                        + unpinned + " of " + groups.Count + " group(s) unpinned");
                }
                catch (Exception ex)
                {
                    HostLog("[watchdog] auto return failed: " + ex.Message);
                }
                finally
                {
                    Interlocked.Exchange(ref autoStallReturning, 0);
                }
            });
        }

        /// <summary>
        /// Clears all stall tracking and then unpins automatic groups reachable from the primary
        /// group that report a fixed choice. Groups named in the payload's "selections" map are
        /// left as they are.
        /// </summary>
        private void ResetAutoStallPins(Dictionary<string, object> payload)
        {
            lock (autoStallEvents)
            {
                autoStallEvents.Clear();
                autoStallProbeUrl = null;
            }
            autoStallExhausted = false;
            lock (autoStalledNodes)
            {
                autoStalledNodes.Clear();
                autoStallPinnedGroups.Clear();
                autoStallPinnedUtc = DateTime.MinValue;
            }
            try
            {
                // A null payload, or one without a "selections" map, leaves selections null, so no
                // group is exempt from unpinning.
                Dictionary<string, object> selections = payload != null && payload.ContainsKey("selections")
                    ? payload["selections"] as Dictionary<string, object>
                    : null;
                string main = watchdogPrimaryGroup;
                if (string.IsNullOrWhiteSpace(main))
                {
                    return;
                }
                Dictionary<string, object> proxies = ReadControllerProxies();
                if (proxies == null)
                {
                    return;
                }
                List<string> groups = new List<string>();
                HashSet<string> queued = new HashSet<string>(StringComparer.Ordinal);
                Queue<string> queue = new Queue<string>();
                queue.Enqueue(main);
                // This is a breadth-first walk over each group's "all" members. The queued set
                // stops cycles and repeated names, and names the controller does not list are
                // dropped. Plain servers also land in groups, but the loop below filters them out.
                while (queue.Count > 0)
                {
                    string current = queue.Dequeue();
                    if (!queued.Add(current) || !proxies.ContainsKey(current))
                    {
                        continue;
                    }
                    groups.Add(current);
                    Dictionary<string, object> entry = proxies[current] as Dictionary<string, object>;
                    System.Collections.IEnumerable all = entry != null && entry.ContainsKey("all")
                        ? entry["all"] as System.Collections.IEnumerable
                        : null;
                    if (all != null)
                    {
                        foreach (object o in all)
                        {
                            queue.Enqueue(Convert.ToString(o));
                        }
                    }
                }
                foreach (string group in groups)
                {
                    Dictionary<string, object> entry = proxies[group] as Dictionary<string, object>;
                    if (!IsAutoGroupEntry(entry))
                    {
                        continue;
                    }
                    if (selections != null && selections.ContainsKey(group))
                    {
                        continue;
                    }
                    // Only groups that report a non-empty "fixed" value are sent a DELETE.
                    string fixedChoice = entry.ContainsKey("fixed") ? Convert.ToString(entry["fixed"]) : "";
                    if (string.IsNullOrEmpty(fixedChoice))
                    {
                        continue;
                    }
                    string url = "http://127.0.0.1:" + ControllerPort + "/proxies/" + Uri.EscapeDataString(group);
                    if (SendControllerRequest("DELETE", url, null, 2000))
                    {
                        HostLog("[watchdog] auto group \"" + group + "\" unpinned from \"" + fixedChoice + "\"");
                    }
                }
            }
            catch (Exception ex)
            {
                HostLog("[watchdog] auto unpin failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the controller's "proxies" map keyed by name, using a 1 s read. It returns null
        /// when the response is empty or lacks "proxies", and a malformed JSON body throws to the
        /// caller.
        /// </summary>
        private static Dictionary<string, object> ReadControllerProxies()
        {
            string raw = ReadControllerJson(ControllerProxiesUrl, 1000);
            if (string.IsNullOrEmpty(raw))
            {
                return null;
            }
            // The limit is raised because JavaScriptSerializer rejects input longer than its
            // default MaxJsonLength.
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            Dictionary<string, object> root = serializer.Deserialize<Dictionary<string, object>>(raw);
            if (root == null || !root.ContainsKey("proxies"))
            {
                return null;
            }
            return root["proxies"] as Dictionary<string, object>;
        }

        /// <summary>
        /// Follows "now" links from start to the server actually in use. Example: Main now=Auto,
        /// Auto now=NodeA, and NodeA has no "now", so the result is "NodeA". It returns "" if start
        /// is unknown or the links form a cycle such as Auto now=Main.
        /// </summary>
        internal static string FindWatchdogLeaf(Dictionary<string, object> proxies, string start)
        {
            if (proxies == null || string.IsNullOrEmpty(start) || !proxies.ContainsKey(start))
            {
                return "";
            }
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            string current = start;
            while (seen.Add(current))
            {
                Dictionary<string, object> info = proxies.ContainsKey(current) ? proxies[current] as Dictionary<string, object> : null;
                // A name that the map does not describe is returned as the leaf itself.
                if (info == null)
                {
                    return current;
                }
                string now = info.ContainsKey("now") ? Convert.ToString(info["now"]) : "";
                if (string.IsNullOrEmpty(now))
                {
                    return current;
                }
                current = now;
            }
            return "";
        }

        /// <summary>
        /// Rejects empty names and anything whose name or controller "type" appears in
        /// WatchdogBuiltinOutbounds, so only real servers get delay-tested.
        /// </summary>
        internal static bool IsWatchdogMeasurableLeaf(Dictionary<string, object> proxies, string node)
        {
            if (string.IsNullOrEmpty(node) || WatchdogBuiltinOutbounds.Contains(node))
            {
                return false;
            }
            Dictionary<string, object> info = proxies != null && proxies.ContainsKey(node) ? proxies[node] as Dictionary<string, object> : null;
            string type = info != null && info.ContainsKey("type") ? Convert.ToString(info["type"]) : "";
            return !WatchdogBuiltinOutbounds.Contains(type);
        }

        /// <summary>
        /// Gives a three-way answer for the server in use. Null means it could not be judged: there
        /// is no group, the leaf is not measurable, or an error occurred. Otherwise
        /// WatchdogPolicy.NodeDelayVerdict decides from the status and body. The node out-parameter
        /// is set even when the result is null.
        /// </summary>
        private System.Nullable<bool> ProbeWatchdogNode(out string node)
        {
            node = "";
            try
            {
                // When anonModeServer is set, it takes precedence over the primary group as the
                // starting point.
                string primaryGroup = !string.IsNullOrEmpty(anonModeServer) ? anonModeServer : watchdogPrimaryGroup;
                if (string.IsNullOrWhiteSpace(primaryGroup))
                {
                    return null;
                }
                Dictionary<string, object> proxies = ReadControllerProxies();
                node = FindWatchdogLeaf(proxies, primaryGroup);
                if (!IsWatchdogMeasurableLeaf(proxies, node))
                {
                    return null;
                }
                // The controller's delay test is given 4000 ms, and the HTTP read below allows
                // 6000 ms. The extra time lets the controller report a timeout instead of the read
                // failing first.
                string url = ControllerProxiesUrl + "/" + Uri.EscapeDataString(node)
                    + "/delay?url=" + Uri.EscapeDataString("https://www.gstatic.com/generate_204")
                    + "&timeout=4000";
                int status;
                string body = ReadControllerWithStatus(url, 6000, out status);
                return WatchdogPolicy.NodeDelayVerdict(status, body);
            }
            catch (Exception ex)
            {
                HostLog("[watchdog] server check failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Performs a GET against the controller and returns the body, with the HTTP status in
        /// status. Error statuses still yield their status and body through WebException.Response.
        /// It returns null, with status left at 0, when there is no response or reading fails.
        /// </summary>
        private static string ReadControllerWithStatus(string url, int timeoutMs, out int status)
        {
            status = 0;
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";
            // A null proxy sends the loopback call directly instead of through any configured
            // proxy.
            req.Proxy = null;
            req.KeepAlive = false;
            req.Headers[HttpRequestHeader.Authorization] = "Bearer " + MihomoControllerSecret;
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            HttpWebResponse resp = null;
            try
            {
                try
                {
                    resp = (HttpWebResponse)req.GetResponse();
                }
                catch (WebException wex)
                {
                    resp = wex.Response as HttpWebResponse;
                    if (resp == null)
                    {
                        return null;
                    }
                }
                status = (int)resp.StatusCode;
                Stream stream = resp.GetResponseStream();
                if (stream == null)
                {
                    return "";
                }
                using (StreamReader sr = new StreamReader(stream, Encoding.UTF8))
                {
                    return sr.ReadToEnd();
                }
            }
            catch
            {
                return null;
            }
            finally
            {
                // The response is closed on every path, including early returns, and errors from
                // closing are ignored.
                if (resp != null)
                {
                    try
                    {
                        resp.Close();
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Returns the id of every open connection whose "chains" array contains node, matched
        /// exactly. The break adds each connection at most once, and any missing or mistyped part
        /// of the JSON yields a shorter or empty list.
        /// </summary>
        private static List<string> ConnectionIdsThrough(string node)
        {
            List<string> ids = new List<string>();
            string raw = ReadControllerJson(ControllerConnectionsUrl, 3000);
            if (string.IsNullOrEmpty(raw))
            {
                return ids;
            }
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            Dictionary<string, object> root = serializer.Deserialize<Dictionary<string, object>>(raw);
            object conns;
            if (root == null || !root.TryGetValue("connections", out conns))
            {
                return ids;
            }
            System.Collections.IEnumerable all = conns as System.Collections.IEnumerable;
            if (all == null)
            {
                return ids;
            }
            foreach (object o in all)
            {
                Dictionary<string, object> conn = o as Dictionary<string, object>;
                if (conn == null || !conn.ContainsKey("id"))
                {
                    continue;
                }
                System.Collections.IEnumerable chains = conn.ContainsKey("chains") ? conn["chains"] as System.Collections.IEnumerable : null;
                if (chains == null)
                {
                    continue;
                }
                foreach (object chain in chains)
                {
                    if (string.Equals(Convert.ToString(chain), node, StringComparison.Ordinal))
                    {
                        ids.Add(Convert.ToString(conn["id"]));
                        break;
                    }
                }
            }
            return ids;
        }

        /// <summary>
        /// Sends one DELETE per id with a 1 s timeout. Failures are only reflected in the count
        /// written to the log.
        /// </summary>
        private static void CloseConnectionIds(List<string> ids)
        {
            if (ids == null || ids.Count == 0)
            {
                return;
            }
            int closed = 0;
            foreach (string id in ids)
            {
                string url = ControllerConnectionsUrl + "/" + Uri.EscapeDataString(id);
                if (SendControllerRequest("DELETE", url, null, 1000))
                {
                    closed++;
                }
            }
            HostLog("[watchdog] closed " + closed + " of " + ids.Count + " connection(s) through the dead server");
        }

        /// <summary>
        /// Restarts the 10 s traffic sampler. The first tick comes 10 s after the start, and the
        /// sampler is reset so counts from an earlier run do not carry over.
        /// </summary>
        private void StartWatchdogStallSampler()
        {
            lock (watchdogStallTimerLock)
            {
                if (watchdogStallTimer != null)
                {
                    try
                    {
                        // Disposing a threading timer does not wait for a callback that is already
                        // running. The busy flag in SampleWatchdogStall keeps an old tick and a
                        // new tick from overlapping.
                        watchdogStallTimer.Dispose();
                    }
                    catch
                    {
                    }
                }
                lock (watchdogStallSampler)
                {
                    watchdogStallSampler.Reset();
                }
                watchdogStallTimer = new System.Threading.Timer(
                    (s) => SampleWatchdogStall(),
                    null,
                    10000,
                    10000);
            }
        }

        private void StopWatchdogStallSampler()
        {
            lock (watchdogStallTimerLock)
            {
                if (watchdogStallTimer != null)
                {
                    try
                    {
                        watchdogStallTimer.Dispose();
                    }
                    catch
                    {
                    }
                }
                // Clearing the field lets a later StartWatchdogStallSampler run see that no timer
                // exists.
                watchdogStallTimer = null;
            }
        }

        private void SampleWatchdogStall()
        {
            // If the previous tick is still running, this tick is dropped instead of queuing
            // behind it.
            if (Interlocked.CompareExchange(ref watchdogStallBusy, 1, 0) != 0)
            {
                return;
            }
            try
            {
                if (!mihomoShouldRun || coreStartInProgress)
                {
                    return;
                }
                long down;
                long up;
                bool hasConnections;
                // When the read fails, the sampler is not fed at all, so a failed read does not
                // count as a stalled interval.
                if (!ReadCoreTrafficSample(out down, out up, out hasConnections))
                {
                    return;
                }
                bool stalled;
                lock (watchdogStallSampler)
                {
                    stalled = watchdogStallSampler.Sample(down, up, hasConnections);
                }
                // A check is requested only on a reported stall, when the policy is not in Fast
                // mode and no watchdog run is in progress. At least 15 s must also have passed
                // since the last result, so a check that just finished is not repeated.
                if (!stalled || watchdogPolicy.Fast || mihomoWatchdogBusy)
                {
                    return;
                }
                if (watchdogPolicy.MsSinceLastResult < 15000L)
                {
                    return;
                }
                HostLog("[watchdog] nothing received for " + 10
                    + " s with open connections - checking now");
                // The request is handed to RunOnUi because this callback runs on a timer thread.
                RunOnUi(delegate
                {
                    RequestImmediateWatchdog();
                });
            }
            catch (Exception ex)
            {
                HostLog("[watchdog] stall sample failed: " + ex.Message);
            }
            finally
            {
                Interlocked.Exchange(ref watchdogStallBusy, 0);
            }
        }

        /// <summary>
        /// Reads only the start of the connections response, at most 8 KB, to get the running byte
        /// totals and whether any connection is open. The totals must appear before the
        /// "connections" key; otherwise the method returns false. On any failure it returns false
        /// with down and up set to -1.
        /// </summary>
        private static bool ReadCoreTrafficSample(out long down, out long up, out bool hasConnections)
        {
            down = up = -1;
            hasConnections = false;
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(ControllerConnectionsUrl);
                req.Method = "GET";
                req.Proxy = null;
                req.KeepAlive = false;
                req.Headers[HttpRequestHeader.Authorization] = "Bearer " + MihomoControllerSecret;
                req.Timeout = 1000;
                req.ReadWriteTimeout = 1000;
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (Stream stream = resp.GetResponseStream())
                {
                    if (stream == null)
                    {
                        return false;
                    }
                    byte[] buf = new byte[8192];
                    int read = 0;
                    string chunk = "";
                    while (read < buf.Length)
                    {
                        int n = stream.Read(buf, read, buf.Length - read);
                        if (n <= 0)
                        {
                            break;
                        }
                        read += n;
                        // The whole buffer is decoded again on each read so that a key split
                        // across two reads is still found.
                        chunk = Encoding.UTF8.GetString(buf, 0, read);
                        int conns = chunk.IndexOf("\"connections\":", StringComparison.Ordinal);
                        // The key is 14 characters long, so 16 means at least two characters after
                        // the colon. That is enough to tell "[{" from "[]" when there is no
                        // whitespace between them.
                        if (conns >= 0 && chunk.Length >= conns + 16)
                        {
                            break;
                        }
                    }
                    try
                    {
                        // Aborting drops the rest of a response that may be large, since only its
                        // start is needed.
                        req.Abort();
                    }
                    catch
                    {
                    }
                    if (chunk.IndexOf("\"downloadTotal\"", StringComparison.Ordinal) < 0
                        || chunk.IndexOf("\"uploadTotal\"", StringComparison.Ordinal) < 0)
                    {
                        return false;
                    }
                    down = ExtractJsonLong(chunk, "downloadTotal");
                    up = ExtractJsonLong(chunk, "uploadTotal");
                    int ci = chunk.IndexOf("\"connections\":", StringComparison.Ordinal);
                    if (ci >= 0)
                    {
                        string tail = chunk.Substring(ci + "\"connections\":".Length).TrimStart();
                        // An array whose first non-blank character after "[" is "{" has at least
                        // one connection; "[]" leaves hasConnections false.
                        hasConnections = tail.StartsWith("[", StringComparison.Ordinal)
                            && tail.Substring(1).TrimStart().StartsWith("{", StringComparison.Ordinal);
                    }
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Follows "now" links from the primary group and returns the first group whose type is
        /// URLTest or Fallback, compared case-insensitively. It returns "" when the chain ends,
        /// repeats, or leaves the map without finding one.
        /// </summary>
        internal static string FindWatchdogAutoGroup(Dictionary<string, object> proxies, string primary)
        {
            if (proxies == null || !proxies.ContainsKey(primary))
            {
                return "";
            }
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            string current = primary;
            while (seen.Add(current) && proxies.ContainsKey(current))
            {
                Dictionary<string, object> info = proxies[current] as Dictionary<string, object>;
                if (info == null)
                {
                    break;
                }
                string type = info.ContainsKey("type") ? Convert.ToString(info["type"]) : "";
                if (string.Equals(type, "URLTest", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(type, "Fallback", StringComparison.OrdinalIgnoreCase))
                {
                    return current;
                }
                // Unlike FindWatchdogLeaf, an entry without "now" ends the search here with no
                // result.
                if (!info.ContainsKey("now"))
                {
                    break;
                }
                current = Convert.ToString(info["now"]);
            }
            return "";
        }

        private void StartMihomoWatchdog()
        {
            // The 60 s Forms timer is created only once. It is stopped, a network snapshot is
            // taken, and an immediate check is requested.
            RunOnUi(delegate
            {
                if (mihomoWatchdogTimer == null)
                {
                    mihomoWatchdogTimer = new System.Windows.Forms.Timer();
                    mihomoWatchdogTimer.Interval = 60000;
                    mihomoWatchdogTimer.Tick += MihomoWatchdogTick;
                }
                mihomoWatchdogTimer.Stop();
                watchdogNetworkSnapshot = PhysicalNetworkSnapshot();
                RequestImmediateWatchdog();
            });
            StartWatchdogStallSampler();
            if (routingTimer == null)
            {
                System.Threading.TimerCallback cb = delegate
                {
                    if (!mihomoShouldRun)
                    {
                        return;
                    }
                    SyncYoutubeGroup(false);
                    SweepProgramBypass();
                };
                // The routing timer is created dormant and armed only by the thread that installs
                // it. A losing concurrent call disposes its copy, so two starts cannot leave two
                // 15 s timers running.
                System.Threading.Timer created = new System.Threading.Timer(cb, null, Timeout.Infinite, Timeout.Infinite);
                if (Interlocked.CompareExchange(ref routingTimer, created, null) == null)
                {
                    created.Change(15000, 15000);
                }
                else
                {
                    created.Dispose();
                }
            }
            StartTunnelProgramTimer();
        }

        /// <summary>
        /// Resets active TCP connections that bypass the tunnel: those not bound to the tunnel
        /// address, not owned by the core process, and leading to a public remote address. Any
        /// error stops the whole loop, and only the error is logged.
        /// </summary>
        private void ResetTcpOutsideTunnel()
        {
            int reset = 0;
            try
            {
                // The tunnel address is converted with the same BitConverter layout that the code
                // assumes for row.LocalAddr, so the two can be compared directly.
                uint tunIp = BitConverter.ToUInt32(System.Net.IPAddress.Parse("28.0.0.1").GetAddressBytes(), 0);
                // hostPid stays -1 when the core is missing or has exited. Cast to uint for the
                // comparison below, it becomes 4294967295.
                int hostPid = -1;
                try
                {
                    Process core = mihomoProcess;
                    if (core != null && !core.HasExited)
                    {
                        hostPid = core.Id;
                    }
                }
                catch
                {
                }
                foreach (TcpOwnerTable.Row row in TcpOwnerTable.Read())
                {
                    if (!row.IsActive || row.LocalAddr == tunIp || row.Pid == (uint)hostPid)
                    {
                        continue;
                    }
                    byte[] addr = BitConverter.GetBytes(row.LocalAddr);
                    // Loopback (127.x) and unspecified (0.x) local addresses are skipped. addr[0]
                    // is the first octet under the byte layout used above.
                    if (addr[0] == 127 || addr[0] == 0)
                    {
                        continue;
                    }
                    // Because RemoteHostOrder is in host order, shifting by 24 gives the first
                    // octet. Ranges 10/8, 127/8, 0/8 and 224 and above are skipped.
                    uint ip = row.RemoteHostOrder;
                    uint o1 = ip >> 24;
                    uint o2 = (ip >> 16) & 0xff;
                    if (o1 == 10 || o1 == 127 || o1 == 0 || o1 >= 224)
                    {
                        continue;
                    }
                    if (o1 == 172 && o2 >= 16 && o2 <= 31)
                    {
                        continue;
                    }
                    if (o1 == 192 && o2 == 168)
                    {
                        continue;
                    }
                    if (o1 == 169 && o2 == 254)
                    {
                        continue;
                    }
                    if (TcpOwnerTable.Reset(row))
                    {
                        reset++;
                    }
                }
            }
            catch (Exception ex)
            {
                HostLog("[anon] reset of connections outside the tunnel failed: " + ex.Message);
                return;
            }
            HostLog("[anon] reset " + reset + " connection(s) opened outside the tunnel before the mode");
        }

        /// <summary>
        /// Combines bursts of requests into one bypass sweep 400 ms after the first request.
        /// Example: calls at 0, 100 and 300 ms give a single sweep at about 400 ms.
        /// </summary>
        private void ScheduleProgramBypassSweep()
        {
            if (Interlocked.CompareExchange(ref programBypassScheduled, 1, 0) != 0)
            {
                return;
            }
            Task.Delay(400).ContinueWith(delegate
            {
                // The flag is cleared before the sweep starts, so a request made during the sweep
                // schedules one more sweep instead of being lost.
                Interlocked.Exchange(ref programBypassScheduled, 0);
                SweepProgramBypass();
            });
        }
    }
}
