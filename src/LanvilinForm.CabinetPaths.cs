/*
 * Serves requests from a WebView2 page by fetching them in code and handing the result back as the
 * response. CabinetWebViewResourceRequestedAsync copies the request into a factory that builds a
 * fresh HttpRequestMessage on every call, and passes that factory to FetchCabinetAsync.
 * FetchCabinetAsync gives the routed fetch a head start and, if it has not succeeded, races it
 * against mirror fetches, remembering an accepted mirror for ten minutes. FetchCabinetPathsAsync
 * chooses between the tunnel and the direct core listener and falls back from one to the other.
 * Shared tick fields record when the core last answered and until when the mirror or the direct
 * listener stays preferred.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Management;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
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
        /// Takes a factory instead of a request because HttpClient will not send the same
        /// HttpRequestMessage twice, and the routed path and every mirror each send their own
        /// message.
        /// </summary>
        private async Task<CabinetFetch> FetchCabinetAsync(Func<HttpRequestMessage> build, Uri source, string what, int tunnelTimeoutMs)
        {
            // Started before the mirrors below, so the routed fetch (the remembered mirror, the
            // mirror race, then the core paths) is never delayed by their setup.
            var main = FetchCabinetRoutedAsync(build, source, what, tunnelTimeoutMs);
            // A core that answered within the last two minutes gets the whole wait; otherwise it gets a three second head start before the mirrors join in.
            if (DateTime.UtcNow.Ticks - Interlocked.Read(ref cabinetMainAnsweredTicks) < TimeSpan.FromMinutes(2.0).Ticks)
            {
                try { await main; } catch { }
            }
            else
            {
                await Task.WhenAny(main, Task.Delay(3000));
            }
            // Checks Status rather than IsCompleted, so a faulted or cancelled main falls through
            // to the mirrors just as a still-running one does; for example, a core that last
            // answered 90 seconds ago was awaited fully and, if it failed, still reaches the
            // mirrors here.
            if (main.Status == TaskStatus.RanToCompletion)
            {
                Interlocked.Exchange(ref cabinetMainAnsweredTicks, DateTime.UtcNow.Ticks);
                return main.Result;
            }
            // Page-only mirrors are asked for the bootstrap page only.
            var attempts = new List<KeyValuePair<Task<CabinetFetch>, string>>();
            // The mirror list is derived from the current hosts file and CabinetRemoteHost on each
            // call, so edits to the hosts file take effect on the next fetch.
            foreach (var mirror in HostsList.CabinetMirrors(CurrentHostsFile(), CabinetRemoteHost))
            {
                bool pageOnly = HostsList.IsPageOnlyMirror(mirror);
                if (!pageOnly || what == "bootstrap")
                {
                    // Page-only mirrors go through FetchCabinetMirrorLater, so they start
                    // CabinetPageMirrorDelayMs after the others and can only win once faster
                    // mirrors have had that time.
                    attempts.Add(new KeyValuePair<Task<CabinetFetch>, string>(pageOnly ? FetchCabinetMirrorLater(build, mirror) : FetchCabinetMirror(build, mirror), mirror));
                }
            }
            try
            {
                // Once main has completed it is left out of inFlight, so the loop then waits on
                // mirrors alone until they are all removed.
                while (attempts.Count > 0 || !main.IsCompleted)
                {
                    var inFlight = attempts.Select(item => item.Key).ToList();
                    if (!main.IsCompleted) { inFlight.Add(main); }
                    var done = await Task.WhenAny(inFlight);
                    if (ReferenceEquals(done, main))
                    {
                        if (main.Status == TaskStatus.RanToCompletion)
                        {
                            Interlocked.Exchange(ref cabinetMainAnsweredTicks, DateTime.UtcNow.Ticks);
                            return main.Result;
                        }
                        // A failed main is not rethrown here; the mirrors still get their chance,
                        // and the final await below surfaces main's error if none of them is
                        // accepted.
                        continue;
                    }
                    // Every settled attempt is taken out of the list before the next wait, so the list drains and the loop ends.
                    string winningMirror = attempts.First(item => ReferenceEquals(item.Key, done)).Value;
                    attempts.RemoveAll(item => ReferenceEquals(item.Key, done));
                    try
                    {
                        CabinetFetch mirrorResult = await done;
                        // A mirror whose result CabinetMirrorAnswered rejects is logged and
                        // dropped, and the race goes on with the remaining attempts.
                        if (!CabinetMirrorAnswered(mirrorResult.Status, mirrorResult.Headers))
                        {
                            HostLog("[cabinet] " + what + " through " + winningMirror + " answered " + mirrorResult.Status + ", not used");
                            continue;
                        }
                        cabinetMirror = winningMirror;
                        // The ten-minute window starts at the moment of acceptance; a later
                        // accepted mirror overwrites both the mirror name and the deadline.
                        Interlocked.Exchange(ref cabinetMirrorUntilTicks, DateTime.UtcNow.AddMinutes(10.0).Ticks);
                        EnsureCabinetAllResourcesFilter();
                        HostLog("[cabinet] " + what + " answered through " + winningMirror + ", the cabinet goes that way for " + 10 + " min");
                        return mirrorResult;
                    }
                    catch (Exception ex) { HostLog("[cabinet] " + what + " through " + winningMirror + " failed: " + DeepErrorMessage(ex)); }
                }
            }
            finally
            {
                // Runs on every exit, including the early returns, so each mirror attempt still in
                // the list and the main task are passed to ObserveCabinetTask even when left
                // running.
                foreach (var attempt in attempts)
                {
                    ObserveCabinetTask(attempt.Key);
                }
                ObserveCabinetTask(main);
            }
            // Reached once every mirror has settled without being accepted and main has completed,
            // so this returns main's result or rethrows its failure.
            return await main;
        }

        private async Task<CabinetFetch> FetchCabinetMirrorLater(Func<HttpRequestMessage> build, string mirror)
        {
            // Delays only the start; the mirror fetch itself then runs with no extra wait.
            await Task.Delay(CabinetPageMirrorDelayMs);
            return await FetchCabinetMirror(build, mirror);
        }

        private async Task<CabinetFetch> FetchCabinetPathsAsync(Func<HttpRequestMessage> build, Uri source, string what, int tunnelTimeoutMs)
        {
            // When the direct listener is already carrying the cabinet it is tried first; otherwise the tunnel goes first and the direct listener is the fallback.
            bool directUp = CabinetDirectListenerUp();
            bool directAlreadyCarrying = directUp && CabinetDirectActive();
            // A throwaway message is built only to learn the HTTP method, and is disposed at once.
            HttpRequestMessage probe = build();
            string method;
            try { method = probe.Method.Method; }
            finally { if (probe != null) { probe.Dispose(); } }
            // GET and HEAD may be resent after a failure at any stage; any other method is resent
            // only when CabinetFailedBeforeSend says the failure came before sending.
            bool readOnly = method == "GET" || method == "HEAD";
            if (!directAlreadyCarrying)
            {
                try
                {
                    // With the direct listener available as a fallback the caller's tunnel timeout
                    // applies; with no fallback the tunnel gets CabinetPlainTimeoutMs.
                    return await FetchCabinetOnce(false, build, directUp ? tunnelTimeoutMs : CabinetPlainTimeoutMs);
                }
                catch (Exception ex)
                {
                    // No direct listener means no other path, so the tunnel's error goes to the
                    // caller.
                    if (!directUp) { throw; }
                    if (!readOnly && !CabinetFailedBeforeSend(ex))
                    {
                        HostLog("[cabinet] " + method + " " + what + " through the tunnel failed after it was sent - not resent: " + DeepErrorMessage(ex));
                        throw;
                    }
                    HostLog("[cabinet] " + what + " through the tunnel failed, trying the direct core listener: " + DeepErrorMessage(ex));
                }
            }
            try
            {
                // The direct listener always gets a fixed 20 second timeout, whatever the caller
                // passed.
                var carried = await FetchCabinetOnce(true, build, 20000);
                if (!directAlreadyCarrying)
                {
                    long now = DateTime.UtcNow.Ticks;
                    // Exchange returns the old deadline: if it was at or before now, the direct
                    // window had lapsed and this is a fresh switch, so PostCabinetTunnelBad is
                    // sent once per switch rather than on every direct answer.
                    long previous = Interlocked.Exchange(ref cabinetDirectUntilTicks, DateTime.UtcNow.AddMinutes(10.0).Ticks);
                    HostLog("[cabinet] " + what + " answered through the direct core listener, the cabinet goes that way for " + 10 + " min");
                    EnsureCabinetAllResourcesFilter();
                    // Only an answer below 500 and not 429 counts against the tunnel, so an
                    // overloaded or failing core does not mark the tunnel as hung.
                    if (carried.Status < 500 && carried.Status != 429)
                    {
                        NoteTunnelApiHung(source);
                        if (previous <= now)
                        {
                            PostCabinetTunnelBad();
                        }
                    }
                }
                return carried;
            }
            catch (Exception ex)
            {
                if (!directAlreadyCarrying) { throw; }
                // Zeroing the deadline ends the direct window, so the next call starts with the
                // tunnel again.
                System.Threading.Interlocked.Exchange(ref cabinetDirectUntilTicks, 0);
                if (!readOnly && !CabinetFailedBeforeSend(ex))
                {
                    HostLog("[cabinet] " + method + " " + what + " through the direct core listener failed after it was sent - not resent through the tunnel: " + DeepErrorMessage(ex));
                    throw;
                }
                HostLog("[cabinet] " + what + " through the direct core listener failed, back to the tunnel: " + DeepErrorMessage(ex));
            }
            // Reached only after the direct listener was already carrying the cabinet and failed
            // in a way that may be resent; the tunnel then gets CabinetTunnelTimeoutMs.
            return await FetchCabinetOnce(false, build, CabinetTunnelTimeoutMs);
        }

        private async Task CabinetWebViewResourceRequestedAsync(Uri source, CoreWebView2WebResourceRequestedEventArgs args)
        {
            // The deferral keeps WebView2 waiting while the fetch is awaited; completing it in
            // finally releases the request on every path, including an error while building the
            // 502.
            CoreWebView2Deferral deferral = args.GetDeferral();
            try
            {
                try
                {
                    // A missing method is treated as GET.
                    string requestMethod = args.Request.Method ?? "GET";
                    byte[] requestBody = null;
                    // The body stream is read once into an array so that each call of the factory
                    // can wrap the same bytes in new content.
                    if (args.Request.Content != null)
                    {
                        using (var memory = new MemoryStream())
                        {
                            args.Request.Content.CopyTo(memory);
                            requestBody = memory.ToArray();
                        }
                    }
                    // Headers are copied into a list before the await so the factory never reads
                    // args.Request again.
                    var requestHeaders = new List<KeyValuePair<string, string>>();
                    foreach (var header in args.Request.Headers)
                    {
                        requestHeaders.Add(header);
                    }
                    Func<HttpRequestMessage> build = delegate
                    {
                        HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(requestMethod), source);
                        if (requestBody != null)
                        {
                            request.Content = new ByteArrayContent(requestBody);
                        }
                        foreach (var header in requestHeaders)
                        {
                            string name = header.Key;
                            // Host, Connection and Content-Length are left for HttpClient to set
                            // from the target URI and content; dropping If-None-Match and
                            // If-Modified-Since means the forwarded request carries no cache
                            // validators.
                            if (name.Equals("Host", StringComparison.OrdinalIgnoreCase) ||
                                name.Equals("Connection", StringComparison.OrdinalIgnoreCase) ||
                                name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase) ||
                                name.Equals("Accept-Encoding", StringComparison.OrdinalIgnoreCase) ||
                                name.Equals("If-None-Match", StringComparison.OrdinalIgnoreCase) ||
                                name.Equals("If-Modified-Since", StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }
                            // Content headers belong on the content object, so they are dropped
                            // when the request has no body.
                            if (name.StartsWith("Content-", StringComparison.OrdinalIgnoreCase))
                            {
                                if (request.Content != null)
                                {
                                    request.Content.Headers.TryAddWithoutValidation(name, header.Value);
                                }
                            }
                            else
                            {
                                request.Headers.TryAddWithoutValidation(name, header.Value);
                            }
                        }
                        return request;
                    };
                    CabinetFetch result = await FetchCabinetAsync(build, source, "request " + source.AbsolutePath, CabinetApiTunnelTimeoutMs);
                    // The fetched status, reason and raw header block are passed straight into the
                    // WebView2 response together with the body bytes.
                    args.Response = webView.CoreWebView2.Environment.CreateWebResourceResponse(new MemoryStream(result.Body), result.Status, result.Reason, result.Headers);
                }
                catch (Exception ex)
                {
                    HostLog("[cabinet] request " + source.AbsolutePath + " failed: " + DeepErrorMessage(ex));
                    // Any failure, from the fetch or from building the response, becomes an empty
                    // 502 marked no-store so the page does not cache the error.
                    args.Response = webView.CoreWebView2.Environment.CreateWebResourceResponse(new MemoryStream(new byte[0]), 502, "Bad Gateway", "Cache-Control: no-store\r\n");
                }
            }
            finally
            {
                deferral.Complete();
            }
        }
    }
}
