/*
 * Checks reachability in three ways: plain HTTP requests sent directly, a HEAD request to a host
 * that resolves to a tunnel address, and calls to the local controller API. The controller calls
 * pin group members, follow each group's "now" chain, measure delays and force auto groups to
 * re-test. Watchdog code sends window visibility, watchdog state and network changes to the web
 * view as JSON messages. It delays network-change checks with a one-second UI timer. It also
 * detects when an auto group has switched servers, and counts tunnel stalls over a ten-minute
 * window to start a background switch. Shared state includes watchdogPolicy and
 * probeWindowVisible, the locked autoStallEvents queue, and the Interlocked flags
 * autoStallSwitching and watchdogNetworkMoved.
 */
using System;
using System.Collections.Generic;

namespace BraroLin {
    sealed partial class LanvilinForm {
        /// <summary>
        /// Returns true only if the host resolves to an IPv4 address that IsOurFakeIp accepts and a
        /// HEAD request to that address gets any HTTP answer. DNS, connect and other errors give
        /// false.
        /// </summary>
        static bool ProbeTunnelledHost(string host) {
            try {
                System.Net.IPAddress[] addresses = System.Net.Dns.GetHostAddresses(host);
                System.Net.IPAddress v4 = null;
                foreach (System.Net.IPAddress a in addresses)
                    if (a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) { v4 = a; break; }
                if (v4 == null || !IsOurFakeIp(v4.GetAddressBytes())) return false;
                // Connecting to the literal address avoids a second name lookup, and setting Host
                // on the next line keeps the original name in the request.
                System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create("http://" + v4 + "/");
                req.Host = host;
                req.Method = "HEAD";
                // A null proxy sends the request straight to the address and not through any
                // system proxy.
                req.Proxy = null;
                req.KeepAlive = false;
                req.AllowAutoRedirect = false;
                req.Timeout = 3500;
                req.ReadWriteTimeout = 3500;
                req.UserAgent = "ZenneMex/connectivity";
                using (System.Net.HttpWebResponse resp = (System.Net.HttpWebResponse)req.GetResponse()) return resp != null;
            } catch (System.Net.WebException webError) {
                // A WebException that carries a response means the far end replied with an error
                // status, such as 404, which still proves the path works.
                return webError.Response != null;
            } catch { return false; }
        }

        /// <summary>
        /// Uses a 3500 ms budget and drops the reason text.
        /// </summary>
        static bool ProbeDirectUrl(string url) {
            string err;
            return ProbeDirectUrl(url, 3500, out err);
        }

        /// <summary>
        /// Success means a status from 200 to 399. Redirects are not followed, so a 302 counts as
        /// success. err ends as "ok", "http-&lt;code&gt;" or a tag from ClassifyProbeError.
        /// </summary>
        static bool ProbeDirectUrl(string url, int timeoutMs, out string err) {
            err = "ok";
            try {
                System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
                req.Method = "GET";
                req.Proxy = null;
                req.KeepAlive = false;
                req.AllowAutoRedirect = false;
                req.Timeout = timeoutMs;
                req.ReadWriteTimeout = timeoutMs;
                req.UserAgent = "ZenneMex/connectivity";
                using (System.Net.HttpWebResponse resp = (System.Net.HttpWebResponse)req.GetResponse()) {
                    int code = (int)resp.StatusCode;
                    bool ok = code >= 200 && code < 400;
                    if (!ok) err = "http-" + code;
                    return ok;
                }
            } catch (System.Exception ex) {
                err = ClassifyProbeError(ex);
                return false;
            }
        }

