using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace BraroLin
{
    internal sealed partial class LanvilinForm : Form
    {
        // Request properties a mirror request carries to the step that sends it and to its answer.
        private const string CabinetPageOriginKey = "cabinet.pageOrigin";
        private const string CabinetAddressesKey = "cabinet.addresses";

        /// <summary>
        /// A client that ignores the system proxy, so it never loops back into the core's own
        /// listener. Timeouts are left to each caller.
        /// </summary>
        private static HttpClient CreateDirectHttpClient()
        {
            return new HttpClient(new HttpClientHandler
            {
                UseProxy = false,
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
            });
        }

        /// <summary>
        /// A client through one of the core's local listeners: port 0 means the main mixed port
        /// (the tunnel). The timeout covers the whole exchange.
        /// </summary>
        private static HttpClient CreateProxiedHttpClient(int timeoutMs, int port)
        {
            return new HttpClient(new HttpClientHandler
            {
                Proxy = new WebProxy("127.0.0.1", port > 0 ? port : ProxyPort),
                UseProxy = true,
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
            })
            {
                Timeout = TimeSpan.FromMilliseconds(Math.Max(1, timeoutMs))
            };
        }

        /// <summary>
        /// Whether something accepts a TCP connection on 127.0.0.1 at port. A loopback connect is
        /// answered at once, so half a second is only the cap for a stuck stack.
        /// </summary>
        private static bool IsLocalTcpEndpointReachable(int port)
        {
            if (port <= 0 || port > 65535) return false;
            try
            {
                using (var client = new TcpClient(AddressFamily.InterNetwork))
                {
                    Task connect = client.ConnectAsync(IPAddress.Loopback, port);
                    // A connect still pending is faulted by the dispose below; it is observed so
                    // the fault does not go unobserved.
                    if (!connect.Wait(500)) { CdnObserve(connect); return false; }
                    return client.Connected;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// The same probe as ProbeDirectUrl, sent through the core's mixed port: a 2xx or 3xx
        /// answer within 3.5 s shows the way through the local proxy works.
        /// </summary>
        private static bool ProbeLocalProxyUrl(string url)
        {
            try
            {
                using (HttpClient client = CreateProxiedHttpClient(3500, ProxyPort))
                using (HttpResponseMessage response = client.GetAsync(url).GetAwaiter().GetResult())
                {
                    int code = (int)response.StatusCode;
                    return code >= 200 && code < 400;
                }
            }
            catch { return false; }
        }

        /// <summary>The core's controller: plain http on 127.0.0.1 at ControllerPort, as EnsureLanvilinUrl allows it.</summary>
        internal static bool IsControllerUrl(string url)
        {
            Uri uri;
            return Uri.TryCreate(url, UriKind.Absolute, out uri)
                && uri.Scheme.Equals("http", StringComparison.OrdinalIgnoreCase)
                && uri.Host.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase)
                && uri.Port == ControllerPort;
        }

        internal static string UriHost(string url)
        {
            Uri uri;
            return Uri.TryCreate(url, UriKind.Absolute, out uri) ? uri.Host : url;
        }

        /// <summary>
        /// The JSON body with its "route" field set, so the API can tell a request that came round
        /// another way than the one the page asked for. A body that is not a JSON object is left
        /// as it is.
        /// </summary>
        internal static string WithApiRoute(string body, string route)
        {
            try
            {
                var data = new JavaScriptSerializer().DeserializeObject(body) as Dictionary<string, object>;
                if (data == null) return body;
                data["route"] = route;
                return new JavaScriptSerializer().Serialize(data);
            }
            catch { return body; }
        }

        /// <summary>
        /// The page's request on the direct ways, without the relay channel. Only addresses
        /// EnsureLanvilinUrl allows are sent. The controller gets the core's secret. An API base
        /// the signed hosts list pins to an address is reached at that address. Otherwise the
        /// request goes through the tunnel, then through the core's direct listener, or straight
        /// out when the core is not running; a later way is tried only when the request is a read
        /// or the failure came before anything was sent. The answer is {status, body, headers},
        /// the same shape the channel gives.
        /// </summary>
        private object HttpRequestPaths(Dictionary<string, object> payload)
        {
            string method = payload != null && payload.ContainsKey("method") ? Convert.ToString(payload["method"]) : "GET";
            string url = payload != null && payload.ContainsKey("url") ? Convert.ToString(payload["url"]) : "";
            string body = payload != null && payload.ContainsKey("body") ? Convert.ToString(payload["body"]) : null;
            int timeoutMs = payload != null && payload.ContainsKey("timeoutMs")
                ? Math.Max(1000, Math.Min(60000, Convert.ToInt32(payload["timeoutMs"]))) : 20000;
            EnsureLanvilinUrl(url);
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, object> raw = payload.ContainsKey("headers") ? payload["headers"] as Dictionary<string, object> : null;
            if (raw != null)
                foreach (KeyValuePair<string, object> kv in raw)
                    headers[kv.Key] = Convert.ToString(kv.Value);
            Uri uri = new Uri(url);
            bool controller = IsControllerUrl(url);
            if (controller && !headers.ContainsKey("Authorization"))
                headers["Authorization"] = "Bearer " + MihomoControllerSecret;
            string ip = controller ? "" : HostsList.IpFor(CurrentHostsFile(), uri);
            if (!string.IsNullOrEmpty(ip))
                return SendViaIp(method.ToUpperInvariant(), uri, ip, headers, body, timeoutMs);
            bool idempotent = method.Equals("GET", StringComparison.OrdinalIgnoreCase)
                || method.Equals("HEAD", StringComparison.OrdinalIgnoreCase);
            // Port 0 is the plain direct client.
            var ports = new List<int>();
            if (!controller && mihomoShouldRun)
            {
                if (IsLocalTcpEndpointReachable(ProxyPort)) ports.Add(ProxyPort);
                if (IsLocalTcpEndpointReachable(DirectProxyPort)) ports.Add(DirectProxyPort);
            }
            if (ports.Count == 0) ports.Add(0);
            for (int i = 0; ; i++)
            {
                try
                {
                    return HttpRequestOnce(method, uri, headers, body, timeoutMs, ports[i]);
                }
                catch (Exception ex)
                {
                    if (i == ports.Count - 1 || (!idempotent && !CabinetFailedBeforeSend(ex))) throw;
                    HostLog("[http] " + method + " " + uri.Host + uri.AbsolutePath + " through port " + ports[i]
                        + " failed, trying the next way: " + DeepErrorMessage(ex));
                }
            }
        }

        private Dictionary<string, object> HttpRequestOnce(string method, Uri uri, Dictionary<string, string> headers,
            string body, int timeoutMs, int port)
        {
            HttpClient client = port > 0 ? CreateProxiedHttpClient(timeoutMs, port) : httpClient;
            try
            {
                using (var cancel = new CancellationTokenSource(timeoutMs))
                using (var request = new HttpRequestMessage(new HttpMethod(method.ToUpperInvariant()), uri))
                {
                    if (body != null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                    foreach (KeyValuePair<string, string> header in headers)
                    {
                        // Content headers belong on the body, replacing its defaults; without a
                        // body they are dropped.
                        if (header.Key.StartsWith("Content-", StringComparison.OrdinalIgnoreCase))
                        {
                            if (request.Content == null) continue;
                            request.Content.Headers.Remove(header.Key);
                            request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                        }
                        else
                        {
                            request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                        }
                    }
                    using (HttpResponseMessage response = client.SendAsync(request, cancel.Token).GetAwaiter().GetResult())
                    {
                        string text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        var responseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        foreach (KeyValuePair<string, IEnumerable<string>> header in response.Headers.Concat(response.Content.Headers))
                            responseHeaders[header.Key] = string.Join(", ", header.Value);
                        return new Dictionary<string, object> { { "status", (int)response.StatusCode }, { "body", text }, { "headers", responseHeaders } };
                    }
                }
            }
            finally
            {
                // Only the per-call proxied client is disposed; the shared direct client stays.
                if (port > 0) client.Dispose();
            }
        }

        /// <summary>
        /// The built-in full mirrors: the cabinet bases of HostsList.BuiltinApi other than the
        /// cabinet host itself, without the page-only mirror.
        /// </summary>
        private static IEnumerable<string> CabinetMirrors
        {
            get { return HostsList.CabinetMirrors(null, CabinetRemoteHost).Where(m => !HostsList.IsPageOnlyMirror(m)); }
        }

        /// <summary>
        /// The race's candidates: built-in mirrors first, then the good override's, each once
        /// (compared exactly), without the one mirror the dead override names (compared
        /// case-insensitively).
        /// </summary>
        internal static List<string> CabinetMirrorCandidates(IEnumerable<string> builtin, IEnumerable<string> good, string dead)
        {
            var seen = new HashSet<string>();
            var candidates = new List<string>();
            foreach (var mirror in builtin)
                if (seen.Add(mirror) && !(dead != null && dead.Equals(mirror, StringComparison.OrdinalIgnoreCase)))
                    candidates.Add(mirror);
            foreach (var mirror in good)
                if (seen.Add(mirror) && !(dead != null && dead.Equals(mirror, StringComparison.OrdinalIgnoreCase)))
                    candidates.Add(mirror);
            return candidates;
        }

        /// <summary>
        /// A per-user override of the cabinet's mirrors: the named value under
        /// HKCU\Software\ZenneMex, trimmed and without a trailing slash, the strings of a
        /// multi-string value joined by ";". Null when it is not set or the registry cannot be
        /// read. Pointing the good override at a loopback mirror is how the cabinet is sent to
        /// this machine.
        /// </summary>
        internal static string RegistryOverride(string name)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\ZenneMex"))
                {
                    object value = key == null ? null : key.GetValue(name);
                    string[] many = value as string[];
                    string text = (many != null ? string.Join(";", many) : Convert.ToString(value) ?? "").Trim().TrimEnd('/');
                    return text.Length == 0 ? null : text;
                }
            }
            catch { return null; }
        }

        internal static List<string> RegistryOverrideMirrors(string name)
        {
            return MirrorOrigins(RegistryOverride(name));
        }

        /// <summary>
        /// The origins of the http or https addresses in text, separated by semicolons, commas,
        /// spaces or line breaks; anything else (a bare name, user info) is left out.
        /// </summary>
        internal static List<string> MirrorOrigins(string text)
        {
            var origins = new List<string>();
            foreach (string part in (text ?? "").Split(new[] { ';', ',', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                Uri uri;
                if (!Uri.TryCreate(part, UriKind.Absolute, out uri) || !string.IsNullOrEmpty(uri.UserInfo)
                    || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)) continue;
                origins.Add(uri.GetLeftPart(UriPartial.Authority));
            }
            return origins;
        }

        /// <summary>
        /// A plain GET of source, as the web view loads a page or a resource, with the app's agent
        /// tag.
        /// </summary>
        private static HttpRequestMessage CabinetWebRequest(Uri source)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, source);
            request.Headers.TryAddWithoutValidation("User-Agent", "ZenneMex-Windows/" + CurrentAppVersion);
            return request;
        }

        /// <summary>
        /// A fresh copy of request, since one message cannot be sent twice. With a mirror, a
        /// request not yet aimed at it (and, when source is given, still aimed at source's host)
        /// is moved to the mirror's origin, Origin header included; the page's origin is kept in
        /// the request to put the answer's CORS header back. With hosts, the addresses to connect
        /// to are kept for the step that sends it.
        /// </summary>
        private static HttpRequestMessage CabinetMirrorRequest(HttpRequestMessage request, Uri source = null,
            string mirror = null, string[] hosts = null)
        {
            var copy = new HttpRequestMessage(request.Method, request.RequestUri);
            foreach (KeyValuePair<string, IEnumerable<string>> header in request.Headers)
                copy.Headers.TryAddWithoutValidation(header.Key, header.Value);
            if (request.Content != null)
            {
                copy.Content = new ByteArrayContent(request.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult());
                foreach (KeyValuePair<string, IEnumerable<string>> header in request.Content.Headers)
                    copy.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            foreach (KeyValuePair<string, object> property in request.Properties)
                copy.Properties[property.Key] = property.Value;
            if (mirror != null)
            {
                Uri target = new Uri(mirror);
                if (!copy.RequestUri.Host.Equals(target.Host, StringComparison.OrdinalIgnoreCase)
                    && (source == null || copy.RequestUri.Host.Equals(source.Host, StringComparison.OrdinalIgnoreCase)))
                {
                    copy.RequestUri = new UriBuilder(copy.RequestUri) { Scheme = target.Scheme, Host = target.Host, Port = target.Port }.Uri;
                    string pageOrigin = MoveCabinetOrigin(copy, target);
                    if (pageOrigin != null) copy.Properties[CabinetPageOriginKey] = pageOrigin;
                }
            }
            if (hosts != null && hosts.Length > 0) copy.Properties[CabinetAddressesKey] = hosts;
            return copy;
        }

        /// <summary>
        /// The connection goes to address while the request's name stays in its Host header.
        /// </summary>
        private static void PinCabinetRequest(HttpRequestMessage request, string address)
        {
            Uri uri = request.RequestUri;
            request.Headers.Host = uri.IsDefaultPort ? uri.Host : uri.Authority;
            request.RequestUri = new UriBuilder(uri) { Host = address }.Uri;
        }

        /// <summary>The name the cabinet host's addresses are looked up under: its ASCII (IDN) form.</summary>
        private static string CabinetResolveHost(string host)
        {
            return new System.Globalization.IdnMapping().GetAscii(host.TrimEnd('.')).ToLowerInvariant();
        }

        /// <summary>
        /// The host's IPv4 addresses from the system resolver. A failed lookup throws, which tells
        /// the race not to start the remaining mirrors.
        /// </summary>
        private static string[] ResolveCabinetHosts(string host)
        {
            return Dns.GetHostAddresses(host).Where(a => a.AddressFamily == AddressFamily.InterNetwork)
                .Select(a => a.ToString()).Distinct().ToArray();
        }

        /// <summary>
        /// Puts first the address the signed hosts list (the descriptor) gives for the cabinet,
        /// where the cabinet is known to be reachable, then the looked-up ones, without repeats.
        /// </summary>
        private static string[] PreferDescriptorReachableHosts(string[] hosts)
        {
            string pinned = ProxyMtuFallback.PinnedCabinetAddress();
            IEnumerable<string> all = hosts ?? new string[0];
            return (pinned == null ? all : new[] { pinned }.Concat(all)).Distinct().ToArray();
        }

        /// <summary>DNS-over-HTTPS lookups sent on the direct cabinet client, four seconds a resolver.</summary>
        private DohResolver CabinetDohResolver()
        {
            return new DohResolver(cabinetHttpClient, 4000);
        }

        /// <summary>
        /// The direct circuit: the core's direct listener, which leaves outside the tunnel, while
        /// it is up (a client made for the call); otherwise the shared cabinet client.
        /// </summary>
        private HttpClient CabinetCircuitDirect()
        {
            return CabinetDirectListenerUp() ? CreateProxiedHttpClient((int)HttpTimeout.TotalMilliseconds, DirectProxyPort) : cabinetHttpClient;
        }

        /// <summary>
        /// The tunnel path taken while the cabinet's address is pinned: the shared cabinet client,
        /// which follows the system's routes, into the tunnel while it is up.
        /// </summary>
        private HttpClient PinnedCabinetTunnel()
        {
            return cabinetHttpClient;
        }

        /// <summary>
        /// The tunnel's first send is cut to tunnelTimeoutMs only where the direct listener can
        /// take over (the cabinet host with the listener up); otherwise it gets the plain timeout,
        /// as the core paths' own tunnel try does.
        /// </summary>
        private TimeSpan CabinetTunnelFirstSendTimeout(Uri source, int tunnelTimeoutMs)
        {
            return TimeSpan.FromMilliseconds(source.Host.Equals(CabinetRemoteHost, StringComparison.OrdinalIgnoreCase)
                && CabinetDirectListenerUp() ? tunnelTimeoutMs : CabinetPlainTimeoutMs);
        }

        /// <summary>
        /// Remembers a mirror that served the bootstrap page as the cabinet's way for ten minutes,
        /// as the other paths remember a mirror that answered, and tells the page. The cabinet's
        /// own origin is no mirror and is not remembered.
        /// </summary>
        private void MirrorCommit(string mirror)
        {
            Uri target;
            if (!Uri.TryCreate(mirror, UriKind.Absolute, out target)
                || target.Host.Equals(CabinetRemoteHost, StringComparison.OrdinalIgnoreCase)) return;
            cabinetMirror = target.GetLeftPart(UriPartial.Authority);
            Interlocked.Exchange(ref cabinetMirrorUntilTicks, DateTime.UtcNow.AddMinutes(10).Ticks);
            EnsureCabinetAllResourcesFilter();
            HostLog("[cabinet] bootstrap answered through " + cabinetMirror + ", the cabinet goes that way for " + 10 + " min");
            PrepareCabinetMirrorPage(cabinetMirror);
        }

        /// <summary>
        /// The answer of a mirror over the direct circuit (or a tunnel when given), in
        /// HttpTimeout.
        /// </summary>
        private Task<HttpResponse> FetchCabinetMirror(Func<HttpRequestMessage> build, string mirror, HttpClient tunnel)
        {
            return FetchCabinetMirror(build, mirror, tunnel, tunnel == null ? CabinetCircuitDirect() : null, HttpTimeout, null);
        }

        /// <summary>
        /// Sends the built request to mirror (moved there when it is not aimed at it yet) over the
        /// tunnel client, or the direct one when there is no tunnel, and reads the whole answer
        /// within timeout. The connection goes to the first address the request carries, or,
        /// with a DNS-over-HTTPS resolver, to the first address it gives for the mirror's name.
        /// Clients other than the shared cabinet client were made for this call and are disposed.
        /// </summary>
        private async Task<HttpResponse> FetchCabinetMirror(Func<HttpRequestMessage> build, string mirror,
            HttpClient tunnel, HttpClient direct, TimeSpan timeout, DohResolver doh)
        {
            HttpClient client = tunnel ?? direct ?? cabinetHttpClient;
            try
            {
                HttpRequestMessage request = CabinetMirrorRequest(build(), null, mirror);
                object known;
                string[] addresses = request.Properties.TryGetValue(CabinetAddressesKey, out known) ? known as string[] : null;
                string name = request.RequestUri.Host;
                IPAddress literal;
                if ((addresses == null || addresses.Length == 0) && doh != null && !IPAddress.TryParse(name, out literal))
                    addresses = await Task.Run(() => doh.Resolve(name)).ConfigureAwait(false);
                if (addresses != null && addresses.Length > 0) PinCabinetRequest(request, addresses[0]);
                using (var cancel = new CancellationTokenSource(timeout))
                {
                    HttpResponseMessage response = await client.SendAsync(request, cancel.Token).ConfigureAwait(false);
                    try
                    {
                        return new HttpResponse(response, await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false));
                    }
                    catch
                    {
                        response.Dispose();
                        throw;
                    }
                }
            }
            finally
            {
                if (tunnel != null && !ReferenceEquals(tunnel, cabinetHttpClient)) tunnel.Dispose();
                if (direct != null && !ReferenceEquals(direct, cabinetHttpClient)) direct.Dispose();
            }
        }

        /// <summary>
        /// Fills a raced fetch's status, reason, headers and body from its response, with the
        /// page's origin put back into the CORS header as the other mirror paths do.
        /// </summary>
        private static CabinetFetch FilledCabinetFetch(CabinetFetch fetch)
        {
            using (HttpResponse response = fetch.Response)
            {
                object pageOrigin = null;
                if (response.Request != null) response.Request.Properties.TryGetValue(CabinetPageOriginKey, out pageOrigin);
                fetch.Status = (int)response.StatusCode;
                fetch.Reason = response.ReasonPhrase;
                fetch.Headers = CabinetMirrorHeaders(BuildResponseHeaders(response.Message), pageOrigin as string);
                fetch.Body = response.Body;
                fetch.Ok = response.IsSuccessStatusCode;
            }
            return fetch;
        }

        /// <summary>
        /// Holds the web view's request open with a deferral while serve awaits, and completes it
        /// on every path. A failure is logged and leaves the request to WebView2.
        /// </summary>
        private async Task ServeDeferred(CoreWebView2WebResourceRequestedEventArgs args, Uri source, Func<Task> serve)
        {
            CoreWebView2Deferral deferral = args.GetDeferral();
            try
            {
                await serve();
            }
            catch (Exception error)
            {
                HostLog("[cabinet] " + source.AbsolutePath + " not served: " + DeepErrorMessage(error));
            }
            finally
            {
                deferral.Complete();
            }
        }

        /// <summary>Hands a fetched answer to the web view as it came, less the headers minus drops.</summary>
        private void RespondFetched(CoreWebView2WebResourceRequestedEventArgs args, HttpResponse response, HttpMinus minus)
        {
            var headers = new StringBuilder();
            foreach (KeyValuePair<string, string> header in response.Headers.Restate(minus))
                headers.Append(header.Key).Append(": ").Append(header.Value).Append("\r\n");
            args.Response = webView.CoreWebView2.Environment.CreateWebResourceResponse(
                new MemoryStream(response.Body), (int)response.StatusCode, response.ReasonPhrase, headers.ToString());
        }

        /// <summary>Answers with a short uncached plain-text message; the log names the kind of request it went to.</summary>
        private void RespondText(CoreWebView2WebResourceRequestedEventArgs args, CoreWebView2WebResourceContext context,
            int status, string reason, string text)
        {
            HostLog("[cabinet] " + context + " answered locally: " + status + " " + reason);
            args.Response = webView.CoreWebView2.Environment.CreateWebResourceResponse(
                new MemoryStream(Encoding.UTF8.GetBytes(text)), status, reason,
                "Content-Type: text/plain; charset=utf-8\r\nCache-Control: no-store\r\n");
        }

        /// <summary>
        /// Answers with a raw HTTP answer held as text: status line, header block, body. Null
        /// leaves the request to WebView2. A failure, such as a web view torn down meanwhile, is
        /// logged rather than thrown.
        /// </summary>
        private void SafeRespondHtml(CoreWebView2WebResourceRequestedEventArgs args, string content)
        {
            if (content == null) return;
            try
            {
                int lineEnd = content.IndexOf("\r\n", StringComparison.Ordinal);
                int headEnd = content.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                string[] status = content.Substring(0, lineEnd).Split(new[] { ' ' }, 3);
                string headers = content.Substring(lineEnd + 2, headEnd - lineEnd);
                byte[] body = Encoding.UTF8.GetBytes(content.Substring(headEnd + 4));
                args.Response = webView.CoreWebView2.Environment.CreateWebResourceResponse(
                    new MemoryStream(body), int.Parse(status[1]), status.Length > 2 ? status[2] : "", headers);
            }
            catch (Exception error)
            {
                HostLog("[cabinet] page not handed to the web view: " + error.Message);
            }
        }

        /// <summary>Every line of that name (in any letter case) gives way to one line with value, at the end.</summary>
        internal static void ReplaceResponseHeader(List<KeyValuePair<string, string>> headers, string name, string value)
        {
            headers.RemoveAll(h => h.Key.Equals(name, StringComparison.OrdinalIgnoreCase));
            headers.Add(new KeyValuePair<string, string>(name, value));
        }

        /// <summary>
        /// The cabinet's pinned address: the ip the signed hosts list gives for the cabinet's API
        /// base; null when it gives none and the name resolves as usual.
        /// </summary>
        private static class ProxyMtuFallback
        {
            internal static string PinnedCabinetAddress()
            {
                string ip = HostsList.IpFor(CurrentHostsFile(), new Uri("https://" + CabinetRemoteHost + "/cabinet/"));
                return string.IsNullOrEmpty(ip) ? null : ip;
            }
        }
    }

    /// <summary>
    /// The clipboard bridge of a frame inside the page: CabinetClipboard takes the frame's message
    /// and its reply goes back to the same frame.
    /// </summary>
    internal static class CabinetFrameClipboard
    {
        internal static void Handle(LanvilinForm form, CoreWebView2Frame frame, CoreWebView2WebMessageReceivedEventArgs message)
        {
            string json;
            try { json = message.WebMessageAsJson; }
            catch (Exception) { return; }
            CabinetClipboard.Handle(message.Source, json, reply =>
            {
                // The frame or the window may be gone by the time the clipboard answered; the
                // reply is then dropped.
                try { if (!form.IsDisposed) frame.PostWebMessageAsJson(reply); }
                catch (Exception error) { LanvilinForm.HostLog("[clipboard] reply not delivered: " + error.Message); }
            });
        }
    }

    /// <summary>
    /// One GET of the relay channel: TLS to the endpoint's connect address (an edge IP or the relay
    /// host) with the endpoint's SNI and Host, the sealed request in the query, "Connection:
    /// close". With viaPort the connection is tunnelled with CONNECT through that local listener
    /// (the core's direct one, outside the VPN tunnel). sent turns true once the request is
    /// written. The answer's body comes back as bytes and its status is returned.
    /// </summary>
    internal static class CdnTransport
    {
        internal static int Get(CdnEndpoint endpoint, string outer, int connectTimeoutMs, int totalMs,
            out byte[] response, out bool sent, int viaPort)
        {
            response = null;
            sent = false;
            var clock = Stopwatch.StartNew();
            using (var tcp = new TcpClient(AddressFamily.InterNetwork))
            {
                Task connect = viaPort > 0 ? tcp.ConnectAsync(IPAddress.Loopback, viaPort) : tcp.ConnectAsync(endpoint.Connect, 443);
                if (!((IAsyncResult)connect).AsyncWaitHandle.WaitOne(connectTimeoutMs))
                {
                    connect.ContinueWith(t => { var ignored = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
                    throw new TimeoutException("connect to " + endpoint.Connect + " timed out");
                }
                connect.GetAwaiter().GetResult();
                tcp.ReceiveTimeout = tcp.SendTimeout = Math.Max(1, totalMs - (int)clock.ElapsedMilliseconds);
                Stream stream = tcp.GetStream();
                if (viaPort > 0) ConnectThrough(stream, endpoint.Connect);
                using (var tls = new SslStream(stream, false))
                {
                    tls.AuthenticateAsClient(endpoint.Sni, null, SslProtocols.Tls12, true);
                    byte[] head = Encoding.ASCII.GetBytes("GET " + endpoint.Path + "?" + outer + " HTTP/1.1\r\nHost: " + endpoint.Host
                        + "\r\nUser-Agent: ZenneMex-Windows/0.4.105\r\nConnection: close\r\n\r\n");
                    tls.Write(head, 0, head.Length);
                    tls.Flush();
                    sent = true;
                    var answer = new MemoryStream();
                    tls.CopyTo(answer);
                    Dictionary<string, object> parsed = LanvilinForm.ParseRawHttp(answer.ToArray());
                    response = Encoding.UTF8.GetBytes((string)parsed["body"]);
                    return (int)parsed["status"];
                }
            }
        }

        /// <summary>
        /// Asks the HTTP proxy on stream for a tunnel to host:443 and reads its reply up to the
        /// blank line, byte by byte so nothing of the TLS that follows is taken.
        /// </summary>
        private static void ConnectThrough(Stream stream, string host)
        {
            byte[] ask = Encoding.ASCII.GetBytes("CONNECT " + host + ":443 HTTP/1.1\r\nHost: " + host + ":443\r\n\r\n");
            stream.Write(ask, 0, ask.Length);
            var reply = new StringBuilder();
            while (!reply.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
            {
                int next = stream.ReadByte();
                if (next < 0 || reply.Length > 8192) throw new IOException("proxy closed the tunnel request");
                reply.Append((char)next);
            }
            string[] status = reply.ToString().Split(' ');
            if (status.Length < 2 || status[1] != "200") throw new IOException("proxy refused the tunnel: " + reply.ToString().Split('\r')[0]);
        }
    }
}
