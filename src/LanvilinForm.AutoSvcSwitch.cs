using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace BraroLin
{
    internal sealed partial class LanvilinForm : Form
    {
        /// <summary>
        /// Builds a SOCKS5 UDP request datagram. Two reserved zero bytes and a zero fragment byte
        /// are followed by an address type of 1 (IPv4), 4 (IPv6) or 3 (domain name), then the
        /// address and a big-endian port. The probe payload follows: "SMDC", a 4-byte big-endian
        /// seq and an 8-byte big-endian sentUs. It is padded with '.' until the payload alone
        /// reaches size, so the header does not count. For example, size 64 adds 48 dots after the
        /// 16 fixed payload bytes, while any size up to 16 adds none.
        /// </summary>
        internal static byte[] AutoUdpDatagram(string host, int port, int seq, long sentUs, int size)
        {
            var packet = new List<byte> { 0, 0, 0 };
            IPAddress address;
            if (IPAddress.TryParse(host, out address))
            {
                packet.Add((byte)(address.AddressFamily == AddressFamily.InterNetworkV6 ? 4 : 1));
                packet.AddRange(address.GetAddressBytes());
            }
            else
            {
                // A domain name is sent with a one-byte length prefix, which is the layout
                // AutoUdpSeq reads back through reply[4].
                byte[] name = Encoding.ASCII.GetBytes(host);
                packet.Add(3);
                packet.Add((byte)name.Length);
                packet.AddRange(name);
            }
            // High byte first, so port 443 becomes 0x01, 0xBB.
            packet.Add((byte)(port >> 8));
            packet.Add((byte)port);
            // Marks where padding is measured from, so the header length for each address type
            // does not change the payload size.
            int payloadStart = packet.Count;
            packet.AddRange(Encoding.ASCII.GetBytes("SMDC"));
            packet.AddRange(new[] { (byte)(seq >> 24), (byte)(seq >> 16), (byte)(seq >> 8), (byte)seq });
            for (int shift = 7; shift >= 0; shift--)
            {
                packet.Add((byte)(sentUs >> shift * 8));
            }
            while (packet.Count - payloadStart < size)
            {
                packet.Add((byte)'.');
            }
            return packet.ToArray();
        }

        /// <summary>
        /// Reads the seq back from a reply laid out like AutoUdpDatagram's output. It returns -1
        /// when the reply is null, shorter than 10 bytes, has an unknown address type, is too short
        /// for the marker and seq, or lacks "SMDC".
        /// </summary>
        internal static int AutoUdpSeq(byte[] reply)
        {
            if (reply == null || reply.Length < 10)
            {
                return -1;
            }
            // Payload offset = 4 header bytes + address + 2 port bytes. That gives 10 for IPv4, 22
            // for IPv6, and 7 plus the name length for a domain, so a 9-character name yields 16.
            // The 10-byte minimum above guarantees that reply[4] exists.
            int offset = reply[3] == 1 ? 10 : reply[3] == 4 ? 22 : reply[3] == 3 ? 7 + reply[4] : -1;
            if (offset < 0 || reply.Length < offset + 8 || Encoding.ASCII.GetString(reply, offset, 4) != "SMDC")
            {
                return -1;
            }
            return reply[offset + 4] << 24 | reply[offset + 5] << 16 | reply[offset + 6] << 8 | reply[offset + 7];
        }

        /// <summary>
        /// Applies a step change unless shadow mode is active for a shadowable service. In shadow
        /// mode only telemetry is written and the method still returns true. A real switch first
        /// asks the controller to select the step's target and returns false if the controller
        /// refuses. It then optionally closes connections still running through the old step,
        /// records the pick with its expiry, and stamps RepinMs.
        /// </summary>
        private bool AutoSvcSwitch(AutoService svc, AutoSvcState st, string from, string to, string why, long until, bool shadowable, Dictionary<string, object> extra, bool closeFrom = true)
        {
            long now = AutoNow();
            bool shadow = AutoSvcShadow(shadowable);
            if (!shadow)
            {
                if (!AutoSvcPut(svc, to))
                {
                    HostLog("[svc] " + svc.Id + ": \"" + svc.Select + "\" refused \"" + svc.Target(to) + "\"");
                    return false;
                }
                // Closing happens only after a successful PUT, so a refused switch leaves existing
                // connections through the old step alone.
                if (closeFrom && !string.IsNullOrEmpty(from) && from != to)
                {
                    AutoSvcCloseStep(svc, from);
                }
                lock (autoGate)
                {
                    // A "slow" reason is stored as "slow_trial"; telemetry below still receives
                    // the raw reason.
                    AutoSvcNet().SvcPick[svc.Id] = new AutoSvcPick { Step = to, UntilMs = until, Why = why == "slow" ? "slow_trial" : why };
                }
                // Restarts the 10-second quiet window AutoSvcRepin waits before it may override
                // the controller again.
                st.RepinMs = now;
            }
            // A "stall" switch is logged even when from equals to, so re-picking the same step
            // after a stall stays visible. The clock value is divided by 1000 because AutoNow
            // counts milliseconds.
            if (from != to || why == "stall")
            {
                autoTelemetry.SvcEvent(now / 1000, "svc_switch", svc.Id, from, to, why, shadow, extra);
            }
            return true;
        }

        /// <summary>
        /// Selects the step's target inside the service's selector group through the controller. It
        /// returns false without any request when the step has no target, and otherwise returns the
        /// PUT result under a 3-second timeout.
        /// </summary>
        private bool AutoSvcPut(AutoService svc, string step)
        {
            string target = svc.Target(step);
            if (string.IsNullOrEmpty(target))
            {
                return false;
            }
            // The group name is escaped as one path segment, so spaces or slashes in it stay
            // inside the segment.
            string url = "http://127.0.0.1:" + ControllerPort + "/proxies/" + Uri.EscapeDataString(svc.Select);
            return SendControllerRequest("PUT", url, new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "name", target } }), 3000);
        }

        /// <summary>
        /// Resets the service's selector group to the first member of its "all" list. A live
        /// controller read is tried first, and the cached proxies are the fallback. If the group or
        /// its list is missing or empty, nothing is sent. The PUT result is ignored.
        /// </summary>
        private void AutoSvcUnpick(AutoService svc)
        {
            Dictionary<string, object> proxies = ReadControllerProxies() ?? autoSvcProxies;
            Dictionary<string, object> group = proxies != null && proxies.ContainsKey(svc.Select) ? proxies[svc.Select] as Dictionary<string, object> : null;
            IEnumerable all = group != null && group.ContainsKey("all") ? group["all"] as IEnumerable : null;
            string first = all != null ? all.Cast<object>().Select(o => Convert.ToString(o)).FirstOrDefault() : null;
            if (string.IsNullOrEmpty(first))
            {
                return;
            }
            string url = "http://127.0.0.1:" + ControllerPort + "/proxies/" + Uri.EscapeDataString(svc.Select);
            SendControllerRequest("PUT", url, new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "name", first } }), 3000);
        }

        /// <summary>
        /// Puts the picked step back when the controller's group shows another member. Nothing
        /// happens in shadow mode for "dc", within 10 seconds of the last switch or repin, or when
        /// the cached group has no "now" value.
        /// </summary>
        private void AutoSvcRepin(AutoService svc, AutoSvcState st, AutoSvcPick pick, long now)
        {
            if (AutoSvcShadow(svc.Id == "dc") || now - st.RepinMs < 10000)
            {
                return;
            }
            // Uses the cached proxies snapshot rather than a live read, so drift is noticed only
            // after that cache is refreshed.
            Dictionary<string, object> proxies = autoSvcProxies;
            Dictionary<string, object> group = proxies != null && proxies.ContainsKey(svc.Select) ? proxies[svc.Select] as Dictionary<string, object> : null;
            string current = group != null && group.ContainsKey("now") ? Convert.ToString(group["now"]) : "";
            string wanted = svc.Target(pick.Step);
            if (current.Length == 0 || current == wanted)
            {
                return;
            }
            // Stamped before the PUT, so a controller that keeps refusing is retried at most once
            // every 10 seconds.
            st.RepinMs = now;
            HostLog("[svc] " + svc.Id + ": \"" + svc.Select + "\" was reset to \"" + current + "\" - putting \"" + wanted + "\" back");
            AutoSvcPut(svc, pick.Step);
        }

        /// <summary>
        /// Closes every controller connection that AutoSvcConnThrough maps to the given step. Each
        /// DELETE gets 1.5 seconds. The log reports how many succeeded out of how many matched, so
        /// "closed 2 of 3" means one DELETE failed.
        /// </summary>
        private void AutoSvcCloseStep(AutoService svc, string step)
        {
            List<AutoConn> connections = AutoReadConnections();
            Dictionary<string, object> proxies = autoSvcProxies;
            if (connections == null || proxies == null)
            {
                return;
            }
            var groups = AutoSvcGroups(svc, proxies);
            List<string> ids = connections.Where(c => AutoSvcConnThrough(svc, step, groups, c)).Select(c => c.Id).ToList();
            if (ids.Count == 0)
            {
                return;
            }
            int closed = 0;
            foreach (string id in ids)
            {
                if (SendControllerRequest("DELETE", ControllerConnectionsUrl + "/" + Uri.EscapeDataString(id), null, 1500))
                {
                    closed++;
                }
            }
            HostLog("[svc] " + svc.Id + ": closed " + closed + " of " + ids.Count + " connection(s) through \"" + step + "\"");
        }

        /// <summary>
        /// Runs work on a long-running task, with at most one such task at a time. It returns false
        /// without running anything while autoSvcWorkBusy is 1. Exceptions are logged, and the flag
        /// is cleared in finally so a failed check does not block later ones. AutoSvcBadPress reads
        /// the same flag to skip non-"yt" services while work is in flight.
        /// </summary>
        private bool AutoSvcBackground(Action work)
        {
            if (Interlocked.CompareExchange(ref autoSvcWorkBusy, 1, 0) != 0)
            {
                return false;
            }
            Task.Factory.StartNew(() =>
            {
                try
                {
                    work();
                }
                catch (Exception ex)
                {
                    HostLog("[svc] background check failed: " + ex.Message);
                }
                finally
                {
                    Interlocked.Exchange(ref autoSvcWorkBusy, 0);
                }
            }, TaskCreationOptions.LongRunning);
            return true;
        }

        /// <summary>
        /// Snapshots each service's current step, keeping only non-empty steps last seen within 60
        /// seconds. A step seen 61 seconds ago is left out.
        /// </summary>
        private Dictionary<string, object> AutoSvcCur()
        {
            var current = new Dictionary<string, object>();
            long now = AutoNow();
            lock (autoGate)
            {
                foreach (KeyValuePair<string, AutoSvcState> entry in autoSvcStates)
                {
                    if (entry.Value.Step.Length > 0 && now - entry.Value.StepRxMs <= 60000)
                    {
                        current[entry.Key] = entry.Value.Step;
                    }
                }
            }
            return current;
        }

        /// <summary>
        /// Handles the user's "bad" report. Each service with a step seen within SvcRecentMin
        /// minutes moves to another step, and the rejected step is held as disliked. For "yt" the
        /// next step comes from AutoSvcRules.NextStep, skipping held steps. Other services are
        /// skipped while background work runs; otherwise they are probed in bursts by DcChoose,
        /// with each probe sent to telemetry. The result lists one entry per successful switch,
        /// with a shadow flag when it was only simulated.
        /// </summary>
        private List<object> AutoSvcBadPress()
        {
            var pressed = new List<object>();
            if (autoServices.Count == 0 || autoSvcProxies == null)
            {
                return pressed;
            }
            long now = AutoNow();
            AutoNetMemory net = AutoSvcNet();
            foreach (AutoService svc in autoServices)
            {
                AutoSvcState st = AutoSvcStateOf(svc.Id);
                string from = st.Step;
                if (from.Length == 0 || now - st.StepRxMs > AutoSelectorCore.Minutes(autoParams.SvcRecentMin))
                {
                    continue;
                }
                string to;
                if (svc.Id == "yt")
                {
                    to = AutoSvcRules.NextStep(svc, from, s => AutoSvcSkip(svc, net, s, now));
                }
                else
                {
                    if (Volatile.Read(ref autoSvcWorkBusy) != 0)
                    {
                        continue;
                    }
                    to = AutoSvcRules.DcChoose(svc, null,
                        s => s == from || AutoSvcSkip(svc, net, s, now),
                        s => AutoDcBurst(svc, s, autoParams.DcBurstN, autoParams.DcBurstMs),
                        autoParams,
                        (s, burst) => autoTelemetry.SvcProbe(svc.Id, s, burst, burst.Good(autoParams)));
                }
                // A null choice means no usable alternative was found; choosing the current step
                // again is not a change.
                if (to == null || to == from)
                {
                    continue;
                }
                long hold = now + AutoSelectorCore.Minutes(autoParams.SvcDislikeHoldMin);
                lock (autoGate)
                {
                    // The dislike hold is written before the switch and stays even if the
                    // controller refuses it.
                    net.SvcHold[AutoSvcRules.HoldKey(svc.Id, "dislike", from)] = hold;
                }
                st.TrialFrom = st.TrialTo = "";
                bool shadow = AutoSvcShadow(svc.Id == "dc");
                // "dc" keeps its pick for DcMemoH hours, converted to milliseconds, so 2.5 hours
                // gives 9,000,000 ms. Other services keep theirs until the dislike hold ends.
                long until = svc.Id == "dc" ? now + (long)Math.Round(autoParams.DcMemoH * 3600000.0) : hold;
                if (AutoSvcSwitch(svc, st, from, to, "user_bad", until, svc.Id == "dc", null, true))
                {
                    HostLog("[svc] bad press: " + svc.Id + " \"" + from + "\" -> \"" + to + "\"" + (shadow ? " (shadow)" : ""));
                    var entry = new Dictionary<string, object> { { "svc", svc.Id }, { "from", from }, { "to", to } };
                    if (shadow)
                    {
                        entry["shadow"] = true;
                    }
                    pressed.Add(entry);
                }
            }
            return pressed;
        }

        /// <summary>
        /// Whole seconds since the Unix epoch in UTC, with the fraction truncated.
        /// </summary>
        private static long UnixNow()
        {
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        private static string HostsPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZenneMex", "hosts-list.json");
        }

        /// <summary>
        /// Returns the cached signed address list, loading it from disk once per process. The
        /// hostsLoaded flag is set before the read, so a missing or broken file is not retried.
        /// Later calls return null once Expires is no longer after now, though the expired list
        /// stays in memory. The first call returns whatever FromSigned accepted, with a minimum seq
        /// of 0. It also restores hostsSavedUnix from "savedAt".
        /// </summary>
        internal static HostsFile CurrentHostsFile()
        {
            lock (hostsGate)
            {
                if (hostsLoaded)
                {
                    return hostsFile != null && hostsFile.Expires > UnixNow() ? hostsFile : null;
                }
                hostsLoaded = true;
                try
                {
                    string path = HostsPath();
                    if (File.Exists(path))
                    {
                        var saved = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(path, Encoding.UTF8)) as Dictionary<string, object>;
                        object file;
                        if (saved != null && saved.TryGetValue("file", out file) && file is Dictionary<string, object>)
                        {
                            hostsFile = HostsList.FromSigned((Dictionary<string, object>)file, 0, UnixNow());
                            object savedAt;
                            if (saved.TryGetValue("savedAt", out savedAt))
                            {
                                long.TryParse(Convert.ToString(savedAt, CultureInfo.InvariantCulture), out hostsSavedUnix);
                            }
                        }
                    }
                }
                catch
                {
                    // Any read or parse failure leaves no cached list. Because hostsLoaded is
                    // already true, it stays that way until AcceptHostsFile stores one.
                    hostsFile = null;
                }
                return hostsFile;
            }
        }

        /// <summary>
        /// Validates a signed list against the current seq through FromSigned. If it is accepted,
        /// the list replaces the cache and is saved as {file, savedAt} in UTF-8 without a byte
        /// order mark. Write failures are ignored, so the list stays accepted in memory even if
        /// persisting fails.
        /// </summary>
        private static bool AcceptHostsFile(Dictionary<string, object> signed, string source)
        {
            HostsFile current = CurrentHostsFile();
            HostsFile accepted = HostsList.FromSigned(signed, current != null ? current.Seq : 0, UnixNow());
            if (accepted == null)
            {
                return false;
            }
            lock (hostsGate)
            {
                hostsFile = accepted;
                hostsSavedUnix = UnixNow();
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(HostsPath()));
                    // Raw is parsed back into an object so the saved file holds nested JSON rather
                    // than an escaped string.
                    var file = new JavaScriptSerializer().DeserializeObject(accepted.Raw) as Dictionary<string, object>;
                    File.WriteAllText(HostsPath(), new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "file", file }, { "savedAt", hostsSavedUnix } }), new UTF8Encoding(false));
                }
                catch
                {
                }
            }
            HostLog("[hosts] signed address list #" + accepted.Seq + " accepted from " + source + " (" + accepted.Api.Count + " api)");
            return true;
        }

        /// <summary>
        /// Accepts a list pushed by the caller, labelled with payload "source" or "app". It returns
        /// the current state whether or not the list was accepted.
        /// </summary>
        private object HostsOffer(Dictionary<string, object> payload)
        {
            Dictionary<string, object> file = payload != null && payload.ContainsKey("file") ? payload["file"] as Dictionary<string, object> : null;
            if (file != null)
            {
                AcceptHostsFile(file, Convert.ToString(payload.ContainsKey("source") ? payload["source"] : "app"));
            }
            return HostsState();
        }

        /// <summary>
        /// State reported to callers. An expired or absent list reads as seq 0 with empty api and
        /// site lists, while savedAt still shows the last save.
        /// </summary>
        private object HostsState()
        {
            HostsFile current = CurrentHostsFile();
            return new Dictionary<string, object>
            {
                { "seq", current != null ? current.Seq : 0 },
                { "savedAt", hostsSavedUnix },
                { "api", current != null
                    ? current.Api.Select<HostsEntry, object>(e => new Dictionary<string, object> { { "base", e.Base }, { "ip", e.Ip } }).ToList()
                    : new List<object>() },
                { "site", current != null ? current.Site.Cast<object>().ToList() : new List<object>() },
                { "builtin", HostsList.BuiltinApi.Cast<object>().ToList() },
            };
        }

        /// <summary>
        /// Fetches a newer signed list, throttled and single-flight. It returns HostsState in every
        /// case. Candidate URLs are each known API base plus "/app/hosts", with duplicates dropped,
        /// then the fixed repository URL, then the DNS-over-HTTPS answers. All are tried directly
        /// first. A second pass through the local proxy runs only if the proxy should run and its
        /// port answers. The first list accepted ends the search.
        /// </summary>
        private object HostsRefresh(Dictionary<string, object> payload)
        {
            string reason = payload != null && payload.ContainsKey("reason") ? Convert.ToString(payload["reason"]) : "";
            long now = UnixNow();
            // Forces the one-time disk load so hostsSavedUnix is known before the startup check.
            CurrentHostsFile();
            // At startup a list saved under 6 hours ago is enough. For example, one saved 5 hours
            // ago (18,000 s) skips the fetch. Startup requests bypass the 10-minute limit below.
            if (reason == "startup" && hostsSavedUnix > 0 && now - hostsSavedUnix < 21600)
            {
                return HostsState();
            }
            if (reason != "startup" && now - hostsLastRefreshUnix < 600)
            {
                return HostsState();
            }
            // A concurrent refresh makes this call return the current state instead of waiting.
            if (Interlocked.CompareExchange(ref hostsRefreshing, 1, 0) != 0)
            {
                return HostsState();
            }
            try
            {
                // Stamped before any fetch, so a refresh that finds nothing still blocks
                // non-startup retries for 600 seconds.
                hostsLastRefreshUnix = now;
                HostsFile current = CurrentHostsFile();
                var bases = new List<string>();
                if (current != null)
                {
                    bases.AddRange(current.Api.Select(e => e.Base));
                }
                bases.AddRange(HostsList.BuiltinApi);
                List<string> urls = bases.Distinct().Select(b => b + "/app/hosts").ToList();
                urls.Add(HostsList.GithubUrl);
                bool viaTunnel = false;
                for (int pass = 0; pass < 2; pass++)
                {
                    if (pass == 1)
                    {
                        if (!mihomoShouldRun || !IsLocalTcpEndpointReachable(ProxyPort))
                        {
                            break;
                        }
                        viaTunnel = true;
                    }
                    foreach (string url in urls)
                    {
                        Dictionary<string, object> signed = HostsSigned(HostsFetch(url, viaTunnel));
                        if (signed != null && AcceptHostsFile(signed, viaTunnel ? "tunnel" : "direct"))
                        {
                            return HostsState();
                        }
                    }
                    foreach (string url in HostsList.DohUrls)
                    {
                        Dictionary<string, object> signed = HostsSigned(HostsList.FromDohAnswer(HostsFetch(url, viaTunnel)));
                        if (signed != null && AcceptHostsFile(signed, viaTunnel ? "dns via tunnel" : "dns"))
                        {
                            return HostsState();
                        }
                    }
                }
                return HostsState();
            }
            finally
            {
                Interlocked.Exchange(ref hostsRefreshing, 0);
            }
        }

        /// <summary>
        /// Parses text as a JSON object. It returns null for blank text, invalid JSON or a
        /// non-object value.
        /// </summary>
        private static Dictionary<string, object> HostsSigned(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            try
            {
                return new JavaScriptSerializer().DeserializeObject(text.Trim()) as Dictionary<string, object>;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// GET with an 8-second timeout, either through the local proxy or directly. It returns
        /// null on a non-success status, any exception, or a body longer than 65,536 characters.
        /// </summary>
        private string HostsFetch(string url, bool viaTunnel)
        {
            try
            {
                using (HttpClient client = viaTunnel ? CreateProxiedHttpClient(8000, 0) : CreateDirectHttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(8);
                    using (HttpResponseMessage response = client.GetAsync(url).GetAwaiter().GetResult())
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            return null;
                        }
                        string text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        return text.Length > 65536 ? null : text;
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Sends one HTTPS request to a given IPv4 address instead of resolving the URL's host. The
        /// host name is still used for TLS server name and certificate checks and for the Host
        /// header. The connect wait is capped at 10 seconds, and a timeout throws
        /// HttpRequestException. Only TLS 1.2 is offered, with revocation checking on. Connection:
        /// close lets the response be read to end of stream and then parsed by ParseRawHttp. The
        /// headers argument must be non-null.
        /// </summary>
        private static Dictionary<string, object> SendViaIp(string method, Uri uri, string ip, Dictionary<string, string> headers, string body, int timeoutMs)
        {
            using (var tcp = new TcpClient(AddressFamily.InterNetwork))
            {
                IAsyncResult connect = tcp.BeginConnect(IPAddress.Parse(ip), uri.Port, null, null);
                if (!connect.AsyncWaitHandle.WaitOne(Math.Min(timeoutMs, 10000)))
                {
                    throw new HttpRequestException("connect to " + uri.Host + " via ip timed out");
                }
                tcp.EndConnect(connect);
                tcp.ReceiveTimeout = timeoutMs;
                tcp.SendTimeout = timeoutMs;
                using (var tls = new SslStream(tcp.GetStream(), false))
                {
                    tls.AuthenticateAsClient(uri.Host, null, SslProtocols.Tls12, true);
                    byte[] payload = body != null ? Encoding.UTF8.GetBytes(body) : null;
                    var request = new StringBuilder();
                    request.Append(method).Append(' ').Append(uri.PathAndQuery).Append(" HTTP/1.1\r\n");
                    request.Append("Host: ").Append(uri.Host).Append("\r\n");
                    request.Append("Connection: close\r\n");
                    foreach (KeyValuePair<string, string> header in headers)
                    {
                        // These three headers are written by this method itself, so caller copies
                        // are dropped to avoid duplicates.
                        if (header.Key.Equals("Host", StringComparison.OrdinalIgnoreCase)
                            || header.Key.Equals("Connection", StringComparison.OrdinalIgnoreCase)
                            || header.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        // Values containing CR or LF are skipped, because they would split the
                        // header block into extra lines.
                        if (header.Value.IndexOfAny(new[] { '\r', '\n' }) < 0)
                        {
                            request.Append(header.Key).Append(": ").Append(header.Value).Append("\r\n");
                        }
                    }
                    if (payload != null)
                    {
                        request.Append("Content-Length: ").Append(payload.Length).Append("\r\n");
                    }
                    request.Append("\r\n");
                    byte[] head = Encoding.ASCII.GetBytes(request.ToString());
                    tls.Write(head, 0, head.Length);
                    if (payload != null)
                    {
                        tls.Write(payload, 0, payload.Length);
                    }
                    tls.Flush();
                    var answer = new MemoryStream();
                    tls.CopyTo(answer);
                    return ParseRawHttp(answer.ToArray());
                }
            }
        }

        /// <summary>
        /// Splits a raw HTTP/1.1 response into a status code, case-insensitive headers and a UTF-8
        /// body. It throws when no blank line ends the header block, or when the status token is
        /// not a number. Content-Length is not used; the body is everything after the header block,
        /// unchunked when Transfer-Encoding says chunked.
        /// </summary>
        internal static Dictionary<string, object> ParseRawHttp(byte[] raw)
        {
            int headEnd = -1;
            for (int i = 0; i + 3 < raw.Length; i++)
            {
                if (raw[i] == '\r' && raw[i + 1] == '\n' && raw[i + 2] == '\r' && raw[i + 3] == '\n')
                {
                    headEnd = i;
                    break;
                }
            }
            if (headEnd < 0)
            {
                throw new HttpRequestException("bad http answer");
            }
            string[] lines = Encoding.ASCII.GetString(raw, 0, headEnd).Split(new[] { "\r\n" }, StringSplitOptions.None);
            string[] statusLine = lines[0].Split(' ');
            // "HTTP/1.1 204 No Content" yields 204; a status line with no space yields 0.
            int status = statusLine.Length > 1 ? int.Parse(statusLine[1], CultureInfo.InvariantCulture) : 0;
            var responseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in lines.Skip(1))
            {
                int colon = line.IndexOf(':');
                // Lines without a colon, or starting with one, are skipped. A repeated header
                // keeps its last value.
                if (colon > 0)
                {
                    responseHeaders[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                }
            }
            byte[] content = raw.Skip(headEnd + 4).ToArray();
            string transferEncoding;
            if (responseHeaders.TryGetValue("Transfer-Encoding", out transferEncoding) && transferEncoding.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                var joined = new MemoryStream();
                int pos = 0;
                while (pos < content.Length)
                {
                    int lineEnd = pos;
                    while (lineEnd + 1 < content.Length && (content[lineEnd] != '\r' || content[lineEnd + 1] != '\n'))
                    {
                        lineEnd++;
                    }
                    // Chunk extensions after ';' are ignored before the hex size is parsed.
                    string sizeText = Encoding.ASCII.GetString(content, pos, lineEnd - pos).Split(';')[0].Trim();
                    int chunkSize = int.Parse(sizeText, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                    if (chunkSize == 0)
                    {
                        break;
                    }
                    joined.Write(content, lineEnd + 2, Math.Min(chunkSize, content.Length - lineEnd - 2));
                    // Skips the data and its trailing CRLF. For "5\r\nhello\r\n0\r\n\r\n", lineEnd
                    // is 1, bytes 3 to 7 give "hello", pos becomes 1+2+5+2 = 10, and the "0" chunk
                    // stops the loop.
                    pos = lineEnd + 2 + chunkSize + 2;
                }
                content = joined.ToArray();
            }
            return new Dictionary<string, object>
            {
                { "status", status },
                { "body", Encoding.UTF8.GetString(content) },
                { "headers", responseHeaders },
            };
        }

        /// <summary>
        /// Allowlist for requests relayed through the CDN. The body must be at most 6000 bytes, and
        /// the URL must be absolute https on the default port, so an explicit :8443 fails. The
        /// lowercased host then decides which paths and methods pass; unknown hosts are refused.
        /// </summary>
        internal static bool CdnRequestAllowed(string method, string url, int bodyBytes)
        {
            Uri uri;
            if (bodyBytes > 6000 || !Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps || !uri.IsDefaultPort)
            {
                return false;
            }
            string path = uri.AbsolutePath;
            switch (uri.Host.ToLowerInvariant())
            {
                case CabinetRemoteHost:
                    if (path == "/status/servers.json" || path == "/health/unified")
                    {
                        return true;
                    }
                    if (path.StartsWith("/cabinet/", StringComparison.Ordinal))
                    {
                        // The "/cabinet/" prefix is matched case-sensitively, while the admin
                        // exclusion ignores case, so "/cabinet/Admin" is also refused. Any method
                        // is allowed for this host.
                        return !path.StartsWith("/cabinet/admin", StringComparison.OrdinalIgnoreCase);
                    }
                    return false;
                case "user.vpnhost.example":
                    return path.StartsWith("/sub/", StringComparison.Ordinal) && method.Equals("GET", StringComparison.OrdinalIgnoreCase);
                case "ru.vpnhost.example":
                    return (path == "/dl/lanvilin_win_latest.json" || path == "/dl/lanvilin_win7_latest.json")
                        && method.Equals("GET", StringComparison.OrdinalIgnoreCase);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Serializes a relay request as a JSON envelope with version 1, the given Unix time, the
        /// uppercased method, the URL and the headers. Only headers accepted by CdnAllowedHeaders
        /// with non-empty values are kept, under lowercased names, so case variants collapse and
        /// the last one wins. The body is base64 in "b" and omitted when empty.
        /// </summary>
        internal static string CdnPlainRequest(string method, string url, IEnumerable<KeyValuePair<string, string>> headers, byte[] body, long unixTime)
        {
            var sent = new Dictionary<string, object>();
            foreach (KeyValuePair<string, string> header in headers)
            {
                if (CdnAllowedHeaders.Contains(header.Key) && !string.IsNullOrEmpty(header.Value))
                {
                    sent[header.Key.ToLowerInvariant()] = header.Value;
                }
            }
            var request = new Dictionary<string, object>
            {
                { "v", 1 },
                { "t", unixTime },
                { "m", method.ToUpperInvariant() },
                { "u", url },
                { "h", sent },
            };
            if (body != null && body.Length > 0)
            {
                request["b"] = Convert.ToBase64String(body);
            }
            return new JavaScriptSerializer().Serialize(request);
        }

        private static string CdnStorePath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZenneMex", "cdn-edges.json");
        }

        /// <summary>
        /// Returns a copy of the relay edge list, so callers cannot change the cache. The first
        /// call seeds the built-in edges, replaces them with the saved valid addresses if there are
        /// any, and adopts the saved key id only if CdnServerKeys knows it. A missing "kid" counts
        /// as 1.
        /// </summary>
        private static List<string> CdnCurrentEdges()
        {
            lock (cdnGate)
            {
                if (cdnEdges != null)
                {
                    return cdnEdges.ToList();
                }
                // Assigned before the file is read, so any later failure still leaves the built-in
                // list cached and the file is not read again.
                cdnEdges = CdnEdgesBuiltin.ToList();
                try
                {
                    string path = CdnStorePath();
                    if (File.Exists(path))
                    {
                        var saved = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(path, Encoding.UTF8));
                        List<string> edges = CdnValidEdges(saved != null && saved.ContainsKey("ips") ? saved["ips"] as IEnumerable : null);
                        if (edges.Count > 0)
                        {
                            // Saved edges are adopted before the key id is parsed, so a bad "kid"
                            // value keeps them while cdnKid stays unchanged.
                            cdnEdges = edges;
                        }
                        int kid = saved != null && saved.ContainsKey("kid") ? Convert.ToInt32(saved["kid"]) : 1;
                        if (CdnServerKeys.ContainsKey(kid))
                        {
                            cdnKid = kid;
                        }
                    }
                }
                catch
                {
                }
                return cdnEdges.ToList();
            }
        }
    }
}