        /// <summary>
        /// Maps an exception to one of "timeout", "connect", "dns" or "reset". Checks run in order:
        /// cancellation types, then HttpRequestException, then WebException.Status, then words in
        /// the message. Example: an IOException reading "Connection reset by peer" matches none of
        /// the typed checks and hits "reset"; a message with none of the words falls through to
        /// "connect".
        /// </summary>
        static string ClassifyProbeError(System.Exception error) {
            if (error is System.Threading.Tasks.TaskCanceledException || error is OperationCanceledException) return "timeout";
            if (error is System.Net.Http.HttpRequestException) return "connect";
            // A null message becomes empty, so the word checks simply miss.
            string message = error.Message ?? "";
            System.Net.WebException webError = error as System.Net.WebException;
            if (webError != null && webError.Status == System.Net.WebExceptionStatus.Timeout) return "timeout";
            if (webError != null && webError.Status == System.Net.WebExceptionStatus.ConnectFailure) return "connect";
            if (webError != null && webError.Status == System.Net.WebExceptionStatus.NameResolutionFailure) return "dns";
            if (webError != null && webError.Status == System.Net.WebExceptionStatus.ReceiveFailure) return "reset";
            // Order matters: a message that holds both "time" and "host" is classed as "timeout".
            if (message.IndexOf("time", StringComparison.OrdinalIgnoreCase) >= 0) return "timeout";
            if (message.IndexOf("reset", StringComparison.OrdinalIgnoreCase) >= 0) return "reset";
            if (message.IndexOf("host", StringComparison.OrdinalIgnoreCase) >= 0) return "dns";
            return "connect";
        }

        // Before anything is judged, put the member the chosen cabinet should use under its group.
        static void ApplyStartSelections(Dictionary<string, object> payload) {
            // Only a nested Dictionary<string, object> under "selections", the shape a JSON object
            // takes after JavaScriptSerializer, is used. Any other shape gives null and the method
            // does nothing.
            Dictionary<string, object> selections = payload != null && payload.ContainsKey("selections") ? payload["selections"] as Dictionary<string, object> : null;
            if (selections == null || selections.Count == 0) return;
            System.Web.Script.Serialization.JavaScriptSerializer serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            List<string> refused = new List<string>(); int applied = 0;
            foreach (System.Collections.Generic.KeyValuePair<string, object> kv in selections) {
                string member = System.Convert.ToString(kv.Value);
                // Entries with an empty group or member are skipped and are not listed as refused.
                if (string.IsNullOrEmpty(kv.Key) || string.IsNullOrEmpty(member)) continue;
                // The YoutubeServerRouting group is never pinned here.
                if (kv.Key == YoutubeServerRouting.Group) continue;
                // The group name is escaped because group names can contain spaces or non-ASCII
                // text.
                string url = "http://127.0.0.1:" + ControllerPort + "/proxies/" + System.Uri.EscapeDataString(kv.Key);
                string body = serializer.Serialize(new Dictionary<string, object>{ { "name", member } });
                // The PUTs run one after another. Each failure is saved as "group=member" for the
                // single summary log line.
                if (SendControllerRequest("PUT", url, body, 3000)) applied++; else refused.Add(kv.Key + "=" + member);
            }
            HostLog("[select] pinned " + applied + " before the check" + (refused.Count > 0 ? "; refused: " + string.Join("; ", refused) : ""));
        }

