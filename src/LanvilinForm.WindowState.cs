/*
 * Manages the main window around its embedded WebView2: the saved UI scale and lite-mode settings,
 * pausing page rendering when the window is minimized or covered, window animations, hiding to and
 * restoring from the tray, the tray popup with its live speed readout, and window messages for
 * hotkeys, session end and DPI changes. The Get/Set handlers take and return string-keyed
 * dictionaries, and each Set writes its value to a small text file under the local application
 * data folder. Render state lives in two flags: webViewRenderSuspended (minimized) and
 * webViewRenderPaused (covered while in the background). Either flag hides the control and
 * requests a low memory target through ApplyWebViewMemoryTarget. Each WinForms timer here has its
 * own Stop method that stops, disposes and nulls it before a new one is made.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Timer = System.Windows.Forms.Timer;

namespace BraroLin
{
    internal sealed partial class LanvilinForm : Form
    {
        /// <summary>
        /// Reads the WebView2 control's non-public controller field by reflection, trying the two
        /// field names in order and returning the first non-null value. It returns null if webView
        /// is null, neither field exists or holds a value, or reflection throws.
        /// </summary>
        private object TryGetWebViewController()
        {
            try
            {
                if (webView == null) return null;
                string[] names = { "_coreWebView2Controller", "coreWebView2Controller" };
                for (int i = 0; i < names.Length; i++)
                {
                    var field = typeof(WebView2).GetField(
                        names[i],
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (field == null) continue;
                    object value = field.GetValue(webView);
                    if (value != null) return value;
                }
            }
            catch { }
            return null;
        }

        private static string UiScalePath()
        {
            // Shares its folder under LocalApplicationData with the lite-mode file and the tray
            // hint marker.
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ZenneMex",
                "ui-scale.txt");
        }

        /// <summary>
        /// Clamps to 75..125 and then rounds to the nearest multiple of 5. For example, 113 gives
        /// 22.6, rounded to 23, so 115; 200 gives 125; 62 gives 75. An integer divided by 5.0 never
        /// ends in .5, so rounding never meets a midpoint.
        /// </summary>
        private static int ClampUiScalePercent(int percent)
        {
            if (percent < 75) percent = 75;
            if (percent > 125) percent = 125;
            return (int)Math.Round(percent / 5.0) * 5;
        }

        /// <summary>
        /// Accepts three file forms: "system" (scale 100), "custom N" (uses N), or a bare number as
        /// the first token. A number that does not parse, an empty file, a missing file or any
        /// exception leaves uiScalePercent as it was.
        /// </summary>
        private void LoadUiScale()
        {
            try
            {
                string path = UiScalePath();
                if (!File.Exists(path)) return;
                string raw = (File.ReadAllText(path) ?? "").Trim();
                if (raw.Length == 0) return;
                string[] parts = raw.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                // The text is trimmed and non-empty, so its first character is not whitespace and
                // Split yields at least one part.
                string head = parts[0];
                if (head.Equals("system", StringComparison.OrdinalIgnoreCase))
                {
                    uiScalePercent = 100;
                    return;
                }
                // "custom" with no second token falls back to parsing "custom" itself, which
                // fails, so the scale stays unchanged.
                string value = head.Equals("custom", StringComparison.OrdinalIgnoreCase) && parts.Length > 1 ? parts[1] : head;
                int percent;
                if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out percent))
                    uiScalePercent = ClampUiScalePercent(percent);
            }
            catch { }
        }

        private void SaveUiScale()
        {
            try
            {
                string path = UiScalePath();
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // Writes only the clamped number in invariant digits and UTF-8 without a BOM, so
                // the next load takes the bare-number branch. A failure is logged, not thrown.
                File.WriteAllText(path, uiScalePercent.ToString(CultureInfo.InvariantCulture), new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                HostLog("ui scale save failed: " + ex.Message);
            }
        }

        private Dictionary<string, object> UiScaleSnapshot()
        {
            return new Dictionary<string, object>
            {
                { "ok", true },
                { "percent", uiScalePercent }
            };
        }

        private object GetUiScale()
        {
            return UiScaleSnapshot();
        }

        /// <summary>
        /// A missing, null or unconvertible "percent" keeps the current value, but that value is
        /// still clamped, saved and pushed to the rasterization sync. For example, 101 becomes 100
        /// and is written to disk.
        /// </summary>
        private object SetUiScale(Dictionary<string, object> payload)
        {
            int percent = uiScalePercent;
            if (payload != null && payload.ContainsKey("percent") && payload["percent"] != null)
            {
                // Convert.ToInt32 takes boxed numbers or numeric strings; if it throws, the
                // exception is swallowed and the previous percent stands.
                try { percent = Convert.ToInt32(payload["percent"]); } catch { }
            }
            uiScalePercent = ClampUiScalePercent(percent);
            SaveUiScale();
            SyncWebViewRasterization();
            return UiScaleSnapshot();
        }

        private static string LiteModePath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ZenneMex",
                "lite-mode.txt");
        }

        /// <summary>
        /// With no file, the default is on only when the OS major version is below 10. With a file,
        /// only "1" or a case-insensitive "true" turns it on. A read error leaves liteMode
        /// unchanged.
        /// </summary>
        private void LoadLiteMode()
        {
            try
            {
                string path = LiteModePath();
                if (!File.Exists(path))
                {
                    // Defaults on for systems older than Windows 10.
                    liteMode = Environment.OSVersion.Version.Major < 10;
                    return;
                }
                string raw = (File.ReadAllText(path) ?? "").Trim();
                liteMode = raw == "1" || raw.Equals("true", StringComparison.OrdinalIgnoreCase);
            }
            catch { }
        }

        private void SaveLiteMode()
        {
            try
            {
                string path = LiteModePath();
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // Stored as "1" or "0", both of which LoadLiteMode reads back.
                File.WriteAllText(path, liteMode ? "1" : "0", new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                HostLog("lite mode save failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Reports the saved preference ("enabled") next to liteModeActive ("active"). Neither Set
        /// nor Load in this file changes liteModeActive, so the two can differ.
        /// </summary>
        private Dictionary<string, object> LiteModeSnapshot()
        {
            return new Dictionary<string, object>
            {
                { "ok", true },
                { "enabled", liteMode },
                { "active", liteModeActive }
            };
        }

        private object GetLiteMode()
        {
            return LiteModeSnapshot();
        }

        /// <summary>
        /// A missing, null or unconvertible "enabled" leaves liteMode as it was, but the file is
        /// still rewritten.
        /// </summary>
        private object SetLiteMode(Dictionary<string, object> payload)
        {
            if (payload != null && payload.ContainsKey("enabled") && payload["enabled"] != null)
            {
                try { liteMode = Convert.ToBoolean(payload["enabled"]); } catch { }
            }
            SaveLiteMode();
            return LiteModeSnapshot();
        }

        /// <summary>
        /// Has two jobs. When the main window is shown docked full size, it resyncs rasterization
        /// after the fit scale changes. It also tracks the transition into and out of minimized,
        /// hiding the page and requesting a low memory target while minimized.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            PublishProbeVisibility();
            if (webView == null) return;
            // Resync the rasterization when the main window's fit scale changes.
            double fit;
            if (WindowState != FormWindowState.Minimized &&
                !compactAppMode &&
                !loginWindowMode &&
                webView.Dock == DockStyle.Fill)
            {
                fit = MainFitScale();
                // Changes of 0.005 or less are ignored. For example, 1.000 to 1.004 causes no
                // resync, while 1.000 to 1.010 does.
                if (Math.Abs(fit - lastMainFitScale) > 0.005)
                {
                    lastMainFitScale = fit;
                    SyncWebViewRasterization();
                }
            }
            bool minimized = WindowState == FormWindowState.Minimized;
            // Only a change in the minimized state goes past this point; ordinary resizes in the
            // same state return here.
            if (minimized == webViewRenderSuspended) return;
            webViewRenderSuspended = minimized;
            // The minimize time is recorded so LogRestoreResponsiveness can report on the restore
            // later.
            if (minimized) webViewMinimizedAt = DateTime.UtcNow;
            else LogRestoreResponsiveness();
            // After a restore the page stays hidden if rendering is still paused for being
            // covered.
            webView.Visible = !minimized && !webViewRenderPaused;
            ApplyWebViewMemoryTarget(minimized || webViewRenderPaused);
        }

        /// <summary>
        /// A low request starts a one-shot timer of WebViewLowMemoryDelayMs and applies Low only
        /// when it fires. A normal request cancels any pending timer and applies Normal at once, so
        /// a short stay in the background never lowers the target.
        /// </summary>
        private void ApplyWebViewMemoryTarget(bool low)
        {
            if (low)
            {
                // An already running timer is kept, so the delay counts from the first low
                // request, not the latest one.
                if (webViewLowMemoryTimer != null) return;
                webViewLowMemoryTimer = new Timer();
                webViewLowMemoryTimer.Interval = WebViewLowMemoryDelayMs;
                webViewLowMemoryTimer.Tick += delegate
                {
                    StopWebViewLowMemoryTimer();
                    SetWebViewMemoryTarget(true);
                    HostLog("[render] memory target low after a long time in the background");
                };
                webViewLowMemoryTimer.Start();
                return;
            }
            StopWebViewLowMemoryTimer();
            SetWebViewMemoryTarget(false);
        }

        private void StopWebViewLowMemoryTimer()
        {
            if (webViewLowMemoryTimer == null) return;
            webViewLowMemoryTimer.Stop();
            webViewLowMemoryTimer.Dispose();
            webViewLowMemoryTimer = null;
        }

        private void SetWebViewMemoryTarget(bool low)
        {
            try
            {
                // Does nothing before CoreWebView2 is initialized.
                if (webView == null || webView.CoreWebView2 == null) return;
                // Kept off the compiled Core type so the host also builds
                // against older SDK lines that lack the property.
                PropertyInfo prop = webView.CoreWebView2.GetType().GetProperty("MemoryUsageTargetLevel");
                if (prop == null || !prop.CanWrite) return;
                // The enum value is found by name ("Low" or "Normal") on whatever enum type the
                // property has; any failure is swallowed.
                object value = Enum.Parse(prop.PropertyType, low ? "Low" : "Normal");
                prop.SetValue(webView.CoreWebView2, value, null);
            }
            catch { }
        }

        /// <summary>
        /// Order matters: the page is first un-suspended if the window came back without a resize,
        /// then told it is active, then rendering is resumed.
        /// </summary>
        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            ShowWebViewAfterRestore();
            SendWindowActivity(true);
            // An active window never keeps its rendering paused.
            ResumeWebViewRendering();
        }

        // Brings the page back when the window is restored without a resize.
        private void ShowWebViewAfterRestore()
        {
            // Mirrors the restore branch of OnResize for restores that raise no resize event. It
            // runs only while the suspended flag is still set and the window is no longer
            // minimized.
            if (webView == null || !webViewRenderSuspended) return;
            if (WindowState == FormWindowState.Minimized) return;
            webViewRenderSuspended = false;
            LogRestoreResponsiveness();
            // If the paused flag is still set here, the page stays hidden and the low target stays
            // requested until ResumeWebViewRendering, which OnActivated calls next, clears it.
            webView.Visible = !webViewRenderPaused;
            ApplyWebViewMemoryTarget(webViewRenderPaused);
        }

        protected override void OnDeactivate(EventArgs e)
        {
            base.OnDeactivate(e);
            SendWindowActivity(false);
            // Rendering is paused only when the page has not allowed background rendering.
            if (!backgroundRenderAllowed) ScheduleWebViewRenderPause();
        }

        private object SetBackgroundRender(Dictionary<string, object> payload)
        {
            // A missing key or an unconvertible value both count as allowed.
            bool allowed = true;
            if (payload != null && payload.ContainsKey("allowed"))
            {
                try { allowed = Convert.ToBoolean(payload["allowed"]); }
                catch { allowed = true; }
            }
            // Setting the current value again changes nothing and logs nothing.
            if (allowed == backgroundRenderAllowed)
                return new Dictionary<string, object> { { "ok", true } };

            backgroundRenderAllowed = allowed;
            // Disallowing while this form is active schedules nothing; the pause is scheduled
            // later by OnDeactivate.
            if (allowed) ResumeWebViewRendering();
            else if (Form.ActiveForm != this) ScheduleWebViewRenderPause();

            HostLog("[render] background rendering " + (allowed ? "allowed" : "paused on the cabinet tab"));
            return new Dictionary<string, object> { { "ok", true } };
        }

        /// <summary>
        /// Restarts a one-shot 900 ms timer, so repeated calls push the pause later. Nothing is
        /// scheduled once rendering is already paused.
        /// </summary>
        private void ScheduleWebViewRenderPause()
        {
            if (webView == null || webViewRenderPaused) return;
            StopRenderPauseTimer();
            renderPauseTimer = new Timer();
            renderPauseTimer.Interval = 900;
            renderPauseTimer.Tick += delegate
            {
                StopRenderPauseTimer();
                PauseWebViewRendering();
            };
            renderPauseTimer.Start();
        }

        /// <summary>
        /// Freezes the page behind a bitmap overlay only when the window is not minimized, not
        /// animating, not the active form, and actually covered by other windows.
        /// </summary>
        private void PauseWebViewRendering()
        {
            if (webView == null || webViewRenderPaused) return;
            // Never pause during our own animations or while we are in front.
            if (WindowState == FormWindowState.Minimized || windowAnimationActive) return;
            if (Form.ActiveForm == this) return;
            // Pause only when other windows actually cover this one; otherwise
            // keep watching until they do.
            if (!IsWindowCoveredByOthers())
            {
                // A window that is not covered hands off to the 2-second cover watcher, which
                // retries the pause later.
                WatchRenderCover();
                return;
            }

            Bitmap snapshot = CaptureWebViewBitmap();
            // If the capture fails, nothing is paused and no retry is set up here.
            if (snapshot == null) return;
            ShowSnapshotOverlay(snapshot);
            webView.Visible = false;
            webViewRenderPaused = true;
            ApplyWebViewMemoryTarget(true);
            HostLog("[render] paused while the window is in the background");
        }

        /// <summary>
        /// Always cancels a pending pause, even when rendering is not paused. The cover watcher is
        /// left running; it stops itself on its next tick once the form is active or background
        /// rendering is allowed.
        /// </summary>
        private void ResumeWebViewRendering()
        {
            StopRenderPauseTimer();
            if (webView == null || !webViewRenderPaused) return;
            webViewRenderPaused = false;
            ApplyWebViewMemoryTarget(false);
            // A minimized window keeps the page hidden even after resuming; the suspended flag
            // then covers that case.
            webView.Visible = WindowState != FormWindowState.Minimized;
            // Rendering may come back at a new size (restore, maximize, DPI).
            webView.Dock = DockStyle.Fill;
            ClearSnapshotOverlay(false);
            HostLog("[render] resumed");
        }

        /// <summary>
        /// Samples a 3x3 grid of points inset 12 px from the window edges. For bounds at 100,100
        /// sized 800x600, x is 112, 500 or 888 and y is 112, 400 or 688. Points off every screen
        /// are skipped. The window counts as covered only when at least one point was sampled and
        /// no sampled point belongs to it. Windows under 40 px in either side, and any exception,
        /// count as not covered.
        /// </summary>
        private bool IsWindowCoveredByOthers()
        {
            try
            {
                Rectangle bounds = Bounds;
                if (bounds.Width < 40 || bounds.Height < 40) return false;

                int sampled = 0;
                for (int row = 0; row < 3; row++)
                {
                    for (int col = 0; col < 3; col++)
                    {
                        int x = bounds.Left + 12 + (bounds.Width - 24) * col / 2;
                        int y = bounds.Top + 12 + (bounds.Height - 24) * row / 2;
                        if (!Screen.AllScreens.Any(s => s.Bounds.Contains(new Point(x, y)))) continue;
                        sampled++;
                        // WindowFromPoint can return a child window, so its root ancestor
                        // (GA_ROOT, value 2) is compared with this form's handle.
                        IntPtr top = WindowFromPoint(new HitPoint { X = x, Y = y });
                        if (top != IntPtr.Zero && GetAncestor(top, 2u) == Handle) return false;
                    }
                }
                return sampled > 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Keeps one 2-second polling timer. It stops itself on shutdown, on disposal, when
        /// background rendering is allowed, or when the form is active. It skips ticks while the
        /// window is minimized or animating.
        /// </summary>
        private void WatchRenderCover()
        {
            if (renderCoverTimer != null) return;
            renderCoverTimer = new Timer();
            renderCoverTimer.Interval = 2000;
            renderCoverTimer.Tick += delegate
            {
                if (shutdownStarted || IsDisposed || webView == null ||
                    backgroundRenderAllowed || Form.ActiveForm == this)
                {
                    StopRenderCoverTimer();
                    return;
                }
                if (WindowState == FormWindowState.Minimized || windowAnimationActive) return;
                bool covered = IsWindowCoveredByOthers();
                // PauseWebViewRendering checks coverage again itself, and its own call back into
                // WatchRenderCover returns early because this timer already exists.
                if (!webViewRenderPaused && covered) PauseWebViewRendering();
                else if (webViewRenderPaused && !covered)
                {
                    ResumeWebViewRendering();
                    HostLog("[render] window is visible again, rendering back");
                }
            };
            renderCoverTimer.Start();
        }

        private void StopRenderCoverTimer()
        {
            if (renderCoverTimer == null) return;
            renderCoverTimer.Stop();
            renderCoverTimer.Dispose();
            renderCoverTimer = null;
        }

        private void StopRenderPauseTimer()
        {
            if (renderPauseTimer == null) return;
            renderPauseTimer.Stop();
            renderPauseTimer.Dispose();
            renderPauseTimer = null;
        }

        private void SendWindowActivity(bool active)
        {
            try
            {
                if (webView == null || webView.CoreWebView2 == null) return;
                // Posts a JSON message with event "window_activity" and the active flag. It is
                // skipped before CoreWebView2 exists, and errors are swallowed.
                webView.CoreWebView2.PostWebMessageAsJson(serializer.Serialize(new Dictionary<string, object>
                {
                    { "event", "window_activity" },
                    { "active", active }
                }));
            }
            catch { }
        }

        protected override void WndProc(ref Message m)
        {
            const int wmQueryEndSession = 0x11;
            const long endSessionCloseApp = 1L;
            // Only hotkey ids present in hotkeyActions are consumed; any other hotkey message goes
            // on to base.WndProc.
            if (m.Msg == WmHotkey && hotkeyActions.ContainsKey(m.WParam.ToInt32()))
            {
                HandleHotkey(m.WParam.ToInt32());
                return;
            }
            // Restart Manager (installer or uninstaller): always exit, with no
            // prompt in the way of the installation.
            if ((m.Msg == wmQueryEndSession || m.Msg == WmEndSession) &&
                (m.LParam.ToInt64() & endSessionCloseApp) != 0L)
            {
                if (m.Msg == wmQueryEndSession)
                {
                    HostLog("[shutdown] closing for Restart Manager (installer)");
                    allowApplicationExit = true;
                    // Cleanup runs synchronously while the message is handled, and the exit is
                    // queued with BeginInvoke so the query can return TRUE (1) first.
                    PerformShutdownCleanup();
                    BeginInvoke((Action)ExitApplication);
                    m.Result = new IntPtr(1);
                    return;
                }
                // Session-end itself: already requested from WM_QUERYENDSESSION.
                m.Result = IntPtr.Zero;
                return;
            }
            if (m.Msg == WmDpiChanged)
            {
                // The low word of wParam is the new DPI. For example, wParam 0x00900090 gives
                // 0x90, which is 144.
                int newDpi = ((int)(long)m.WParam) & 0xFFFF;
                Rectangle suggested = Rectangle.Empty;
                // lParam points to the suggested window RECT; when it is zero, Rectangle.Empty is
                // passed on instead.
                if (m.LParam != IntPtr.Zero)
                {
                    NativeRect n = (NativeRect)Marshal.PtrToStructure(m.LParam, typeof(NativeRect));
                    suggested = Rectangle.FromLTRB(n.Left, n.Top, n.Right, n.Bottom);
                }
                ApplyDpiChange(newDpi, suggested);
                m.Result = IntPtr.Zero;
                return;
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Increments windowAnimationGeneration and clears the animation flag on every call, even
        /// when no transition timer exists. It also releases the 1 ms timer resolution.
        /// </summary>
        private void StopWindowTransition()
        {
            windowAnimationGeneration++;
            windowAnimationActive = false;
            EndHighResTimer();
            if (windowTransitionTimer == null) return;
            windowTransitionTimer.Stop();
            windowTransitionTimer.Dispose();
            windowTransitionTimer = null;
        }

        // 1 ms timer resolution for the animation frames; each
        // timeBeginPeriod is matched by exactly one timeEndPeriod.
        private void BeginHighResTimer()
        {
            if (highResTimerActive) return;
            // The flag is set only after timeBeginPeriod succeeds, so EndHighResTimer never calls
            // timeEndPeriod without a matching begin.
            try { timeBeginPeriod(1); highResTimerActive = true; }
            catch { }
        }

        private void EndHighResTimer()
        {
            if (!highResTimerActive) return;
            try { timeEndPeriod(1); }
            catch { }
            // The flag is cleared even if timeEndPeriod throws, so a later Begin can request the
            // resolution again.
            highResTimerActive = false;
        }

        // Moves and resizes the window along an eased curve.
        private void AnimateWindowBounds(Rectangle targetBounds, int durationMs, Action completed)
        {
            // A target with zero or negative width or height is ignored, and completed is not
            // called in that case.
            if (targetBounds.Width < 1 || targetBounds.Height < 1) return;
            Rectangle startBounds = Bounds;
            RunVsyncWindowAnimation(
                durationMs,
                delegate(double eased)
                {
                    // Each edge moves linearly by the eased factor. For example, X from 100 toward
                    // 300 at eased 0.5 gives 200.
                    int left = (int)Math.Round(startBounds.X + (targetBounds.X - startBounds.X) * eased);
                    int top = (int)Math.Round(startBounds.Y + (targetBounds.Y - startBounds.Y) * eased);
                    int width = (int)Math.Round(startBounds.Width + (targetBounds.Width - startBounds.Width) * eased);
                    int height = (int)Math.Round(startBounds.Height + (targetBounds.Height - startBounds.Height) * eased);
                    Bounds = new Rectangle(left, top, width, height);
                },
                delegate
                {
                    // The final frame is snapped to the exact target so rounding in the last step
                    // leaves no pixel drift.
                    Bounds = targetBounds;
                    completed();
                });
        }

        private void AnimateWindowToTaskbar()
        {
            // Shrinks and fades the window toward the bottom of the screen over 240 ms, then
            // minimizes it.
            if (WindowState == FormWindowState.Minimized) return;
            StopWindowTransition();
            StopWindowEffect();

            Rectangle startBounds = Bounds;
            // For a 1200x700 window on a 1920x1040 working area at 0,0, the target is 200x100 with
            // left 860 and top 930, which is 10 px above the bottom.
            Rectangle work = Screen.FromControl(this).WorkingArea;
            // Shrink toward the bottom centre of the working area.
            Rectangle targetBounds = new Rectangle(
                work.Left + work.Width / 2 - Math.Max(120, startBounds.Width / 6) / 2,
                work.Bottom - Math.Max(68, startBounds.Height / 7) - 10,
                Math.Max(120, startBounds.Width / 6),
                Math.Max(68, startBounds.Height / 7));
            Stopwatch clock = Stopwatch.StartNew();
            windowTransitionTimer = new Timer();
            windowTransitionTimer.Interval = 15;
            windowTransitionTimer.Tick += delegate
            {
                // Progress comes from the Stopwatch, not a tick count, so slow ticks skip frames
                // instead of stretching the animation.
                double progress = Math.Min(1.0, clock.Elapsed.TotalMilliseconds / 240.0);
                double eased = EaseInOut(progress);
                int left = (int)Math.Round(startBounds.X + (targetBounds.X - startBounds.X) * eased);
                int top = (int)Math.Round(startBounds.Y + (targetBounds.Y - startBounds.Y) * eased);
                int width = (int)Math.Round(startBounds.Width + (targetBounds.Width - startBounds.Width) * eased);
                int height = (int)Math.Round(startBounds.Height + (targetBounds.Height - startBounds.Height) * eased);
                Bounds = new Rectangle(left, top, width, height);
                // Opacity falls from 1.0 to 0.28 as the eased value reaches 1.
                Opacity = 1.0 - (eased * 0.72);
                if (progress < 1.0) return;

                StopWindowTransition();
                Opacity = 0.18;
                // Bounds go back to the start rectangle before minimizing, so a later restore
                // returns the window to its original place and size; opacity is then reset to 1.0.
                Bounds = startBounds;
                WindowState = FormWindowState.Minimized;
                Opacity = 1.0;
            };
            windowTransitionTimer.Start();
        }

        private static double EaseInOut(double progress)
        {
            // Cosine ease-in-out on progress clamped to 0..1: 0 gives 0, 0.25 gives about 0.146,
            // 0.5 gives 0.5, and 1 gives 1.
            return 0.5 - (Math.Cos(Math.PI * Math.Max(0, Math.Min(1, progress))) / 2.0);
        }

        /// <summary>
        /// Fades opacity from its current value to the target over durationMs using the same cosine
        /// ease. It cancels any running fade first, sets the exact target and calls completed once
        /// progress reaches 1.
        /// </summary>
        private void FadeWindowTo(double targetOpacity, int durationMs, Action completed)
        {
            StopWindowEffect();
            double startOpacity = Opacity;
            Stopwatch clock = Stopwatch.StartNew();
            windowEffectTimer = new Timer();
            windowEffectTimer.Interval = 15;
            windowEffectTimer.Tick += delegate
            {
                // Progress is elapsed time divided by durationMs, capped at 1.
                double progress = Math.Min(1.0, clock.Elapsed.TotalMilliseconds / durationMs);
                double eased = EaseInOut(progress);
                Opacity = startOpacity + ((targetOpacity - startOpacity) * eased);
                if (progress < 1.0) return;
                StopWindowEffect();
                Opacity = targetOpacity;
                completed();
            };
            windowEffectTimer.Start();
        }

        private void StopWindowEffect()
        {
            if (windowEffectTimer == null) return;
            windowEffectTimer.Stop();
            windowEffectTimer.Dispose();
            windowEffectTimer = null;
        }

        /// <summary>
        /// Stops any transition or fade, clears the snapshot overlay, re-docks the page, hides the
        /// window and removes it from the taskbar. Opacity is reset to 1.0 so a later show is fully
        /// visible.
        /// </summary>
        private void HideToTray(bool announce)
        {
            StopWindowTransition();
            StopWindowEffect();
            ClearSnapshotOverlay(true);
            webView.Dock = DockStyle.Fill;
            Hide();
            ShowInTaskbar = false;
            Opacity = 1.0;
            hiddenInTray = true;
            string hintFile = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenneMex", "tray-hint-shown");
            // The hint is shown only once; a marker file remembers it.
            if (announce && !trayHintShown && !System.IO.File.Exists(hintFile))
            {
                trayHintShown = true;
                trayIcon.ShowBalloonTip(6000, "ZenneMex работает в фоне",
                    "Значок — у часов, под стрелкой ^. Двойной щелчок по нему открывает окно.",
                    ToolTipIcon.Info);
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(hintFile));
                    File.WriteAllText(hintFile, DateTime.UtcNow.ToString("o"));
                }
                catch (Exception ex)
                {
                    HostLog("[tray] hint mark not saved: " + ex.Message);
                }
            }
        }

        internal void SurfaceFromOtherInstance()
        {
            // When the rendering recovery setting differs from the current mode, the mode is
            // switched instead and the window is not restored here.
            if (RenderingRecovery.Enabled() != softwareRenderingActive)
            {
                ChangeRenderingMode(RenderingRecovery.Enabled(), "external rendering shortcut");
                return;
            }
            HostLog("single instance: surfacing existing window");
            RestoreFromTray();
        }

        private void RestoreFromTray()
        {
            // Calls from other threads are re-posted to the UI thread and return at once.
            if (this.InvokeRequired) { BeginInvoke((Action)RestoreFromTray); return; }
            // A window that is not visible needs the same show as one hidden to the tray.
            if (hiddenInTray || !Visible)
            {
                ShowInTaskbar = true;
                Show();
                WindowState = FormWindowState.Normal;
                hiddenInTray = false;
            }
            else if (WindowState == FormWindowState.Minimized)
            {
                WindowState = FormWindowState.Normal;
            }
            // Show (above) is a no-op for an already-visible window, so the
            // z-order still has to be raised explicitly.
            BringToFront();
            Activate();
            try { SetForegroundWindow(Handle); } catch { }
            // A pending WebView2 failure is handled only after the window has been brought
            // forward.
            if (pendingWebViewFailure != null) HandlePendingWebViewFailure();
        }

        private TrayPanelForm EnsureTrayPanel()
        {
            // Creates the popup on first use, or again after disposal, and wires its five events
            // once per instance.
            if (trayPanel != null && !trayPanel.IsDisposed) return trayPanel;
            trayPanel = new TrayPanelForm();
            trayPanel.ToggleRequested += delegate { SendTrayCommand(TrayToggleAction()); };
            // SendTrayCommand restores the window itself for "servers", so this handler does not
            // call RestoreFromTray.
            trayPanel.ServersRequested += delegate { HideTrayPanel(); SendTrayCommand("servers"); };
            trayPanel.SettingsRequested += delegate { HideTrayPanel(); RestoreFromTray(); SendTrayCommand("settings"); };
            trayPanel.OpenRequested += delegate { HideTrayPanel(); RestoreFromTray(); };
            trayPanel.ExitRequested += delegate { HideTrayPanel(); ExitApplication(); };
            return trayPanel;
        }

        private void ToggleTrayPanel()
        {
            var panel = EnsureTrayPanel();
            if (panel.Visible) { panel.HidePanel(); return; }
            // The tray click that is about to hide it reopens it otherwise.
            if (panel.JustHidden) return;
            // Resetting the last counters to -1 makes the first sample only set a baseline, so no
            // stale speed is shown.
            traySpeed = "";
            traySpeedLastDown = traySpeedLastUp = -1;
            panel.UpdateData(BuildTrayPanelData());
            panel.ShowPanel(GetTrayIconBounds());
            StartTraySpeedTimer();
        }

        private void StartTraySpeedTimer()
        {
            // The timer is created once and reused; Stop then Start restarts its one-second phase,
            // and the immediate sample sets the baseline.
            if (traySpeedTimer == null)
            {
                traySpeedTimer = new Timer();
                traySpeedTimer.Interval = 1000;
                traySpeedTimer.Tick += delegate { SampleTraySpeed(); };
            }
            traySpeedTimer.Stop();
            traySpeedTimer.Start();
            SampleTraySpeed();
        }

        // One traffic sample per tick while the popup is shown, read on the
        // pool so the UI thread never blocks.
        private void SampleTraySpeed()
        {
            // The timer stops itself once the popup is hidden or disposed; ToggleTrayPanel starts
            // it again.
            if (trayPanel == null || trayPanel.IsDisposed || !trayPanel.Visible)
            {
                if (traySpeedTimer != null) traySpeedTimer.Stop();
                return;
            }
            // When not connected, a shown speed is cleared once and no traffic is read.
            if (trayConnectionState != "connected" || !mihomoShouldRun)
            {
                if (traySpeed.Length > 0)
                {
                    traySpeed = "";
                    trayPanel.UpdateData(BuildTrayPanelData());
                }
                return;
            }
            // The busy flag allows only one background sample at a time; a tick that arrives while
            // one is running is dropped.
            if (Interlocked.CompareExchange(ref traySpeedBusy, 1, 0) != 0) return;
            Task.Run(delegate
            {
                try
                {
                    long down, up;
                    bool counted;
                    if (!ReadCoreTrafficSample(out down, out up, out counted)) return;
                    if (down < 0 || up < 0) return;
                    // Environment.TickCount is an int that wraps; a wrap makes the elapsed time
                    // negative, and the 0.3 s check then skips that sample.
                    long now = Environment.TickCount;
                    string next = null;
                    // No rate is computed on the first sample or when either counter went down;
                    // the new values still become the baseline.
                    if (traySpeedLastDown >= 0 && down >= traySpeedLastDown && up >= traySpeedLastUp)
                    {
                        // For example, down going from 1,000,000 to 1,500,000 over 1.0 s gives
                        // 500,000 per second. Intervals of 0.3 s or less produce no rate.
                        double elapsed = (now - traySpeedLastAt) / 1000.0;
                        if (elapsed > 0.3) next = AppNotices.Speed(
                            (long)((down - traySpeedLastDown) / elapsed),
                            (long)((up - traySpeedLastUp) / elapsed));
                    }
                    traySpeedLastDown = down;
                    traySpeedLastUp = up;
                    traySpeedLastAt = now;
                    if (next == null) return;
                    // The new text is applied on the UI thread, and the popup is refreshed only if
                    // it is still shown.
                    RunOnUi(delegate
                    {
                        traySpeed = next;
                        if (trayPanel != null && !trayPanel.IsDisposed && trayPanel.Visible)
                            trayPanel.UpdateData(BuildTrayPanelData());
                    });
                }
                catch { }
                finally { Interlocked.Exchange(ref traySpeedBusy, 0); }
            });
        }

        // Asks the shell for the notify icon's screen rectangle, using the
        // icon's native window and id.
        private Rectangle GetTrayIconBounds()
        {
            try
            {
                // Reads the NotifyIcon's non-public "window" and "id" fields by reflection to
                // build the shell identifier. Shell_NotifyIconGetRect returns 0 on success. Any
                // failure, or an empty rectangle, yields Rectangle.Empty.
                if (trayIcon == null) return Rectangle.Empty;
                FieldInfo windowField = typeof(NotifyIcon).GetField("window", BindingFlags.Instance | BindingFlags.NonPublic);
                FieldInfo idField = typeof(NotifyIcon).GetField("id", BindingFlags.Instance | BindingFlags.NonPublic);
                if (windowField == null || idField == null) return Rectangle.Empty;
                var nativeWindow = windowField.GetValue(trayIcon) as NativeWindow;
                if (nativeWindow == null || nativeWindow.Handle == IntPtr.Zero) return Rectangle.Empty;
                var identifier = new NotifyIconIdentifier();
                identifier.cbSize = Marshal.SizeOf(typeof(NotifyIconIdentifier));
                identifier.hWnd = nativeWindow.Handle;
                identifier.uID = Convert.ToUInt32(idField.GetValue(trayIcon));
                NativeRect rect;
                if (Shell_NotifyIconGetRect(ref identifier, out rect) != 0) return Rectangle.Empty;
                Rectangle bounds = Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom);
                return bounds.Width > 0 && bounds.Height > 0 ? bounds : Rectangle.Empty;
            }
            catch { return Rectangle.Empty; }
        }

        private void HideTrayPanel()
        {
            if (trayPanel == null || trayPanel.IsDisposed) return;
            trayPanel.HidePanel();
        }

        private TrayPanelData BuildTrayPanelData()
        {
            // Speed is passed only while connected, so a stale reading is not shown after a
            // disconnect.
            return new TrayPanelData
            {
                State = trayConnectionState,
                Visual = trayVisualState,
                ServerName = trayServerName,
                ServerCode = trayServerCode,
                Ping = trayPing,
                Mode = trayMode,
                DaysLeft = trayDaysLeft,
                TimeLeft = trayTimeLeft,
                Traffic = trayTraffic,
                KillSwitch = trayKillSwitch,
                ConnectedSince = trayConnectedSince,
                Speed = trayConnectionState == "connected" ? traySpeed : ""
            };
        }

        private void SendTrayCommand(string action)
        {
            // For "servers", the window is restored first; the message is then posted as JSON with
            // event "tray_command" once CoreWebView2 exists.
            if (action == "servers") RestoreFromTray();
            try
            {
                if (webView.CoreWebView2 == null) return;
                webView.CoreWebView2.PostWebMessageAsJson(serializer.Serialize(new Dictionary<string, object>
                {
                    { "event", "tray_command" },
                    { "action", action }
                }));
            }
            catch { }
        }

        private void ExitApplication()
        {
            // The flag is set before shutdown begins, so it is already true for whatever
            // BeginApplicationShutdown sets off.
            allowApplicationExit = true;
            BeginApplicationShutdown();
        }

        internal void ExitForInstaller()
        {
            // Logs the installer request, then takes the same exit path as the tray's exit
            // command.
            HostLog("[shutdown] exit requested by the installer");
            ExitApplication();
        }
    }
}
