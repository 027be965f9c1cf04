/*
 * Builds and wires the main borderless window of a VPN client. The constructor sets up the
 * DPI-scaled fixed window, HTTP clients, the WebView with its crash-recovery callbacks, and the
 * tray icon and menu, and hooks the startup and shutdown events. On Load the WebView starts first,
 * then an already-running backend is reused or a new one is started on a worker thread before the
 * frontend is navigated. Tray state arrives as a payload dictionary in UpdateTrayState, is stored
 * in shared fields, and is rendered by RefreshTrayMenuState onto menu items, tooltip, icon and
 * tray panel.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace BraroLin {
    internal sealed partial class LanvilinForm : Form {
        public LanvilinForm() {
            this.Text = PrimaryGroupName;
            this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            this.ShowInTaskbar = true;
            this.StartPosition = FormStartPosition.CenterScreen;
            // windowDpi is read before any Dpi(...) sizing below, so the login size and tray
            // metrics use the system DPI until SyncDpiFromWindow runs on HandleCreated.
            windowDpi = SafeSystemDpi();
            LoadUiScale();
            LoadLiteMode();
            liteModeActive = liteMode;
            // The stored rendering setting is the default, and a mode requested on the command
            // line overrides it; a null result means no override was given.
            softwareRenderingActive = RenderingRecovery.Enabled();
            bool? startupRenderingMode = RenderingRecovery.RequestedMode(Environment.GetCommandLineArgs());
            if (startupRenderingMode.HasValue) {
                softwareRenderingActive = startupRenderingMode.Value;
            }
            // Minimum, maximum and current size are all set to the same value, so the login window
            // cannot be resized by the user.
            loginWindowSize = Dpi(430, 720);
            this.MinimumSize = loginWindowSize;
            this.MaximumSize = loginWindowSize;
            this.Size = loginWindowSize;
            this.BackColor = Color.FromArgb(5, 7, 18);
            this.Padding = Padding.Empty;
            this.FormBorderStyle = FormBorderStyle.None;
            // The DWM attributes and the window DPI need a real window handle, so they are applied
            // once the handle exists rather than here in the constructor.
            this.HandleCreated += delegate {
                ApplyDarkWindowChrome();
                SyncDpiFromWindow();
            };

            serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            StartTorrentGuard();
            httpClient = CreateDirectHttpClient();
            // This second client skips any proxy, accepts gzip and deflate, and allows 60 seconds
            // per request; DirectChannel uses it together with CurrentHostsFile.
            cabinetHttpClient = new HttpClient(new HttpClientHandler {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                UseProxy = false
            }) {
                Timeout = TimeSpan.FromSeconds(60)
            };
            directChannel = new DirectChannel(cabinetHttpClient, CurrentHostsFile);

            webView = CreateMainWebView();
            this.Controls.Add(webView);

            // Recovery callbacks post their work to the UI thread with BeginInvoke, so the caller
            // is not blocked waiting for the UI.
            Action<Action> dispatchOnUiThread = delegate(Action action) { BeginInvoke(action); };
            Func<WebViewBrowserRecovery.Session, Task> recreateFailedBrowser = RecoverWebViewAfterBrowserCrashAsync;
            // Before a browser is recreated, the UI is marked not ready and the startup rendering
            // watch is stopped, so the old watch does not act on the new loading phase.
            Action prepareLoadingRecovery = delegate {
                uiReady = false;
                StopRenderingStartupWatch();
                ShowStartupStatus("Восстанавливаем окно ZenneMex…");
            };
            Action showRenderingRecovery = ShowRenderingRecovery;
            // Every line goes to the host log, but only lines that begin with the exact
            // process-failure prefix (ordinal match) are also recorded as crash reports; a null
            // line is only logged.
            Action<string> logRecovery = delegate(string line) {
                HostLog(line);
                if (line != null &&
                    line.StartsWith("[webview2] process failure: ", StringComparison.Ordinal)) {
                    CrashReportFiles.RecordWebView(line);
                }
            };
            // Lets the recovery object skip recreating the browser once shutdown has begun or the
            // form is disposed.
            Func<bool> isTerminating = delegate { return shutdownStarted || IsDisposed; };
            browserRecovery = new WebViewBrowserRecovery(
                dispatchOnUiThread,
                recreateFailedBrowser,
                prepareLoadingRecovery,
                showRenderingRecovery,
                logRecovery,
                isTerminating,
                HandleOtherWebViewProcessFailure);
            trayMenu = new ContextMenuStrip();
            trayStatusItem = new ToolStripMenuItem("VPN выключен") {
                Enabled = false,
                Name = TrayStatusItemName
            };
            // The action is chosen when the item is clicked, not when it is built, so it follows
            // the latest tray state: "disconnect" while connected or connecting, otherwise
            // "connect".
            trayToggleVpnItem = new ToolStripMenuItem("Подключить VPN", null, delegate {
                SendTrayCommand(TrayToggleAction());
            });
            trayToggleVpnItem.Name = TrayPrimaryItemName;
            trayServersItem = new ToolStripMenuItem("Сервер", null, delegate {
                SendTrayCommand("servers");
            });
            trayModeItem = new ToolStripMenuItem("Режим");
            trayModeTunItem = new ToolStripMenuItem("Полный VPN", null, delegate {
                SendTrayCommand("mode_tun");
            });
            trayModeRulesItem = new ToolStripMenuItem("По маршрутам", null, delegate {
                SendTrayCommand("mode_rules");
            });
            trayModeItem.DropDownItems.Add(trayModeTunItem);
            trayModeItem.DropDownItems.Add(trayModeRulesItem);
            // The profile and subscription items start hidden; RefreshTrayMenuState shows the
            // subscription item once a non-negative days-left value arrives.
            trayProfilesItem = new ToolStripMenuItem("Профиль") { Visible = false };
            traySubscriptionItem = new ToolStripMenuItem("Подписка", null, delegate {
                RestoreFromTray();
            }) { Visible = false };
            trayMenu.Items.Add(trayStatusItem);
            trayMenu.Items.Add(trayToggleVpnItem);
            trayMenu.Items.Add("Открыть приложение", null, delegate {
                RestoreFromTray();
            });
            // The label is fixed at construction from the current mode, while the handler reads
            // softwareRenderingActive at click time and requests the opposite mode.
            trayMenu.Items.Add(softwareRenderingActive
                ? "Вернуть обычную отрисовку"
                : "Запустить без ускорения", null, delegate {
                ChangeRenderingMode(!softwareRenderingActive, "tray action");
            });
            trayMenu.Items.Add(new ToolStripSeparator());
            trayMenu.Items.Add(trayServersItem);
            trayMenu.Items.Add(trayModeItem);
            trayMenu.Items.Add(trayProfilesItem);
            trayMenu.Items.Add(new ToolStripSeparator());
            trayMenu.Items.Add(traySubscriptionItem);
            trayMenu.Items.Add("Закрыть ZenneMex", null, delegate {
                ExitApplication();
            });

            // Styling has to come after every item is added, because ApplyTrayItemMetrics sizes
            // only the items already in the collection.
            ConfigureTrayMenu();
            trayIcon = new NotifyIcon {
                Icon = Icon ?? SystemIcons.Application,
                Text = PrimaryGroupName,
                ContextMenuStrip = trayMenu,
                Visible = true
            };
            // Only the left button toggles the compact panel, so a right click still opens the
            // context menu.
            trayIcon.MouseClick += delegate(object sender, MouseEventArgs args) {
                if (args.Button != MouseButtons.Left) {
                    return;
                }
                ToggleTrayPanel();
            };
            // A left double-click closes the panel and restores the full window.
            trayIcon.MouseDoubleClick += delegate(object sender, MouseEventArgs args) {
                if (args.Button != MouseButtons.Left) {
                    return;
                }
                HideTrayPanel();
                RestoreFromTray();
            };
            // Crash reports read the VPN and server state through delegates, so they see the
            // values at the moment a report is written.
            CrashReportFiles.VpnOn = delegate { return mihomoShouldRun; };
            CrashReportFiles.Server = delegate { return trayServerName; };
            trayIcon.BalloonTipShown += delegate {
                HostLog("[notify] shown by Windows" +
                    (string.IsNullOrEmpty(trayBalloonTag) ? "" : ", tag=" + trayBalloonTag));
            };
            // The tag is taken and cleared first, so a click is handled once. With no tag, the
            // window is restored only when a WebView failure is pending; otherwise the click is
            // ignored.
            trayIcon.BalloonTipClicked += delegate {
                string tag = trayBalloonTag;
                trayBalloonTag = null;
                HostLog("[notify] clicked" + (string.IsNullOrEmpty(tag) ? "" : ", tag=" + tag));
                if (string.IsNullOrEmpty(tag)) {
                    if (pendingWebViewFailure != null) {
                        HideTrayPanel();
                        RestoreFromTray();
                    }
                    return;
                }
                HideTrayPanel();
                RestoreFromTray();
                PostNotificationClick(tag);
            };
            trayIcon.BalloonTipClosed += delegate {
                trayBalloonTag = null;
            };
            // Starting in the tray makes the window transparent and hidden from the taskbar, so it
            // does not flash before Shown hides it.
            if (Program.StartInTray) {
                this.Opacity = 0;
                this.ShowInTaskbar = false;
                this.Shown += delegate { HideToTray(false); };
            } else {
                this.Shown += delegate { BringToFrontAfterRestart(); };
            }
            // The WebView starts first, with its own failure recovery, then the backend steps.
            this.Load += async delegate(object sender, EventArgs eventArgs) {
                if (!Program.IsBackgroundRestart) {
                    ShowStartupStatus("Синхронизируем VPN…");
                }
                // The WebView and its failure recovery must be started before any frontend
                // navigation below.
                await StartWebViewWithRecoveryAsync();

                // A quick one-second backend probe is made only on a normal launch; a background
                // restart always passes false. Any exception from early navigation is only logged,
                // so the backend steps still run.
                bool vpnLiveAtStartup = !Program.IsBackgroundRestart &&
                    IsBackendAlreadyRunning(readyTimeoutSeconds: 1);
                bool earlyNavigated = false;
                try {
                    earlyNavigated = TryEarlyFrontendNavigation(vpnLiveAtStartup);
                } catch (Exception ex) {
                    HostLog("[frontend-early] unexpected: " + ex.Message);
                }

                // When a backend is already running, it is reused and the handler returns without
                // starting a backend or loading the selector state.
                if (IsBackendAlreadyRunning()) {
                    EnsureControllerConfig();
                    StartManagedTorrentGuard();
                    await WaitAndNavigateAsync();
                    return;
                }

                // The backend is started on a worker thread to keep the UI responsive. The
                // admin-prompt flag is cleared before use, so elevation is requested at most once
                // per process.
                await Task.Run(delegate {
                    if (Program.PromptAdminOnLaunch) {
                        Program.PromptAdminOnLaunch = false;
                        StartBackendAsAdministrator();
                    } else {
                        StartBackendNatively();
                    }
                });
                EnsureControllerConfig();
                StartManagedTorrentGuard();
                LoadSelectorState();
                await WaitAndNavigateAsync();
                // The retry is told whether early navigation already happened, so it can act on
                // that result.
                ArmEarlyFrontendRetry(earlyNavigated);
            };

            this.FormClosing += delegate(object sender, FormClosingEventArgs args) {
                // On Windows shutdown or a Task Manager close, cleanup runs synchronously and the
                // close is not cancelled.
                if (args.CloseReason == CloseReason.WindowsShutDown || args.CloseReason == CloseReason.TaskManagerClosing) {
                    allowApplicationExit = true;
                    PerformShutdownCleanup();
                    return;
                }

                // Any other close while exit is not allowed is cancelled and the window goes to
                // the tray instead.
                if (!allowApplicationExit && args.CloseReason != CloseReason.WindowsShutDown && args.CloseReason != CloseReason.TaskManagerClosing) {
                    args.Cancel = true;
                    HideToTray(true);
                    return;
                }

                // Once exit is allowed, the first close is cancelled so BeginApplicationShutdown
                // can run; a later close after shutdownStarted is set goes through.
                if (!shutdownStarted) {
                    args.Cancel = true;
                    BeginApplicationShutdown();
                }
            };
            // These are static system events; FormClosed unsubscribes them so the handlers do not
            // outlive the form.
            SystemEvents.SessionEnding += OnSessionEnding;
            SystemEvents.PowerModeChanged += OnPowerModeChanged;
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
            this.FormClosed += delegate {
                if (watchdogNetworkTimer != null) {
                    watchdogNetworkTimer.Dispose();
                }
                browserRecovery.Dispose();
                SystemEvents.SessionEnding -= OnSessionEnding;
                SystemEvents.PowerModeChanged -= OnPowerModeChanged;
                System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
            };
        }

        /// <summary>
        /// Asks DWM for dark mode, rounded corners, no border colour and a caption colour that
        /// matches the form background. Any failure is swallowed, and the window keeps the default
        /// chrome.
        /// </summary>
        private void ApplyDarkWindowChrome() {
            try {
                const int DWMWCP_ROUND = 2;
                const int DWMWA_COLOR_NONE = -2;
                int useDarkMode = 1;
                int round = DWMWCP_ROUND;
                int borderNone = DWMWA_COLOR_NONE;
                int caption = ColorTranslator.ToWin32(Color.FromArgb(5, 7, 18));
                DwmSetWindowAttribute(Handle, DwmwaUseImmersiveDarkMode, ref useDarkMode, sizeof(int));
                DwmSetWindowAttribute(Handle, DwmwaWindowCornerPreference, ref round, sizeof(int));
                DwmSetWindowAttribute(Handle, DwmwaBorderColor, ref borderNone, sizeof(int));
                DwmSetWindowAttribute(Handle, DwmwaCaptionColor, ref caption, sizeof(int));
            } catch {
                // Older Windows builds may not expose rounded corner preference.
            }
        }

        private void ConfigureTrayMenu() {
            trayMenu.BackColor = Color.FromArgb(10, 14, 28);
            trayMenu.ForeColor = Color.FromArgb(234, 240, 255);
            trayMenu.Font = new Font("Segoe UI", 9.5f, FontStyle.Regular, GraphicsUnit.Point);
            // The renderer is kept in a field so RefreshTrayMenuState can later set its status dot
            // colour.
            trayMenuRenderer = new LanvilinTrayMenuRenderer();
            trayMenu.Renderer = trayMenuRenderer;
            trayMenu.ShowImageMargin = false;
            trayMenu.ShowCheckMargin = false;
            int padding = Dpi(4);
            trayMenu.Padding = new Padding(padding, Dpi(6), padding, Dpi(6));
            trayMenu.Margin = Padding.Empty;
            trayMenu.MinimumSize = new Size(Dpi(246), 0);
            trayMenu.DropShadowEnabled = true;
            trayToggleVpnItem.Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Regular, GraphicsUnit.Point);
            // Items are 238 px wide at 96 DPI; with 4 px padding on each side, 238 + 4 + 4 = 246,
            // which matches the menu minimum width.
            ApplyTrayItemMetrics(trayMenu.Items, Dpi(238));
            RefreshTrayMenuState();
        }

        /// <summary>
        /// Gives every item a fixed size instead of auto size: separators are 9 px high, the status
        /// item is 30 px with a 1 px top margin, and other items are 32 px, all scaled by Dpi.
        /// </summary>
        private void ApplyTrayItemMetrics(ToolStripItemCollection items, int width) {
            foreach (ToolStripItem item in items) {
                item.ForeColor = Color.FromArgb(234, 240, 255);
                item.TextAlign = ContentAlignment.MiddleLeft;
                if (item is ToolStripSeparator) {
                    item.AutoSize = false;
                    item.Size = new Size(width, Dpi(9));
                    item.Margin = new Padding(0, 1, 0, 1);
                } else {
                    item.AutoSize = false;
                    item.Size = new Size(width, item.Name == TrayStatusItemName ? Dpi(30) : Dpi(32));
                    item.Padding = Padding.Empty;
                    item.Margin = new Padding(0, item.Name == TrayStatusItemName ? Dpi(1) : 0, 0, 0);
                }
            }
        }

        /// <summary>
        /// Makes a submenu match the main tray menu in colours, font, renderer and padding, with a
        /// narrower 190 px item width. It returns without changes when the dropdown is not a
        /// ToolStripDropDownMenu.
        /// </summary>
        private void StyleTrayDropDown(ToolStripMenuItem owner) {
            ToolStripDropDownMenu menu = owner.DropDown as ToolStripDropDownMenu;
            if (menu == null) {
                return;
            }

            menu.BackColor = trayMenu.BackColor;
            menu.ForeColor = trayMenu.ForeColor;
            menu.Font = trayMenu.Font;
            menu.Renderer = trayMenu.Renderer;
            menu.ShowImageMargin = false;
            menu.ShowCheckMargin = false;
            menu.Padding = new Padding(Dpi(4), Dpi(6), Dpi(4), Dpi(6));
            ApplyTrayItemMetrics(menu.Items, Dpi(190));
        }

        /// <summary>
        /// Any state other than connected or connecting, including error or null, maps to
        /// "connect".
        /// </summary>
        private string TrayToggleAction() {
            return trayConnectionState == "connected" || trayConnectionState == "connecting"
                ? "disconnect"
                : "connect";
        }

        /// <summary>
        /// Each missing key resets its field to a default instead of keeping the old value, and a
        /// null payload means disconnected. Without "visual", the state decides it; for example,
        /// "connecting" gives "busy" and "error" gives "warn". Returns {"ok": true}.
        /// </summary>
        private object UpdateTrayState(Dictionary<string, object> payload) {
            string previous = trayConnectionState;
            trayConnectionState = payload != null && payload.ContainsKey("state")
                ? Convert.ToString(payload["state"])
                : "disconnected";
            trayVisualState = payload != null && payload.ContainsKey("visual")
                ? Convert.ToString(payload["visual"])
                : trayConnectionState == "connected" ? "on"
                : trayConnectionState == "connecting" ? "busy"
                : trayConnectionState == "error" ? "warn" : "off";
            trayServerName = payload != null && payload.ContainsKey("server")
                ? Convert.ToString(payload["server"])
                : "";
            // The display label falls back to the raw server name when "serverName" is missing or
            // blank.
            trayServerLabel = TrayPayloadString(payload, "serverName");
            if (string.IsNullOrWhiteSpace(trayServerLabel)) {
                trayServerLabel = trayServerName;
            }
            trayServerCode = TrayPayloadString(payload, "serverCode");
            trayMode = TrayPayloadString(payload, "mode");
            trayTraffic = TrayPayloadString(payload, "traffic");
            trayPing = TrayPayloadInt(payload, "ping", -1);
            trayDaysLeft = TrayPayloadInt(payload, "daysLeft", -1);
            trayTimeLeft = TrayPayloadString(payload, "timeLeft");
            trayKillSwitch = payload != null && payload.ContainsKey("killSwitch") && Convert.ToBoolean(payload["killSwitch"]);
            trayServersLocked = payload != null && payload.ContainsKey("serversLocked") && Convert.ToBoolean(payload["serversLocked"]);
            // The connected-since time is set only on a transition into connected (or when none is
            // stored), so repeated connected updates keep the original time; any other state
            // clears it.
            if (trayConnectionState == "connected") {
                if (previous != "connected" || !trayConnectedSince.HasValue) {
                    trayConnectedSince = DateTime.UtcNow;
                }
            } else {
                trayConnectedSince = null;
            }

            RefreshTrayMenuState();
            return new Dictionary<string, object> { { "ok", true } };
        }

        /// <summary>
        /// Returns "" for a null payload, a missing key or a null value; otherwise returns the
        /// value as trimmed text.
        /// </summary>
        private static string TrayPayloadString(Dictionary<string, object> payload, string key) {
            if (payload == null || !payload.ContainsKey(key) || payload[key] == null) {
                return "";
            }
            return Convert.ToString(payload[key]).Trim();
        }

        /// <summary>
        /// Missing, null or unconvertible values return the fallback; for example, a ping of "abc"
        /// becomes -1.
        /// </summary>
        private static int TrayPayloadInt(Dictionary<string, object> payload, string key, int fallback) {
            if (payload == null || !payload.ContainsKey(key) || payload[key] == null) {
                return fallback;
            }
            try { return Convert.ToInt32(payload[key]); } catch { return fallback; }
        }

        /// <summary>
        /// When called from another thread, it re-posts itself to the UI thread and returns, so all
        /// menu and icon changes happen on the UI thread.
        /// </summary>
        private void RefreshTrayMenuState() {
            if (this.InvokeRequired) {
                this.BeginInvoke(new Action(RefreshTrayMenuState));
                return;
            }

            bool connected = trayConnectionState == "connected";
            bool connecting = trayConnectionState == "connecting";
            string serverLabel = string.IsNullOrWhiteSpace(trayServerLabel)
                ? ""
                : trayServerLabel.Trim();

            if (trayStatusItem != null) {
                string statusText = connected
                    ? "Подключено"
                    : connecting
                        ? "Подключаемся…"
                        : "VPN выключен";
                // Ping takes precedence over the kill-switch note. Connected with ping 42 shows
                // "Подключено · 42 мс"; with ping -1 and the kill switch on, it shows the
                // protection note instead.
                if (connected && trayPing > 0) {
                    statusText += " · " + trayPing + " мс";
                } else if (connected && trayKillSwitch) {
                    statusText += " · защита при обрыве";
                }
                trayStatusItem.Text = TrimTrayText(statusText);
            }
            if (trayMenuRenderer != null) {
                // Only the ring colour is used, as the status dot colour in the menu renderer.
                Color ring, disk, glow;
                TrayRingColors(trayVisualState, out ring, out disk, out glow);
                trayMenuRenderer.StatusDotColor = ring;
            }

            if (trayToggleVpnItem != null) {
                trayToggleVpnItem.Text = connected || connecting ? "Отключить VPN" : "Подключить VPN";
                trayToggleVpnItem.Enabled = true;
            }
            // Server choice is disabled while servers are locked; the Tag holds the server label,
            // or "не выбран" when it is blank.
            if (trayServersItem != null) {
                trayServersItem.Enabled = !trayServersLocked;
                trayServersItem.Tag = serverLabel.Length > 0 ? serverLabel : "не выбран";
            }
            // The mode menu is hidden when no mode is known. The check marks come from an exact
            // match of the mode text against the two Russian labels, so any other text marks
            // neither item.
            if (trayModeItem != null) {
                trayModeItem.Tag = string.IsNullOrEmpty(trayMode) ? "" : trayMode;
                trayModeItem.Visible = !string.IsNullOrEmpty(trayMode);
                if (trayModeTunItem != null) {
                    trayModeTunItem.Tag = trayMode == "Полный VPN" ? "✓" : "";
                }
                if (trayModeRulesItem != null) {
                    trayModeRulesItem.Tag = trayMode == "По маршрутам" ? "✓" : "";
                }
                // The dropdown is restyled on every refresh, so its metrics are applied again
                // whenever the state changes.
                StyleTrayDropDown(trayModeItem);
            }
            if (traySubscriptionItem != null) {
                // The fallback of -1 hides the subscription item; a value of 0 or more shows it
                // with the time-left text.
                traySubscriptionItem.Visible = trayDaysLeft >= 0;
                traySubscriptionItem.Tag = trayDaysLeft >= 0
                    ? TrayTimeLeftText()
                    : "";
            }

            if (trayIcon != null) {
                trayIcon.Text = BuildTrayTooltip(connected, connecting);
                ApplyTrayIcon(trayVisualState);
            }
            // The compact tray panel is updated only while it exists and has not been disposed.
            if (trayPanel != null && !trayPanel.IsDisposed) {
                trayPanel.UpdateData(BuildTrayPanelData());
            }
        }
    }
}
