/*
 * Recovers the embedded WebView2 browser UI inside the main form. It can switch the rendering mode
 * and restart the process, show a native fallback panel with retry, support-report and log-folder
 * buttons, and reload or recreate the page after renderer or GPU process failures. Small files
 * under the local application data folder carry state across restarts: a timestamped flag that
 * brings the restarted window to the front, and a startup retry counter that is bound to a time
 * window. The failure handlers, the reload watchdog timer and MarkUiReady share form fields such
 * as uiReady, renderingRestartPending and lastRendererReloadAt, plus the browserRecovery object;
 * MarkUiReady clears the overlays once the UI reports ready. The remaining helpers build the page
 * URL and support a cabinet mirror through injected HTML and script, Origin header rewriting and
 * CORS header adjustment for the remote cabinet host.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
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
        /// <summary>
        /// Saves the software or hardware rendering preference, then restarts the whole process so
        /// the new mode takes effect. It returns at once when a restart is already pending or
        /// shutdown has begun, so a burst of GPU failures leads to at most one restart.
        /// </summary>
        void ChangeRenderingMode(
            bool software,
            string reason)
        {
            if (renderingRestartPending || shutdownStarted)
            {
                return;
            }

            try
            {
                // If saving fails, the chosen mode would not survive a restart, so the method
                // shows the in-window recovery panel instead of restarting.
                RenderingRecovery.Save(software);
            }
            catch (Exception failure)
            {
                HostLog("[webview2] rendering preference failed: " + failure.Message);
                ShowRenderingRecovery();
                return;
            }

            // Set before the restart so that later failure events, in this method and in
            // RecoverCrashedRenderer, see the pending restart and return early.
            renderingRestartPending = true;
            // Stopped first so the startup watch cannot act while the process is going down.
            StopRenderingStartupWatch();
            // The "without acceleration" suffix is added only when switching to software
            // rendering.
            ShowStartupStatus(
                "Перезапускаем интерфейс" +
                (software ? " без ускорения…" : "…"));
            RestartSelf(
                "rendering mode: " + software +
                "; " + reason);
        }

        /// <summary>
        /// Replaces the startup status label and the WebView with a full-window native panel of
        /// recovery actions. The panel does not depend on the web UI, so it can appear even when
        /// the page never rendered.
        /// </summary>
        void ShowRenderingRecovery()
        {
            if (shutdownStarted || IsDisposed)
            {
                return;
            }

            // The status label is docked to fill the form, so it is removed and disposed before
            // the panel takes its place.
            if (startupStatusLabel != null)
            {
                Controls.Remove(startupStatusLabel);
                startupStatusLabel.Dispose();
                startupStatusLabel = null;
            }

            // The browser control may be in a failed state, so hiding it is wrapped; a failure is
            // only logged and the panel is still shown.
            try
            {
                if (webView != null && !webView.IsDisposed)
                {
                    webView.Visible = false;
                }
            }
            catch (Exception failure)
            {
                HostLog(
                    "[webview2] hiding failed controller: " +
                    failure.Message);
            }

            // A second call reuses the existing panel and only raises it, so its texts keep the
            // AttemptedRecovery state from when the panel was built.
            if (renderingRecoveryPanel != null)
            {
                renderingRecoveryPanel.BringToFront();
                return;
            }

            renderingRecoveryPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(
                    12,
                    15,
                    27),
                Padding = new Padding(Dpi(24)),
                Font = new Font("Segoe UI", 11f)
            };

            var heading = new Label
            {
                Text = "Не удалось отобразить интерфейс",
                ForeColor = Color.White,
                Dock = DockStyle.Top,
                Height = Dpi(95),
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font(
                    "Segoe UI",
                    14f,
                    FontStyle.Bold)
            };
            // The first failure suggests software rendering. After a browser recreation has
            // already been attempted, the text offers restoring the window or sending a report
            // instead.
            var advice = new Label
            {
                Text = browserRecovery.AttemptedRecovery ?
                    "Компонент окна завершился повторно. " +
                    "Можно восстановить окно или отправить " +
                    "отчёт в поддержку." :
                    "Попробуйте запуск без аппаратного " +
                    "ускорения. Вход в аккаунт для этого " +
                    "не нужен.",
                ForeColor = Color.LightGray,
                Dock = DockStyle.Top,
                Height = Dpi(105),
                TextAlign = ContentAlignment.MiddleCenter
            };
            var software = new Button
            {
                Text = browserRecovery.AttemptedRecovery ?
                    "Восстановить окно" :
                    "Запустить без ускорения",
                Dock = DockStyle.Top,
                Height = Dpi(48),
                UseVisualStyleBackColor = true
            };
            // After a recreation attempt this retries browser recovery in place. Otherwise it
            // switches to software rendering, which saves the preference and restarts the process.
            software.Click += delegate
            {
                if (browserRecovery.AttemptedRecovery)
                {
                    browserRecovery.Retry();
                    return;
                }
                ChangeRenderingMode(
                    true,
                    "native recovery button");
            };
            var report = new Button
            {
                Text = "Отправить отчёт в поддержку",
                Dock = DockStyle.Top,
                Height = Dpi(44),
                UseVisualStyleBackColor = true
            };
            // Builds a zip of log files, the rendering preference and a text summary, uploads it,
            // and shows any returned reference code on the button. The button stays disabled while
            // sending; any failure re-enables it with a retry label.
            report.Click += async delegate
            {
                report.Enabled = false;
                report.Text = "Отправляем отчёт…";
                try
                {
                    var pack = new System.Text.StringBuilder();
                    pack.AppendLine("Диагностический отчёт ZenneMex");
                    // UTC time in the sortable "u" format.
                    pack.AppendLine("Время: " + DateTime.UtcNow.ToString("u"));
                    pack.AppendLine("Заголовок главного окна: " + SafeReportValue(delegate { return Text; }));
                    pack.AppendLine("Окно видимо: " + SafeReportValue(delegate { return Visible; }));
                    pack.AppendLine("Окно свёрнуто: " + SafeReportValue(delegate { return WindowState; }));
                    pack.AppendLine("Аппаратное ускорение: " +
                        (softwareRenderingActive ? "выключено" : "включено"));
                    // Browser details exist only once CoreWebView2 has been created. The count
                    // written here is the number of entries in the environment's process info
                    // list.
                    if (webView != null && webView.CoreWebView2 != null)
                    {
                        pack.AppendLine("Браузер: " + webView.CoreWebView2.Environment.BrowserVersionString);
                        pack.AppendLine("Память без ускорения: " +
                            webView.CoreWebView2.Environment.GetProcessInfos().Count);
                    }
                    else
                    {
                        pack.AppendLine("Браузер: недоступен");
                    }

                    // A random GUID in the file name keeps repeated reports from colliding in the
                    // temp folder.
                    string archivePath = Path.Combine(
                        Path.GetTempPath(),
                        "lanvilin-report-" + Guid.NewGuid().ToString("N") + ".zip");
                    using (FileStream output = File.Create(archivePath))
                    using (ZipArchive archive =
                        new ZipArchive(output, ZipArchiveMode.Create))
                    {
                        // Each log goes into the archive under a fixed entry name with a .txt
                        // suffix.
                        AddReportFile(
                            archive,
                            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", "host.log"),
                            "host.log.txt");
                        AddReportFile(
                            archive,
                            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", "service.log"),
                            "service.log.txt");
                        AddReportFile(
                            archive,
                            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", "mihomo.log"),
                            "mihomo.log.txt");
                        AddReportFile(
                            archive,
                            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", "launcher.log"),
                            "launcher.log.txt");
                        AddReportFile(
                            archive,
                            RenderingRecovery.PreferencePath,
                            "rendering-recovery.json");
                        // The last clean exit marker is appended to the summary text, so this has
                        // to happen before the summary entry is written below.
                        string lastClean = Path.Combine(
                            AppDomain.CurrentDomain.BaseDirectory,
                            "logs",
                            "last-clean-exit.txt");
                        if (File.Exists(lastClean))
                        {
                            pack.AppendLine("Последний штатный выход: " + File.ReadAllText(lastClean).Trim());
                        }
                        ZipArchiveEntry entry = archive.CreateEntry("lanvilin-report.txt");
                        // The writer is disposed inside the archive's using block, so the entry is
                        // flushed before the archive and the file stream close.
                        using (StreamWriter writer = new StreamWriter(entry.Open(), Encoding.UTF8))
                        {
                            writer.Write(pack.ToString());
                        }
                    }

                    string referenceCode = null;
                    Exception sendError = null;
                    // Read whole only after the zip has been closed, because both upload paths
                    // send byte arrays.
                    var archiveBytes = File.ReadAllBytes(archivePath);
                    // Up to 512 KiB (524,288 bytes) is sent in one request, and up to 8 MiB
                    // (8,388,608 bytes) is split into 512 KiB chunks. Anything larger fails with
                    // reportTooLarge and makes no network call.
                    const int maxDirectArchiveBytes = 512 * 1024;
                    const long maxChunkedArchiveBytes = 8L * 1024 * 1024;
                    if (archiveBytes.Length > maxChunkedArchiveBytes)
                    {
                        sendError = new InvalidOperationException(
                            "reportTooLarge");
                    }
                    else try
                    {
                        if (archiveBytes.Length <= maxDirectArchiveBytes)
                        {
                            // Small archives go in a single POST through TunnelPost. A null
                            // response sets no error, so the report is treated as sent without a
                            // reference code.
                            byte[] response = await TunnelPost(
                                "/api/support/diagnostics?lang=ru",
                                "application/octet-stream",
                                archiveBytes,
                                "64");
                            if (response != null)
                            {
                                var parsed =
                                    serializer.Deserialize<Dictionary<string, object>>(
                                        Encoding.UTF8.GetString(response));
                                // The reference code is kept only when the key is present and its
                                // value is a string; any other type becomes null through "as".
                                if (parsed != null &&
                                    parsed.ContainsKey("referenceCode") &&
                                    parsed["referenceCode"] != null)
                                {
                                    referenceCode =
                                        parsed["referenceCode"] as string;
                                }
                            }
                        }
                        else
                        {
                            // Large archives use a three-step session over directChannel. The
                            // start request declares the total size and chunk size, each chunk is
                            // posted with its index, and the finish request returns the reference
                            // code.
                            string sessionId;
                            // Example: a 1,200,000-byte archive gives chunk 0 and chunk 1 of
                            // 524,288 bytes each, then chunk 2 of 151,424 bytes.
                            var session = new Dictionary<string, long>
                            {
                                { "sizeBytes", archiveBytes.Length },
                                { "chunkSize", maxDirectArchiveBytes }
                            };
                            var started = await directChannel.SendRequest(
                                "POST",
                                "/api/support/diagnostics/chunked/start?lang=ru",
                                "application/json; charset=utf-8",
                                Encoding.UTF8.GetBytes(serializer.Serialize(session)),
                                null);
                            // A null reply or a non-200 status becomes an error whose message
                            // carries the status, for example reportRejectedHttp-503.
                            if (started == null || started.Status != 200)
                            {
                                sendError = new InvalidOperationException(
                                    started == null
                                        ? "reportUnavailable"
                                        : "reportRejectedHttp-" +
                                            started.Status);
                            }
                            else
                            {
                                var startedInfo =
                                    serializer.Deserialize<
                                        Dictionary<string, object>>(
                                            started.BodyText);
                                sessionId = startedInfo["sessionId"] as string;
                                int chunkCount = 0;
                                for (int offset = 0;
                                    offset < archiveBytes.Length;
                                    offset += maxDirectArchiveBytes)
                                {
                                    // Math.Min caps the last chunk at the bytes left after offset,
                                    // so that chunk is shorter than the others.
                                    int count = Math.Min(
                                        maxDirectArchiveBytes,
                                        archiveBytes.Length - offset);
                                    byte[] chunk = new byte[count];
                                    Array.Copy(
                                        archiveBytes,
                                        offset,
                                        chunk,
                                        0,
                                        count);
                                    var answer = await directChannel.SendRequest(
                                        "POST",
                                        "/api/support/diagnostics/chunked/chunk" +
                                            "?sessionId=" + Uri.EscapeDataString(sessionId) +
                                            "&chunk=" + chunkCount +
                                            "&lang=ru",
                                        "application/octet-stream",
                                        chunk,
                                        null);
                                    // The first rejected chunk stops the upload. Its index goes
                                    // into the error message, and the finish step is skipped.
                                    if (answer == null || answer.Status != 200)
                                    {
                                        sendError = new InvalidOperationException(
                                            "reportChunkRejected-" + chunkCount);
                                        break;
                                    }
                                    // Advanced only after a 200 reply, so the index sent in the
                                    // query always matches the chunk's position.
                                    chunkCount++;
                                }
                                if (sendError == null)
                                {
                                    var finished = await directChannel.SendRequest(
                                        "POST",
                                        "/api/support/diagnostics/chunked/finish" +
                                            "?sessionId=" + Uri.EscapeDataString(sessionId) +
                                            "&lang=ru",
                                        "application/json; charset=utf-8",
                                        Encoding.UTF8.GetBytes("{}"),
                                        null);
                                    // A finish reply without a referenceCode still counts as
                                    // success, and the button then shows no code.
                                    if (finished != null && finished.Status == 200)
                                    {
                                        var parsed =
                                            serializer.Deserialize<Dictionary<string, object>>(
                                                finished.BodyText);
                                        referenceCode = parsed != null && parsed.ContainsKey("referenceCode") ?
                                            parsed["referenceCode"] as string : null;
                                    }
                                    else
                                    {
                                        sendError = new InvalidOperationException(
                                            finished == null
                                                ? "reportFinishFailed"
                                                : "reportFinishRejectedHttp-" +
                                                    finished.Status);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception error)
                    {
                        // Network and parse exceptions are held in sendError, so the finally block
                        // deletes the temp archive before the error is rethrown.
                        sendError = error;
                    }
                    finally
                    {
                        // The temp archive is removed whether sending succeeded or not.
                        File.Delete(archivePath);
                    }

                    if (sendError != null)
                    {
                        // Rethrown into the outer handler, which logs the type and message and
                        // re-enables the button.
                        throw sendError;
                    }

                    // Only whether a reference code arrived is logged, not the code itself.
                    HostLog("[support] diagnostics submitted; reference available=" + (referenceCode != null));
                    report.Text = referenceCode == null ?
                        "Отчёт отправлен" :
                        "Отчёт отправлен: " + referenceCode;
                }
                catch (Exception error)
                {
                    HostLog(
                        "[support] diagnostics failed: " +
                        error.GetType().Name + ": " + error.Message);
                    report.Enabled = true;
                    report.Text = "Повторить отправку отчёта";
                }
            };
            var logs = new Button
            {
                Text = "Открыть папку журналов",
                Dock = DockStyle.Top,
                Height = Dpi(40),
                UseVisualStyleBackColor = true
            };
            // Opens Explorer at the folder that holds the host log; any failure is swallowed.
            logs.Click += delegate
            {
                try
                {
                    Process.Start("explorer.exe",
                        Path.GetDirectoryName(HostLogPath()));
                }
                catch
                {
                }
            };
            // Controls docked to the top are laid out from the last-added one, so adding logs
            // first and heading last puts the heading at the top and the logs button at the
            // bottom.
            renderingRecoveryPanel.Controls.Add(logs);
            renderingRecoveryPanel.Controls.Add(report);
            renderingRecoveryPanel.Controls.Add(software);
            renderingRecoveryPanel.Controls.Add(advice);
            renderingRecoveryPanel.Controls.Add(heading);
            Controls.Add(renderingRecoveryPanel);
            renderingRecoveryPanel.BringToFront();
        }

        /// <summary>
        /// Marks the web UI as ready and returns a dictionary with an ok flag. While the current
        /// browser instance is marked failed, it answers ok=false and leaves the overlays in place,
        /// so a ready signal from a failed instance cannot dismiss recovery.
        /// </summary>
        object MarkUiReady()
        {
            if (browserRecovery.CurrentFailed)
            {
                return new Dictionary<string, object>
                {
                    { "ok", false }
                };
            }

            // Both watchdogs are stopped, so neither can trigger a restart or a recreation after a
            // successful load.
            uiReady = true;
            StopRenderingStartupWatch();
            StopRendererReloadWatch();
            browserRecovery.MarkReady();
            if (startupStatusLabel != null)
            {
                Controls.Remove(startupStatusLabel);
                startupStatusLabel.Dispose();
                startupStatusLabel = null;
            }
            if (renderingRecoveryPanel != null)
            {
                Controls.Remove(renderingRecoveryPanel);
                renderingRecoveryPanel.Dispose();
                renderingRecoveryPanel = null;
            }
            if (webView != null && !webView.IsDisposed)
            {
                // The WebView stays hidden while the form is minimized or rendering is paused.
                webView.Visible = WindowState != FormWindowState.Minimized &&
                    !webViewRenderPaused;
            }
            HostLog(
                "[webview2] UI ready; software=" +
                softwareRenderingActive);
            return new Dictionary<string, object>
            {
                { "ok", true }
            };
        }

        /// <summary>
        /// Creates one full-window label on first use and reuses it for every status message.
        /// Refresh paints it at once, so the text shows even when the UI thread stays busy right
        /// afterwards, for example just before a restart.
        /// </summary>
        void ShowStartupStatus(string text)
        {
            if (startupStatusLabel == null)
            {
                startupStatusLabel = new Label
                {
                    Dock = DockStyle.Fill,
                    BackColor = Color.FromArgb(5, 7, 18),
                    ForeColor = Color.FromArgb(226, 232, 240),
                    TextAlign = ContentAlignment.MiddleCenter,
                    Padding = new Padding(Dpi(24))
                };
                Controls.Add(startupStatusLabel);
                startupStatusLabel.BringToFront();
            }
            startupStatusLabel.Text = text;
            startupStatusLabel.Refresh();
        }

        /// <summary>
        /// Path of the restart flag file inside the app's folder under local application data.
        /// </summary>
        static string RestartToFrontPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData),
                "ZenneMex",
                "restart-front.txt");
        }

        /// <summary>
        /// Writes the current UTC tick count, which BringToFrontAfterRestart reads back in the next
        /// process. Any write error is ignored, and then the window is simply not forced to the
        /// front.
        /// </summary>
        static void MarkRestartToFront()
        {
            try
            {
                File.WriteAllText(
                    RestartToFrontPath(),
                    DateTime.UtcNow.Ticks.ToString(
                        System.Globalization.CultureInfo.InvariantCulture));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs in the new process after a restart. If a flag written within the last three minutes
        /// exists, it forces this window to the foreground and logs whether Windows allowed it. The
        /// flag is deleted as soon as it is read, so it applies only once.
        /// </summary>
        void BringToFrontAfterRestart()
        {
            long stamp;
            string reason;
            try
            {
                var flag = RestartToFrontPath();
                if (!File.Exists(flag)) return;
                // The content is the tick count, optionally followed by a space and a reason.
                // MarkRestartToFront writes only the ticks, so the reason there defaults to
                // "restart".
                var fields = File.ReadAllText(flag).Trim().Split(' ');
                File.Delete(flag);
                if (!long.TryParse(fields[0],
                        System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out stamp)) return;
                reason = fields.Length > 1 ? fields[1] : "restart";
            }
            catch
            {
                return;
            }
            var since = DateTime.UtcNow - new DateTime(stamp, DateTimeKind.Utc);
            // Example: a flag written four minutes ago is ignored, so a stale flag does not steal
            // focus at a later launch.
            if (since > TimeSpan.FromMinutes(3)) return;

            var foreground = GetForegroundWindow();
            if (foreground == Handle) return;
            // When another thread owns the foreground window, input is attached to that thread so
            // SetForegroundWindow can succeed. The attach is skipped when there is no foreground
            // window or it already belongs to this thread.
            var foreignThread = foreground == IntPtr.Zero ? 0 :
                GetWindowThreadProcessId(foreground, IntPtr.Zero);
            var ourThread = GetCurrentThreadId();
            var attached = foreignThread != 0 && foreignThread != ourThread &&
                AttachThreadInput(ourThread, foreignThread, true);
            try
            {
                BringToFront();
                SetForegroundWindow(Handle);
                Activate();
            }
            finally
            {
                // Detached in finally, so the two input queues are never left joined.
                if (attached) AttachThreadInput(ourThread, foreignThread, false);
            }
            HostLog("[" + reason + "] window to front: " +
                (GetForegroundWindow() == Handle ? "ok" : "refused by Windows"));
        }

        /// <summary>
        /// Logs the reason, leaves the bring-to-front flag only if the window is currently shown to
        /// the user, and hands off to StartLauncherAfterExit before shutting down and closing. If
        /// that hand-off throws, the user is told to reopen the app from its shortcut, and shutdown
        /// still proceeds.
        /// </summary>
        void RestartSelf(
            string reason)
        {
            HostLog("[restart] " + reason);
            if (Visible && !hiddenInTray && Opacity > 0)
            {
                MarkRestartToFront();
            }
            try
            {
                StartLauncherAfterExit();
            }
            catch (Exception error)
            {
                HostLog("[restart] failed: " + error.Message);
                MessageBox.Show(
                    this,
                    "Откройте ZenneMex заново с ярлыка.",
                    "ZenneMex",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            BeginApplicationShutdown();
            Close();
        }

        /// <summary>
        /// Startup failures are stored instead of thrown. They are handled at once only when the
        /// window is visible; otherwise they stay pending in pendingWebViewFailure.
        /// </summary>
        async Task InitializeAsync()
        {
            try
            {
                await InitializeWebViewAsync();
            }
            catch (Exception error)
            {
                pendingWebViewFailure = error;
                HostLog("[webview2] startup failed: " +
                    error.GetType().Name + ": " + error.Message);
            }
            if (Visible) HandlePendingWebViewFailure();
        }

        /// <summary>
        /// True when a startup failure may clear up by itself: the app started in the tray,
        /// WebViewUptimeMs() is below 600,000, or a runtime updater or installer process is
        /// running.
        /// </summary>
        static bool WebViewMaySettle()
        {
            return Program.StartInTray || WebViewUptimeMs() < 600000 ||
                WebViewUpdaterRunning();
        }

        static string WebViewRetryPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData),
                "ZenneMex",
                "webview2-startup-retry.txt");
        }

        /// <summary>
        /// The file format is "count|ticks", where ticks is when the current retry run began. The
        /// method returns 0 when the file is missing or malformed, when more than
        /// WebViewRetryWindow has passed since that time, or when that time lies in the future.
        /// </summary>
        static int ReadWebViewRetryCount()
        {
            try
            {
                var fields = File.ReadAllText(
                    WebViewRetryPath()).Trim().Split('|');
                var since = new DateTime(
                    long.Parse(fields[1]),
                    DateTimeKind.Utc);
                return DateTime.UtcNow - since > WebViewRetryWindow ||
                    DateTime.UtcNow < since ?
                        0 : int.Parse(fields[0]);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// For counts above 1, the original start time is kept, so the window is measured from the
        /// first retry. Count 1, or an unreadable file, starts a new window now. Example: writing 2
        /// over "1|X" gives "2|X".
        /// </summary>
        static void WriteWebViewRetryCount(int count)
        {
            try
            {
                long since = DateTime.UtcNow.Ticks;
                if (count > 1)
                {
                    try
                    {
                        var fields = File.ReadAllText(
                            WebViewRetryPath()).Trim().Split('|');
                        since = long.Parse(fields[1]);
                    }
                    catch
                    {
                    }
                }
                // Makes sure the folder exists before writing.
                Directory.CreateDirectory(Path.GetDirectoryName(
                    WebViewRetryPath()));
                File.WriteAllText(
                    WebViewRetryPath(), count + "|" + since);
            }
            catch (Exception failure)
            {
                HostLog("[webview2] retry counter write failed: " +
                    failure.Message);
            }
        }

        static void ClearWebViewRetryCount()
        {
            try
            {
                if (File.Exists(WebViewRetryPath()))
                {
                    File.Delete(WebViewRetryPath());
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Walks to the innermost exception and logs its type, its HRESULT as eight hex digits, and
        /// its message.
        /// </summary>
        static void LogWebViewStartupCause(Exception error)
        {
            var cause = error;
            while (cause.InnerException != null)
            {
                cause = cause.InnerException;
            }
            HostLog(
                "[webview2] cause: " + cause.GetType().Name +
                " 0x" + cause.HResult.ToString("X8") + ": " +
                cause.Message);
        }

        /// <summary>
        /// Looks for the runtime's registration in three registry locations: the machine's 32-bit
        /// view, the machine, then the current user. It returns true when the registered version's
        /// executable is absent from the registered location, false when it is present, and null
        /// when no entry matches the version or every probe failed.
        /// </summary>
        static bool? WebViewRuntimeExecutableMissing(string version)
        {
            var keys = new RegistryKey[]
            {
                Registry.LocalMachine,
                Registry.LocalMachine,
                Registry.CurrentUser
            };
            var paths = new string[]
            {
                @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}",
                @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}",
                @"Software\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"
            };
            // Keys and paths are paired by index, and the first registration whose pv matches the
            // version decides the result.
            for (var index = 0; index < keys.Length; index++)
            {
                try
                {
                    using (var client = keys[index].OpenSubKey(paths[index]))
                    {
                        if (client == null) continue;
                        var registered = Convert.ToString(client.GetValue("pv"));
                        var location = Convert.ToString(client.GetValue("location"));
                        if (string.IsNullOrEmpty(location) ||
                            !string.Equals(registered, version, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        return !File.Exists(Path.Combine(
                            location,
                            version,
                            "msedgewebview2.exe"));
                    }
                }
                catch (Exception failure)
                {
                    HostLog("[webview2] runtime files probe failed: " +
                        failure.Message);
                }
            }
            return null;
        }

        /// <summary>
        /// Scans all processes for names that start with the runtime updater or installer prefixes.
        /// Each Process object is disposed as it is checked, and any exception during the scan
        /// yields false.
        /// </summary>
        static bool WebViewUpdaterRunning()
        {
            try
            {
                foreach (var process in Process.GetProcesses())
                {
                    using (process)
                    {
                        var name = process.ProcessName;
                        if (name.StartsWith("MicrosoftEdgeUpdate", StringComparison.OrdinalIgnoreCase) ||
                            name.StartsWith("MicrosoftEdge_X64_", StringComparison.OrdinalIgnoreCase) ||
                            name.StartsWith("MicrosoftEdgeWebView2", StringComparison.OrdinalIgnoreCase) ||
                            name.StartsWith("MicrosoftEdgeWebview2", StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Stores the failure for later and shows a tray balloon instead of a dialog, because the
        /// window is not open. A failure to show the balloon is only logged.
        /// </summary>
        void DeferWebViewStartupFailure(Exception error)
        {
            pendingWebViewFailure = error;
            HostLog("[webview2] startup failure deferred until the window is opened");
            try
            {
                trayIcon.ShowBalloonTip(
                    9000,
                    "ZenneMex",
                    "Окно не открылось: компонент Windows WebView2 ещё не готов. " +
                        "Нажмите, чтобы исправить.",
                    ToolTipIcon.Warning);
            }
            catch (Exception failure)
            {
                HostLog("[webview2] deferred notice failed: " +
                    failure.Message);
            }
        }

        /// <summary>
        /// The background colour matches the status label's dark background.
        /// </summary>
        Microsoft.Web.WebView2.WinForms.WebView2 CreateMainWebView()
        {
            return new FocusSafeWebView2
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                DefaultBackgroundColor = Color.FromArgb(5, 7, 18)
            };
        }

        /// <summary>
        /// Handles browser child-process failures by kind. Kinds not listed are ignored, renderer
        /// exits and hangs go to RecoverCrashedRenderer, and a GPU process exit escalates in the
        /// steps below.
        /// </summary>
        void HandleOtherWebViewProcessFailure(string kind)
        {
            if (kind != "GpuProcessExited" &&
                kind != "RenderProcessExited" &&
                kind != "RenderProcessUnresponsive")
            {
                return;
            }

            if (kind != "GpuProcessExited")
            {
                RecoverCrashedRenderer(kind);
                return;
            }

            // A GPU exit before the UI is ready, in hardware mode, outside lite mode and with no
            // earlier recreation, switches to software rendering and restarts.
            if (!uiReady && !softwareRenderingActive &&
                !liteModeActive && !browserRecovery.AttemptedRecovery)
            {
                ChangeRenderingMode(
                    true,
                    kind);
                return;
            }

            // Still not ready after those options are used up, so the native recovery panel is
            // shown.
            if (!uiReady)
            {
                ShowRenderingRecovery();
                return;
            }

            // The UI is already working, so only a tray notice points the user to the
            // software-rendering option, and the session is not interrupted.
            trayIcon.ShowBalloonTip(
                7000,
                "Проблема с интерфейсом",
                "В меню значка ZenneMex доступен " +
                    "запуск без ускорения.",
                ToolTipIcon.Warning);
        }

        /// <summary>
        /// The first renderer failure reloads the main page and starts a 15-second watch. A second
        /// failure within one minute of that reload, a reload that throws, or a reload that never
        /// becomes ready all escalate to browserRecovery.RequestRecreate. Example: failures at t=0
        /// s and t=40 s give a reload and then a recreate.
        /// </summary>
        void RecoverCrashedRenderer(string kind)
        {
            // Returns when closing, restarting or a recreate is already queued, so a burst of
            // failure events is acted on once.
            if (shutdownStarted || IsDisposed || renderingRestartPending ||
                browserRecovery.RecoveryRequested)
            {
                return;
            }

            var now = DateTime.UtcNow;
            bool repeated = lastRendererReloadAt != DateTime.MinValue &&
                now - lastRendererReloadAt < TimeSpan.FromMinutes(1);
            // uiReady is cleared so MarkUiReady must run again, and the status label covers the
            // broken page in the meantime.
            uiReady = false;
            StopRenderingStartupWatch();
            StopRendererReloadWatch();
            ShowStartupStatus("Восстанавливаем окно ZenneMex…");

            bool recreate = repeated;
            if (!repeated)
            {
                lastRendererReloadAt = now;
                try
                {
                    HostLog("[webview2] renderer " + kind + "; reloading page");
                    // This flag makes MainPageUrl add the recovery query flags to the reloaded
                    // page.
                    rendererReloadAttempted = true;
                    webView.CoreWebView2.Navigate(MainPageUrl());
                    StartRendererReloadWatch();
                }
                catch (Exception failure)
                {
                    HostLog("[webview2] renderer reload failed: " +
                        failure.Message);
                    recreate = true;
                }
            }

            if (recreate)
            {
                // Reset so that the next failure after the recreation starts again with a reload.
                lastRendererReloadAt = DateTime.MinValue;
                HostLog("[webview2] renderer " + kind +
                    " again; recreating browser UI");
                browserRecovery.RequestRecreate();
            }
        }

        /// <summary>
        /// A one-shot 15,000 ms WinForms timer. It ticks on the UI thread and stops itself on its
        /// first tick.
        /// </summary>
        void StartRendererReloadWatch()
        {
            StopRendererReloadWatch();
            rendererReloadTimer = new System.Windows.Forms.Timer {
                Interval = 15000 };
            rendererReloadTimer.Tick += delegate
            {
                StopRendererReloadWatch();
                // If the page became ready, or recovery is already under way, the watch just ends.
                if (uiReady || shutdownStarted || IsDisposed ||
                    browserRecovery.RecoveryRequested)
                {
                    return;
                }

                lastRendererReloadAt = DateTime.MinValue;
                HostLog("[webview2] page did not come back after renderer reload; recreating browser UI");
                browserRecovery.RequestRecreate();
            };
            rendererReloadTimer.Start();
        }

        /// <summary>
        /// The null check makes repeated calls do nothing.
        /// </summary>
        void StopRendererReloadWatch()
        {
            if (rendererReloadTimer == null)
            {
                return;
            }
            rendererReloadTimer.Stop();
            rendererReloadTimer.Dispose();
            rendererReloadTimer = null;
        }

        string MainPageUrl()
        {
            // Parameters are appended with "&", so AppUrl must already contain a query string.
            // Example: lite mode after a renderer reload, with the core meant to run, gives AppUrl
            // + "&lite=1&ui-recovery=1&resume-core=1".
            string url = liteModeActive ? AppUrl + "&lite=1" :
                AppUrl;
            if (browserRecovery.AttemptedRecovery || rendererReloadAttempted)
            {
                url += "&ui-recovery=1" +
                    (mihomoShouldRun ? "&resume-core=1" : "");
            }

            return url;
        }

        /// <summary>
        /// Only an "app" folder next to the executable is accepted. If it is missing, the method
        /// throws with that path in the message.
        /// </summary>
        static string ResolveAppDir()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string direct = Path.Combine(baseDir, "app");
            if (Directory.Exists(direct))
            {
                return direct;
            }

            throw new DirectoryNotFoundException(
                "Cannot find bundled app files: " + direct);
        }

        /// <summary>
        /// Tells the page which mirror origin to use through a JSON web message whose event is
        /// cabinet_mirror.
        /// </summary>
        void PrepareCabinetMirrorPage(string mirror)
        {
            webView.CoreWebView2.PostWebMessageAsJson(
                serializer.Serialize(new Dictionary<string, object>
                {
                    { "event", "cabinet_mirror" },
                    { "origin", mirror }
                }));
        }

        internal static string CabinetMirrorMoveHtml(Uri source, string mirror)
        {
            string target = mirror + source.PathAndQuery;
            string literal = new JavaScriptSerializer()
                .Serialize(target).Replace("<", "\\u003c");
            return "<!doctype html><html><head><meta charset=\"utf-8\">" +
                "</head><body style=\"background:#080b12\"><script>" +
                "parent.postMessage({type:'lanvilin:desktop-mirror-move'," +
                "target:" + literal + "},'https://" + AppHost + "');</script></body></html>";
        }

        /// <summary>
        /// Builds a script that runs only in a frame whose top ancestor is the app host, and never
        /// on the primary cabinet host. If the hash holds sm_desktop_session, the script strips the
        /// hash and decodes base64 JSON with tokens a and r. It clears the cached user when the
        /// token subject changes, stores the tokens and sets a session flag. Without the hash it
        /// continues only when that flag is set, then marks the desktop cabinet and appends the
        /// bridge script.
        /// </summary>
        internal static string CabinetMirrorSessionScript()
        {
            return "(function(){var go=false;try{" +
                "if(window===window.top||location.origin==='https://" + CabinetRemoteHost +
                "')return;var a=location.ancestorOrigins;" +
                "if(!a||!a.length||a[a.length-1]!=='https://" + AppHost + "')return;" +
                "var k='sm_desktop_session=',h=location.hash||'',i=h.indexOf(k),flag='lanvilin.desktop.mirror.v1';" +
                "if(i>=0){history.replaceState(history.state,'',location.pathname+location.search);" +
                "var p=JSON.parse(atob(decodeURIComponent(h.substring(i+k.length))));if(!p||!p.a||!p.r)return;" +
                "var sub=function(t){try{var s=(t||'').split('.')[1].replace(/-/g,'+').replace(/_/g,'/');while(s.length%4)s+='=';return String(JSON.parse(atob(s)).sub||'');}catch(e){return '';}};" +
                "var was=sub(sessionStorage.getItem('access_token')||localStorage.getItem('access_token')),now=sub(p.a);" +
                "if(was&&now&&was!==now){sessionStorage.removeItem('user');localStorage.removeItem('user');localStorage.removeItem('cabinet-auth');}" +
                "sessionStorage.setItem('access_token',p.a);localStorage.setItem('refresh_token',p.r);sessionStorage.removeItem('refresh_token');localStorage.removeItem('access_token');sessionStorage.setItem(flag,'1');}" +
                "else if(sessionStorage.getItem(flag)!=='1')return;go=true;}catch(e){}" +
                "if(!go)return;window.__LANVILIN_DESKTOP_CABINET__=true;" +
                DesktopBridgeScript(null) + "})();";
        }

        bool CabinetDirectActive()
        {
            // Active while the current time is before the deadline; Interlocked.Read gives an
            // atomic 64-bit read across threads.
            return DateTime.UtcNow.Ticks <
                Interlocked.Read(ref cabinetDirectUntilTicks);
        }

        /// <summary>
        /// True only for HTTPS fetch or XHR calls to the remote cabinet host that use GET, HEAD or
        /// no method. Navigations and other resource kinds return false.
        /// </summary>
        internal static bool IsCabinetApiReadRequest(
            Uri source,
            CoreWebView2WebResourceContext context,
            string method)
        {
            if (source == null || !source.IsAbsoluteUri ||
                source.Scheme != Uri.UriSchemeHttps ||
                !source.Host.Equals(
                    CabinetRemoteHost,
                    StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            if (context !=
                    CoreWebView2WebResourceContext.Fetch &&
                context !=
                    CoreWebView2WebResourceContext.XmlHttpRequest)
            {
                return false;
            }
            return string.IsNullOrEmpty(method) ||
                method.Equals("GET", StringComparison.OrdinalIgnoreCase) ||
                method.Equals("HEAD", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Requires the core to be meant to run and the local direct proxy port to accept a TCP
        /// connection.
        /// </summary>
        bool CabinetDirectListenerUp()
        {
            return mihomoShouldRun &&
                IsLocalTcpEndpointReachable(DirectProxyPort);
        }

        /// <summary>
        /// May be called off the UI thread. RunOnUi marshals the post, and the WebView is checked
        /// again there because it may be gone by then; errors are swallowed.
        /// </summary>
        void PostCabinetTunnelBad()
        {
            HostLog("[cabinet] tunnel did not answer, direct did: server " +
                "hint posted to the window");
            if (webView == null) return;
            RunOnUi(() =>
            {
                try
                {
                    if (webView != null && webView.CoreWebView2 != null)
                    {
                        webView.CoreWebView2.PostWebMessageAsJson(
                            "{\"event\":\"cabinet_tunnel_bad\"}");
                    }
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// Needs both a non-empty mirror and an unexpired deadline.
        /// </summary>
        bool CabinetMirrorActive()
        {
            return !string.IsNullOrEmpty(cabinetMirror) &&
                DateTime.UtcNow.Ticks <
                    Interlocked.Read(ref cabinetMirrorUntilTicks);
        }

        /// <summary>
        /// Sets Origin to https plus the mirror's host and port, and returns the first original
        /// value. With no Origin header it returns null and leaves the request unchanged. All
        /// existing values are removed first, so exactly one Origin remains.
        /// </summary>
        internal static string MoveCabinetOrigin(
            HttpRequestMessage request,
            Uri mirror)
        {
            IEnumerable<string> values;
            if (!request.Headers.TryGetValues("Origin", out values))
            {
                return null;
            }

            string original = System.Linq.Enumerable.FirstOrDefault(values);
            request.Headers.Remove("Origin");
            request.Headers.TryAddWithoutValidation(
                "Origin",
                "https://" + mirror.Authority);
            return original;
        }

        /// <summary>
        /// Applies only to pages on the cabinet host. It drops every Access-Control-Allow-Origin
        /// line, ignoring case and matching per line, then appends one with the page origin so the
        /// browser's CORS check accepts the mirrored response for that page. A null input yields
        /// just the appended line, and other origins get their headers back unchanged.
        /// </summary>
        internal static string CabinetMirrorHeaders(
            string headers,
            string pageOrigin)
        {
            if (!string.Equals(
                pageOrigin,
                "https://" + CabinetRemoteHost,
                StringComparison.OrdinalIgnoreCase))
            {
                return headers;
            }

            return System.Text.RegularExpressions.Regex.Replace(
                headers ?? "",
                "^Access-Control-Allow-Origin:.*\\r?\\n",
                "",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                    System.Text.RegularExpressions.RegexOptions.Multiline) +
                "Access-Control-Allow-Origin: " + pageOrigin + "\r\n";
        }
    }
}
