/*
 * Fetches pages from the remote cabinet site through a list of mirrors and serves them into the
 * embedded WebView2 browser. A gated race starts with the top candidate, using a pinned tunnel or
 * a direct circuit. While that runs, host addresses are resolved in the background. If the first
 * attempt fails, the other mirrors start together after a stagger delay, and their results are
 * taken in list order. Helper predicates decide whether a mirror really answered and whether a
 * failure happened before the request was sent. On the WebView side, a resource filter is added,
 * resources are relayed, and the bootstrap HTML is rewritten so its module loads only after an
 * injected bridge gets a session from the parent page.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace BraroLin
{
    internal sealed partial class LanvilinForm : Form
    {
        /// <summary>
        /// Returns the first mirror, in candidate order, whose fetch completes, and throws
        /// WebException when none does. Only the first candidate starts at once; the others start
        /// only after it fails. Even though the others then run in parallel, they are awaited one
        /// by one. Attempts that lose keep running and are only observed, not cancelled.
        /// tunnelTimeoutMs shapes the first attempt's send timeout only when a pinned tunnel is in
        /// use.
        /// </summary>
        private async Task<CabinetFetch> RaceCabinetMirrorsAsync(Func<HttpRequestMessage> build, Uri source, string what, int tunnelTimeoutMs)
        {
            // The candidate list is derived from the built-in mirrors plus registry overrides for
            // known-good and known-dead mirrors. Its order sets the priority the loop below keeps.
            var candidates = CabinetMirrorCandidates(CabinetMirrors, RegistryOverrideMirrors(CabinetGoodOverride),
                RegistryOverride(CabinetDeadOverride));

            // With nothing to try, this fails at once with the same message prefix as the throw
            // after the loop, so callers see one error shape.
            if (candidates.Count == 0)
                throw new WebException(what + ": all mirrors failed: no candidates");

            // A pinned address selects the tunnel, and a direct circuit is made only without one,
            // so at most one of the two is non-null for the first attempt.
            var tunnel = ProxyMtuFallback.PinnedCabinetAddress() == null ? null : PinnedCabinetTunnel();
            var direct = tunnel != null ? null : CabinetCircuitDirect();
            // The DNS-over-HTTPS resolver is created only under HostileTlsFallback; otherwise the
            // first attempt gets null for it.
            var doh = HostileTlsFallback ? CabinetDohResolver() : null;
            // The tunnel gets its own first-send timeout derived from the source and
            // tunnelTimeoutMs; without a tunnel the ordinary HttpTimeout applies.
            var tunnelTimeout = tunnel != null
                ? CabinetTunnelFirstSendTimeout(source, tunnelTimeoutMs)
                : HttpTimeout;

            var first = candidates[0];
            // rest holds the fallback mirrors and is emptied once they have been launched.
            var rest = candidates.Skip(1).ToArray();
            // There is one slot per candidate. Slots past 0 stay null until the first attempt
            // fails and the host lookup has produced addresses.
            var attempts = new Task<CabinetFetch>[candidates.Count];
            // The continuation runs only when the fetch ran to completion. If the fetch faults or
            // is cancelled, the continuation itself ends cancelled, so awaiting attempts[0] throws
            // and the loop goes to its catch. build is called inside the lambda, so a new
            // HttpRequestMessage is made whenever FetchCabinetMirror invokes the delegate.
            attempts[0] = FetchCabinetMirror(() => CabinetMirrorRequest(build(), source, first), first, tunnel, direct, tunnelTimeout, doh)
                .ContinueWith(finished => new CabinetFetch { Mirror = first, Response = finished.Result },
                    TaskContinuationOptions.OnlyOnRanToCompletion);

            // Written by the background lookup and read only after awaiting it, so the read sees
            // the lookup's result, or null if the lookup threw.
            string[] hosts = null;
            Task lookup = null;
            if (rest.Length > 0)
            {
                // The lookup runs alongside the first attempt, so the fallback addresses may
                // already be resolved when that attempt fails. Under HostileTlsFallback a fresh
                // DoH resolver resolves the source host; otherwise CabinetResolveHost and
                // ResolveCabinetHosts do. Either list then goes through
                // PreferDescriptorReachableHosts.
                lookup = Task.Run(() => hosts = PreferDescriptorReachableHosts(
                    HostileTlsFallback ? CabinetDohResolver().Resolve(source.Host) : ResolveCabinetHosts(CabinetResolveHost(source.Host))));
            }

            // Collects one message per failed candidate, in candidate order, for the final
            // exception.
            var failures = new List<string>();
            // Slots are awaited in index order rather than first-to-finish, which keeps mirror
            // priority.
            for (var index = 0; index < candidates.Count; index++)
            {
                try
                {
                    // Example: with mirrors A, B and C, A fails and B and C both start. If C
                    // answers after 1 s and B after 3 s, B is still returned, because slot 1 is
                    // awaited before slot 2.
                    var fetch = await attempts[index].ConfigureAwait(false);
                    // Each other tracked attempt is handed to ObserveCabinetTask, so a later fault
                    // of a losing mirror does not surface as an unobserved task exception. The
                    // tasks are not cancelled.
                    ObserveCabinetTask(Task.WhenAll(attempts.Where((task, i) => i != index && task != null).ToArray()));
                    return FilledCabinetFetch(fetch);
                }
                catch (Exception error)
                {
                    failures.Add(error.Message);
                    // Each failure is logged with its mirror host, so the log shows every mirror
                    // that failed even when a later one wins.
                    HostLog("[cabinet] " + what + " mirror " + UriHost(candidates[index]) + ": " + error.Message);
                    // Clearing slot 0 keeps the failed first attempt out of the WhenAll built on
                    // success.
                    if (index == 0)
                        attempts[0] = null;
                    // Fallbacks are launched at most once, right after the first attempt fails,
                    // and only when other mirrors exist.
                    if (index == 0 && rest.Length > 0)
                    {
                        // Awaiting the lookup here ties the fallback start to address resolution.
                        // A lookup error is swallowed and leaves hosts null.
                        try { await lookup.ConfigureAwait(false); }
                        catch (Exception) { }
                        // Without resolved hosts no fallback is started, and those slots stay
                        // null.
                        if (hosts != null)
                            for (var i = 0; i < rest.Length; i++)
                            {
                                var mirror = rest[i];
                                // Copying rest[i] into a local gives each lambda its own mirror.
                                // Fallback requests carry the resolved hosts and use the short
                                // FetchCabinetMirror form, without the first attempt's tunnel,
                                // circuit, timeout or resolver arguments.
                                attempts[i + 1] = FetchCabinetMirrorStaggered(() => CabinetMirrorRequest(build(), source, mirror, hosts), mirror);
                            }
                        // Marks the fallbacks as launched.
                        rest = new string[0];
                    }
                }
            }

            // Reached only when every slot has failed. Example: if A times out and B is refused,
            // the message is what + ": all mirrors failed: " followed by A's message, "; " and B's
            // message.
            throw new WebException(what + ": all mirrors failed: " + string.Join("; ", failures));
        }

        /// <summary>
        /// A fallback attempt waits the stagger delay first. It runs inside the race, which already
        /// holds CabinetAsyncGate, so it does not wait for the gate itself (that wait could never
        /// end).
        /// </summary>
        private async Task<CabinetFetch> FetchCabinetMirrorStaggered(Func<HttpRequestMessage> build, string mirror)
        {
            // All fallbacks are created in one pass, so this delay shifts them together from the
            // moment the first mirror failed; it does not space them apart from each other.
            await Task.Delay(CabinetMirrorStagger).ConfigureAwait(false);
            var response = await FetchCabinetMirror(build, mirror, null).ConfigureAwait(false);
            // Recording the mirror with the response lets the race and its caller tell which
            // mirror answered.
            return new CabinetFetch { Mirror = mirror, Response = response };
        }

        /// <summary>
        /// Decides whether a status and a raw header block count as a real answer from a mirror.
        /// </summary>
        internal static bool CabinetMirrorAnswered(int status, string headers)
        {
            // Any 2xx status counts.
            if (status >= 200 && status < 300)
                return true;
            // A 401 counts only when some header line starts with Content-Type and contains json
            // later on that line, case-insensitively; Multiline makes ^ match at each line start.
            // Example: 401 with "Content-Type: application/json" is true, while 401 with
            // "Content-Type: text/html", or any 403, is false. Null headers are treated as empty.
            return status == 401
                && Regex.IsMatch(headers ?? "", @"^Content-Type:[^\r\n]*json", RegexOptions.Multiline | RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Reads Exception on a faulted task, so the runtime counts the fault as observed and does
        /// not raise UnobservedTaskException for it. Successful or cancelled tasks are left alone,
        /// and the default scheduler keeps this off the UI thread.
        /// </summary>
        private static void ObserveCabinetTask(Task task)
        {
            task.ContinueWith(finished => { var ignored = finished.Exception; },
                CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
        }

        /// <summary>
        /// Runs the race while holding CabinetAsyncGate, so races are limited to what the gate
        /// admits.
        /// </summary>
        private async Task<CabinetFetch> RaceCabinetMirrorsGatedAsync(Func<HttpRequestMessage> build, Uri source, string what, int tunnelTimeoutMs)
        {
            // This await has no ConfigureAwait(false), so the race starts back on the caller's
            // context; the inner await then leaves it.
            await CabinetAsyncGate.WaitAsync();
            try
            {
                return await RaceCabinetMirrorsAsync(build, source, what, tunnelTimeoutMs).ConfigureAwait(false);
            }
            finally
            {
                // Release sits in finally, so an "all mirrors failed" throw or any other error
                // still frees the gate for the next race.
                CabinetAsyncGate.Release();
            }
        }

        /// <summary>
        /// Walks the exception and its inner chain, and the first recognised type decides the
        /// result; unrecognised wrappers are skipped. True means the failure came during name
        /// resolution, connect, TLS or header writing. Example: an HttpRequestException wrapping a
        /// WebException with ConnectFailure is skipped, and the WebException then returns true.
        /// </summary>
        internal static bool CabinetFailedBeforeSend(Exception error)
        {
            for (var e = error; e != null; e = e.InnerException)
            {
                if (e is WebException web)
                {
                    // SendFailure counts only when an inner stack shows the header-writing step.
                    // Other statuses, such as Timeout or ReceiveFailure, return false.
                    return web.Status == WebExceptionStatus.NameResolutionFailure
                        || web.Status == WebExceptionStatus.ProxyNameResolutionFailure
                        || web.Status == WebExceptionStatus.ConnectFailure
                        || web.Status == WebExceptionStatus.SecureChannelFailure
                        || web.Status == WebExceptionStatus.TrustFailure
                        || (web.Status == WebExceptionStatus.SendFailure && CabinetFailedInHeaders(web));
                }
                // TLS handshake errors count as failing before the send.
                if (e is System.Security.Authentication.AuthenticationException)
                {
                    return true;
                }
                if (e is System.Net.Sockets.SocketException socket)
                {
                    // Only the refused, unknown-host and unreachable codes count; a reset or a
                    // timeout code returns false.
                    return socket.SocketErrorCode == System.Net.Sockets.SocketError.ConnectionRefused
                        || socket.SocketErrorCode == System.Net.Sockets.SocketError.HostNotFound
                        || socket.SocketErrorCode == System.Net.Sockets.SocketError.HostUnreachable
                        || socket.SocketErrorCode == System.Net.Sockets.SocketError.NetworkUnreachable;
                }
                // Cancellation, which is how HttpClient timeouts surface, returns false because it
                // cannot show that the request was never sent.
                if (e is TaskCanceledException || e is OperationCanceledException)
                {
                    return false;
                }
                // An aggregate is decided by its single inner exception. With zero or several
                // inners it returns false, and its InnerException is not followed.
                if (e is AggregateException aggregate)
                {
                    return aggregate.InnerExceptions.Count == 1
                        && CabinetFailedBeforeSend(aggregate.InnerExceptions[0]);
                }
            }
            // Reached when the chain ends without any recognised type.
            return false;
        }

        /// <summary>
        /// Looks for a ConnectStream.WriteHeaders frame, the HttpWebRequest step that writes
        /// request headers, in the stack traces of the WebException's inner exceptions. The
        /// WebException's own trace is not checked, and a null trace counts as no match.
        /// </summary>
        private static bool CabinetFailedInHeaders(WebException web)
        {
            for (var e = web.InnerException; e != null; e = e.InnerException)
            {
                if ((e.StackTrace ?? "").IndexOf("ConnectStream.WriteHeaders", StringComparison.Ordinal) >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Registers a WebView2 request filter for every https URL on the remote cabinet host, at
        /// most once per CoreWebView2 instance. A recreated instance gets the filter again, and
        /// nothing happens before the control has a CoreWebView2.
        /// </summary>
        private void EnsureCabinetAllResourcesFilter()
        {
            try
            {
                var core = webView == null ? null : webView.CoreWebView2;
                if (core == null || ReferenceEquals(core, cabinetAllResourcesFilterOn))
                {
                    return;
                }

                try
                {
                    // The overload with request source kinds also matches requests from workers as
                    // well as documents. Where the runtime throws NotImplementedException for it,
                    // the older two-argument overload is used instead.
                    core.AddWebResourceRequestedFilter("https://" + CabinetRemoteHost + "/*", CoreWebView2WebResourceContext.All, CoreWebView2WebResourceRequestSourceKinds.All);
                }
                catch (NotImplementedException)
                {
                    core.AddWebResourceRequestedFilter("https://" + CabinetRemoteHost + "/*", CoreWebView2WebResourceContext.All);
                }
                // Set only after a filter call succeeded, so a failed attempt is retried on the
                // next call.
                cabinetAllResourcesFilterOn = core;
            }
            catch (Exception error)
            {
                // Errors are logged and swallowed, and the remembered instance stays unchanged.
                HostLog("[cabinet] resource filter not added: " + error.Message);
            }
        }

        /// <summary>
        /// Relays one cabinet resource through CabinetMirror without a tunnel. The WebView2 request
        /// is answered with the upstream response, or with a 502 text page.
        /// </summary>
        private async Task ServeCabinetResourceDirect(Uri source, CoreWebView2WebResourceRequestedEventArgs args)
        {
            // The request is built once here, and the fetch delegate wraps this same object each
            // time it is called.
            var request = CabinetWebRequest(source);
            HttpResponse response;
            try
            {
                response = await FetchCabinetMirror(() => CabinetMirrorRequest(request), CabinetMirror, null);
            }
            catch (Exception error)
            {
                HostLog("[cabinet] desktop resource " + source.AbsolutePath + " " + error.Message);
                // Any fetch error becomes a 502, so the WebView2 request still gets a response
                // instead of none.
                RespondText(args, CoreWebView2WebResourceContext.Document, 502, "Bad Gateway", "Cabinet resource is temporarily unavailable");
                return;
            }
            // The response is disposed after RespondFetched returns.
            using (response)
            {
                HostLog("[cabinet] desktop resource " + source.AbsolutePath + " " + response.StatusCode);
                RespondFetched(args, response, new HttpMinus());
            }
        }

        /// <summary>
        /// True for every path except /cabinet/auth/logout, compared whole and case-insensitively.
        /// Example: /cabinet gives true and /CABINET/AUTH/LOGOUT gives false, while
        /// /cabinet/auth/logout/ with a trailing slash gives true.
        /// </summary>
        private static bool IsRemoteCabinetDesktopBootstrap(Uri source)
        {
            return !source.AbsolutePath.Equals("/cabinet/auth/logout", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Fetches the cabinet page and rewrites successful HTML so the bridge script loads the app
        /// module. It then answers the WebView2 request with a hand-built HTTP/1.0 response. Fetch
        /// errors are not caught here and reach the caller.
        /// </summary>
        private async Task ServeRemoteCabinetDesktopBootstrap(Uri source, CoreWebView2WebResourceRequestedEventArgs args)
        {
            var response = await FetchCabinetMirror(() => CabinetWebRequest(source), CabinetMirror, null);
            using (response)
            {
                // Non-success responses are relayed unchanged, without injection or header
                // changes.
                if (!response.IsSuccessStatusCode)
                {
                    RespondFetched(args, response, new HttpMinus());
                    return;
                }

                var html = InjectDesktopSessionBridge(response.BodyText());
                // Headers are copied into a list, so extras can be added and replaced without
                // touching the response.
                var headers = response.Headers.Restate().ToList();
                headers.Add(new KeyValuePair<string, string>("Cache-Control", "no-store, max-age=0"));
                headers.Add(new KeyValuePair<string, string>("X-Content-Type-Options", "nosniff"));
                headers.Add(new KeyValuePair<string, string>("X-LanvilinDesktop-Bootstrap", "1"));
                // These calls override the guard and CSP values. frame-ancestors * lets the
                // rewritten page load inside a frame, which the bridge needs for its parent
                // messages.
                ReplaceResponseHeader(headers, "X-Lanvilin-Guard", "headers-fixed");
                ReplaceResponseHeader(headers, "Content-Security-Policy", "frame-ancestors *");
                // The status line is always 200 OK, whatever 2xx status upstream sent. A HEAD
                // request gives null content, which skips both the commit and the body.
                // StringifyHeaders receives the body along with the headers.
                var content = response.Request != null && response.Request.Method == HttpMethod.Head ? null : "HTTP/1.0 200 OK\r\n" + HttpMinus.StringifyHeaders(headers, html) + html;
                // The mirror is committed only when a page body is actually served.
                if (content != null) MirrorCommit(CabinetMirror);
                SafeRespondHtml(args, content);
            }
        }

        /// <summary>
        /// Swaps the page's module script for an inline bridge, so the app module runs only once
        /// the bridge has a session. Thanks to the two lookaheads, the regex takes the first empty
        /// script tag with type="module" and a src, with attributes in any order. Example:
        /// &lt;script type="module" crossorigin src="/assets/app.js"&gt;&lt;/script&gt; yields src
        /// /assets/app.js.
        /// </summary>
        private string InjectDesktopSessionBridge(string html)
        {
            var match = System.Text.RegularExpressions.Regex.Match(
                html,
                "<script\\b(?=[^>]*\\btype\\s*=\\s*[\"']module[\"'])(?=[^>]*\\bsrc\\s*=\\s*[\"'](?<src>[^\"']+)[\"'])[^>]*>\\s*</script>",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Without a matching tag the page is served unchanged, with no bridge.
            if (!match.Success)
            {
                HostLog("[cabinet] module script not found, serving page as is");
                return html;
            }

            var modulePath = match.Groups["src"].Value;
            // The tag has to go, or the module would run on its own regardless of the bridge.
            html = html.Remove(match.Index, match.Length);
            var bridge = "<script>" + DesktopBridgeScript(modulePath) + "</script>";
            // The bridge goes before the last </body>, so an earlier literal inside a script or
            // comment cannot catch it. Without </body> it is appended at the end.
            var bodyEnd = html.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);
            return bodyEnd < 0 ? html + bridge : html.Insert(bodyEnd, bridge);
        }

        private static string DesktopBridgeScript(string modulePath)
        {
            // On start, a token whose JWT sub differs from the stored one clears storage first.
            // The access token goes to sessionStorage and the refresh token to localStorage, then
            // the module is imported, and an import failure is reported to the parent. A wrapped
            // Storage.setItem reports token changes upward and skips repeats. expiresIn is exp
            // minus now, at least 60, or 900 when unreadable, so an exp 30 s away reports 60.
            // Observers hide logout buttons and swallow their clicks, and a devices request
            // retries clicks for up to 8 s.
            return "(function(){"
                + "var parentOrigin='https://" + AppHost + "';"
                + "var modulePath=" + new JavaScriptSerializer().Serialize(modulePath) + ";"
                + "var started=false;"
                + "var desktopAction='\\u041f\\u043e\\u0434\\u043a\\u043b\\u044e\\u0447\\u0438\\u0442\\u044c VPN';"
                + "var desktopActionLabel='\\u0414\\u043e\\u0431\\u0430\\u0432\\u0438\\u0442\\u044c \\u0434\\u0440\\u0443\\u0433\\u043e\\u0435 \\u0443\\u0441\\u0442\\u0440\\u043e\\u0439\\u0441\\u0442\\u0432\\u043e';"
                + "var desktopManualLabel='\\u0421\\u0441\\u044b\\u043b\\u043a\\u0438 \\u0438 QR \\u0434\\u043b\\u044f \\u0440\\u0443\\u0447\\u043d\\u043e\\u0439 \\u043d\\u0430\\u0441\\u0442\\u0440\\u043e\\u0439\\u043a\\u0438';"
                + "var desktopLogout='\\u0412\\u044b\\u0439\\u0442\\u0438';"
                + "var desktopBrand='ZenneMex';"
                + "var desktopHomeLabel='\\u0413\\u043b\\u0430\\u0432\\u043d\\u0430\\u044f';"
                + "var desktopDevicesLabel='\\u0423\\u0441\\u0442\\u0440\\u043e\\u0439\\u0441\\u0442\\u0432\\u0430';"
                + "var desktopDevicesTitle='\\u041c\\u043e\\u0438 \\u0443\\u0441\\u0442\\u0440\\u043e\\u0439\\u0441\\u0442\\u0432\\u0430';"
                + "var sessionLostReported=false;"
                + "var desktopScrollTimer=0;var desktopScrollReady=false;"
                + "var desktopManualFrame=null;var desktopManualRequested=false;var desktopManualReady=false;"
                + "var desktopDevicesRequested=false;var desktopDevicesOpening=false;var desktopDevicesDeadline=0;"
                + "var desktopSessionReportTimer=0;var desktopBackdrop=null;var desktopLastSessionReport='';"
                + "function ensureDesktopVisuals(){"
                + "var style=document.getElementById('lanvilin-desktop-visuals');"
                + "if(!style){style=document.createElement('style');style.id='lanvilin-desktop-visuals';style.textContent="
                + "'html,body,#root,.antialiased{-webkit-font-smoothing:antialiased!important;-moz-osx-font-smoothing:grayscale!important;}"
                + "html{background-color:#080b12!important;background-image:radial-gradient(90% 45% at 20% 0%,#241a4d 0%,#0d1020 55%,#080b12 100%)!important;background-attachment:fixed!important;background-repeat:no-repeat!important;background-size:calc(100% + 56px) calc(100% + 136px)!important;background-position:-28px -136px!important;}"
                + "body,#root{background:transparent!important;}#root>div{background:transparent!important;}"
                + "header.fixed.left-0.right-0.top-0{background:transparent!important;border-bottom:0!important;box-shadow:none!important;backdrop-filter:none!important;-webkit-backdrop-filter:none!important;}"
                + "header.fixed.left-0.right-0.top-0 .sm-brand-mark,header.fixed.left-0.right-0.top-0 .sm-brand-name{visibility:hidden!important;pointer-events:none!important;}"
                + "header.fixed.left-0.right-0.top-0 nav{background:transparent!important;border:0!important;box-shadow:none!important;backdrop-filter:none!important;-webkit-backdrop-filter:none!important;padding:0!important;}"
                + "html,body{scrollbar-width:none!important;-ms-overflow-style:none!important;}html::-webkit-scrollbar,body::-webkit-scrollbar{width:0!important;height:0!important;display:none!important;}"
                + "#lanvilin-desktop-scrollbar{position:fixed;z-index:2147483647;top:6px;right:3px;bottom:6px;width:4px;overflow:hidden;border-radius:999px;pointer-events:none;opacity:0;transition:opacity .18s ease;}"
                + "#lanvilin-desktop-scrollbar.visible{opacity:1;}#lanvilin-desktop-scrollbar i{display:block;width:100%;min-height:36px;border-radius:999px;background:rgba(124,132,153,.72);box-shadow:0 0 8px rgba(79,107,246,.25);}"
                + "#lanvilin-desktop-manual-frame{position:fixed;z-index:90;inset:0;width:100%;height:100%;border:0;background:transparent;opacity:0;visibility:hidden;pointer-events:none;transition:opacity .12s ease;}"
                + "#lanvilin-desktop-manual-frame.visible{opacity:1;visibility:visible;pointer-events:auto;}'"
                + ";document.head.appendChild(style);}}"
                + "function applyDesktopBackdrop(payload){if(payload)desktopBackdrop=payload;if(!desktopBackdrop)return;var root=document.documentElement;if(!root)return;if(!payload&&root.getAttribute('data-lanvilin-backdrop')==='1')return;var b=desktopBackdrop;var s=root.style;s.setProperty('background-color',b.color,'important');s.setProperty('background-image',b.image,'important');s.setProperty('background-repeat','no-repeat','important');s.setProperty('background-attachment','fixed','important');s.setProperty('background-size',b.width+'px '+b.height+'px','important');s.setProperty('background-position',(-b.x)+'px '+(-b.y)+'px','important');root.setAttribute('data-lanvilin-backdrop','1');}"
                + "function hideDesktopBackgroundLayers(){var body=document.body;if(!body)return;var kids=body.children;for(var i=0;i<kids.length;i++){var el=kids[i];if(el.nodeType!==1)continue;if(el.id&&el.id.indexOf('lanvilin-desktop')===0)continue;var cs=window.getComputedStyle(el);if(cs.position!=='fixed'||cs.display==='none')continue;var z=parseInt(cs.zIndex,10);if(isNaN(z)||z>=0)continue;el.style.setProperty('display','none','important');}}"
                + "function clearDesktopBackdrop(){var root=document.getElementById('root');if(!root)return;var vw=window.innerWidth,vh=window.innerHeight;var stack=[[root,0]];while(stack.length){var pair=stack.pop(),el=pair[0],depth=pair[1];if(depth>3)continue;if(depth>0&&el.nodeType===1){var rect=el.getBoundingClientRect();if(rect.width>=vw*0.7&&rect.height>=vh*0.5){var cs=window.getComputedStyle(el);if(cs.position!=='fixed'&&!el.getAttribute('role')&&(cs.backgroundColor!=='rgba(0, 0, 0, 0)'||cs.backgroundImage!=='none'))el.style.setProperty('background','transparent','important');}}var kids=el.children;for(var i=0;i<kids.length;i++)stack.push([kids[i],depth+1]);}}"
                + "function updateDesktopScroll(show){var bar=document.getElementById('lanvilin-desktop-scrollbar');if(!bar)return;var thumb=bar.firstElementChild;var scroller=document.scrollingElement||document.documentElement;var viewport=window.innerHeight;var scrollHeight=Math.max(scroller.scrollHeight,document.body?document.body.scrollHeight:0);var range=Math.max(0,scrollHeight-viewport);if(range<=1){bar.classList.remove('visible');return;}var available=Math.max(1,viewport-12);var height=Math.min(available,Math.max(36,Math.round(available*(viewport/scrollHeight))));var top=Math.round((Math.max(0,scroller.scrollTop)/range)*(available-height));thumb.style.height=height+'px';thumb.style.transform='translate3d(0,'+top+'px,0)';if(show){bar.classList.add('visible');window.clearTimeout(desktopScrollTimer);desktopScrollTimer=window.setTimeout(function(){bar.classList.remove('visible');},760);}}"
                + "function ensureDesktopOverlays(){var oldSpotlight=document.getElementById('lanvilin-desktop-spotlight');if(oldSpotlight&&oldSpotlight.parentNode)oldSpotlight.parentNode.removeChild(oldSpotlight);var scrollbar=document.getElementById('lanvilin-desktop-scrollbar');if(!scrollbar){scrollbar=document.createElement('div');scrollbar.id='lanvilin-desktop-scrollbar';scrollbar.innerHTML='<i></i>';document.body.appendChild(scrollbar);}if(!desktopScrollReady){desktopScrollReady=true;window.addEventListener('scroll',function(){updateDesktopScroll(true);},{passive:true});window.addEventListener('resize',function(){updateDesktopScroll(false);},{passive:true});}updateDesktopScroll(false);}"
                + "function desktopBrandKey(value){var text=((value||'')+'').toLowerCase();var out='';for(var i=0;i<text.length;i++){if(text.charCodeAt(i)>32)out+=text.charAt(i);}return out;}"
                + "function hideDesktopBrand(){var brand=desktopBrandKey(desktopBrand);var nodes=document.querySelectorAll('a,div,span');for(var i=0;i<nodes.length;i++){var node=nodes[i];if(desktopBrandKey(node.textContent)!==brand)continue;var rect=node.getBoundingClientRect();if(rect.top>96||rect.left>360||rect.height>96)continue;var target=node.closest('a')||node;while(target.parentElement&&desktopBrandKey(target.parentElement.textContent)===brand){var parentRect=target.parentElement.getBoundingClientRect();if(parentRect.width>360||parentRect.height>96)break;target=target.parentElement;}target.style.setProperty('visibility','hidden','important');target.style.setProperty('pointer-events','none','important');target.setAttribute('aria-hidden','true');}}"
                + "function isDesktopLogoutButton(node){var button=node&&node.closest?node.closest('button'):null;if(!button)return null;var mark=((button.getAttribute('title')||'')+' '+(button.getAttribute('aria-label')||'')+' '+(button.textContent||'')).toLowerCase();if(!mark.replace(/\\s+/g,''))return null;return mark.indexOf('logout')>=0||mark.indexOf('log out')>=0||mark.indexOf(desktopLogout.toLowerCase())>=0||mark.indexOf('\\u0432\\u044b\\u0445\\u043e\\u0434')>=0?button:null;}"
                + "function closeDesktopManualFrame(preloadAgain){var frame=desktopManualFrame||document.getElementById('lanvilin-desktop-manual-frame');desktopManualFrame=null;desktopManualReady=false;desktopManualRequested=false;if(frame&&frame.parentNode)frame.parentNode.removeChild(frame);if(preloadAgain&&started)window.setTimeout(preloadDesktopManualLinks,60);}"
                + "function showDesktopManualFrame(){if(!desktopManualFrame||!desktopManualReady||!desktopManualRequested)return;desktopManualFrame.classList.add('visible');try{desktopManualFrame.contentWindow.focus();}catch(e){}}"
                + "function prepareDesktopManualFrame(frame){"
                + "var doc;try{doc=frame.contentDocument||frame.contentWindow.document;}catch(e){closeDesktopManualFrame(false);return;}"
                + "if(!doc||!doc.documentElement){closeDesktopManualFrame(false);return;}"
                + "var style=doc.createElement('style');style.textContent='html,body{background:transparent!important;overflow:hidden!important;}#root{visibility:hidden!important;}';doc.head.appendChild(style);"
                + "var opened=false;var portalWasReady=false;var closingTimer=0;var observer;"
                + "function findPortal(){if(!doc.body)return null;var children=doc.body.children;for(var i=0;i<children.length;i++){var child=children[i];if(child.id==='root')continue;var text=(child.textContent||'').trim();if(text.indexOf(desktopManualLabel)>=0||text.indexOf('QR-\\u043a\\u043e\\u0434')>=0)return child;}return null;}"
                + "function sync(){if(!opened){var buttons=doc.querySelectorAll('button');for(var i=0;i<buttons.length;i++){if((buttons[i].textContent||'').trim()!==desktopManualLabel)continue;opened=true;buttons[i].click();break;}}"
                + "var portal=findPortal();if(portal){window.clearTimeout(closingTimer);portalWasReady=true;desktopManualReady=true;showDesktopManualFrame();return;}"
                + "if(portalWasReady){window.clearTimeout(closingTimer);closingTimer=window.setTimeout(function(){if(!findPortal()){if(observer)observer.disconnect();closeDesktopManualFrame(true);}},180);}}"
                + "observer=new MutationObserver(sync);observer.observe(doc.documentElement,{childList:true,subtree:true,characterData:true});"
                + "doc.addEventListener('keydown',function(event){if(event.key!=='Escape')return;event.preventDefault();event.stopImmediatePropagation();if(observer)observer.disconnect();closeDesktopManualFrame(true);},true);"
                + "sync();window.setTimeout(function(){if(!opened){if(observer)observer.disconnect();closeDesktopManualFrame(false);}},15000);}"
                + "function ensureDesktopManualFrame(requested){if(requested)desktopManualRequested=true;if(desktopManualFrame&&desktopManualFrame.parentNode){showDesktopManualFrame();return;}var frame=document.createElement('iframe');desktopManualFrame=frame;frame.id='lanvilin-desktop-manual-frame';frame.title=desktopManualLabel;frame.setAttribute('allowtransparency','true');frame.src='/connection?desktop_manual=1&v='+Date.now();frame.addEventListener('load',function(){if(frame===desktopManualFrame)prepareDesktopManualFrame(frame);},{once:true});document.body.appendChild(frame);}"
                + "function preloadDesktopManualLinks(){ensureDesktopManualFrame(false);}"
                + "function openDesktopManualLinks(){ensureDesktopManualFrame(true);}"
                + "function compactDesktopText(node){return((node&&node.textContent)||'').replace(/\\s+/g,' ').trim();}"
                + "function desktopTokenExpiresIn(accessToken){try{var part=accessToken.split('.')[1];if(!part)return 900;part=part.replace(/-/g,'+').replace(/_/g,'/');while(part.length%4)part+='=';var payload=JSON.parse(atob(part));return Math.max(60,Math.floor(Number(payload.exp||0)-(Date.now()/1000)));}catch(e){return 900;}}"
                + "function reportDesktopSession(){desktopSessionReportTimer=0;if(window.parent!==window.top)return;var accessToken=sessionStorage.getItem('access_token')||localStorage.getItem('access_token')||'';var refreshToken=localStorage.getItem('refresh_token')||sessionStorage.getItem('refresh_token')||'';if(!accessToken||!refreshToken)return;var signature=accessToken+'|'+refreshToken;if(signature===desktopLastSessionReport)return;desktopLastSessionReport=signature;window.parent.postMessage({type:'lanvilin:desktop-session-updated',payload:{accessToken:accessToken,refreshToken:refreshToken,expiresIn:desktopTokenExpiresIn(accessToken)}},parentOrigin);}"
                + "function scheduleDesktopSessionReport(){window.clearTimeout(desktopSessionReportTimer);desktopSessionReportTimer=window.setTimeout(reportDesktopSession,0);}"
                + "function watchDesktopSession(){"
                + "var originalSetItem=Storage.prototype.setItem;if(!originalSetItem.__lanvilinDesktopWrapped){var wrapped=function(key,value){originalSetItem.call(this,key,value);if(key==='access_token'||key==='refresh_token')scheduleDesktopSessionReport();};wrapped.__lanvilinDesktopWrapped=true;Storage.prototype.setItem=wrapped;}"
                + "window.addEventListener('storage',function(event){if(event.key==='access_token'||event.key==='refresh_token')scheduleDesktopSessionReport();});"
                + "scheduleDesktopSessionReport();}"
                + "function desktopDevicesModalOpen(){"
                + "var dialogs=document.querySelectorAll('[role=\"dialog\"],[role=\"alertdialog\"]');"
                + "for(var d=0;d<dialogs.length;d++){var dt=compactDesktopText(dialogs[d]);if(dt.indexOf(desktopDevicesTitle)>=0||/\\u0441\\u043b\\u043e\\u0442/i.test(dt))return true;}"
                + "var headings=document.querySelectorAll('h1,h2,h3,h4');"
                + "for(var h=0;h<headings.length;h++){if(compactDesktopText(headings[h])===desktopDevicesTitle)return true;}"
                + "return false;}"
                + "function finishDesktopDevices(){desktopDevicesRequested=false;desktopDevicesOpening=false;window.parent.postMessage({type:'lanvilin:desktop-action-complete',action:'open-devices'},parentOrigin);}"
                + "function tryOpenDesktopDevices(){"
                + "if(!desktopDevicesRequested||!started)return;"
                + "if(desktopDevicesDeadline&&Date.now()>desktopDevicesDeadline){desktopDevicesRequested=false;desktopDevicesOpening=false;return;}"
                + "if(desktopDevicesModalOpen()){finishDesktopDevices();return;}"
                + "if(desktopDevicesOpening)return;"
                + "var controls=document.querySelectorAll('button,a');var homeControl=null;var devicesControl=null;"
                + "for(var i=0;i<controls.length;i++){var text=compactDesktopText(controls[i]);if(text===desktopHomeLabel)homeControl=controls[i];"
                + "if(text.indexOf(desktopDevicesLabel)===0&&/\\d+\\s*\\/\\s*\\d+/.test(text)){devicesControl=controls[i];break;}}"
                + "var target=devicesControl||homeControl;if(!target)return;"
                + "desktopDevicesOpening=true;target.click();"
                + "window.setTimeout(function(){desktopDevicesOpening=false;tryOpenDesktopDevices();},devicesControl?900:320);}"
                + "document.addEventListener('click',function(event){"
                + "if(!isDesktopLogoutButton(event.target))return;"
                + "event.preventDefault();event.stopImmediatePropagation();"
                + "},true);"
                + "function safeDesktop(fn){try{fn();}catch(e){}}"
                + "function customizeDesktopActions(){"

                + "safeDesktop(ensureDesktopVisuals);safeDesktop(function(){applyDesktopBackdrop(null);});safeDesktop(ensureDesktopOverlays);safeDesktop(clearDesktopBackdrop);safeDesktop(hideDesktopBackgroundLayers);safeDesktop(hideDesktopBrand);"
                + "var buttons=document.querySelectorAll('button');"
                + "for(var i=0;i<buttons.length;i++){"
                + "var button=buttons[i];"
                + "if((button.textContent||'').trim()===desktopAction){"
                // Заменить только подпись
                + "var walker=document.createTreeWalker(button,NodeFilter.SHOW_TEXT);var node;"
                + "while((node=walker.nextNode())){if(node.nodeValue&&node.nodeValue.indexOf(desktopAction)>=0){node.nodeValue=node.nodeValue.replace(desktopAction,desktopActionLabel);break;}}"
                + "}"
                + "if(isDesktopLogoutButton(button)){"
                + "button.style.setProperty('display','none','important');button.setAttribute('aria-hidden','true');button.setAttribute('tabindex','-1');}}"
                + "tryOpenDesktopDevices();"
                + "if(started&&window.location.pathname.toLowerCase()==='/login'&&!sessionLostReported){sessionLostReported=true;window.parent.postMessage({type:'lanvilin:desktop-session-lost'},parentOrigin);}"
                + "}"
                + "function watchDesktopActions(){customizeDesktopActions();"
                + "new MutationObserver(customizeDesktopActions).observe(document.documentElement,{childList:true,subtree:true,characterData:true,attributes:true,attributeFilter:['title']});"
                + "}"
                + "function clearSession(){try{sessionStorage.removeItem('access_token');sessionStorage.removeItem('refresh_token');sessionStorage.removeItem('user');localStorage.removeItem('access_token');localStorage.removeItem('refresh_token');localStorage.removeItem('user');localStorage.removeItem('cabinet-auth');}catch(e){}}"
                + "function showSessionError(){var root=document.getElementById('root');if(root)root.innerHTML='<div style=\"min-height:100vh;display:grid;place-items:center;color:#aeb8d5;font:14px Segoe UI,sans-serif\">Не удалось передать сессию из приложения.</div>'; }"
                + "function desktopTokenSubject(token){try{var part=(token||'').split('.')[1];if(!part)return '';part=part.replace(/-/g,'+').replace(/_/g,'/');while(part.length%4)part+='=';return String(JSON.parse(atob(part)).sub||'');}catch(e){return '';}}"
                + "function desktopStoredSubject(){return desktopTokenSubject(sessionStorage.getItem('access_token')||localStorage.getItem('access_token')||'');}"
                + "function whenDesktopDom(fn){if(document.readyState==='loading')document.addEventListener('DOMContentLoaded',fn,{once:true});else fn();}"
                + "function start(session){"
                + "if(started)return;"
                // modulePath===null: только визуал, без загрузки модуля кабинета
                + "if(modulePath===null){started=true;whenDesktopDom(function(){safeDesktop(ensureDesktopVisuals);watchDesktopSession();watchDesktopActions();});return;}"
                + "if(!session||!session.accessToken||!session.refreshToken){clearSession();showSessionError();return;}"
                + "try{"
                + "var incoming=desktopTokenSubject(session.accessToken);var stored=desktopStoredSubject();"
                + "if(incoming&&stored&&incoming!==stored)clearSession();"
                + "sessionStorage.setItem('access_token',session.accessToken);"
                + "localStorage.setItem('refresh_token',session.refreshToken);"
                + "sessionStorage.removeItem('refresh_token');"
                + "localStorage.removeItem('access_token');"
                + "window.__LANVILIN_DESKTOP_CABINET__=true;"
                + "ensureDesktopVisuals();watchDesktopSession();"
                + "started=true;"
                + "import(modulePath).then(watchDesktopActions)"
                + ".catch(function(error){started=false;showSessionError();console.error(error);"
                + "try{window.parent.postMessage({type:'lanvilin:desktop-module-failed',detail:String(error&&error.message||error).slice(0,200)},parentOrigin);}catch(e){}});"
                + "}catch(error){showSessionError();}"
                + "}"
                + "window.addEventListener('message',function(event){"
                + "if(event.origin!==parentOrigin||event.source!==window.parent)return;"
                + "var message=event.data||{};"
                + "if(message.type==='lanvilin:desktop-backdrop'){applyDesktopBackdrop(message.payload);try{window.parent.postMessage({type:'lanvilin:desktop-backdrop-ok'},parentOrigin);}catch(e){}return;}"
                + "if(message.type==='lanvilin:desktop-session'){"
                + "var payload=message.payload;"
                + "if(started){"
                // Сессия другого владельца: чистим хранилище и перезагружаем страницу
                + "var owner=desktopTokenSubject(payload&&payload.accessToken);var current=desktopStoredSubject();"
                + "if(owner&&current&&owner!==current){clearSession();try{sessionStorage.setItem('access_token',payload.accessToken);localStorage.setItem('refresh_token',payload.refreshToken);}catch(e){}window.location.reload();}"
                + "else if(owner&&!current){try{sessionStorage.setItem('access_token',payload.accessToken);localStorage.setItem('refresh_token',payload.refreshToken);}catch(e){}}"
                + "return;}"
                + "start(payload);return;}"
                + "if(message.type==='lanvilin:desktop-action'&&message.action==='open-devices'){"
                + "desktopDevicesRequested=true;desktopDevicesOpening=false;desktopDevicesDeadline=Date.now()+8000;"
                + "tryOpenDesktopDevices();}"
                + "});"
                + "window.parent.postMessage({type:'lanvilin:desktop-session-request'},parentOrigin);"
                + "if(window.parent!==window.top){var nestedAccessToken=sessionStorage.getItem('access_token');var nestedRefreshToken=localStorage.getItem('refresh_token');if(nestedAccessToken&&nestedRefreshToken)start({accessToken:nestedAccessToken,refreshToken:nestedRefreshToken});}"
                + "window.setTimeout(function(){if(started)return;var accessToken=sessionStorage.getItem('access_token');var refreshToken=localStorage.getItem('refresh_token');if(accessToken&&refreshToken)start({accessToken:accessToken,refreshToken:refreshToken});else showSessionError();},5000);"
                + "})();";
        }
    }
}
