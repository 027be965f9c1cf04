/*
 * Starts, restarts and configures the WebView2 control that hosts the form's page. If the runtime
 * or its executable is missing, WaitForWebViewRuntimeFilesAsync polls for it.
 * RetryWebViewStartupInFreshProcessAsync instead relaunches the process, up to a persisted retry
 * limit. After a browser-process crash, RecoverWebViewAfterBrowserCrashAsync tears down timers,
 * overlays and the old control, builds a new one and reruns InitializeWebViewAsync. That method
 * creates the environment, binds crash tracking, sets settings, filters and scripts, then
 * navigates. The shared webView field can be swapped during any await, so the async steps compare
 * it with the control they started with.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Diagnostics;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Security.Principal;
using System.Runtime.CompilerServices;

namespace BraroLin
{
    internal sealed partial class LanvilinForm : Form
    {
        /// <summary>
        /// Waits only in two cases: a runtime is registered but its executable is missing, or no
        /// runtime is found and the app is starting in the tray. In every other case it returns at
        /// once. On timeout it only logs, and the caller carries on.
        /// </summary>
        private async Task WaitForWebViewRuntimeFilesAsync()
        {
            string runtimeVersion = AvailableWebViewRuntimeVersion();
            bool runtimeMissing = string.IsNullOrEmpty(runtimeVersion);
            // Only a definite true result counts as a missing executable.
            bool executableMissing = !runtimeMissing
                && WebViewRuntimeExecutableMissing(runtimeVersion) == true;
            if (!executableMissing && (!runtimeMissing || !Program.StartInTray))
                return;

            bool maySettle = WebViewMaySettle();
            // The budget is 120 s when WebViewMaySettle reports the runtime may still appear, and
            // 10 s otherwise.
            int waitMs = maySettle ? 120000 : 10000;
            HostLog("[webview2] runtime "
                + (runtimeMissing ? "not found" : runtimeVersion + " registered but msedgewebview2.exe is missing")
                + "; waiting up to " + (waitMs / 1000)
                + " s (uptime " + (WebViewUptimeMs() / 1000ul)
                + " s, updater=" + WebViewUpdaterRunning() + ")");
            ShowStartupStatus("Запускаю окно ZenneMex…" + Environment.NewLine
                + "Жду компонент Windows Microsoft Edge WebView2 — после включения компьютера или обновления Windows это бывает до пары минут.");
            // The rendering startup watch is paused for the whole wait. It is restarted only after
            // the files appear, and only if the UI is not ready yet.
            StopRenderingStartupWatch();
            Stopwatch waited = Stopwatch.StartNew();
            // Each pass sleeps 2 s before checking, so a 10 s budget gives about five checks. The
            // loop also stops on shutdown or disposal.
            while (waited.ElapsedMilliseconds < waitMs && !shutdownStarted && !IsDisposed)
            {
                await Task.Delay(2000).ConfigureAwait(true);
                string currentVersion = AvailableWebViewRuntimeVersion(false);
                if (string.IsNullOrEmpty(currentVersion)
                    || WebViewRuntimeExecutableMissing(currentVersion) == true)
                    continue;
                HostLog("[webview2] runtime " + currentVersion + " files in place after "
                    + (waited.ElapsedMilliseconds / 1000L) + " s");
                // Waits a further 3 s after the files appear before restarting the watch and
                // returning.
                await Task.Delay(3000).ConfigureAwait(true);
                if (!uiReady && !shutdownStarted && !IsDisposed)
                    StartRenderingStartupWatch();
                return;
            }
            HostLog("[webview2] runtime files still missing after "
                + (waited.ElapsedMilliseconds / 1000L) + " s");
        }

        /// <summary>
        /// Returns true when a restart was scheduled, or when shutdown began during the delay.
        /// Returns false when the caller must handle the failure itself. That happens when the
        /// runtime is not expected to settle, when no runtime is present outside a tray start, when
        /// the executable is missing, or when retries are exhausted.
        /// </summary>
        private async Task<bool> RetryWebViewStartupInFreshProcessAsync()
        {
            const int maxStartupRetries = 3;
            string runtimeVersion = AvailableWebViewRuntimeVersion();
            if (!WebViewMaySettle())
                return false;
            if (string.IsNullOrEmpty(runtimeVersion) && !Program.StartInTray)
                return false;
            if (!string.IsNullOrEmpty(runtimeVersion)
                && WebViewRuntimeExecutableMissing(runtimeVersion) == true)
                return false;

            // The counter persists across processes. It is cleared by InitializeWebViewAsync after
            // a successful start. With a limit of 3, a stored count of 3 yields attempt 4, which
            // gives up.
            int attempt = ReadWebViewRetryCount() + 1;
            if (attempt > maxStartupRetries)
            {
                HostLog("[webview2] startup retries exhausted (" + maxStartupRetries
                    + " in " + WebViewRetryWindow.TotalMinutes + " min)");
                return false;
            }
            // Saved before the restart so the next process sees this attempt.
            WriteWebViewRetryCount(attempt);
            StopRenderingStartupWatch();
            HostLog("[webview2] engine failed right after sign-in or during an update; fresh process in 15 s (retry "
                + attempt + "/" + maxStartupRetries + ")");
            ShowStartupStatus("Запускаю окно ZenneMex…" + Environment.NewLine
                + "Жду компонент Windows Microsoft Edge WebView2 — после включения компьютера или обновления Windows это бывает до пары минут.");
            await Task.Delay(15000).ConfigureAwait(true);
            if (shutdownStarted || IsDisposed)
                return true;
            // A form hidden in the tray asks the restarted process to start in the tray as well.
            if (hiddenInTray)
                Program.MarkRestartInTray();
            RestartSelf("webview2 startup retry " + attempt);
            return true;
        }

        /// <summary>
        /// Takes the stored failure and clears the field first, so each failure is handled at most
        /// once. It is skipped during shutdown or disposal.
        /// </summary>
        private async void HandlePendingWebViewFailure()
        {
            Exception failure = pendingWebViewFailure;
            pendingWebViewFailure = null;
            if (failure == null || shutdownStarted || IsDisposed)
                return;
            await HandleWebViewStartupFailureAsync(failure).ConfigureAwait(true);
        }

        /// <summary>
        /// Stops every timer and window effect, drops the form region and closes the OAuth dialog.
        /// It then removes the recovery panel and the crashed control and resets the environment
        /// and render flags. Only after that does it build a replacement.
        /// </summary>
        private async Task RecoverWebViewAfterBrowserCrashAsync(WebViewBrowserRecovery.Session session)
        {
            StopRendererReloadWatch();
            StopRenderingStartupWatch();
            StopRenderPauseTimer();
            StopRenderCoverTimer();
            StopWebViewLowMemoryTimer();
            StopWindowTransition();
            StopWindowEffect();
            StopWindowResize();
            Region old = Region;
            Region = null;
            // The region is disposed only after the form stops referencing it.
            if (old != null) old.Dispose();
            ClearSnapshotOverlay(true);
            if (activeOAuthDialog != null && !activeOAuthDialog.IsDisposed)
                activeOAuthDialog.Close();
            if (renderingRecoveryPanel != null)
            {
                Controls.Remove(renderingRecoveryPanel);
                renderingRecoveryPanel.Dispose();
                renderingRecoveryPanel = null;
            }

            WebView2 crashed = webView;
            if (crashed != null)
            {
                Controls.Remove(crashed);
                // A failure to dispose the crashed control is logged, not rethrown, so recovery
                // continues.
                try { crashed.Dispose(); }
                catch (Exception ex) { HostLog("[webview2] disposing failed controller: " + ex.Message); }
            }
            webViewEnvironment = null;
            webViewRenderPaused = false;
            webViewRenderSuspended = false;
            backgroundRenderAllowed = true;
            // Gives the old browser session up to 15 s to exit before a new environment is
            // created.
            await session.WaitForExitAsync(
                15000,
                HostLog).ConfigureAwait(true);
            if (shutdownStarted || IsDisposed)
                return;

            webView = CreateMainWebView();
            Controls.Add(webView);
            // The new control goes behind the other controls on the form.
            webView.SendToBack();
            StartRenderingStartupWatch();
            await InitializeWebViewAsync().ConfigureAwait(true);
        }

        private async Task InitializeWebViewAsync()
        {
            // If webView is replaced during an await, for example by crash recovery, the method
            // returns quietly so a stale control is never configured.
            WebView2 initializingView = webView;
            string userData = webViewUserDataFolder;
            Directory.CreateDirectory(userData);
            Exception failure = null;
            // Any failure in the environment and controller setup is caught and rethrown after the
            // try block, wrapped in an InvalidOperationException.
            try
            {
                var options = new CoreWebView2EnvironmentOptions
                {
                    AdditionalBrowserArguments =
                        RenderingRecovery.BrowserArguments(liteModeActive, softwareRenderingActive)
                };
                // A null browser folder makes WebView2 use the installed runtime. The user data
                // folder and rendering-mode arguments are applied here.
                CoreWebView2Environment environment =
                    await CoreWebView2Environment.CreateAsync(null, userData, options)
                                                 .ConfigureAwait(true);
                if (!ReferenceEquals(initializingView, webView))
                    return;
                webViewEnvironment = environment;
                // Crash tracking starts on the environment before the controller exists. It is
                // bound to the core once that core is ready.
                WebViewBrowserRecovery.Session recovery = browserRecovery.Track(environment);
                await webView.EnsureCoreWebView2Async(environment).ConfigureAwait(true);
                if (!ReferenceEquals(initializingView, webView))
                    return;
                browserRecovery.Bind(recovery, webView.CoreWebView2);
                SyncWebViewRasterization();
                webView.CoreWebView2.NavigationCompleted += OnNavigationCompletedSyncRasterization;
            }
            catch (Exception ex) { failure = ex; }
            if (failure != null)
                throw new InvalidOperationException("WebView2 initialization failed", failure);
            // The reset marker and retry count are cleared only after a successful start.
            ClearWebViewResetMarker();
            ClearWebViewRetryCount();

            // Maps AppHost to the app directory, denying cross-origin access to those files.
            webView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                AppHost,
                ResolveAppDir(),
                CoreWebView2HostResourceAccessKind.DenyCors);
            webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
            webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
            // Failures to set these settings are ignored, so initialization continues without
            // them.
            try
            {
                webView.CoreWebView2.Settings.IsZoomControlEnabled = false;
                webView.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
            }
            catch { }
            try
            {
                webView.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;
                webView.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
            }
            catch { }
            try
            {
                // Appends the app's version tag to the user agent only if it is not already
                // present.
                string ua = webView.CoreWebView2.Settings.UserAgent ?? "";
                if (ua.IndexOf("ZenneMex-Windows/", StringComparison.Ordinal) < 0)
                    webView.CoreWebView2.Settings.UserAgent =
                        (ua + " ZenneMex-Windows/" + CurrentAppVersion).Trim();
            }
            catch { }
            // Intercepts logout in every context. For every other path on the cabinet host, it
            // intercepts only document, XHR and fetch requests.
            try
            {
                webView.CoreWebView2.AddWebResourceRequestedFilter(
                    "https://" + CabinetRemoteHost + "/cabinet/auth/logout",
                    CoreWebView2WebResourceContext.All,
                    CoreWebView2WebResourceRequestSourceKinds.All);
                webView.CoreWebView2.AddWebResourceRequestedFilter(
                    "https://" + CabinetRemoteHost + "/*",
                    CoreWebView2WebResourceContext.Document,
                    CoreWebView2WebResourceRequestSourceKinds.All);
                webView.CoreWebView2.AddWebResourceRequestedFilter(
                    "https://" + CabinetRemoteHost + "/*",
                    CoreWebView2WebResourceContext.XmlHttpRequest,
                    CoreWebView2WebResourceRequestSourceKinds.All);
                webView.CoreWebView2.AddWebResourceRequestedFilter(
                    "https://" + CabinetRemoteHost + "/*",
                    CoreWebView2WebResourceContext.Fetch,
                    CoreWebView2WebResourceRequestSourceKinds.All);
            }
            catch (NotImplementedException)
            {
                webView.CoreWebView2.AddWebResourceRequestedFilter(
                    "https://" + CabinetRemoteHost + "/cabinet/auth/logout", CoreWebView2WebResourceContext.All);
                webView.CoreWebView2.AddWebResourceRequestedFilter(
                    "https://" + CabinetRemoteHost + "/*", CoreWebView2WebResourceContext.Document);
                webView.CoreWebView2.AddWebResourceRequestedFilter(
                    "https://" + CabinetRemoteHost + "/*", CoreWebView2WebResourceContext.XmlHttpRequest);
                webView.CoreWebView2.AddWebResourceRequestedFilter(
                    "https://" + CabinetRemoteHost + "/*", CoreWebView2WebResourceContext.Fetch);
                cabinetOldFilterApi = true;
                HostLog("[webview2] old runtime: resource filter without source kinds");
            }
            webView.CoreWebView2.WebResourceRequested += ProxyCabinetRequest;
            // Messages raised by a control that has since been replaced are dropped.
            webView.CoreWebView2.WebMessageReceived += (sender, messageArgs) =>
            {
                if (ReferenceEquals(initializingView, webView))
                    HandleWebMessage(sender, messageArgs);
            };
            webView.CoreWebView2.NewWindowRequested += HandleNewWindowRequested;
            webView.CoreWebView2.FrameCreated += HandleFrameCreated;
            // Both scripts are registered before Navigate so they run on the first document.
            await webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                CabinetClipboard.Script())
                .ConfigureAwait(true);
            await webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                CabinetMirrorSessionScript())
                .ConfigureAwait(true);
            webView.CoreWebView2.Navigate(MainPageUrl());
        }
    }
}
