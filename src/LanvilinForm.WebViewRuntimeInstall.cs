/*
 * Recovers from a failed start of the embedded WebView2 browser. StartWebViewWithRecoveryAsync
 * first clears leftovers of an unclean exit and starts background workers. It then initializes the
 * browser and, on failure, tries a fresh process, defers the failure while the window is hidden,
 * or otherwise calls HandleWebViewStartupFailureAsync. That handler tries, in order, a restart
 * when the profile folder is busy, software rendering, a one-time profile reset, and finally an
 * offer to install the runtime through InstallWebViewRuntimeAsync. RecoveryReportSender drives a
 * report button that collects a report off the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace BraroLin {
    internal sealed partial class LanvilinForm : Form {
        /// <summary>
        /// Every branch that applies a remedy ends in a restart or a rendering-mode change and
        /// returns, so each failed start applies at most one remedy from the ladder below.
        /// </summary>
        private async System.Threading.Tasks.Task HandleWebViewStartupFailureAsync(Exception error) {
            HostLog("[webview2] start failed: " + error.GetType().Name + ": " + error.Message);
            // An empty version means no runtime was detected, and it drives both the remedies
            // allowed and the message shown later.
            string version = AvailableWebViewRuntimeVersion();
            HostLog("[webview2] runtime reported: " + (String.IsNullOrEmpty(version) ? "none" : version));
            StopRenderingStartupWatch();
            // Null stands for "unknown" when no version exists; later checks use "== true" and "!=
            // true", so null never counts as files missing.
            bool? executableMissing = String.IsNullOrEmpty(version) ? (bool?)null
                : WebViewRuntimeExecutableMissing(version);
            if (executableMissing == true) {
                HostLog("[webview2] runtime files missing; skipping software rendering and profile reset");
            }
            bool folderBusy = IsWebViewFolderBusy(error);
            if (folderBusy) {
                // The count is written before RestartSelf, so it carries across restarts; for
                // example, a stored 2 gives attempt 3, which still restarts, while a stored 3
                // gives attempt 4, which falls through.
                int attempt = ReadWebViewRetryCount() + 1;
                if (attempt <= 3) {
                    WriteWebViewRetryCount(attempt);
                    // The old processes are closed on the thread pool so the UI thread stays free,
                    // and the one-second delay gives them time to release the folder before the
                    // restart.
                    int closed = await System.Threading.Tasks.Task
                        .Run<int>(CloseProfileWebViewProcesses);
                    HostLog("[webview2] profile folder busy: closed " + closed
                        + " old process(es), retry " + attempt + "/" + 3);
                    await System.Threading.Tasks.Task.Delay(1000);
                    RestartSelf("webview2 profile busy");
                    return;
                }
                // With retries used up, both later remedies require !folderBusy, so control goes
                // straight to the install prompt.
                HostLog("[webview2] profile folder still busy; profile is kept");
            }
            // A missing runtime is not a broken profile, so neither software
            // rendering nor a profile reset is tried for it.
            if (!folderBusy && !softwareRenderingActive && !liteModeActive
                    && !String.IsNullOrEmpty(version)
                    && executableMissing != true) {
                // If software or lite mode is already active, this step is skipped and the profile
                // reset below is considered instead.
                ChangeRenderingMode(true, "WebView2 initialization failed");
                return;
            }
            if (!folderBusy && !String.IsNullOrEmpty(version)
                    && executableMissing != true
                    && TryResetWebViewProfileOnce()) {
                ShowStartupStatus("Восстанавливаю интерфейс…" + Environment.NewLine
                    + "Приложение сейчас перезапустится.");
                RestartSelf("webview2 profile reset");
                return;
            }
            // Three cases give three messages: no version means not installed, executableMissing
            // means the runtime is listed but its files are absent, and otherwise it is installed
            // but fails to start.
            string problem = String.IsNullOrEmpty(version)
                ? "Не удалось открыть окно ZenneMex: в Windows нет компонента Microsoft Edge WebView2, на котором работает интерфейс приложения."
                : executableMissing == true
                    ? "Не удалось открыть окно ZenneMex: компонент Microsoft Edge WebView2 значится установленным (версия " + version + "), но его файлов нет на месте."
                    : "Не удалось открыть окно ZenneMex: компонент Microsoft Edge WebView2 (версия " + version + ") установлен, но не запускается.";
            string full = problem + Environment.NewLine + Environment.NewLine
                + (String.IsNullOrEmpty(version) ? "Установить" : "Переустановить")
                + " его сейчас? Это официальный компонент Microsoft, загрузка до 200 МБ, несколько минут.";
            // Declining leaves help text with the guide link on the startup screen and returns
            // without restarting.
            if (MessageBox.Show(this, full, PrimaryGroupName,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) {
                ShowStartupStatus(
                    "Интерфейс не запускается без компонента Microsoft Edge WebView2." +
                    Environment.NewLine + Environment.NewLine +
                    "Установите его по инструкции:" + Environment.NewLine +
                    WebViewHelpLink() + Environment.NewLine + Environment.NewLine +
                    "и откройте ZenneMex снова.");
                return;
            }
            // A null result means the runtime is now reported; any string is an error description
            // that is logged and shown in the dialog.
            string installError = await InstallWebViewRuntimeAsync();
            if (installError == null) {
                ShowStartupStatus("Компонент установлен." + Environment.NewLine
                    + "Приложение сейчас перезапустится.");
                RestartSelf("webview2 runtime installed");
                return;
            }
            HostLog("[webview2] runtime install failed: " + installError);
            MessageBox.Show(this, "Не удалось установить компонент Microsoft Edge WebView2 (" + installError + ")." + Environment.NewLine +
                Environment.NewLine + "Установите его вручную по инструкции:" + Environment.NewLine +
                "https://" + WebViewHelpLink() +
                Environment.NewLine + Environment.NewLine + "Подробности записаны в " + HostLogPath(),
                PrimaryGroupName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            ShowStartupStatus(
                "Интерфейс не запускается без компонента Microsoft Edge WebView2." +
                Environment.NewLine + Environment.NewLine +
                "Установите его по инструкции:" + Environment.NewLine +
                WebViewHelpLink() + Environment.NewLine + Environment.NewLine +
                "и откройте ZenneMex снова.");
        }

        /// <summary>
        /// Returns null on success, or an error text for the user. Success is judged by whether a
        /// runtime version is reported afterwards, not only by the installer's result.
        /// </summary>
        private async System.Threading.Tasks.Task<string> InstallWebViewRuntimeAsync() {
            // The Evergreen bootstrapper is much smaller than the runtime it
            // fetches, so it is the quickest first choice.
            string dir = Path.GetDirectoryName(Application.ExecutablePath) ?? "";
            string bundled = Path.Combine(dir, WebViewBootstrapperName);
            // On legacy Windows the bundled bootstrapper is skipped, and a different download,
            // digest and installer arguments are used.
            bool legacy = IsLegacyWindows();
            if (!legacy && File.Exists(bundled)) {
                ShowStartupStatus("Устанавливаю компонент Microsoft Edge WebView2…" + Environment.NewLine
                    + "Это займёт несколько минут.");
                string installed = await System.Threading.Tasks.Task.Run(() =>
                    RunRuntimeInstaller(bundled, "/silent /install"));
                // The bootstrapper counts as success only if a version appears afterwards;
                // otherwise the full installer is downloaded.
                if (installed == null && !String.IsNullOrEmpty(AvailableWebViewRuntimeVersion()))
                    return null;
                HostLog("[webview2] bootstrapper did not deliver the runtime: " + (installed ?? "still missing"));
            }

            // Legacy Windows gets the standalone 109.0.1518.140 installer.
            string target = Path.Combine(Path.GetTempPath(), "ZenneMex-WebView2Runtime.exe");
            // The same digest checks both the direct download and the mirror copy.
            string expectedSha256 = legacy ? WebViewLegacySha256 : WebViewRuntimeMirrorSha256;
            string error = null;
            Stopwatch sw = Stopwatch.StartNew();
            try {
                using (var client = new System.Net.WebClient()) {
                    // Setting Proxy to null makes WebClient connect directly, ignoring the system
                    // proxy setting.
                    client.Proxy = null;
                    client.DownloadProgressChanged += OnWebViewDownloadProgress;
                    await client.DownloadFileTaskAsync(new Uri(
                        legacy ? WebViewLegacyMirrorUrl
                               : WebViewRuntimeMirrorUrl), target);
                }
                // The comparison ignores case, so the digest's hex case does not matter. A
                // mismatch only records an error, which sends control to the mirror.
                bool verified = ComputeFileSha256(target).Equals(expectedSha256, StringComparison.OrdinalIgnoreCase);
                if (!verified) error = "контрольная сумма загруженного файла не совпала";
                HostLog(UpdateMirror.Line("update_download", "direct",
                    verified ? "ok" : "verify_fail", sw.ElapsedMilliseconds));
            } catch (Exception ex) {
                error = "загрузка не удалась: " + ex.Message;
                HostLog(UpdateMirror.Line("update_download", "direct",
                    UpdateMirror.ResultOf(ex), sw.ElapsedMilliseconds));
            }
            // Both a download exception and a digest mismatch land here; the partial file is
            // deleted before the mirror writes to the same path.
            if (error != null) {
                // The mirror serves the same file, checked against the same digest.
                try { File.Delete(target); } catch {}
                string mirrorUrl = legacy
                    ? "https://files.mirror.example/dl/MicrosoftEdgeWebView2_109.0.1518.140_x64.exe"
                    : "https://files.mirror.example/dl/MicrosoftEdgeWebView2RuntimeInstallerX64.exe";
                var runMirror = new System.Action(delegate() {
                    var mirror = new UpdateRoute[] { new UpdateRoute {
                        Name = "mirror", Url = mirrorUrl, Strict = true } };
                    // The progress callback is empty, so the status text stays fixed during the
                    // mirror download. Log lines from the route go to the host log.
                    UpdateInstallerDownload.RunRoutes(mirror, target, 0,
                        expectedSha256, delegate(long d, long t, int p) { },
                        delegate(string line) {
                            HostLog("[webview2] " + line); },
                        delegate(string line) { HostLog(line); },
                        null, 15000, 800);
                });
                ShowStartupStatus("Загружаю компонент Microsoft Edge WebView2…");
                // If the mirror run throws, its message is only logged, and the error from the
                // direct download is what gets returned.
                try { await System.Threading.Tasks.Task.Run(runMirror); }
                catch (Exception ex) {
                    HostLog("[webview2] mirror failed: " + ex.Message);
                    try { File.Delete(target); } catch {}
                    return error;
                }
            }
            ShowStartupStatus("Устанавливаю компонент Microsoft Edge WebView2…" + Environment.NewLine
                + "Это займёт несколько минут.");
            // The installer runs on the thread pool, and the temporary file is deleted afterwards
            // whatever the outcome.
            string installFailure = await System.Threading.Tasks.Task.Run(() =>
                RunRuntimeInstaller(target, legacy ? WebViewLegacyArgs : "/silent /install"));
            try { File.Delete(target); } catch {}
            if (installFailure != null) return installFailure;
            // A clean installer run still counts as a failure if no runtime version is reported
            // afterwards.
            return String.IsNullOrEmpty(AvailableWebViewRuntimeVersion())
                ? "установщик отработал, но компонент не появился" : null;
        }

        /// <summary>
        /// Both fields must be set before OnReportClick is attached to the button's click event.
        /// </summary>
        private sealed class RecoveryReportSender {
            public Button report;
            public LanvilinForm form;

            /// <summary>
            /// The button is disabled while a send is in progress so a second click cannot start
            /// another send; finally restores it unless the button has been disposed.
            /// </summary>
            public async void OnReportClick(object sender, EventArgs e) {
                report.Enabled = false;
                report.Text = "Отправляем отчёт…";
                try {
                    try {
                        Dictionary<string, object> result = await System.Threading.Tasks.Task
                            .Run<Dictionary<string, object>>(CollectRecoveryReport);
                        // The form may close while the report is collected on the pool; in that
                        // case no dialog is shown.
                        if (form.IsDisposed) {
                            return;
                        }
                        // A missing or false "sent" entry shows the failure text; "code" is read
                        // only when the send succeeded.
                        bool ok = result.ContainsKey("sent") && Convert.ToBoolean(result["sent"]);
                        MessageBox.Show(form, ok ? ("Отчёт отправлен. Номер: " + Convert.ToString(result["code"])) : "Отправить пока не получилось — отчёт сохранён, папка с ним открыта. Проверьте интернет и попробуйте ещё раз или приложите файл к обращению.", PrimaryGroupName, MessageBoxButtons.OK, ok ? MessageBoxIcon.Asterisk : MessageBoxIcon.Exclamation);
                    } catch (Exception ex) {
                        HostLog("[report] native recovery report failed: " + ex.Message);
                        if (!form.IsDisposed) {
                            MessageBox.Show(form, "Пока не удалось отправить отчёт. Попробуйте ещё раз.", PrimaryGroupName);
                        }
                    }
                } finally {
                    if (!report.IsDisposed) {
                        report.Enabled = true;
                        report.Text = "Отправить отчёт в поддержку";
                    }
                }
            }

            /// <summary>
            /// Runs on a pool thread; the result of CollectReport is cast to a dictionary, and a
            /// different type would throw into the caller's catch.
            /// </summary>
            private Dictionary<string, object> CollectRecoveryReport() {
                return (Dictionary<string, object>)form.CollectReport(new Dictionary<string, object> {
                    { "appVersion", CurrentAppVersion },
                    { "connection", "interface recovery" }
                });
            }
        }

        private async System.Threading.Tasks.Task StartWebViewWithRecoveryAsync() {
            // Clear a system proxy left pointing at a dead local listener.
            if (!IsLocalTcpEndpointReachable(ProxyPort)) {
                try { DisableSystemProxy(); } catch {}
                ClearOrphanedLocalProxy();
                try { FlushDnsCacheAfterCore(false); } catch {}
            }
            // A background thread does not keep the process alive on exit.
            Thread guardRecovery = new Thread(ReleaseStartupGuards) { IsBackground = true, Name = "startup guard recovery" };
            guardRecovery.Start();
            // Tunnel routes are cleared only when the controller port is unreachable, meaning no
            // controller is using them.
            if (!IsLocalTcpEndpointReachable(ControllerPort)) {
                // With no controller running, routes left by an unclean exit are cleared.
                try { RestoreOutsideTunnelNativePath(); } catch {}
                try { ClearTunnelProgramRoutes("startup after an unclean exit"); } catch {}
            }
            ThreadPool.QueueUserWorkItem(RunEnsureLaunchTask);
            ThreadPool.QueueUserWorkItem(RunGuardWatcher);
            ShowKillSwitchReleasedByGuardNotice();
            // Initialization starts only after the runtime files wait finishes.
            await WaitForWebViewRuntimeFilesAsync();
            Exception startupFailure = null;
            try {
                await InitializeWebViewAsync();
            } catch (Exception ex) {
                startupFailure = ex;
            }
            // The browser exit is observed only after a failure; if that leads to a recovery
            // request, this method returns and leaves the failure to that recovery.
            if (startupFailure != null) {
                browserRecovery.ObserveBrowserExit();
            }
            if (startupFailure == null || browserRecovery.RecoveryRequested) {
                return;
            }
            LogWebViewStartupCause(startupFailure);
            // A true result means a fresh process took over the startup, so nothing more is done
            // here.
            if (await RetryWebViewStartupInFreshProcessAsync()) {
                return;
            }
            // While the window is in the tray, or started there fully transparent, no dialogs are
            // shown and the failure is deferred instead.
            if (hiddenInTray || (Program.StartInTray && Opacity == 0.0)) {
                DeferWebViewStartupFailure(startupFailure);
                return;
            }
            await HandleWebViewStartupFailureAsync(startupFailure);
        }
    }
}
