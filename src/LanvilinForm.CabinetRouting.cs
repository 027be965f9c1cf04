/*
 * Fetches cabinet HTTP resources through a chain of fallbacks, taking a factory that builds a
 * fresh request for each attempt. The chain runs in order: an active mirror, a gated race of
 * mirrors, the core paths, then each listed mirror. FetchCabinetOnce sends one request and buffers
 * the whole response into a CabinetFetch. A mirror that answers in the last stage becomes sticky
 * for ten minutes through cabinetMirror and cabinetMirrorUntilTicks, and a failure through it
 * clears that deadline. Requests other than GET and HEAD move to the next route only when
 * CabinetFailedBeforeSend accepts the failure; otherwise the exception propagates.
 */
using System;
using System.Net.Http;
using System.Net.Security;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Security.Principal;
using System.Web.Script.Serialization;

namespace BraroLin
{
    sealed partial class LanvilinForm : Form
    {
        /// <summary>
        /// Returns true once any probe completes with a status below 500, so a 404 counts as
        /// reachable but a 503 does not. It returns false only after every probe has faulted, been
        /// cancelled or answered 5xx.
        /// </summary>
        async Task<bool> BootstrapConnectivityGood()
        {
            Func<HttpRequestMessage> build =
                () => new HttpRequestMessage(HttpMethod.Get, CabinetApiProbeUrl);
            var tasks = new List<Task<CabinetFetch>> { FetchCabinetOnce(false, build,
                CabinetMainCheckMs) };
            if (CabinetDirectListenerUp())
                tasks.Add(FetchCabinetOnce(true, build,
                    CabinetMainCheckMs));
            foreach (var t in tasks) ObserveCabinetTask(t);
            while (tasks.Count > 0)
            {
                var done = await Task.WhenAny(tasks);
                tasks.Remove(done);
                // Result is read only after RanToCompletion, so a faulted probe is dropped here
                // instead of rethrowing.
                if (done.Status == TaskStatus.RanToCompletion && done.Result.Status < 500) return true;
            }
            return false;
        }

        /// <summary>
        /// Keeps the request's path and query but replaces its host and port with the mirror's. The
        /// origin returned by MoveCabinetOrigin is captured so the response headers can be
        /// rewritten with it afterwards.
        /// </summary>
        async Task<CabinetFetch> FetchCabinetMirror(Func<HttpRequestMessage> build, string mirror)
        {
            Uri target = new Uri(mirror);
            string pageOrigin = null;
            CabinetFetch r = await FetchCabinetOnce(CabinetDirectListenerUp(), () =>
            { var m = build(); m.RequestUri = new UriBuilder(m.RequestUri) { Host = target.Host, Port = target.Port }.Uri;
                pageOrigin = MoveCabinetOrigin(m, target); return m; }, 20000);
            r.Headers = CabinetMirrorHeaders(r.Headers, pageOrigin);
            return r;
        }

        /// <summary>
        /// The token enforces the timeout, so a slow send ends in an OperationCanceledException.
        /// The proxied client is built per call and disposed in finally, while the shared
        /// cabinetHttpClient is left open.
        /// </summary>
        async Task<CabinetFetch> FetchCabinetOnce(bool viaDirectListener, Func<HttpRequestMessage> build, int timeoutMs)
        {
            HttpClient client = viaDirectListener
                ? CreateProxiedHttpClient(timeoutMs, DirectProxyPort) : cabinetHttpClient;
            try
            {
                using (var cts = new System.Threading.CancellationTokenSource(timeoutMs))
                using (var req = build())
                using (HttpResponseMessage res = await client.SendAsync(req, cts.Token))
                {
                    var fetch = new CabinetFetch();
                    // The body is fully buffered before the response is disposed, so callers can
                    // still use it afterwards.
                    fetch.Body = await res.Content.ReadAsByteArrayAsync();
                    fetch.Status = (int)res.StatusCode;
                    fetch.Reason = res.ReasonPhrase ?? "";
                    fetch.Headers = BuildResponseHeaders(res);
                    fetch.Ok = res.IsSuccessStatusCode;
                    return fetch;
                }
            }
            finally
            {
                if (viaDirectListener) client.Dispose();
            }
        }

        async Task<CabinetFetch> FetchCabinetRoutedAsync(Func<HttpRequestMessage> build, Uri source,
            string what, int tunnelTimeoutMs)
        {
            // Hosts other than the cabinet's remote host skip every mirror step.
            if (!source.Host.Equals(CabinetRemoteHost, StringComparison.OrdinalIgnoreCase))
                return await FetchCabinetPathsAsync(build, source, what, tunnelTimeoutMs);
            string method;
            // The factory is invoked once only to learn the method, and that probe message is
            // disposed.
            using (var probe = build()) method = probe.Method.Method;
            bool idempotent = method == "GET" || method == "HEAD";
            // Page-only mirrors are used for bootstrap requests alone.
            if (CabinetMirrorActive() && (what == "bootstrap" || !HostsList.IsPageOnlyMirror(cabinetMirror)))
            {
                string current = cabinetMirror;
                try { return await FetchCabinetMirror(build, current); }
                catch (Exception mirrorFailure)
                {
                    // Setting the deadline to 0 ends the sticky mirror, so later calls stop
                    // routing through it.
                    Interlocked.Exchange(ref cabinetMirrorUntilTicks, 0);
                    HostLog("[cabinet] " + what + " through " + current + " failed: " + DeepErrorMessage(mirrorFailure));
                    if (!idempotent && !CabinetFailedBeforeSend(mirrorFailure)) throw;
                }
            }
            if (idempotent)
            {
                // The race throws when every mirror failed; the core paths below still get their turn.
                try
                {
                    var direct = await RaceCabinetMirrorsGatedAsync(build, source, what, tunnelTimeoutMs);
                    if (direct != null) return direct;
                }
                catch (Exception raceFailure) { HostLog("[cabinet] " + DeepErrorMessage(raceFailure)); }
            }
            // Holds the core-path failure so it can be rethrown if every listed mirror also fails.
            // It is never null at the final throw, because that try either returns or sets it.
            Exception first = null;
            try { return await FetchCabinetPathsAsync(build, source, what, tunnelTimeoutMs); }
            catch (Exception sourceFailure)
            {
                if (!idempotent && !CabinetFailedBeforeSend(sourceFailure)) throw;
                first = sourceFailure;
            }
            foreach (string candidate in HostsList.CabinetMirrors(CurrentHostsFile(), CabinetRemoteHost))
            {
                if (HostsList.IsPageOnlyMirror(candidate)) continue;
                try
                {
                    CabinetFetch replay = await FetchCabinetMirror(build, candidate);
                    // For GET and HEAD, a 5xx or 429 tries the next mirror. Other methods accept
                    // any reply, since the server may already have acted on it.
                    if (idempotent && (replay.Status >= 500 || replay.Status == 429)) continue;
                    cabinetMirror = candidate;
                    Interlocked.Exchange(ref cabinetMirrorUntilTicks,
                        DateTime.UtcNow.AddMinutes(10).Ticks);
                    EnsureCabinetAllResourcesFilter();
                    HostLog("[cabinet] " + what + " answered through " + candidate +
                        ", the cabinet goes that way for " + 10 + " min");
                    return replay;
                }
                catch (Exception candidateFailure)
                {
                    HostLog("[cabinet] " + what + " through " + candidate + " failed: " +
                        DeepErrorMessage(candidateFailure));
                    if (!idempotent && !CabinetFailedBeforeSend(candidateFailure)) throw;
                }
            }
            throw first;
        }
    }
}
