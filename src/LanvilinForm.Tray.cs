/*
 * Turns global hotkeys and tray clicks into tray commands for the page, and draws the tray's dark
 * menu and its pop-up panel. A WM_HOTKEY reaches HotkeyMessageWindow, which passes the id to its
 * callback; HandleHotkey maps an id to an action through hotkeyActions. UnregisterAllHotkeys
 * releases every id in that map from both the message window and the form, empties it and
 * hotkeyFailed, and drops hotkeyWindow. ShowNotification keeps the last balloon's tag in
 * trayBalloonTag, and LogRestoreResponsiveness consumes the webViewMinimizedAt stamp.
 * TrayPanelForm only raises events and shows the TrayPanelData it is given.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace BraroLin {
    internal sealed partial class LanvilinForm : Form {
        /// <summary>
        /// UnregisterAllHotkeys calls this for both windows and does not read the result, so the
        /// call on the window that does not hold the id just returns false.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        /// <summary>
        /// A hotkey's action is a tray command handed to the page; "toggle" becomes connect or
        /// disconnect by the current state, as the tray's own toggle does.
        /// </summary>
        void HandleHotkey(int id) {
            string action;
            // An id missing from the map is dropped, such as a WM_HOTKEY that arrives after
            // UnregisterAllHotkeys has cleared it.
            if (!hotkeyActions.TryGetValue(id, out action)) {
                return;
            }
            HostLog("[hotkey] " + action);
            // Only "toggle" is translated through TrayToggleAction; every other action string goes
            // to SendTrayCommand unchanged.
            SendTrayCommand(action == "toggle" ? TrayToggleAction() : action);
        }

        /// <summary>
        /// Hotkeys may be held by the form or by the message-only window; each id is released
        /// from both, then the window is destroyed.
        /// </summary>
        void UnregisterAllHotkeys() {
            // Iterates a copy of the ids. The map itself is cleared only after the loop.
            foreach (int id in new List<int>(hotkeyActions.Keys)) {
                try {
                    // If CreateHandle failed in the window's constructor, Handle stays zero and
                    // this window is skipped.
                    if (hotkeyWindow != null && hotkeyWindow.Handle != IntPtr.Zero) {
                        UnregisterHotKey(hotkeyWindow.Handle, id);
                    }
                    // Reading Handle on a form whose handle does not exist yet would create one,
                    // so the form is asked only once its handle exists.
                    if (IsHandleCreated) {
                        UnregisterHotKey(Handle, id);
                    }
                } catch (Exception error) {
                    HostLog("[hotkey] release failed: " + error.Message);
                }
            }
            hotkeyActions.Clear();
            // Both maps are emptied so a later registration starts with no leftover actions or
            // failures.
            hotkeyFailed.Clear();
            if (hotkeyWindow != null) {
                // The message window is destroyed and the field nulled, so the null checks above
                // treat it as gone.
                hotkeyWindow.DestroyHandle();
                hotkeyWindow = null;
            }
        }

        /// <summary>
        /// A tray balloon with title, message and tag; clicking it posts notification_click with
        /// the tag back to the page.
        /// </summary>
        object ShowNotification(Dictionary<string, object> payload) {
            string title = TrayPayloadString(payload, "title");
            string message = TrayPayloadString(payload, "message");
            string tag = TrayPayloadString(payload, "tag");
            // A single field holds the tag, so a newer balloon replaces the tag of one still on
            // screen. An empty tag is stored as null.
            trayBalloonTag = tag.Length > 0 ? tag : null;
            // Windows may ignore the 7000 ms timeout and use its own notification duration. An
            // empty title falls back to PrimaryGroupName.
            trayIcon.ShowBalloonTip(7000, title.Length > 0 ? title : PrimaryGroupName, message, ToolTipIcon.Info);
            HostLog("[notify] requested" + (tag.Length > 0 ? ", tag=" + tag : ""));
            // The result only reports that the balloon was requested, not that it was seen.
            return new Dictionary<string, object> { { "ok", true } };
        }

        /// <summary>
        /// Logs how long the window stayed minimized and how soon the page answers a script
        /// afterwards, which tells a slow page from a slow restore.
        /// </summary>
        void LogRestoreResponsiveness() {
            // The stamp is read and reset at once, so each minimize is reported at most once.
            // MinValue means that no minimize was recorded.
            DateTime minimizedAt = webViewMinimizedAt;
            webViewMinimizedAt = DateTime.MinValue;
            if (minimizedAt == DateTime.MinValue || webView == null || webView.CoreWebView2 == null) {
                return;
            }
            // Compared with UtcNow, so the stamp has to be taken in UTC. For example, minimized at
            // 12:00:00 and restored at 12:01:30 gives away = 90.
            double away = (DateTime.UtcNow - minimizedAt).TotalSeconds;
            Stopwatch answer = Stopwatch.StartNew();
            try {
                // A trivial script measures the round trip to the page. The stopwatch is read
                // inside the continuation, so the time includes any wait before the continuation
                // ran.
                webView.CoreWebView2.ExecuteScriptAsync("1").ContinueWith(delegate(System.Threading.Tasks.Task<string> done) {
                    HostLog("[render] restored after " + Math.Round(away) + " s minimized; page "
                        + (done.IsFaulted ? "did not answer" : "answered in " + answer.ElapsedMilliseconds + " ms"));
                });
            } catch (Exception error) {
                // This catches a synchronous throw from ExecuteScriptAsync, for example when the
                // browser is already gone.
                HostLog("[render] restore check failed: " + error.Message);
            }
        }

        /// <summary>
        /// A message-only window (parent HWND_MESSAGE) that hotkeys can be registered to; it hands
        /// each WM_HOTKEY id to the form.
        /// </summary>
        private sealed class HotkeyMessageWindow : NativeWindow {
            readonly Action<int> onHotkey;

            public HotkeyMessageWindow(Action<int> onHotkey) {
                this.onHotkey = onHotkey;
                try {
                    // If creation fails, no handle exists; the form's own handle is still tried
                    // when hotkeys are released.
                    CreateHandle(new CreateParams { Parent = new IntPtr(-3) });
                } catch (Exception error) {
                    HostLog("[hotkey] message window not created: " + error.Message);
                }
            }

            protected override void WndProc(ref Message m) {
                // WM_HOTKEY carries the registered id in WParam. The message is consumed here and
                // not passed to the base procedure.
                if (m.Msg == WmHotkey) {
                    onHotkey(m.WParam.ToInt32());
                    return;
                }
                base.WndProc(ref m);
            }
        }

        /// <summary>
        /// The tray menu's dark look: a highlight on the hovered item, the item's Tag (a check
        /// mark, server, mode or time left) right-aligned and dimmed, and a state dot before the
        /// status row.
        /// </summary>
        private sealed class LanvilinTrayMenuRenderer : ToolStripProfessionalRenderer {
            static readonly Color Hover = Color.FromArgb(30, 38, 66);
            static readonly Color Dim = Color.FromArgb(150, 160, 188);
            static readonly Color Line = Color.FromArgb(40, 48, 76);

            /// <summary>
            /// The form can set this per state. The default grey is used until it does.
            /// </summary>
            public Color StatusDotColor = Color.FromArgb(138, 148, 175);

            protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e) {
                // This fills the plain BackColor in place of the professional renderer's gradient.
                using (Brush back = new SolidBrush(e.ToolStrip.BackColor)) {
                    e.Graphics.FillRectangle(back, e.AffectedBounds);
                }
            }

            protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e) {
                using (Pen border = new Pen(Line)) {
                    // The rectangle is one pixel smaller than the strip because DrawRectangle also
                    // paints the right and bottom edge pixels.
                    e.Graphics.DrawRectangle(border, 0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
                }
            }

            protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e) {
                // Unselected or disabled items get no fill, so the strip background shows through.
                if (!e.Item.Selected || !e.Item.Enabled) {
                    return;
                }
                using (Brush hover = new SolidBrush(Hover)) {
                    // The fill is inset 2 px on each side of the item.
                    e.Graphics.FillRectangle(hover, 2, 0, e.Item.Width - 4, e.Item.Height);
                }
            }

            protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e) {
                using (Pen line = new Pen(Line)) {
                    // The separator is a single line across the middle of its item, inset 8 px at
                    // each end.
                    int y = e.Item.Height / 2;
                    e.Graphics.DrawLine(line, 8, y, e.Item.Width - 8, y);
                }
            }

            protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e) {
                e.ArrowColor = Dim;
                base.OnRenderArrow(e);
            }

            protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e) {
                Rectangle text = e.TextRectangle;
                if (e.Item.Name == TrayStatusItemName) {
                    // The dot is a quarter of the item height but at least 6 px: a 24 px item
                    // gives 6, a 32 px item gives 8.
                    int size = Math.Max(6, e.Item.Height / 4);
                    e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    using (Brush dot = new SolidBrush(StatusDotColor)) {
                        e.Graphics.FillEllipse(dot, text.Left, (e.Item.Height - size) / 2, size, size);
                    }
                    // The text moves right by twice the dot size to leave a gap after the dot. Its
                    // width is clamped at zero for very narrow items.
                    e.TextRectangle = new Rectangle(text.Left + size * 2, text.Top, Math.Max(0, text.Width - size * 2), text.Height);
                }
                // Disabled items are drawn in the dim colour whatever their ForeColor is.
                e.TextColor = e.Item.Enabled ? e.Item.ForeColor : Dim;
                base.OnRenderItemText(e);
                string tag = e.Item.Tag as string;
                if (string.IsNullOrEmpty(tag)) {
                    return;
                }
                // Items with a submenu keep room for the arrow on the right.
                ToolStripMenuItem menuItem = e.Item as ToolStripMenuItem;
                // The tag lives in the item's right half. A 200 px item without a submenu gives
                // right = 190 and bounds x = 100, width 90; with a submenu, right = 174 and width
                // 74.
                int right = e.Item.Width - (menuItem != null && menuItem.HasDropDownItems ? 26 : 10);
                Rectangle tagBounds = new Rectangle(e.Item.Width / 2, 0, Math.Max(0, right - e.Item.Width / 2), e.Item.Height);
                // Long tags are cut with an ellipsis at the end rather than wrapped.
                TextRenderer.DrawText(e.Graphics, tag, e.TextFont, tagBounds, Dim,
                    TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
            }
        }

        /// <summary>
        /// The panel the tray icon's left click opens next to the icon: state, server, mode,
        /// speed, traffic and time left, with buttons the form turns into tray commands. It hides
        /// when it loses focus.
        /// </summary>
        private sealed class TrayPanelForm : Form {
            public event EventHandler ToggleRequested;
            public event EventHandler ServersRequested;
            public event EventHandler SettingsRequested;
            public event EventHandler OpenRequested;
            public event EventHandler ExitRequested;

            readonly Label stateLabel = PanelLabel(true);
            readonly Label serverLabel = PanelLabel(false);
            readonly Label modeLabel = PanelLabel(false);
            readonly Label trafficLabel = PanelLabel(false);
            readonly Label timeLabel = PanelLabel(false);
            readonly Button toggleButton;
            /// <summary>
            /// MinValue means never hidden, so JustHidden is false until the first hide.
            /// </summary>
            DateTime hiddenAt = DateTime.MinValue;

            public TrayPanelForm() {
                FormBorderStyle = FormBorderStyle.None;
                ShowInTaskbar = false;
                TopMost = true;
                StartPosition = FormStartPosition.Manual;
                BackColor = Color.FromArgb(10, 19, 28);
                ForeColor = Color.FromArgb(234, 240, 255);
                Font = new Font("Segoe UI", 9.5f, FontStyle.Regular, GraphicsUnit.Point);
                Padding = new Padding(12);
                Size = new Size(300, 250);

                // The buttons fill two rows across the 276 px inside the 12 px padding. Each
                // button has a 3 px margin per side, so 138 + 138 make the first row and 3 × 92
                // the second. The two rows take 2 × 36 = 72 px of the 76 px height.
                var buttons = new FlowLayoutPanel {
                    Dock = DockStyle.Bottom,
                    Height = 76,
                    FlowDirection = FlowDirection.LeftToRight,
                    WrapContents = true
                };
                // The toggle button is kept in a field so that UpdateData can relabel it.
                toggleButton = PanelButton("Подключить VPN", 132, delegate { Raise(ToggleRequested); });
                buttons.Controls.Add(toggleButton);
                buttons.Controls.Add(PanelButton("Сервер", 132, delegate { Raise(ServersRequested); }));
                buttons.Controls.Add(PanelButton("Настройки", 86, delegate { Raise(SettingsRequested); }));
                buttons.Controls.Add(PanelButton("Открыть", 86, delegate { Raise(OpenRequested); }));
                buttons.Controls.Add(PanelButton("Выход", 86, delegate { Raise(ExitRequested); }));
                // Top-docked controls stack in reverse order of adding, so the state ends up on top.
                Controls.Add(timeLabel);
                Controls.Add(trafficLabel);
                Controls.Add(modeLabel);
                Controls.Add(serverLabel);
                Controls.Add(stateLabel);
                Controls.Add(buttons);
                // Any loss of activation hides the panel, including a click on the tray icon,
                // which JustHidden then filters.
                Deactivate += delegate { HidePanel(); };
            }

            /// <summary>True for a moment after the panel hid itself, so the tray click that hid it does not reopen it.</summary>
            public bool JustHidden {
                // The window is 400 ms after hiddenAt.
                get { return DateTime.UtcNow - hiddenAt < TimeSpan.FromMilliseconds(400); }
            }

            protected override CreateParams CreateParams {
                get {
                    // WS_EX_TOOLWINDOW keeps the panel out of Alt+Tab.
                    CreateParams create = base.CreateParams;
                    create.ExStyle |= 0x80;
                    return create;
                }
            }

            /// <summary>
            /// Opens above the icon, kept inside the working area of the icon's screen; with no
            /// icon position it opens in the bottom-right corner.
            /// </summary>
            public void ShowPanel(Rectangle iconBounds) {
                Rectangle work = iconBounds.IsEmpty
                    ? Screen.PrimaryScreen.WorkingArea
                    : Screen.FromRectangle(iconBounds).WorkingArea;
                // The panel is centred over the icon and placed 8 px above it. With an icon at
                // Left 1800, width 24, and a 300 px panel, x = 1662. On a working area ending at
                // 1920, the clamp below moves it to 1612.
                int x = iconBounds.IsEmpty ? work.Right - Width - 8 : iconBounds.Left + iconBounds.Width / 2 - Width / 2;
                int y = iconBounds.IsEmpty ? work.Bottom - Height - 8 : iconBounds.Top - Height - 8;
                x = Math.Max(work.Left + 8, Math.Min(x, work.Right - Width - 8));
                y = Math.Max(work.Top + 8, Math.Min(y, work.Bottom - Height - 8));
                Location = new Point(x, y);
                // Activate gives the panel focus, so that a later click elsewhere raises
                // Deactivate and hides it.
                Show();
                Activate();
            }

            public void HidePanel() {
                // hiddenAt is stamped only on a real hide, so repeated Deactivate events on a
                // hidden panel do not extend JustHidden.
                if (!Visible) {
                    return;
                }
                Hide();
                hiddenAt = DateTime.UtcNow;
            }

            public void UpdateData(TrayPanelData data) {
                // Any state other than these two is shown as switched off.
                bool connected = data.State == "connected";
                bool connecting = data.State == "connecting";
                Color ring, core, dot;
                // The state label takes the ring colour that TrayRingColors gives for data.Visual.
                TrayRingColors(data.Visual, out ring, out core, out dot);
                stateLabel.ForeColor = ring;
                stateLabel.Text = "● " + (connected ? "Подключено" : connecting ? "Подключаемся…" : "VPN выключен")
                    + (connected && data.Ping > 0 ? " · " + data.Ping + " мс" : "");
                string server = string.IsNullOrWhiteSpace(data.ServerName) ? "не выбран" : data.ServerName.Trim();
                serverLabel.Text = "Сервер: " + server
                    + (string.IsNullOrWhiteSpace(data.ServerCode) ? "" : " (" + data.ServerCode.Trim() + ")");
                // Mode "Global" with the kill switch gives "Режим: Global · защита при обрыве".
                // With no mode, only the protection phrase is shown, and with neither, the line is
                // empty.
                modeLabel.Text = (string.IsNullOrEmpty(data.Mode) ? "" : "Режим: " + data.Mode)
                    + (data.KillSwitch ? (string.IsNullOrEmpty(data.Mode) ? "" : " · ") + "защита при обрыве" : "");
                var traffic = new List<string>();
                if (!string.IsNullOrEmpty(data.Speed)) traffic.Add(data.Speed);
                if (!string.IsNullOrEmpty(data.Traffic)) traffic.Add(data.Traffic);
                if (data.ConnectedSince.HasValue) {
                    // Hours are not wrapped at 24: 26 h 5 min shows as "в сети 26:05".
                    // ConnectedSince has to be in UTC to match UtcNow.
                    TimeSpan up = DateTime.UtcNow - data.ConnectedSince.Value;
                    traffic.Add("в сети " + (int)up.TotalHours + ":" + up.Minutes.ToString("00"));
                }
                trafficLabel.Text = string.Join(" · ", traffic.ToArray());
                // A non-blank TimeLeft wins; otherwise DaysLeftText formats DaysLeft. An empty
                // result clears the line.
                string left = !string.IsNullOrWhiteSpace(data.TimeLeft) ? data.TimeLeft : DaysLeftText(data.DaysLeft);
                timeLabel.Text = left.Length > 0 ? "Подписка: " + left : "";
                // A connection still in progress also offers to disconnect.
                toggleButton.Text = connected || connecting ? "Отключить VPN" : "Подключить VPN";
            }

            void Raise(EventHandler handler) {
                // With no subscriber the click does nothing.
                if (handler != null) handler(this, EventArgs.Empty);
            }

            static Label PanelLabel(bool heading) {
                return new Label {
                    Dock = DockStyle.Top,
                    Height = heading ? 30 : 24,
                    AutoEllipsis = true,
                    TextAlign = ContentAlignment.MiddleLeft,
                    Font = heading ? new Font("Segoe UI Semibold", 11f, FontStyle.Regular, GraphicsUnit.Point) : null
                };
            }

            static Button PanelButton(string text, int width, EventHandler click) {
                var button = new Button {
                    Text = text,
                    Width = width,
                    Height = 30,
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.FromArgb(24, 32, 56),
                    ForeColor = Color.FromArgb(234, 240, 255)
                };
                // The border uses the same colour as the tray menu's lines and separators.
                button.FlatAppearance.BorderColor = Color.FromArgb(40, 48, 76);
                button.Click += click;
                return button;
            }
        }
    }
}
