using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace BraroLin {
    internal sealed partial class LanvilinForm : Form {
        [DllImport("kernel32.dll")]
        private static extern ulong GetTickCount64();

        /// <summary>
        /// Time since Windows started. Where kernel32 is missing the 32-bit tick count stands in,
        /// which wraps after 49 days.
        /// </summary>
        static ulong WebViewUptimeMs() {
            try {
                return GetTickCount64();
            } catch (Exception) {
                return (ulong)(uint)Environment.TickCount;
            }
        }

        /// <summary>
        /// True when a core's controller answers within the given time, polled every 250 ms; with
        /// no time given it is asked once.
        /// </summary>
        bool IsBackendAlreadyRunning(int readyTimeoutSeconds = 0) {
            Stopwatch waited = Stopwatch.StartNew();
            while (!IsControllerReady()) {
                if (waited.ElapsedMilliseconds >= readyTimeoutSeconds * 1000L) {
                    return false;
                }
                Thread.Sleep(250);
            }
            return true;
        }

        /// <summary>
        /// The early navigation is the one InitializeWebViewAsync makes as soon as the WebView is
        /// up, before the core is looked at; this tells whether it was made.
        /// </summary>
        bool TryEarlyFrontendNavigation(bool vpnLive) {
            if (webView == null || webView.CoreWebView2 == null) {
                return false;
            }
            HostLog("[frontend-early] page sent before the core check" + (vpnLive ? "; core already answering" : ""));
            return true;
        }

        /// <summary>
        /// Waits up to 5 s for the WebView to show the app page and navigates to it when it does
        /// not. A WebView that failed to start is left to its own failure path.
        /// </summary>
        async Task WaitAndNavigateAsync() {
            Stopwatch waited = Stopwatch.StartNew();
            while (waited.ElapsedMilliseconds < 5000) {
                if (webView == null || webView.CoreWebView2 == null || shutdownStarted || IsDisposed) {
                    return;
                }
                Uri shown;
                if (Uri.TryCreate(webView.CoreWebView2.Source, UriKind.Absolute, out shown)
                        && shown.Host.Equals(AppHost, StringComparison.OrdinalIgnoreCase)) {
                    return;
                }
                await Task.Delay(200);
            }
            if (webView == null || webView.CoreWebView2 == null || shutdownStarted || IsDisposed) {
                return;
            }
            HostLog("[frontend] app page not shown after startup; navigating");
            webView.CoreWebView2.Navigate(MainPageUrl());
        }

        /// <summary>
        /// A page sent before the startup steps may have asked for the core before they were done.
        /// If it has not marked itself ready 15 s later, it is loaded once more.
        /// </summary>
        void ArmEarlyFrontendRetry(bool earlyNavigated) {
            if (!earlyNavigated || uiReady) {
                return;
            }
            var retry = new System.Windows.Forms.Timer { Interval = 15000 };
            retry.Tick += delegate {
                retry.Stop();
                retry.Dispose();
                if (uiReady || shutdownStarted || IsDisposed || webView == null || webView.CoreWebView2 == null) {
                    return;
                }
                HostLog("[frontend-early] page not ready 15 s after startup; loading it again");
                webView.CoreWebView2.Navigate(MainPageUrl());
            };
            retry.Start();
        }

        /// <summary>
        /// The core itself is started by the page's connect (StartMihomo) with the user's profile.
        /// At launch only what that start waits on is made ready: the data folder and the geo
        /// databases.
        /// </summary>
        void StartBackendNatively() {
            string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZenneMex");
            try {
                Directory.CreateDirectory(dataDir);
                EnsureGeoDatabase(dataDir);
                HostLog("[start] core data ready in " + dataDir);
            } catch (Exception error) {
                HostLog("[start] core data not prepared: " + error.Message);
            }
        }

        /// <summary>
        /// Launch with PromptAdminOnLaunch: the elevated copy is started through RestartAsAdmin and
        /// this one closes. A declined prompt, or a failed start, goes on as this user.
        /// </summary>
        void StartBackendAsAdministrator() {
            if (!IsAdministrator()) {
                try {
                    var restart = RestartAsAdmin() as System.Collections.Generic.Dictionary<string, object>;
                    if (restart != null && Convert.ToBoolean(restart["ok"])) {
                        return;
                    }
                } catch (Exception error) {
                    HostLog("[start] elevated restart failed: " + error.Message);
                }
            }
            StartBackendNatively();
        }

        /// <summary>
        /// Reads the automatic selection's saved memory now, so the first state the page asks for
        /// already carries it.
        /// </summary>
        void LoadSelectorState() {
            lock (autoGate) {
                AutoStore();
            }
        }
    }

    /// <summary>
    /// WebView2 moves focus into its browser on every focus change. While the browser is gone
    /// (crashed, being recreated or closed) that call throws on the UI thread; here it is only
    /// logged.
    /// </summary>
    internal sealed class FocusSafeWebView2 : WebView2 {
        protected override void OnGotFocus(EventArgs e) {
            try {
                base.OnGotFocus(e);
            } catch (Exception error) when (error is InvalidOperationException || error is COMException || error is ObjectDisposedException) {
                LanvilinForm.HostLog("[webview2] focus not moved into the browser: " + error.Message);
            }
        }

        // Where the Windows painting calls the control makes on WM_PAINT do not exist (not
        // Windows), the default window procedure handles the message instead.
        protected override void WndProc(ref Message m) {
            try {
                base.WndProc(ref m);
            } catch (EntryPointNotFoundException) {
                DefWndProc(ref m);
            }
        }
    }
}