        /// <summary>
        /// Follows "now" links from the group and returns the names it reached joined by arrows,
        /// without the start group. Example: if A points to B and B points to node X, and X has no
        /// "now", the result is "B → X". If the first read fails, the result is "?".
        /// </summary>
        static string DescribeGroupPath(string group) {
            List<string> path = new List<string>();
            string next = group;
            // The four-hop cap stops the loop when groups point at each other.
            for (int hops = 0; hops < 4 && !string.IsNullOrEmpty(next); hops++) {
                string raw = ReadControllerJson("http://127.0.0.1:" + ControllerPort + "/proxies/" + System.Uri.EscapeDataString(next), 1000);
                if (raw == null) break;
                // Pulls the "now" string out of the raw JSON text, allowing escaped quotes,
                // without a full parse. Regex.Unescape then turns escapes like \" back into
                // characters.
                System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(raw, "\"now\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
                if (!m.Success) break;
                next = System.Text.RegularExpressions.Regex.Unescape(m.Groups[1].Value);
                path.Add(next);
            }
            return path.Count > 0 ? string.Join(" → ", path.ToArray()) : "?";
        }

        // Measured straight through the controller instead of on a port: the answer comes out of
        // the tunnel itself, so a return means there is something listening on the far end.
        static bool WaitForTunnelReady(int timeoutMs) {
            // Polls until a 2xx answer arrives or timeoutMs runs out, with a 300 ms pause after an
            // ordinary failure. Time is checked only between attempts, so the total can go past
            // timeoutMs by the length of one probe.
            System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
            string group = PrimaryGroupName;
            // These flags make the GLOBAL fallback and the forced re-test each happen at most once
            // per call.
            bool stepIn = false, retested = false;
            int attempts = 0; string lastAnswer = "";
            while (watch.ElapsedMilliseconds < timeoutMs) {
                attempts++;
                int status = ProbeProxyDelay(group, out lastAnswer);
                if (status >= 200 && status < 300) {
                    HostLog("tunnel ready: group=" + group + " via " + DescribeGroupPath(group) + " after " + watch.ElapsedMilliseconds + "ms attempts=" + attempts);
                    return true;
                }
                // The first 404 switches to GLOBAL and retries at once, without sleeping.
                if (status == 404 && !stepIn) {
                    // Nothing serves this group, so look at GLOBAL instead.
                    stepIn = true;
                    group = "GLOBAL";
                    continue;
                }
                // A 404 for GLOBAL as well counts as ready, so a missing delay endpoint does not
                // block the caller.
                if (status == 404) { HostLog("tunnel probe skipped: no delay endpoint for group after " + watch.ElapsedMilliseconds + "ms"); return true; }
                // A status of 0 means no HTTP response at all. Example: attempt 1 gets 504, then a
                // sleep; attempt 2 gets 504 and triggers the re-test; attempt 3 follows with no
                // pause.
                if (!retested && attempts >= 2 && (status == 408 || status == 504 || status == 0)) {
                    // A stale auto group still pointing at the previous server is a real answer
                    // of a real problem, so measuring it back-to-back now finds the node that
                    // works instead of sitting out most of the wait first.
                    retested = true;
                    RetestGroupsOnPath(group);
                    continue;
                }
                System.Threading.Thread.Sleep(300);
            }
            HostLog("tunnel delay not confirmed within " + timeoutMs + "ms (attempts=" + attempts + ") via " + DescribeGroupPath(group) + ", last answer: " + lastAnswer);
            return false;
        }

        // Forces a full re-measure of every auto group the choice passes through, one after the
        // other.
        static void RetestGroupsOnPath(string selector) {
            // WatchdogPath begins with the selector itself, so starting at index 1 re-measures
            // only the groups below it. Failures are logged and not thrown, so the caller's wait
            // loop keeps going.
            try {
                Dictionary<string, object> proxies = ReadControllerProxies();
                List<string> path = WatchdogPath(proxies, selector);
                int retested = 0;
                for (int i = 1; i < path.Count; i++) {
                    Dictionary<string, object> entry = proxies != null && proxies.ContainsKey(path[i]) ? proxies[path[i]] as Dictionary<string, object> : null;
                    if (!IsAutoGroupEntry(entry)) continue;
                    // The response is thrown away; only the re-test the call triggers matters.
                    // Each group gets up to 6000 ms, one after another.
                    ReadControllerJson("http://127.0.0.1:" + ControllerPort + "/group/" + System.Uri.EscapeDataString(path[i]) + "/delay?timeout=2000&url=" + System.Uri.EscapeDataString("https://www.gstatic.com/generate_204"), 6000);
                    retested++;
                }
                HostLog("[regroup] " + retested + " group(s) re-tested, now via " + DescribeGroupPath(selector));
            } catch (System.Exception ex) { HostLog("[regroup] skipped: " + ex.Message); }
        }

        /// <summary>
        /// Same probe without the answer text.
        /// </summary>
        static int ProbeProxyDelay(string group) {
            string answer;
            return ProbeProxyDelay(group, out answer);
        }

        /// <summary>
        /// Returns the HTTP status, or 0 when no response came back. answer holds the code, "0
        /// &lt;WebExceptionStatus&gt;", "0 &lt;exception type&gt;", or the code followed by up to
        /// 120 characters of the response body.
        /// </summary>
        static int ProbeProxyDelay(string group, out string answer) {
            answer = "";
            try {
                string url = "http://127.0.0.1:" + ControllerPort + "/proxies/" + System.Uri.EscapeDataString(group) +
                    "/delay?timeout=2000&url=" + System.Uri.EscapeDataString("http://www.gstatic.com/generate_204");
                System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
                req.Method = "GET";
                req.Proxy = null;
                req.KeepAlive = false;
                req.Headers[System.Net.HttpRequestHeader.Authorization] = "Bearer " + MihomoControllerSecret;
                // The delay check asks for 2000 ms, and CoreCheckTimeoutMs limits both the connect
                // and the read for this request.
                req.Timeout = CoreCheckTimeoutMs;
                req.ReadWriteTimeout = CoreCheckTimeoutMs;
                using (System.Net.HttpWebResponse resp = (System.Net.HttpWebResponse)req.GetResponse()) { answer = ((int)resp.StatusCode).ToString(); return (int)resp.StatusCode; }
            } catch (System.Net.WebException webError) {
                System.Net.HttpWebResponse httpResp = webError.Response as System.Net.HttpWebResponse;
                // No HTTP response means a transport failure, which WaitForTunnelReady handles
                // like 408 or 504.
                if (httpResp == null) { answer = "0 " + webError.Status; return 0; }
                // The controller explains itself in the body — keep it, a bare code hides why.
                string body = "";
                // If reading the body fails, the body stays empty and the status code is still
                // returned.
                try { using (System.IO.Stream s = httpResp.GetResponseStream()) using (System.IO.StreamReader r = new System.IO.StreamReader(s, System.Text.Encoding.UTF8)) body = r.ReadToEnd(); } catch {}
                // Flattening and capping the body keeps lastAnswer to one short log line.
                body = body.Replace("\r", " ").Replace("\n", " ").Trim();
                if (body.Length > 120) body = body.Substring(0, 120);
                answer = ((int)httpResp.StatusCode).ToString() + " " + body;
                return (int)httpResp.StatusCode;
            } catch (System.Exception ex) { answer = "0 " + ex.GetType().Name; return 0; }
        }

        static bool IsControllerReady() {
            // Quick check with a 750 ms budget.
            return IsControllerReady(750);
        }

        /// <summary>
        /// True only for a 2xx from ControllerVersionUrl sent with the bearer header; any exception
        /// gives false.
        /// </summary>
        static bool IsControllerReady(int timeoutMs) {
            try {
                System.Net.HttpWebRequest req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(ControllerVersionUrl);
                req.Method = "GET";
                req.Proxy = null;
                req.KeepAlive = false;
                req.Headers[System.Net.HttpRequestHeader.Authorization] = "Bearer " + MihomoControllerSecret;
                req.Timeout = timeoutMs;
                req.ReadWriteTimeout = timeoutMs;
                using (System.Net.HttpWebResponse resp = (System.Net.HttpWebResponse)req.GetResponse()) {
                    int code = (int)resp.StatusCode;
                    return code >= 200 && code < 300;
                }
            } catch {
                return false;
            }
        }

        protected override void OnVisibleChanged(EventArgs e) {
            base.OnVisibleChanged(e);
            PublishProbeVisibility();
        }

        void PublishProbeVisibility() {
            // A minimized window counts as hidden even while Visible is true.
            bool visible = Visible && WindowState != System.Windows.Forms.FormWindowState.Minimized;
            // probeWindowVisible holds the last value sent, so only real changes are posted.
            if (probeWindowVisible == visible) return;
            probeWindowVisible = visible;
            PostProbeEvent("window_visibility", new Dictionary<string, object>{ { "visible", visible } });
        }

        /// <summary>
        /// Runs on the UI thread and posts {"type": name, "state": state}. The message is dropped
        /// if the web view is not ready yet, and errors are swallowed.
        /// </summary>
        void PostProbeEvent(string name, object state) {
            RunOnUi(delegate {
                try {
                    if (webView != null && webView.CoreWebView2 != null) {
                        System.Web.Script.Serialization.JavaScriptSerializer s = new System.Web.Script.Serialization.JavaScriptSerializer();
                        webView.CoreWebView2.PostWebMessageAsJson(s.Serialize(new Dictionary<string, object>{ { "type", name }, { "state", state } }));
                    }
                } catch {}
            });
        }

        object WatchdogSnapshot() {
            return new Dictionary<string, object>{ { "snapshot", watchdogPolicy.Snapshot() }, { "visible", probeWindowVisible } };
        }

        /// <summary>
        /// Returns false when watchdogPolicy rejects the result. Otherwise it logs any change in
        /// fast mode and posts the new state. It returns true only while the tunnel should run and
        /// the generation is still current, so callers should act only on true.
        /// </summary>
        bool RecordWatchdogResult(int generation, bool healthy, bool controllerReady) {
            bool wasFast = watchdogPolicy.Fast;
            if (!watchdogPolicy.Record(generation, healthy, controllerReady)) return false;
            if (wasFast != watchdogPolicy.Fast) HostLog("[watchdog] fast mode " + (watchdogPolicy.Fast ? "on" : "off"));
            PostProbeEvent("watchdog_state", WatchdogSnapshot());
            return mihomoShouldRun && watchdogPolicy.IsCurrent(generation);
        }

        void RequestImmediateWatchdog() {
            if (!mihomoShouldRun) return;
            // If a tick is already running, the request is saved as pending and the tick is not
            // run a second time.
            if (mihomoWatchdogBusy) { watchdogImmediatePending = true; return; }
            MihomoWatchdogTick(null, EventArgs.Empty);
        }

        /// <summary>
        /// A resume is handled at once. Other network events start a one-shot one-second timer: the
        /// Tick handler stops it and compares PhysicalNetworkSnapshot with the last one, and an
        /// unchanged snapshot does nothing.
        /// </summary>
        void ScheduleImmediateWatchdog(bool resume) {
            RunOnUi(delegate {
                if (resume) {
                    AutoOnNetworkChanged(true);
                    // Interlocked sets the flag so the watchdog, on another thread, sees the move.
                    System.Threading.Interlocked.Exchange(ref watchdogNetworkMoved, 1);
                    PostProbeEvent("network_changed", new Dictionary<string, object>{ { "resume", true } });
                    RequestImmediateWatchdog();
                    return;
                }
                if (watchdogNetworkTimer == null) {
                    // The timer is created once and reused for all later events.
                    watchdogNetworkTimer = new System.Windows.Forms.Timer();
                    watchdogNetworkTimer.Interval = 1000;
                    watchdogNetworkTimer.Tick += delegate {
                        watchdogNetworkTimer.Stop();
                        string snapshot = PhysicalNetworkSnapshot();
                        if (snapshot == watchdogNetworkSnapshot) return;
                        watchdogNetworkSnapshot = snapshot;
                        AutoOnNetworkChanged(false);
                        System.Threading.Interlocked.Exchange(ref watchdogNetworkMoved, 1);
                        PostProbeEvent("network_changed", new Dictionary<string, object>{ { "resume", false } });
                        RequestImmediateWatchdog();
                    };
                }
                // The timer starts only when it is not running, so events inside that second add
                // no delay and lead to one check.
                if (!watchdogNetworkTimer.Enabled) watchdogNetworkTimer.Start();
            });
        }

        /// <summary>
        /// Reads the primary group's current "now" name and looks for "Авто" or "auto", ignoring
        /// case. Example: "Auto EU" gives true, and a named server gives false and is logged.
        /// </summary>
        bool PrimaryOnAuto(string primary) {
            Dictionary<string, object> proxies = ReadControllerProxies();
            Dictionary<string, object> entry = proxies != null && !string.IsNullOrEmpty(primary) && proxies.ContainsKey(primary) ? proxies[primary] as Dictionary<string, object> : null;
            string now = entry != null && entry.ContainsKey("now") ? System.Convert.ToString(entry["now"]) : "";
            bool auto = now.IndexOf("Авто", StringComparison.OrdinalIgnoreCase) >= 0 || now.IndexOf("auto", StringComparison.OrdinalIgnoreCase) >= 0;
            if (!auto) HostLog("[notify] switch inside the server the person chose (" + now + ") - no notice");
            return auto;
        }

        void NotifyServerSwitched(string fromServer, string toServer) {
            try {
                DateTime now = DateTime.UtcNow;
                // AppNotices.ServerSwitchAllowed decides whether enough time has passed since
                // lastServerSwitchNoticeUtc.
                if (!AppNotices.ServerSwitchAllowed(lastServerSwitchNoticeUtc, now)) {
                    HostLog("[notify] server switch notice skipped (shown less than 10 minutes ago)");
                    return;
                }
                // The time is saved before the notice is shown, so a notice that fails to show
                // still starts the quiet period.
                lastServerSwitchNoticeUtc = now;
                string title, body;
                AppNotices.ServerSwitchText(fromServer, toServer, out title, out body);
                RunOnUi(delegate { ShowNotification(new Dictionary<string, object> { { "title", title }, { "message", body }, { "tag", "server_switch" } }); });
            } catch (Exception error) {
                HostLog("[notify] server switch notice failed: " + error.Message);
            }
        }

        /// <summary>
        /// Forces the primary path's auto group to re-measure and compares its leaf before and
        /// after. Connection ids through the old leaf are returned only when the old leaf is
        /// missing from the delay results and a different leaf is now chosen. Every early exit
        /// returns an empty list.
        /// </summary>
        List<string> RefreshWatchdogAutoGroup() {
            List<string> changed = new List<string>();
            string primary = watchdogPrimaryGroup;
            if (string.IsNullOrWhiteSpace(primary)) return changed;
            Dictionary<string, object> proxies = ReadControllerProxies();
            string autoGroup = FindWatchdogAutoGroup(proxies, primary);
            if (string.IsNullOrWhiteSpace(autoGroup)) return changed;
            string before = FindWatchdogLeaf(proxies, primary);
            // The test gets 5000 ms, and the 6500 ms HTTP budget leaves room around it.
            string url = "http://127.0.0.1:" + ControllerPort + "/group/" + System.Uri.EscapeDataString(autoGroup) + "/delay?url=" + System.Uri.EscapeDataString("https://www.gstatic.com/generate_204") + "&timeout=5000";
            string delayResponse = ReadControllerJson(url, 6500);
            HostLog("[watchdog] auto group remeasure " + (!string.IsNullOrEmpty(delayResponse) ? "complete" : "failed"));
            if (string.IsNullOrEmpty(delayResponse) || string.IsNullOrEmpty(before)) return changed;
            Dictionary<string, object> delays = null;
            try { delays = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(delayResponse); } catch { delays = null; }
            // If the old leaf appears in the delay map, it answered, so no switch counts.
            if (delays == null || delays.ContainsKey(before)) return changed;
            // Proxies are read again because the re-measure may have changed the selection.
            string after = FindWatchdogLeaf(ReadControllerProxies(), primary);
            if (string.IsNullOrEmpty(after) || after == before) return changed;
            changed = ConnectionIdsThrough(before);
            HostLog("[watchdog] auto switched \"" + before + "\" -> \"" + after + "\" (old server did not answer), " + changed.Count + " connection(s) through it to close");
            // The user gets a notice only when the primary group is itself on an auto choice.
            if (PrimaryOnAuto(primary)) NotifyServerSwitched(before, after);
            return changed;
        }

        static string AutoStallProbeUrl(Uri source) {
            // Only HTTPS on the default port is tracked. Example: the cabinet host on port 8443
            // returns null.
            if (source == null || !source.IsAbsoluteUri || source.Scheme != Uri.UriSchemeHttps || !source.IsDefaultPort) return null;
            if (source.Host.Equals(CabinetRemoteHost, StringComparison.OrdinalIgnoreCase)) return CabinetApiProbeUrl;
            // The two other hosts count only for paths under /api/.
            if ((source.Host.Equals("service-main.example", StringComparison.OrdinalIgnoreCase) || source.Host.Equals("service-mirror.example", StringComparison.OrdinalIgnoreCase))
                && source.AbsolutePath.StartsWith("/api/", StringComparison.Ordinal)) return FallbackApiProbeUrl;
            return null;
        }

        // A request to the cabinet API that hangs through the tunnel while the same host answers
        // direct points at the node. Three of those inside ten minutes move off it.
        void NoteTunnelApiHung(Uri source) {
            // Stalls are ignored while the tunnel should not run, while in anon mode, in
            // route-only mode, or when AutoReplacesLegacy says so.
            if (!mihomoShouldRun || !string.IsNullOrEmpty(anonModeServer) || lastMihomoRouteOnly) return;
            if (AutoReplacesLegacy()) return;
            string probeUrl = AutoStallProbeUrl(source);
            if (probeUrl == null) return;
            int count;
            lock (autoStallEvents) {
                // A new probe URL clears the queue, so stalls against different APIs never add up.
                if (autoStallProbeUrl != probeUrl) { autoStallEvents.Clear(); autoStallProbeUrl = probeUrl; }
                DateTime now = DateTime.UtcNow;
                autoStallEvents.Enqueue(now);
                while (autoStallEvents.Count > 0 && (now - autoStallEvents.Peek()).TotalSeconds > 600.0) autoStallEvents.Dequeue();
                count = autoStallEvents.Count;
                // Clearing at three means the next switch needs three new stalls.
                if (count >= 3) autoStallEvents.Clear();
            }
            HostLog("[watchdog] request through the tunnel hung, direct answered (" + count + " in " + 10 + " min)");
            if (count < 3) return;
            // Only one background switch runs at a time. A trigger that arrives during a switch is
            // dropped, and its events are already cleared.
            if (System.Threading.Interlocked.CompareExchange(ref autoStallSwitching, 1, 0) != 0) return;
            System.Threading.Tasks.Task.Run(delegate {
                try {
                    // The tunnel flag is checked again inside the task because the tunnel may have
                    // stopped in the meantime.
                    List<string> ids = mihomoShouldRun ? SwitchAutoAwayFromStalledNode(probeUrl) : null;
                    if (ids != null && ids.Count > 0) CloseConnectionIds(ids);
                } catch (Exception error) { HostLog("[watchdog] auto stall switch failed: " + error.Message); }
                finally { System.Threading.Interlocked.Exchange(ref autoStallSwitching, 0); }
            });
        }

        /// <summary>
        /// Returns start followed by each "now" target. It stops at an empty name, a missing entry,
        /// an entry without "now", or a name already seen. Example: A→B→A gives [A, B].
        /// </summary>
        static List<string> WatchdogPath(Dictionary<string, object> proxies, string start) {
            List<string> path = new List<string>();
            HashSet<string> visited = new HashSet<string>(StringComparer.Ordinal);
            string current = start;
            while (!string.IsNullOrEmpty(current) && visited.Add(current)) {
                path.Add(current);
                Dictionary<string, object> entry = proxies != null && proxies.ContainsKey(current) ? proxies[current] as Dictionary<string, object> : null;
                if (entry == null || !entry.ContainsKey("now")) break;
                current = System.Convert.ToString(entry["now"]);
            }
            return path;
        }

        static bool IsAutoGroupEntry(Dictionary<string, object> entry) {
            string type = entry != null && entry.ContainsKey("type") ? System.Convert.ToString(entry["type"]) : "";
            // URLTest and Fallback count as auto groups, ignoring case; a null entry is not one.
            return string.Equals(type, "URLTest", StringComparison.OrdinalIgnoreCase) || string.Equals(type, "Fallback", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The set is shared, so it is read under its lock.
        /// </summary>
        bool IsAutoStalled(string name) { lock (autoStalledNodes) return autoStalledNodes.Contains(name); }

        /// <summary>
        /// Returns the delay in ms only when the node delay test gives a positive value and the
        /// node's entry then shows extra[probeUrl].alive as true. Otherwise it returns 0, meaning
        /// the node is unusable. It makes two controller reads, of 6500 ms and 1000 ms.
        /// </summary>
        int MeasureAutoCandidate(string node, string probeUrl) {
            string nodeUrl = "http://127.0.0.1:" + ControllerPort + "/proxies/" + System.Uri.EscapeDataString(node);
            // The controller is told that both 200 and 405 are acceptable statuses from probeUrl.
            string delayUrl = nodeUrl + "/delay?url=" + System.Uri.EscapeDataString(probeUrl) + "&expected=200/405&timeout=" + CoreCheckTimeoutMs;
            System.Web.Script.Serialization.JavaScriptSerializer serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            string delayBody = ReadControllerJson(delayUrl, 6500);
            if (string.IsNullOrEmpty(delayBody)) return 0;
            Dictionary<string, object> delay = serializer.Deserialize<Dictionary<string, object>>(delayBody);
            if (delay == null || !delay.ContainsKey("delay")) return 0;
            int score = System.Convert.ToInt32(delay["delay"]);
            if (score <= 0) return 0;
            string entryBody = ReadControllerJson(nodeUrl, 1000);
            if (string.IsNullOrEmpty(entryBody)) return 0;
            Dictionary<string, object> entry = serializer.Deserialize<Dictionary<string, object>>(entryBody);
            object extra, result, alive;
            // Equals(alive, true) needs a boxed bool true; a string "true" or a missing key gives
            // 0.
            if (entry == null || !entry.TryGetValue("extra", out extra) || !(extra is Dictionary<string, object>) || !((Dictionary<string, object>)extra).TryGetValue(probeUrl, out result) || !(result is Dictionary<string, object>) || !((Dictionary<string, object>)result).TryGetValue("alive", out alive) || !Equals(alive, true)) return 0;
            return score;
        }

        /// <summary>
        /// Keys are option labels and values are node names. Every key gets a score, with 0 for
        /// failures and exceptions. Example: {a:n1, b:n2} with n2 down gives {a:123, b:0}.
        /// </summary>
        Dictionary<string, int> MeasureAutoCandidates(Dictionary<string, string> options, string probeUrl) {
            Dictionary<string, int> result = new Dictionary<string, int>(StringComparer.Ordinal);
            // Up to five nodes are measured at once. The shared dictionary is written only under
            // its lock.
            System.Threading.Tasks.Parallel.ForEach(options, new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = 5 }, delegate(System.Collections.Generic.KeyValuePair<string, string> option) {
                int score = 0;
                try { score = MeasureAutoCandidate(option.Value, probeUrl); } catch {}
                lock (result) result[option.Key] = score;
            });
            return result;
        }
    }
}
