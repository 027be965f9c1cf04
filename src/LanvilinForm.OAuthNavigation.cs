/*
 * Routes navigation from the main WebView and its cabinet frames, runs provider sign-in in a modal
 * WebView2 dialog, checks the update manifest over several routes, and serves bridge requests that
 * open links or folders and restart the app. Frame navigations to sign-in hosts are cancelled and
 * replayed in ShowOAuthWindow, and the returned code and state are rebuilt onto the cabinet
 * redirect address and loaded back into the frame. Payment hosts and outside popups go to the
 * system browser through OpenSystemBrowserOnce, which drops a repeat of the same URL within 1.5
 * seconds. CheckUpdate accepts a manifest body only after its signature verifies, and may retry
 * the direct route once within a 62-second budget.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ComponentModel;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace BraroLin
{
    internal sealed partial class LanvilinForm : Form
    {
        /// <summary>
        /// Matches the app host, the cabinet remote host, the service domain and any subdomain of
        /// it, ignoring case. The leading dot in the suffix check means a host that only ends in
        /// the same letters, without a dot boundary, does not match. host must not be null, because
        /// Equals is called on it.
        /// </summary>
        private static bool IsLanvilinPageHost(string host)
        {
            return host.Equals(AppHost, StringComparison.OrdinalIgnoreCase) ||
                host.Equals(CabinetRemoteHost, StringComparison.OrdinalIgnoreCase) ||
                host.Equals("vpnservice.example", StringComparison.OrdinalIgnoreCase) ||
                host.EndsWith(".vpnservice.example", StringComparison.OrdinalIgnoreCase);
        }

        // Payment pages that the cabinet frame hands over to the system browser.
        private static bool IsPaymentGatewayHost(string host)
        {
            // An empty host returns false at once. Each payment domain matches either exactly or
            // as a dot-separated subdomain, ignoring case.
            if (String.IsNullOrEmpty(host)) return false;
            return host.Equals("platega.io", StringComparison.OrdinalIgnoreCase) ||
                host.EndsWith(".platega.io", StringComparison.OrdinalIgnoreCase) ||
                host.Equals("rollypay.io", StringComparison.OrdinalIgnoreCase) ||
                host.EndsWith(".rollypay.io", StringComparison.OrdinalIgnoreCase) ||
                host.Equals("nspk.ru", StringComparison.OrdinalIgnoreCase) ||
                host.EndsWith(".nspk.ru", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Sends web messages from this frame to the clipboard bridge, along with the form and the
        /// frame that raised them. It then attaches itself to each child frame when that frame is
        /// created, so frames at every depth get the same handler.
        /// </summary>
        private void AttachCabinetClipboardFrame(CoreWebView2Frame frame)
        {
            frame.WebMessageReceived += (sender, message) => CabinetFrameClipboard.Handle(this, frame, message);

            // Frames hosted inside the cabinet frame get the same bridge.
            try
            {
                frame.FrameCreated += (sender, child) => AttachCabinetClipboardFrame(child.Frame);
            }
            catch (NotImplementedException)
            {
                // Old WebView2 runtimes do not expose nested frames.
            }
        }

        /// <summary>
        /// Runs for each frame created in the main view. It hooks the clipboard bridge, then
        /// watches the frame's navigations so that sign-in and payment pages leave the frame. If
        /// hooking fails, the error is logged and the frame stays unwatched.
        /// </summary>
        private void HandleFrameCreated(object sender, CoreWebView2FrameCreatedEventArgs args)
        {
            try
            {
                CoreWebView2Frame frame = args.Frame;
                AttachCabinetClipboardFrame(frame);
                frame.NavigationStarting += (frameSender, navArgs) =>
                {
                    try
                    {
                        Uri uri;
                        // Navigations without an absolute URI, and schemes other than http and
                        // https, pass through unchanged.
                        if (!Uri.TryCreate(navArgs.Uri ?? "", UriKind.Absolute, out uri)) return;
                        if (!uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase) &&
                            !uri.Scheme.Equals("http", StringComparison.OrdinalIgnoreCase)) return;

                        // Provider sign-in runs in a separate window; its result goes back to the frame.
                        if (uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase) &&
                            IsKnownOAuthProviderHost(uri.Host) &&
                            !String.IsNullOrEmpty(OAuthRedirectUriFrom(uri)))
                        {
                            // Cancelling keeps the provider page out of the frame. The sign-in
                            // window opens through BeginInvoke, so this event handler returns
                            // before the modal dialog blocks the UI thread.
                            navArgs.Cancel = true;
                            HostLog("cabinet frame oauth -> window: " + uri.Host);
                            BeginInvoke(new Action(() => CompleteCabinetFrameOAuth(frame, uri)));
                            return;
                        }

                        // Payment pages go to the system browser.
                        if (!IsPaymentGatewayHost(uri.Host ?? "")) return;
                        // Payment hosts are redirected on plain http as well as https, unlike the
                        // https-only sign-in check above.
                        navArgs.Cancel = true;
                        OpenSystemBrowserOnce(navArgs.Uri);
                        HostLog("payment frame -> system browser: " + uri.Host);
                    }
                    catch (Exception ex)
                    {
                        // Exceptions are caught inside the handler, so a failure is only logged
                        // and is not raised out of the WebView2 event.
                        HostLog("cabinet frame redirect failed: " + DeepErrorMessage(ex));
                    }
                };
            }
            catch (Exception ex)
            {
                HostLog("frame hook failed: " + DeepErrorMessage(ex));
            }
        }

        // Only one sign-in window at a time; the frame is reloaded, or sent to the
        // cabinet callback with the result when a code came back.
        private void CompleteCabinetFrameOAuth(CoreWebView2Frame frame, Uri authorizeUri)
        {
            // A second request while a sign-in window is open returns here, before any script is
            // prepared, so its frame gets neither a reload nor a result.
            if (cabinetFrameOAuthActive) return;
            cabinetFrameOAuthActive = true;
            // The default script reloads the frame. It stays in effect when the window was closed
            // without a code, returned an error, or threw.
            string script = "location.reload()";
            try
            {
                try
                {
                    string redirectUri = OAuthRedirectUriFrom(authorizeUri);
                    // The title is chosen from the host text: a host containing google gets one
                    // label, and every other accepted provider gets the other.
                    string title = authorizeUri.Host.IndexOf("google", StringComparison.OrdinalIgnoreCase) >= 0 ? "Google" : "Яндекс";
                    Dictionary<string, object> result = ShowOAuthWindow(authorizeUri, redirectUri, title);
                    if (result.ContainsKey("code"))
                    {
                        string target = redirectUri
                            + "?code=" + Uri.EscapeDataString(Convert.ToString(result["code"]))
                            + "&state=" + Uri.EscapeDataString(Convert.ToString(result["state"]));
                        if (result.ContainsKey("device_id"))
                        {
                            target = target + "&device_id=" + Uri.EscapeDataString(Convert.ToString(result["device_id"]));
                        }
                        // The target is serialized as a JSON string literal, so quotes or
                        // backslashes in it cannot break out of the script.
                        script = "location.replace(" + serializer.Serialize(target) + ")";
                    }
                }
                catch (Exception ex)
                {
                    HostLog("cabinet frame oauth failed: " + DeepErrorMessage(ex));
                }
            }
            finally
            {
                // The flag is cleared before the script runs, so a failure while returning to the
                // frame does not block the next sign-in.
                cabinetFrameOAuthActive = false;
            }

            try
            {
                // The frame may have been destroyed while the modal window was open; the script
                // runs only when IsDestroyed returns 0.
                if (frame.IsDestroyed() == 0) frame.ExecuteScriptAsync(script);
            }
            catch (Exception ex)
            {
                HostLog("cabinet frame oauth return failed: " + DeepErrorMessage(ex));
            }
        }

        /// <summary>
        /// Every popup request is marked handled, so WebView2 opens no window of its own. https
        /// pages on the app or cabinet host load in the main view, other http and https URLs go to
        /// the system browser, and anything else is dropped.
        /// </summary>
        private void HandleNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs args)
        {
            try
            {
                string requestUri = args.Uri ?? "";
                Uri parsed;
                bool parsedOk = Uri.TryCreate(requestUri, UriKind.Absolute, out parsed);
                bool keepInApp = parsedOk && parsed.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase) &&
                    (parsed.Host.Equals(AppHost, StringComparison.OrdinalIgnoreCase) ||
                     parsed.Host.Equals(CabinetRemoteHost, StringComparison.OrdinalIgnoreCase));

                // Handled is set before any branch, so unparsable or non-web URLs also end here
                // without a popup.
                args.Handled = true;
                if (keepInApp)
                {
                    webView.CoreWebView2.Navigate(requestUri);
                    return;
                }

                if (parsedOk && (parsed.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase) ||
                    parsed.Scheme.Equals("http", StringComparison.OrdinalIgnoreCase)))
                {
                    OpenSystemBrowserOnce(requestUri);
                    HostLog("new window -> system browser: " + parsed.Host);
                }
            }
            catch (Exception ex)
            {
                HostLog("new window failed: " + DeepErrorMessage(ex));
            }
        }

        private object CheckUpdate(Dictionary<string, object> payload)
        {
            var url = payload != null && payload.ContainsKey("url") ? Convert.ToString(payload["url"]) : "";
            // timeoutMs is clamped to the range 5000–45000 ms. For example, 60000 becomes 45000
            // and 1000 becomes 5000, and a missing value means 20000.
            int timeoutMs = payload != null && payload.ContainsKey("timeoutMs")
                ? Math.Max(5000, Math.Min(45000, Convert.ToInt32(payload["timeoutMs"])))
                : 20000;
            url = UpdateManifestUrlForThisWindows(url);
            EnsureUpdateManifestUrl(url);

            var overall = Stopwatch.StartNew();
            // The first pass limits the direct route to at most 10 seconds. With timeoutMs at
            // 20000, the first direct attempt uses 10000.
            int directTimeoutMs = Math.Min(timeoutMs, 10000);
            // The tunnel counts as up only when mihomoShouldRun is set and
            // IsLocalTcpEndpointReachable reports ProxyPort as reachable.
            bool tunnelUp = mihomoShouldRun && IsLocalTcpEndpointReachable(ProxyPort);
            Exception lastVerifyError = null;
            Exception lastFetchError = null;
            // Routes tried by the first pass.
            var usedRoutes = new List<string>();

            // VerifyUpdateManifestBody is passed as the check that a fetched body must pass. body
            // stays null when this pass yields nothing, and the code below handles that case.
            var body = UpdateMirror.FirstVerified(
                UpdateCheckRoutes(url, timeoutMs, directTimeoutMs, tunnelUp),
                VerifyUpdateManifestBody, m => HostLog(m), ref lastFetchError, ref lastVerifyError, usedRoutes);

            // The whole check is budgeted at 62 seconds. For example, after 40000 ms have passed,
            // remainingMs is 22000.
            int remainingMs = 62000 - (int)overall.ElapsedMilliseconds;
            // The retry runs only when nothing verified, the first direct attempt was shortened
            // below timeoutMs, direct was actually tried, and at least 3 seconds remain.
            if (body == null && timeoutMs > directTimeoutMs && usedRoutes.Contains("direct") && remainingMs >= 3000)
            {
                // With timeoutMs at 45000 and 22000 ms left, the retry waits at most 22000 ms.
                int retryTimeoutMs = Math.Min(timeoutMs, remainingMs);
                // usedRoutes is passed as null, because no later decision reads the routes of this
                // pass.
                body = UpdateMirror.FirstVerified(
                    new[]
                    {
                        new UpdateCheckAttempt { Route = "direct", Fetch = () => DownloadText(url, retryTimeoutMs, false) }
                    },
                    VerifyUpdateManifestBody, m => HostLog(m), ref lastFetchError, ref lastVerifyError, null);
            }

            if (body == null)
            {
                // Surface the concrete error in the dialog and the log instead of a bare "Cancelled".
                // A manifest that downloaded but failed verification stays the decisive report.
                if (lastVerifyError != null) throw lastVerifyError;
                // Only fetch failures reach this point. The log gets the deepest message of the
                // last fetch error, or "no route" when none was recorded.
                HostLog("[update] manifest check failed: " + (lastFetchError != null ? DeepErrorMessage(lastFetchError) : "no route"));
                throw new InvalidOperationException("Не удалось проверить обновления: сервер не ответил. Проверьте интернет и попробуйте ещё раз.");
            }

            // headers is left empty; the verified body is the only part of the response passed on.
            return new Dictionary<string, object>
            {
                { "status", 200 },
                { "body", body },
                { "headers", new Dictionary<string, string>() }
            };
        }

        // Rejects a manifest whose signature does not verify before it reaches the renderer.
        private void VerifyUpdateManifestBody(string body)
        {
            Dictionary<string, object> manifest;
            try
            {
                // Any deserialization failure is replaced by one corrupted-manifest error, which
                // drops the parser's details.
                manifest = serializer.Deserialize<Dictionary<string, object>>(body);
            }
            catch
            {
                throw new InvalidOperationException("Манифест обновления повреждён");
            }
            if (manifest == null) throw new InvalidOperationException("Манифест обновления пуст");
            // Missing fields become empty strings, so VerifyUpdateSignature always gets four
            // non-null values and decides on its own whether empty ones pass.
            string manifestVersion = manifest.ContainsKey("version") ? Convert.ToString(manifest["version"]) : "";
            string manifestUrl = manifest.ContainsKey("url") ? Convert.ToString(manifest["url"]) : "";
            string manifestSha256 = manifest.ContainsKey("sha256") ? Convert.ToString(manifest["sha256"]) : "";
            string manifestSignature = manifest.ContainsKey("signature") ? Convert.ToString(manifest["signature"]) : "";
            VerifyUpdateSignature(manifestVersion, manifestUrl, manifestSha256, manifestSignature);
        }

        /// <summary>
        /// With no explicit proxy: useSystemProxy set to true lets HttpClientHandler use the
        /// default system proxy, and false sends the request directly.
        /// </summary>
        private static string DownloadText(string url, int timeoutMs, bool useSystemProxy)
        {
            return DownloadText(url, timeoutMs, (IWebProxy)null, useSystemProxy);
        }

        /// <summary>
        /// A given proxy is used for the request. A null proxy turns proxy use off, so the request
        /// goes direct.
        /// </summary>
        private static string DownloadText(string url, int timeoutMs, IWebProxy proxy)
        {
            return DownloadText(url, timeoutMs, proxy, proxy != null);
        }

        /// <summary>
        /// Lazily yields the routes from UpdateAsset.RoutesFor. The github route gets a direct
        /// download in place of its fetch, and the mirror route is gated on that download having
        /// failed. githubFirstError is shared by these closures, so the mirror gate sees the github
        /// result only if that fetch ran before the gate is evaluated.
        /// </summary>
        private static IEnumerable<UpdateCheckAttempt> UpdateCheckRoutes(
            string url, int timeoutMs, int beforeMirrorMs, bool tunnelUp)
        {
            string githubFirstError = null;
            foreach (var attempt in UpdateAsset.RoutesFor(url, timeoutMs, tunnelUp, new[] { "lanvilin", "mirror" }, UpdateMirror.LauncherMirrors()))
            {
                UpdateCheckAttempt route = attempt;
                if (route.Route == "github")
                {
                    // Direct fetch first; the mirror is used only when it fails.
                    route.Fetch = () =>
                    {
                        try
                        {
                            string body = DownloadText(url, timeoutMs, false);
                            // Success clears the stored error, so the mirror gate evaluates to
                            // false.
                            githubFirstError = null;
                            return body;
                        }
                        catch (Exception ex)
                        {
                            // The message is kept for the failure text and the mirror gate, then
                            // the original exception is rethrown unchanged.
                            githubFirstError = DeepErrorMessage(ex);
                            throw;
                        }
                    };
                    // Uses a fixed text when no message was stored.
                    route.Failure = _ => githubFirstError ?? "GitHub direct fetch failed";
                    yield return route;
                    continue;
                }
                if (route.Route == "mirror")
                {
                    // The mirror is tried only after the GitHub fetch above failed.
                    route.Condition = () =>
                        githubFirstError != null &&
                        Math.Max(5000, Math.Min(timeoutMs, beforeMirrorMs)) <= 22000;
                }
                // Routes other than github pass through with their own settings; the mirror route
                // also gets the gate above.
                yield return route;
            }
        }

        // True when the system proxy would send the URL through a proxy other than our own local one.
        private static bool UpdateSystemProxyApplies(string url)
        {
            try
            {
                Uri target = new Uri(url);
                IWebProxy proxy = WebRequest.GetSystemWebProxy();
                // No system proxy, or a target the proxy bypasses, means the request would go
                // direct.
                if (proxy == null || proxy.IsBypassed(target)) return false;
                // GetProxy returns the target itself when no proxy is used, hence the comparison
                // with target. A loopback result on ProxyPort is the app's own proxy and does not
                // count; loopback on any other port does.
                Uri resolved = proxy.GetProxy(target);
                // Our own loopback mihomo never counts.
                return resolved != null
                    && resolved != target
                    && (!resolved.IsLoopback || resolved.Port != ProxyPort);
            }
            catch
            {
                // Any failure, such as an invalid URL in new Uri, is treated as a proxy applying.
                return true;
            }
        }

        /// <summary>
        /// Performs a blocking GET with a new handler and client on each call, decompressing gzip
        /// and deflate. The body is read before the status check, so a non-success status throws
        /// with both the status code and the body text.
        /// </summary>
        private static string DownloadText(string url, int timeoutMs, IWebProxy proxy, bool useProxy, bool allowRedirect = true)
        {
            using (var handler = new HttpClientHandler
            {
                UseProxy = useProxy,
                Proxy = proxy,
                AllowAutoRedirect = allowRedirect,
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
            })
            using (var client = new HttpClient(handler))
            {
                // The timeout covers the whole request, including the body, because GetAsync
                // buffers the content by default.
                client.Timeout = TimeSpan.FromMilliseconds(timeoutMs);
                // Without redirects, the buffered response is capped at 1 MiB.
                if (!allowRedirect) client.MaxResponseContentBufferSize = 1048576L;
                client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "ZenneMex-Windows-Updater/1.0");
                client.DefaultRequestHeaders.TryAddWithoutValidation("Cache-Control", "no-cache");
                // GetAwaiter().GetResult() blocks the calling thread until the response arrives,
                // and rethrows the original exception rather than an AggregateException.
                using (var response = client.GetAsync(url).GetAwaiter().GetResult())
                {
                    string body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new InvalidOperationException("HTTP " + (int)response.StatusCode + " " + body);
                    }
                    return body;
                }
            }
        }

        /// <summary>
        /// Opens the URL with the shell's default handler, unless the same URL, compared without
        /// case, was opened less than 1500 ms ago. For example, two frame navigations to one
        /// payment page 0.4 s apart open it once. Empty or whitespace URLs are ignored.
        /// </summary>
        private void OpenSystemBrowserOnce(string url)
        {
            if (String.IsNullOrWhiteSpace(url)) return;

            DateTime now = DateTime.UtcNow;
            if (String.Equals(url, lastSystemBrowserUrl, StringComparison.OrdinalIgnoreCase) &&
                (now - lastSystemBrowserAt).TotalMilliseconds < 1500)
            {
                HostLog("skip duplicate system browser: " + url);
                return;
            }

            // The timestamp changes only when a launch happens, so skipped repeats do not extend
            // the 1500 ms window.
            lastSystemBrowserUrl = url;
            lastSystemBrowserAt = now;
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }

        // Only Telegram links are opened from here.
        private object OpenUrl(Dictionary<string, object> payload)
        {
            string url = payload != null && payload.ContainsKey("url") ? Convert.ToString(payload["url"]) : "";
            // The prefix checks ignore case; any other scheme or host throws before Process.Start.
            if (!url.StartsWith("tg://", StringComparison.OrdinalIgnoreCase) &&
                !url.StartsWith("https://t.me/", StringComparison.OrdinalIgnoreCase) &&
                !url.StartsWith("https://telegram.me/", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Only Telegram links are allowed");
            }
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            return new Dictionary<string, object> { { "ok", true } };
        }

        /// <summary>
        /// Bridge entry point for sign-in. It moves itself onto the UI thread, checks the authorize
        /// URL and its cabinet redirect_uri, then returns the result dictionary from
        /// ShowOAuthWindow.
        /// </summary>
        private object OAuthLogin(Dictionary<string, object> payload)
        {
            string url = payload != null && payload.ContainsKey("url") ? Convert.ToString(payload["url"]) : "";
            string title = payload != null && payload.ContainsKey("title") ? Convert.ToString(payload["title"]) : "";
            // Invoke blocks the calling thread until the UI thread has run the whole modal
            // sign-in, then hands back its result.
            if (InvokeRequired)
            {
                return Invoke(new Func<object>(() => OAuthLogin(payload)));
            }
            Uri authorize;
            if (!Uri.TryCreate(url, UriKind.Absolute, out authorize) ||
                !authorize.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase) ||
                !IsKnownOAuthProviderHost(authorize.Host))
            {
                throw new InvalidOperationException("Недопустимый адрес авторизации");
            }
            string redirectUri = OAuthRedirectUriFrom(authorize);
            if (String.IsNullOrEmpty(redirectUri))
            {
                throw new InvalidOperationException("В адресе авторизации нет redirect_uri кабинета");
            }
            // The sign-in WebView2 is created in webViewEnvironment, so sign-in is refused until
            // that environment exists.
            if (webViewEnvironment == null)
            {
                throw new InvalidOperationException("Компонент WebView2 ещё не готов");
            }
            return ShowOAuthWindow(authorize, redirectUri, title);
        }

        // Google and Yandex sign-in pages only.
        private static bool IsKnownOAuthProviderHost(string host)
        {
            if (String.IsNullOrEmpty(host)) return false;
            // Only these exact host names match; subdomains of them are rejected.
            host = host.ToLowerInvariant();
            return host == "accounts.google.com"
                || host == "oauth.yandex.ru" || host == "oauth.yandex.com"
                || host == "passport.yandex.ru" || host == "passport.yandex.com";
        }

        // The cabinet redirect_uri of the authorize URL without its query; the login window stops there.
        private static string OAuthRedirectUriFrom(Uri authorizeUri)
        {
            // A missing or empty redirect_uri yields null, which callers treat as not being a
            // cabinet sign-in.
            string raw = ReadQueryParameter(authorizeUri.Query, "redirect_uri");
            if (String.IsNullOrEmpty(raw)) return null;
            Uri redirect;
            if (!Uri.TryCreate(raw, UriKind.Absolute, out redirect)) return null;
            if (!redirect.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase)) return null;
            // Only the cabinet's hosts may receive the result.
            string resultHost = redirect.Host.ToLowerInvariant();
            // resultHost is lower-cased and compared ordinally, both with CabinetRemoteHost and
            // with the subdomain suffix.
            if (resultHost != CabinetRemoteHost &&
                !resultHost.EndsWith(".vpnservice.example", StringComparison.Ordinal)) return null;
            return redirect.GetLeftPart(UriPartial.Path);
        }

        /// <summary>
        /// Returns the decoded value of the first matching key. A key without an equals sign gives
        /// an empty string, and an absent key or empty query gives null. Keys are decoded and
        /// compared case-sensitively, and a plus in a value becomes a space. Example: for
        /// ?a=1&amp;code=x%2By+z, code yields "x+y z".
        /// </summary>
        private static string ReadQueryParameter(string query, string name)
        {
            if (String.IsNullOrEmpty(query)) return null;
            string[] parts = query.TrimStart('?').Split('&');
            for (int i = 0; i < parts.Length; i++)
            {
                // Empty pieces, from && or a trailing &, are skipped.
                if (parts[i].Length == 0) continue;
                int eq = parts[i].IndexOf('=');
                string rawKey = eq < 0 ? parts[i] : parts[i].Substring(0, eq);
                if (!String.Equals(Uri.UnescapeDataString(rawKey), name, StringComparison.Ordinal)) continue;
                if (eq < 0) return "";
                return Uri.UnescapeDataString(parts[i].Substring(eq + 1).Replace("+", "%20"));
            }
            return null;
        }

        /// <summary>
        /// Shows a modal dialog with a WebView2 that loads the authorize URL and waits for a
        /// navigation into redirectUri. That navigation is cancelled, code, state, device_id and
        /// error are read from its query, and the dialog closes. The handlers write to captured
        /// locals, which are read once ShowDialog returns. The outcome is error, otherwise code
        /// with state, otherwise cancelled.
        /// </summary>
        private Dictionary<string, object> ShowOAuthWindow(Uri authorizeUri, string redirectUri, string title)
        {
            string code = null;
            string state = null;
            string deviceId = null;
            string failure = null;

            Form dialog = new Form();
            WebView2 oauthView = new WebView2();
            // activeOAuthDialog points at this dialog while it is open. finally clears it only if
            // it still refers to this dialog.
            activeOAuthDialog = dialog;
            try
            {
                dialog.Text = String.IsNullOrEmpty(title) ? "Вход в аккаунт" : "Вход через " + title;
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.FormBorderStyle = FormBorderStyle.Sizable;
                dialog.MinimizeBox = false;
                dialog.MaximizeBox = false;
                dialog.ShowInTaskbar = false;
                dialog.BackColor = Color.FromArgb(13, 16, 32);
                dialog.ClientSize = Dpi(520, 660);
                dialog.MinimumSize = Dpi(420, 480);
                try { dialog.Icon = Icon; } catch { }

                oauthView.Dock = DockStyle.Fill;
                oauthView.DefaultBackgroundColor = Color.FromArgb(13, 16, 32);
                dialog.Controls.Add(oauthView);

                // closeRequested covers a close that arrives before the dialog has a handle, when
                // BeginInvoke cannot be used yet; Shown then performs it.
                bool closeRequested = false;
                Action requestClose = delegate
                {
                    closeRequested = true;
                    // Close is queued on the dialog's message loop rather than run inside the
                    // WebView2 event handler.
                    if (dialog.IsHandleCreated) dialog.BeginInvoke((Action)dialog.Close);
                };

                dialog.Shown += delegate
                {
                    // A close requested before the window was shown happens now.
                    if (closeRequested) dialog.BeginInvoke((Action)dialog.Close);
                };
                oauthView.CoreWebView2InitializationCompleted += delegate(object sender, CoreWebView2InitializationCompletedEventArgs args)
                {
                    // If initialization failed, the failure text is set and the dialog closes
                    // without navigating anywhere.
                    if (!args.IsSuccess || oauthView.CoreWebView2 == null)
                    {
                        HostLog("oauth_login: WebView2 init failed success=" + args.IsSuccess
                            + " core=" + (oauthView.CoreWebView2 == null ? "null" : "set")
                            + " ex=" + (args.InitializationException == null ? "-" : args.InitializationException.ToString()));
                        failure = "Не удалось открыть окно входа провайдера";
                        requestClose();
                        return;
                    }
                    CoreWebView2 core = oauthView.CoreWebView2;
                    core.Settings.AreDefaultContextMenusEnabled = false;
                    core.Settings.AreDevToolsEnabled = false;
                    core.Settings.IsStatusBarEnabled = false;
                    core.NavigationStarting += (navSender, navArgs) =>
                    {
                        if (String.IsNullOrEmpty(navArgs.Uri)) return;
                        // The prefix match ignores case and accepts any query after redirectUri,
                        // which itself has no query.
                        if (!navArgs.Uri.StartsWith(redirectUri, StringComparison.OrdinalIgnoreCase)) return;

                        // Back at the cabinet callback: take the result from the query and close.
                        navArgs.Cancel = true;
                        Uri landed;
                        if (Uri.TryCreate(navArgs.Uri, UriKind.Absolute, out landed))
                        {
                            code = ReadQueryParameter(landed.Query, "code");
                            state = ReadQueryParameter(landed.Query, "state");
                            deviceId = ReadQueryParameter(landed.Query, "device_id");
                            // An error parameter takes precedence: its description is used if
                            // present, otherwise the bare error. The outcome becomes an error even
                            // when a code was also present.
                            string error = ReadQueryParameter(landed.Query, "error");
                            if (!String.IsNullOrEmpty(error))
                            {
                                string description = ReadQueryParameter(landed.Query, "error_description");
                                failure = String.IsNullOrEmpty(description) ? error : description;
                            }
                        }
                        // The window closes even when the landing URI cannot be parsed. In that
                        // case the outcome is cancelled, unless a failure was set earlier.
                        requestClose();
                    };
                    core.NewWindowRequested += (popupSender, popupArgs) =>
                    {
                        // Popups from the provider page load inside the same sign-in view instead
                        // of opening a window.
                        popupArgs.Handled = true;
                        if (!String.IsNullOrEmpty(popupArgs.Uri)) core.Navigate(popupArgs.Uri);
                    };
                    core.Navigate(authorizeUri.AbsoluteUri);
                };

                // The login window shares the main WebView environment.
                try
                {
                    // The call is not awaited; completion arrives through
                    // CoreWebView2InitializationCompleted, so only exceptions thrown synchronously
                    // are caught here.
                    oauthView.EnsureCoreWebView2Async(webViewEnvironment);
                }
                catch (Exception ex)
                {
                    HostLog("oauth_login: EnsureCoreWebView2Async failed: " + ex.Message);
                    throw new InvalidOperationException("Не удалось открыть окно входа провайдера");
                }

                // ShowDialog blocks until requestClose runs or the user closes the window. A user
                // close leaves code empty, which gives a cancelled outcome.
                dialog.ShowDialog(this);
            }
            finally
            {
                if (ReferenceEquals(activeOAuthDialog, dialog)) activeOAuthDialog = null;
                // Disposal errors are swallowed, so the outcome is still built and returned.
                try { oauthView.Dispose(); } catch { }
                try { dialog.Dispose(); } catch { }
            }

            Dictionary<string, object> outcome = new Dictionary<string, object>();
            if (!String.IsNullOrEmpty(failure))
            {
                outcome["error"] = failure;
            }
            else if (!String.IsNullOrEmpty(code))
            {
                outcome["code"] = code;
                // state is never null in the outcome, so CompleteCabinetFrameOAuth can escape it
                // directly.
                outcome["state"] = state == null ? "" : state;
                if (!String.IsNullOrEmpty(deviceId)) outcome["device_id"] = deviceId;
            }
            else
            {
                outcome["cancelled"] = true;
            }
            // Only whether a code arrived is logged, not the code itself.
            HostLog("oauth_login: done code=" + (String.IsNullOrEmpty(code) ? "no" : "yes") + " error=" + (failure ?? "-"));
            return outcome;
        }

        /// <summary>
        /// Opens a folder in the shell, limited to the ZenneMex folder under roaming application
        /// data or anything below it. An empty path opens that folder itself.
        /// </summary>
        private object OpenFolder(Dictionary<string, object> payload)
        {
            string path = payload != null && payload.ContainsKey("path") ? Convert.ToString(payload["path"]) : "";
            string appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZenneMex");
            if (String.IsNullOrWhiteSpace(path)) path = appData;

            // GetFullPath resolves relative segments first, so a path such as ZenneMex\..\Other
            // ends up outside the root and is rejected.
            string full = Path.GetFullPath(path);
            // The trailing separator on the root keeps a sibling folder whose name merely starts
            // with the same text from matching.
            string root = appData.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!full.Equals(appData, StringComparison.OrdinalIgnoreCase) && !full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Only Lanvilin app folder can be opened");
            }

            // The folder is created if missing, so the shell always has a folder to open.
            Directory.CreateDirectory(full);
            Process.Start(new ProcessStartInfo { FileName = full, UseShellExecute = true });
            return new Dictionary<string, object> { { "ok", true } };
        }

        /// <summary>
        /// Starts an elevated copy of this executable through the runas verb, passing this process
        /// id after --after-pid, then closes this window.
        /// </summary>
        private object RestartAsAdmin()
        {
            // Within 3 seconds of a declined prompt, a new request is answered as cancelled
            // without prompting again.
            if ((DateTime.UtcNow - adminPromptDeclinedUtc).TotalSeconds < 3)
            {
                return new Dictionary<string, object> { { "ok", false }, { "cancelled", true } };
            }

            String executable = Application.ExecutablePath;
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = executable,
                    Arguments = "--after-pid " + Process.GetCurrentProcess().Id,
                    UseShellExecute = true,
                    Verb = "runas",
                    WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
                });
            }
            catch (Win32Exception ex)
            {
                // Only this native error code is treated as a declined prompt and returned as
                // cancelled; any other launch failure is rethrown.
                if (ex.NativeErrorCode != 1223)
                {
                    throw;
                }

                adminPromptDeclinedUtc = DateTime.UtcNow;
                HostLog("restart_as_admin: elevation prompt declined");
                return new Dictionary<string, object> { { "ok", false }, { "cancelled", true } };
            }

            HostLog("restart_as_admin: elevated copy started, this copy closes; " + DescribeProcessRights());
            // allowApplicationExit is set before Close is queued. The close runs after this bridge
            // call has returned its result.
            allowApplicationExit = true;
            BeginInvoke(new Action(Close));
            return new Dictionary<string, object> { { "ok", true } };
        }

        // Starts a new launcher that waits for this process, then quits.
        private object RestartApplication()
        {
            // The launcher starts before the app exits, so a launch failure throws here and the
            // app keeps running.
            StartLauncherAfterExit();
            HostLog("restart requested by user (lite mode)");
            ExitApplication();
            return new Dictionary<string, object> { { "ok", true } };
        }

        /// <summary>
        /// Starts ZenneMexLauncher.exe from the application base folder without the shell, passing
        /// this process id after --wait-pid.
        /// </summary>
        private static void StartLauncherAfterExit()
        {
            String root = AppDomain.CurrentDomain.BaseDirectory;
            Process process = Process.Start(new ProcessStartInfo
            {
                FileName = Path.Combine(root, "ZenneMexLauncher.exe"),
                Arguments = "--wait-pid " + Process.GetCurrentProcess().Id,
                UseShellExecute = false,
                WorkingDirectory = root
            });
            // A null process from Process.Start becomes an error, so the caller does not exit
            // without a launcher running.
            if (process == null) throw new InvalidOperationException("Не удалось запустить перезапуск приложения");
        }
    }
}
