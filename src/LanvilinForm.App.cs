/*
 * Sends the app's HTTP requests either directly or through a relay channel that seals each request
 * with a relay key and posts it to a fixed host through a short list of edge IPv4 addresses.
 * HttpRequest picks the route from the tunnel state and a remembered verdict on the direct path,
 * and for GET and HEAD it races both routes. CdnSend tries the endpoints in turn within one
 * deadline, and each relay answer may carry hints that CdnApplyHints uses to replace the edge list
 * or key id and save them to disk. cdnEdges and cdnKid are shared under cdnGate, while the
 * direct-path verdict lives in two tick fields changed through Interlocked. The rest are thin
 * loopback controller wrappers, tray, balloon and window handlers, and the startup release of the
 * kill switch and IPv6 block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace BraroLin {
  internal sealed partial class LanvilinForm : Form {
    // Only public IPv4 addresses are kept, at most 16 distinct ones.
      internal static List<string> CdnValidEdges(IEnumerable raw) {
        // Input order is kept and the first occurrence of an address wins.
        List<string> edges = new List<string>();
        if (raw == null) return edges;
        foreach (object item in raw) {
          // A null item becomes an empty string here, which fails to parse and is skipped.
          string text = Convert.ToString(item);
          IPAddress ip;
          if (!IPAddress.TryParse(text, out ip)) continue;
          // IPv6 addresses are dropped even when public.
          if (ip.AddressFamily != AddressFamily.InterNetwork) continue;
          if (IsLocalNetworkAddress(ip)) continue;
          byte[] raw4 = ip.GetAddressBytes();
          if (raw4[0] == 0 || raw4[0] >= 224) continue;
          // Duplicates are detected on the raw text as given, not on the parsed address.
          if (edges.Contains(text)) continue;
          edges.Add(text);
          // Once 16 addresses are collected, the remaining items are never read.
          if (edges.Count >= 16) break;
        }
        return edges;
      }

      // An empty set of addresses is ignored; only a known key id is accepted.
      internal static void CdnApplyHints(object rawHints) {
        // Anything that is not a string-keyed dictionary is ignored without logging.
        Dictionary<string, object> hints = rawHints as Dictionary<string, object>;
        if (hints == null) return;
        try {
          List<string> collected = new List<string>();
          object endpoints;
          // An endpoint contributes addresses only if its sni, host and path all equal the
          // built-in values. A missing key compares as an empty string.
          if (hints.TryGetValue("endpoints", out endpoints) && endpoints is IEnumerable) {
            foreach (object item in (IEnumerable)endpoints) {
              Dictionary<string, object> endpoint = item as Dictionary<string, object>;
              if (endpoint == null) continue;
              if (!endpoint.ContainsKey("ips")) continue;
              if (Convert.ToString(endpoint.ContainsKey("sni") ? endpoint["sni"] : "") != CdnSni) continue;
              if (Convert.ToString(endpoint.ContainsKey("host") ? endpoint["host"] : "") != CdnHost) continue;
              if (Convert.ToString(endpoint.ContainsKey("path") ? endpoint["path"] : "") != CdnPath) continue;
              // An "ips" value that is not enumerable becomes null, and CdnValidEdges then returns
              // an empty list.
              collected.AddRange(CdnValidEdges(endpoint["ips"] as IEnumerable));
            }
          }
          CdnCurrentEdges();
          object gateLock;
          bool gateTaken = false;
          // This is the expanded form of a lock statement. The gate is released in finally only if
          // gateTaken shows it was entered, and it serialises these updates with the cdnKid reads
          // in CdnSend.
          Monitor.Enter(gateLock = cdnGate, ref gateTaken);
          try {
            bool changed = false;
            // Each endpoint's list was capped on its own, so the merged list is deduplicated and
            // capped at 16 again.
            collected = collected.Distinct().Take(16).ToList();
            // An empty result keeps the current edges. The same addresses in a different order
            // count as a change, because SequenceEqual compares order.
            if (collected.Count > 0 && !collected.SequenceEqual(cdnEdges)) {
              cdnEdges = collected;
              changed = true;
            }
            object rawKid;
            int newKid;
            // The kid must parse as an int, have an entry in CdnServerKeys and differ from the
            // current one.
            if (hints.TryGetValue("kid", out rawKid) && int.TryParse(Convert.ToString(rawKid), out newKid)
              && CdnServerKeys.ContainsKey(newKid) && newKid != cdnKid) {
              cdnKid = newKid;
              changed = true;
            }
            // The store is rewritten only when the edges or the key id actually changed.
            if (!changed) return;
            string path = CdnStorePath();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The JSON {"kid":…,"ips":[…]} is written as UTF-8 without a BOM while the gate is
            // still held, so two concurrent updates cannot interleave their writes.
            File.WriteAllText(path, new JavaScriptSerializer().Serialize(new Dictionary<string, object> {
              { "kid", cdnKid }, { "ips", cdnEdges } }), new UTF8Encoding(false));
          } finally {
            if (gateTaken) Monitor.Exit(gateLock);
          }
        } catch (Exception ex) {
          // Any failure, including a failed write, is logged and swallowed. In-memory changes
          // already made before the failure stay in effect.
          HostLog("[cdn] hints not applied: " + ex.Message);
        }
      }

      // Up to three random edges are tried, then the host itself.
      // timeoutMs is the total budget of the call, not of each attempt.
      internal static Dictionary<string, object> CdnSend(string method, string url,
          IEnumerable<KeyValuePair<string, string>> headers, byte[] body, int timeoutMs, int viaPort = 0) {
        // Only GET and HEAD are treated as safe to repeat on another endpoint after a failure.
        bool idempotent = method.Equals("GET", StringComparison.OrdinalIgnoreCase)
          || method.Equals("HEAD", StringComparison.OrdinalIgnoreCase);
        List<string> endpoints = CdnCurrentEdges();
        // The seed comes from a fresh GUID, so calls made at the same moment do not shuffle the
        // edges the same way.
        Random random = new Random(Guid.NewGuid().GetHashCode());
        // Sorting by a random key shuffles the edges, and at most three are kept. Each one
        // connects to the edge address but presents the built-in SNI, Host and Path.
        List<CdnEndpoint> order = endpoints.OrderBy(e => random.Next()).Take(3)
          .Select(e => new CdnEndpoint { Connect = e, Sni = CdnSni, Host = CdnHost, Path = CdnPath }).ToList();
        // The last attempt connects to the host name itself, with SNI equal to the host.
        order.Add(new CdnEndpoint { Connect = CdnHost, Sni = CdnHost, Host = CdnHost, Path = CdnPath });
        // The budget is at least 5000 ms, so a timeoutMs of 2000 still gives a 5000 ms deadline.
        DateTime deadline = DateTime.UtcNow.AddMilliseconds(Math.Max(5000, timeoutMs));
        // The plain request and its Unix-seconds timestamp are built once, so every attempt
        // carries the same plaintext. Only the sealed envelope is made again per attempt.
        byte[] plain = Encoding.UTF8.GetBytes(CdnPlainRequest(method, url, headers, body,
          (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds));
        string lastError = "no edges";
        foreach (CdnEndpoint endpoint in order) {
          // Time left is measured before each attempt. Below 1000 ms the loop stops and the
          // remaining endpoints are never tried.
          int remaining = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
          if (remaining < 1000) break;
          int keyId;
          // The key id is reread under the gate on each attempt, so a hint applied by an earlier
          // answer takes effect at once.
          lock (cdnGate) keyId = cdnKid;
          CdnKeys keys;
          // Without the relay's key nothing can be sealed; that is a channel failure before sending.
          string serverKey;
          if (!CdnServerKeys.TryGetValue(keyId, out serverKey)) throw new CdnFailure("no relay key " + keyId, false);
          // Seal fills keys, and only those keys can open this attempt's response.
          string outer = CdnEnvelope.ToBase64Url(CdnEnvelope.Seal(
            CdnEnvelope.FromBase64Url(serverKey), (byte)keyId, plain, out keys, null, null));
          bool sent = false;
          try {
            byte[] response;
            // The first limit is capped at 5000 ms and the second is the whole remaining budget.
            // With 12000 ms left, the values are 5000 and 12000.
            int status = CdnTransport.Get(endpoint, outer, Math.Min(5000, remaining), remaining, out response, out sent, viaPort);
            // A 404 moves on to the next endpoint, whatever the method.
            if (status == 404) { lastError = "transport 404"; continue; }
            // A 429 ends the whole call without trying the other endpoints, reported with
            // MayHaveArrived false.
            if (status == 429) throw new CdnFailure("transport 429", false);
            if (status == 200) {
              byte[] innerBody;
              // The answer is opened with this attempt's keys, which yields the inner map with
              // "s", "h" and optional "g" and "gw", plus the inner body.
              Dictionary<string, object> inner = CdnEnvelope.Open(keys, response, out innerBody);
              // Hints are applied before the gateway check, so they take effect even when the
              // gateway reports an error.
              if (inner.ContainsKey("g")) CdnApplyHints(inner["g"]);
              if (inner.ContainsKey("gw")) {
                string gw = Convert.ToString(inner["gw"]);
                // Only the first word of the gateway text goes into the message. MayHaveArrived is
                // true only when the text starts with "upstream".
                throw new CdnFailure("gateway: " + gw.Split(' ')[0],
                  gw.StartsWith("upstream", StringComparison.OrdinalIgnoreCase));
              }
              Dictionary<string, string> respHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
              Dictionary<string, object> headerMap = inner.ContainsKey("h") ? inner["h"] as Dictionary<string, object> : null;
              if (headerMap != null) foreach (KeyValuePair<string, object> kv in headerMap) respHeaders[kv.Key] = Convert.ToString(kv.Value);
              // A missing "s" throws a KeyNotFoundException, which the general catch below treats
              // like any other failed attempt.
              int respStatus = Convert.ToInt32(inner["s"]);
              // Variant A means the answer came through an edge address, and variant B means it
              // came through the host itself.
              HostLog("[cdn] answered through the channel (variant " + (endpoint.Connect == CdnHost ? "B" : "A")
                + (viaPort > 0 ? ", outside the tunnel" : "") + "), status " + respStatus);
              // The inner body is decoded as UTF-8 text, and header lookups ignore case.
              return new Dictionary<string, object> { { "status", respStatus }, { "body", Encoding.UTF8.GetString(innerBody) }, { "headers", respHeaders } };
            }
            // For other statuses, GET and HEAD move on to the next endpoint.
            lastError = "transport " + status;
            // A mutating request that may have reached the server is not retried.
            if (!idempotent && status >= 500) throw new CdnFailure(lastError, true);
          } catch (CdnFailure) {
            // CdnFailure is rethrown unchanged, so a 429, a gateway error or a mutating 5xx is
            // never retried on another endpoint.
            throw;
          } catch (Exception ex) {
            lastError = ex.GetType().Name;
            // The transport sets sent. A mutating request that failed before anything was sent
            // still moves on to the next endpoint.
            if (sent && !idempotent) throw new CdnFailure(lastError, true);
          }
        }
        // Reached when every endpoint was tried or the budget ran out. The failure carries
        // MayHaveArrived false.
        throw new CdnFailure("channel failed: " + lastError, false);
      }

      // A failed direct path is remembered for ten minutes, a working one for a minute.
      private static bool CdnDirectBad() {
        // The direct path counts as bad while the current time is before the stored ticks. A value
        // of 0 means it is not marked bad.
        return DateTime.UtcNow.Ticks < Interlocked.Read(ref cdnDirectBadUntilTicks);
      }
      private static void CdnNoteDirectBad() {
        // The path is marked bad ten minutes from now.
        Interlocked.Exchange(ref cdnDirectBadUntilTicks, DateTime.UtcNow.AddMinutes(10).Ticks);
      }
      private static void CdnNoteDirectOk() {
        Interlocked.Exchange(ref cdnDirectBadUntilTicks, 0);
        // Success clears the bad mark and opens a trust window of CdnDirectOkSeconds, during which
        // HttpRequest skips the pre-send probe for mutating requests.
        Interlocked.Exchange(ref cdnDirectOkUntilTicks, DateTime.UtcNow.AddSeconds(CdnDirectOkSeconds).Ticks);
      }
      private static void CdnForgetNetwork() {
        // Clearing both marks makes the next request judge the direct path afresh.
        Interlocked.Exchange(ref cdnDirectBadUntilTicks, 0);
        Interlocked.Exchange(ref cdnDirectOkUntilTicks, 0);
      }

      /// <summary>
      /// Opens a TCP connection and completes a TLS 1.2 handshake without sending any request. The
      /// timeout applies separately to the connect and to the handshake, so the check can take up
      /// to twice timeoutMs.
      /// </summary>
      private static bool CdnDirectOpens(string url, int timeoutMs) {
        try {
          Uri uri = new Uri(url);
          using (TcpClient client = new TcpClient(AddressFamily.InterNetwork)) {
            Task connect = client.ConnectAsync(uri.Host, uri.Port);
            // The pending connect is observed before the method gives up, and the using block
            // disposes the client.
            if (!connect.Wait(timeoutMs)) { CdnObserve(connect); return false; }
            SslStream tls = new SslStream(client.GetStream(), false);
            try {
              // This accepts TLS 1.2 only, offers no client certificates and skips the revocation
              // check.
              Task handshake = tls.AuthenticateAsClientAsync(uri.Host, null, SslProtocols.Tls12, false);
              if (!handshake.Wait(timeoutMs)) { CdnObserve(handshake); return false; }
              return true;
            } finally { tls.Dispose(); }
          }
        } catch { return false; }
      }

      // A probe that lands after the race is already decided must not leave an unobserved
      // exception behind; whatever it reports no longer matters.
      private static void CdnObserve(Task task) {
        // Reading Exception marks the fault as observed. The continuation runs only for faulted
        // tasks.
        task.ContinueWith(finished => { var ignored = finished.Exception; },
          TaskContinuationOptions.OnlyOnFaulted);
      }

      private object HttpRequest(Dictionary<string, object> payload) {
        string method = payload != null && payload.ContainsKey("method")
          ? Convert.ToString(payload["method"]) : "GET";
        string url = payload != null && payload.ContainsKey("url")
          ? Convert.ToString(payload["url"]) : "";
        string body = payload != null && payload.ContainsKey("body")
          ? Convert.ToString(payload["body"]) : null;
        bool publicRequest = payload != null && payload.ContainsKey("publicRequest")
          && Convert.ToBoolean(payload["publicRequest"]);
        bool directFirst = payload != null && payload.ContainsKey("directFirst")
          && Convert.ToBoolean(payload["directFirst"]);
        // The gateway route is added only to the channel copy of the body. The direct path still
        // receives the original payload.
        byte[] cdnBody = body == null ? null : Encoding.UTF8.GetBytes(directFirst ? WithApiRoute(body, "gateway") : body);
        // In these cases the channel is never used and the request goes through the ordinary path
        // alone.
        if (AnonActive || publicRequest || IsControllerUrl(url) || !CdnRequestAllowed(method, url, cdnBody != null ? cdnBody.Length : 0))
          return HttpRequestPaths(payload);
        // The timeout is clamped to at least 1000 ms and at most 60000 ms; when absent,
        // 20000 ms is used.
        int timeoutMs = payload.ContainsKey("timeoutMs")
          ? Math.Max(1000, Math.Min(60000, Convert.ToInt32(payload["timeoutMs"]))) : 20000;
        List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>();
        Dictionary<string, object> raw = payload.ContainsKey("headers") ? payload["headers"] as Dictionary<string, object> : null;
        if (raw != null)
          foreach (KeyValuePair<string, object> kv in raw)
            headers.Add(new KeyValuePair<string, string>(kv.Key, Convert.ToString(kv.Value)));
        // The default user agent is added only when no User-Agent header is present, compared
        // without regard to case.
        if (!headers.Any(h => h.Key.Equals("User-Agent", StringComparison.OrdinalIgnoreCase)))
          headers.Add(new KeyValuePair<string, string>("user-agent", "ZenneMex-Windows/" + CurrentAppVersion));
        string hwid = CachedStableHwid();
        // The device header is added only when a hardware id is known and the caller did not set
        // one.
        if (!string.IsNullOrEmpty(hwid) && !headers.Any(h => h.Key.Equals("X-SM-Device", StringComparison.OrdinalIgnoreCase)))
          headers.Add(new KeyValuePair<string, string>("x-sm-device", hwid));
        // The x-hwid header is added only for URLs that contain /app/torrent-events.
        if (!string.IsNullOrEmpty(hwid) && url.IndexOf("/app/torrent-events", StringComparison.OrdinalIgnoreCase) >= 0
          && !headers.Any(h => h.Key.Equals("x-hwid", StringComparison.OrdinalIgnoreCase)))
          headers.Add(new KeyValuePair<string, string>("x-hwid", hwid));
        // JSON is assumed as the content type only when there is a body and no type was given.
        if (cdnBody != null && !headers.Any(h => h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)))
          headers.Add(new KeyValuePair<string, string>("content-type", "application/json"));
        bool idempotent = method.Equals("GET", StringComparison.OrdinalIgnoreCase)
          || method.Equals("HEAD", StringComparison.OrdinalIgnoreCase);
        // The channel's budget is capped at 25000 ms, and CdnSend raises anything below 5000 ms to
        // 5000 ms.
        Func<Dictionary<string, object>> channel = () => CdnSend(method, url, headers, cdnBody, Math.Min(timeoutMs, 25000), 0);
        // While the tunnel should run and its proxy port answers, the ordinary path is tried
        // first.
        if (mihomoShouldRun && IsLocalTcpEndpointReachable(ProxyPort)) {
          try {
            return HttpRequestPaths(payload);
          } catch (Exception flood) {
            // A mutating request that failed after it may have been sent is rethrown rather than
            // repeated.
            if (!idempotent && !CabinetFailedBeforeSend(flood)) throw;
            // The tunnel is up but broken: try the channel outside it.
            int viaPort = IsLocalTcpEndpointReachable(DirectProxyPort) ? DirectProxyPort : 0;
            // If the channel also fails, the caller sees the original tunnel error instead of the
            // channel's.
            try { return CdnSend(method, url, headers, cdnBody, Math.Min(timeoutMs, 25000), viaPort); } catch (CdnFailure) { throw flood; }
          }
        }
        if (CdnDirectBad()) {
          // A recent attempt already failed, so do not pay for the direct path again.
          try {
            // The channel goes first here, and the direct path is only the fallback.
            return channel();
          } catch (CdnFailure ex) {
            // A mutating request that may have reached the server surfaces as a timeout, so it is
            // not sent a second time over the direct path.
            if (!idempotent && ex.MayHaveArrived) throw new TimeoutException("Не дождались ответа от " + url);
            HostLog("[cdn] channel did not answer, trying the direct path: " + ex.Message);
          }
          // If the direct fallback throws, the exception propagates and the bad mark stays in
          // place.
          object afterChannel = HttpRequestPaths(payload);
          CdnNoteDirectOk();
          return afterChannel;
        }
        // A one-shot action goes direct unless the direct path does not even open.
        if (!idempotent) {
          // The probe is skipped while the trust window from a recent success is open.
          if (DateTime.UtcNow.Ticks >= Interlocked.Read(ref cdnDirectOkUntilTicks)
            && !CdnDirectOpens(url, 3000)) {
            // Marking the path bad sends the next ten minutes of requests channel-first.
            CdnNoteDirectBad();
            HostLog("[cdn] the direct path did not open in 3000 ms, nothing was sent, using the channel");
            try {
              return channel();
            } catch (CdnFailure ex) {
              // The same rule holds here: a mutating request that may have arrived becomes a
              // timeout rather than a second send.
              if (ex.MayHaveArrived) throw new TimeoutException("Не дождались ответа от " + url);
              HostLog("[cdn] channel did not answer, trying the direct path: " + ex.Message);
            }
          }
          // Success refreshes the trust window, so the next mutating request skips the probe.
          object directResult = HttpRequestPaths(payload);
          CdnNoteDirectOk();
          return directResult;
        }
        // GET and HEAD race the two routes, and the direct request starts at once on its own
        // long-running thread.
        Task<object> direct = Task.Factory.StartNew(() => (object)HttpRequestPaths(payload), TaskCreationOptions.LongRunning);
        CdnObserve(direct);
        // The direct outcome is recorded whenever it finishes, even after the channel has already
        // answered. A cancelled task changes neither mark.
        direct.ContinueWith(done => {
          if (done.IsFaulted) CdnNoteDirectBad();
          else if (done.Status == TaskStatus.RanToCompletion) CdnNoteDirectOk();
        }, TaskScheduler.Default);
        // The direct path gets a 3000 ms head start. If it faults within that time, the channel
        // starts at once.
        Task.WaitAny(new Task[] { direct }, 3000);
        if (direct.Status == TaskStatus.RanToCompletion) return direct.Result;
        // The channel starts only after the head start has run out or the direct attempt has
        // failed.
        Task<Dictionary<string, object>> through = Task.Factory.StartNew(channel, TaskCreationOptions.LongRunning);
        CdnObserve(through);
        // This wait has no timeout and returns index 0 for direct or 1 for the channel.
        int finished = Task.WaitAny(new Task[] { direct, through });
        if (finished == 0 && direct.Status == TaskStatus.RanToCompletion) return direct.Result;
        if (finished == 1 && through.Status == TaskStatus.RanToCompletion) return through.Result;
        // When the first task to finish did not succeed, the other task is awaited and its
        // exception swallowed.
        try { if (finished == 0) through.Wait(); else direct.Wait(); } catch (AggregateException) { }
        // A successful channel answer is preferred here, even if the direct task also completed.
        if (through.Status == TaskStatus.RanToCompletion) return through.Result;
        // If both failed, this rethrows the direct path's exception without the AggregateException
        // wrapper.
        return direct.GetAwaiter().GetResult();
      }

      private static string CdnFetchManifest(string url, int timeoutMs) {
        List<KeyValuePair<string, string>> h = new List<KeyValuePair<string, string>>() {
          new KeyValuePair<string, string>("user-agent", "ZenneMex-Windows/" + CurrentAppVersion) };
        // Manifests go through the channel only, as a GET without a body and without a via port.
        Dictionary<string, object> got = CdnSend("GET", url, h, null, timeoutMs);
        // A status other than 200 becomes an IOException. The body is returned as the text that
        // CdnSend decoded.
        int status = (int)got["status"];
        if (status != 200) throw new IOException("channel answered " + status);
        return (string)got["body"];
      }

    private static string ControllerGetJson(string path) {
      // Every controller helper targets the loopback address on ControllerPort, and reads allow
      // 2000 ms.
      return ReadControllerJson("http://127.0.0.1:" + ControllerPort + path, 2000);
    }

      private static bool ControllerPutLong(string path, string body) {
        // Unlike ControllerPut, which allows 6000 ms, this PUT uses CoreCheckTimeoutMs.
        return SendControllerRequest("PUT", "http://127.0.0.1:" + ControllerPort + path, body, CoreCheckTimeoutMs);
      }

        private static bool ControllerDelete(string path) {
          return SendControllerRequest("DELETE", "http://127.0.0.1:" + ControllerPort + path, null, 2000);
        }

          private static string ControllerReadJson(string path) {
            // Same request and timeout as ControllerGetJson.
            return ReadControllerJson("http://127.0.0.1:" + ControllerPort + path, 2000);
          }

            private static bool ControllerPut(string path, string body) {
              return SendControllerRequest("PUT", "http://127.0.0.1:" + ControllerPort + path, body, 6000);
            }

              private static bool ControllerDeleteEntry(string path) {
                return SendControllerRequest("DELETE", "http://127.0.0.1:" + ControllerPort + path, null, 2000);
              }

      private void OnWindowChromeRefresh(object sender, EventArgs e) {
        // The dark chrome is applied first, then the DPI is synced from the window.
        ApplyDarkWindowChrome();
        SyncDpiFromWindow();
      }

        private void PostToUi(System.Action action) {
          // BeginInvoke queues the action on the UI thread and returns without waiting for it.
          this.BeginInvoke((Delegate)action);
        }

          private void ShowRecoveringStatus() {
            // The UI is marked not ready and the rendering watch is stopped before the recovery
            // status is shown.
            uiReady = false;
            StopRenderingStartupWatch();
            ShowStartupStatus("Восстанавливаем окно ZenneMex…");
          }

            private static void LogWebViewLine(string line) {
              HostLog(line);
              // Only lines starting with the exact process-failure prefix are also recorded as a
              // crash report.
              if (line != null && line.StartsWith("[webview2] process failure: ", StringComparison.Ordinal))
                CrashReportFiles.RecordWebView(line);
            }

              private bool IsShuttingDown() {
                // The form counts as shutting down once shutdown has begun or the form is
                // disposed.
                return shutdownStarted || this.IsDisposed;
              }

                private void OnTrayToggleClick(object sender, EventArgs e) {
                  // TrayToggleAction decides which command the toggle sends.
                  SendTrayCommand(TrayToggleAction());
                }

                  private void OnTrayServersClick(object sender, EventArgs e) {
                    SendTrayCommand("servers");
                  }

                    private void OnTrayModeTunClick(object sender, EventArgs e) {
                      SendTrayCommand("mode_tun");
                    }

                      private void OnTrayModeRulesClick(object sender, EventArgs e) {
                        SendTrayCommand("mode_rules");
                      }

                        private void OnTrayOpenClick(object sender, EventArgs e) {
                          RestoreFromTray();
                        }

                          private void OnTrayRestoreClick(object sender, EventArgs e) {
                            RestoreFromTray();
                          }

                            private void OnTrayRenderingClick(object sender, EventArgs e) {
                              // The rendering mode is flipped to the opposite of its current
                              // state.
                              ChangeRenderingMode(!softwareRenderingActive, "tray action");
                            }

                              private void OnTrayExitClick(object sender, EventArgs e) {
                                ExitApplication();
                              }

                                private void OnTrayIconMouseClick(object sender, MouseEventArgs args) {
                                  // Clicks with any other button are ignored here.
                                  if (args.Button != MouseButtons.Left)
                                    return;
                                  ToggleTrayPanel();
                                }

                                  private void OnTrayIconMouseDoubleClick(object sender, MouseEventArgs args) {
                                    if (args.Button != MouseButtons.Left)
                                      return;
                                    // The tray panel is hidden before the window is restored.
                                    HideTrayPanel();
                                    RestoreFromTray();
                                  }

                                    private bool GetMihomoShouldRun() {
                                      return mihomoShouldRun;
                                    }

                                      private string GetTrayServerName() {
                                        return trayServerName;
                                      }

                                        private void OnBalloonShown(object sender, EventArgs e) {
                                          HostLog("[notify] shown by Windows" + (string.IsNullOrEmpty(trayBalloonTag) ? "" : ", tag=" + trayBalloonTag));
                                        }

                                          private void OnBalloonClicked(object sender, EventArgs e) {
                                            // The tag is cleared before it is handled, so one
                                            // balloon's action runs at most once.
                                            string tag = trayBalloonTag;
                                            trayBalloonTag = null;
                                            HostLog("[notify] clicked" + (string.IsNullOrEmpty(tag) ? "" : ", tag=" + tag));
                                            // A click on a balloon without a tag only restores the
                                            // window, and only when a WebView failure is pending.
                                            // Otherwise it does nothing.
                                            if (string.IsNullOrEmpty(tag) && pendingWebViewFailure != null) {
                                              HideTrayPanel();
                                              RestoreFromTray();
                                              return;
                                            }
                                            if (string.IsNullOrEmpty(tag))
                                              return;
                                            HideTrayPanel();
                                            RestoreFromTray();
                                            // For a tagged balloon, the window is restored first
                                            // and then the click is passed on with its tag.
                                            PostNotificationClick(tag);
                                          }

                                            private void OnBalloonClosed(object sender, EventArgs e) {
                                              // Closing a balloon drops its tag, so a later click
                                              // cannot act on it.
                                              trayBalloonTag = null;
                                            }

                                              private void OnHideToTrayRequested(object sender, EventArgs e) {
                                                HideToTray(false);
                                              }

                                                private void OnBringToFrontAfterRestart(object sender, EventArgs e) {
                                                  BringToFrontAfterRestart();
                                                }

                                                    private void OnMainFormClosing(object sender, FormClosingEventArgs args) {
                                                      // On an OS shutdown or a Task Manager close, cleanup
                                                      // runs synchronously and the close is allowed to
                                                      // proceed.
                                                      if (args.CloseReason == CloseReason.WindowsShutDown || args.CloseReason == CloseReason.TaskManagerClosing) {
                                                        allowApplicationExit = true;
                                                        PerformShutdownCleanup();
                                                        return;
                                                      }
                                                      // Any other close, when exit is not allowed, is
                                                      // cancelled and the window is hidden to the tray
                                                      // instead.
                                                      if (!allowApplicationExit && args.CloseReason != CloseReason.WindowsShutDown && args.CloseReason != CloseReason.TaskManagerClosing) {
                                                        args.Cancel = true;
                                                        HideToTray(true);
                                                        return;
                                                      }
                                                      // When exit is allowed but shutdown has not begun,
                                                      // the close is cancelled and shutdown starts. Once
                                                      // shutdownStarted is set, a later close goes
                                                      // through.
                                                      if (!shutdownStarted) {
                                                        args.Cancel = true;
                                                        BeginApplicationShutdown();
                                                      }
                                                    }

                                                      private void OnMainFormClosed(object sender, FormClosedEventArgs e) {
                                                        // Static SystemEvents and NetworkChange handlers are
                                                        // removed so that they no longer reference the
                                                        // closed form.
                                                        if (watchdogNetworkTimer != null)
                                                          watchdogNetworkTimer.Dispose();
                                                        browserRecovery.Dispose();
                                                        Microsoft.Win32.SystemEvents.SessionEnding -= OnSessionEnding;
                                                        Microsoft.Win32.SystemEvents.PowerModeChanged -= OnPowerModeChanged;
                                                        NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
                                                      }

                                                    private int CloseProfileWebViewProcesses() {
                                                      return CloseWebViewProcessesOfProfile(webViewUserDataFolder);
                                                    }

                                                      private void OnWebViewDownloadProgress(object sender, System.Net.DownloadProgressChangedEventArgs args) {
                                                        // The download progress is shown as a percentage on
                                                        // the startup screen.
                                                        ShowStartupStatus("Загружаю компонент Microsoft Edge WebView2… " + args.ProgressPercentage + "%");
                                                      }

                                                    internal void ReleaseStartupGuards() {
                                                      try {
                                                        bool holdAdopted = false;
                                                        try {
                                                          // An adopted update hold keeps the kill switch and
                                                          // its rules in place. If the check throws, the hold
                                                          // counts as not adopted.
                                                          holdAdopted = AdoptKillSwitchUpdateHold();
                                                        } catch (Exception ex) {
                                                          HostLog("[killswitch] update hold check failed: " + ex.Message);
                                                        }
                                                        if (!holdAdopted) {
                                                          try {
                                                            // Each release step is caught on its own, so a
                                                            // failure in one does not skip the steps after it.
                                                            ReleaseKillSwitch("startup recovery", true);
                                                          } catch (Exception ex) {
                                                            HostLog("[killswitch] startup recovery failed: " + ex.Message);
                                                          }
                                                          // The rule sweep waits until pending allow-rule work
                                                          // is done, or 60 s pass.
                                                          WaitForAllowRulesWork(60000);
                                                          try {
                                                            // The rule sweep runs only after the allow-rule work
                                                            // has finished or the wait has run out.
                                                            DisarmKillSwitchRules("startup recovery", true);
                                                          } catch (Exception ex) {
                                                            HostLog("[killswitch] startup rule sweep failed: " + ex.Message);
                                                          }
                                                        }
                                                        try {
                                                          // The IPv6 block is released whether or not an
                                                          // update hold was adopted.
                                                          ReleaseIpv6Block("startup recovery", true);
                                                        } catch (Exception ex) {
                                                          HostLog("[ipv6] startup recovery failed: " + ex.Message);
                                                        }
                                                      } finally {
                                                        // The event is set in finally, so anything waiting
                                                        // for the guards is released even if a step throws.
                                                        startupGuardsReleased.Set();
                                                      }
                                                    }

                                                      private static void RunEnsureLaunchTask(object state) {
                                                        // The state argument is unused. The signature
                                                        // matches callbacks that pass one state object.
                                                        EnsureLaunchTask();
                                                      }

                                                      private static void RunGuardWatcher(object state) {
                                                        StartGuardWatcher();
                                                      }

                                                        private void OnNavigationCompletedSyncRasterization(object sender, CoreWebView2NavigationCompletedEventArgs e) {
                                                          SyncWebViewRasterization();
                                                        }

                                                        private static bool IsPositiveCount(KeyValuePair<string, long> kv) {
                                                          // Only counts strictly greater than zero pass. These
                                                          // three helpers serve as LINQ selectors over
                                                          // name-to-count pairs.
                                                          return kv.Value > 0L;
                                                        }

                                                        private static long SelectCount(KeyValuePair<string, long> kv) {
                                                          return kv.Value;
                                                        }

                                                        private static string SelectKey(KeyValuePair<string, long> kv) {
                                                          return kv.Key;
                                                        }
  }
}
