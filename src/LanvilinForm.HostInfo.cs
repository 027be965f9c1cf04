/*
 * Handles host-side requests from the renderer. These cover moving and resizing the window,
 * tearing the app down on exit or session end, looking up the public IP, and reporting device and
 * OS facts. They also list running programs with icons, match reported torrent connections to
 * programs, read login codes from the clipboard, and report install age and admin rights. Most
 * handlers read a payload dictionary and return a small dictionary, often just an "ok" flag.
 * Window actions are queued onto the UI thread with BeginInvoke, so the request returns before
 * they run. Icons are shared through processIconCache by the program picker, the running-process
 * list and the torrent program description.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Drawing;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;

namespace BraroLin {
    internal sealed partial class LanvilinForm : Form {
        /// <summary>
        /// Hit-test value 2 is the Win32 caption code, so the system runs its own window-move loop
        /// as if the title bar were pressed.
        /// </summary>
        private object BeginWindowDrag() {
            return BeginWindowNonClientAction(2);
        }

        private object BeginWindowResize(Dictionary<string, object> payload) {
            // A missing payload or direction key yields "", which falls to the default branch and
            // throws.
            string direction = payload != null && payload.ContainsKey("direction")
                ? Convert.ToString(payload["direction"])
                : "";
            // Only the eight compass codes are accepted, compared case-insensitively; "NE" passes
            // because the direction is lowercased again before it is handed to
            // StartManualWindowResize.
            switch ((direction ?? "").ToLowerInvariant()) {
                case "n":
                case "ne":
                case "e":
                case "se":
                case "s":
                case "sw":
                case "w":
                case "nw":
                    // The resize starts later on the UI thread, so the caller gets "ok" before any
                    // resizing happens.
                    BeginInvoke(new Action(delegate {
                        StartManualWindowResize(direction.ToLowerInvariant());
                    }));
                    return new Dictionary<string, object> { { "ok", true } };
                default:
                    throw new InvalidOperationException("Unknown resize direction");
            }
        }

        /// <summary>
        /// Capture is released first so the system can take the mouse; the faked non-client
        /// button-down then starts the system's modal loop for the given hit-test area.
        /// </summary>
        private object BeginWindowNonClientAction(int hitTest) {
            BeginInvoke(new Action(delegate {
                ReleaseCapture();
                SendMessage(Handle, WmNcLButtonDown, new IntPtr(hitTest), IntPtr.Zero);
            }));
            return new Dictionary<string, object> { { "ok", true } };
        }

        /// <summary>
        /// Resizes by polling the cursor on a timer instead of using the system sizing loop; in
        /// login window mode nothing happens.
        /// </summary>
        private void StartManualWindowResize(string direction) {
            if (loginWindowMode)
                return;
            // A maximized window is restored first so that the Bounds captured below are the
            // normal-state rectangle; mainWindowMaximized is cleared to match.
            if (WindowState != FormWindowState.Normal)
                WindowState = FormWindowState.Normal;
            mainWindowMaximized = false;
            // Any running transition and any earlier resize timer are stopped, so only one timer
            // ever writes Bounds.
            StopWindowTransition();
            StopWindowResize();

            // Every tick computes the new rectangle from these two snapshots rather than from the
            // last tick, so small cursor errors never accumulate.
            Rectangle startBounds = Bounds;
            Point startCursor = Cursor.Position;
            // The minimum size is the larger of the form's MinimumSize and 960x640 scaled by Dpi.
            int minWidth = Math.Max(MinimumSize.Width, Dpi(960));
            int minHeight = Math.Max(MinimumSize.Height, Dpi(640));
            // A 15 ms interval gives roughly 66 updates per second.
            windowResizeTimer = new System.Windows.Forms.Timer { Interval = 15 };
            windowResizeTimer.Tick += delegate {
                // No mouse-up event is used; the resize ends on the first tick that finds the left
                // button released.
                if ((Control.MouseButtons & MouseButtons.Left) != MouseButtons.Left) {
                    StopWindowResize();
                    return;
                }
                Point cursor = Cursor.Position;
                int dx = cursor.X - startCursor.X;
                int dy = cursor.Y - startCursor.Y;
                Rectangle next = startBounds;
                // The east and south edges only change size. Example: start width 1200 and dx -400
                // gives 800, which is clamped up to a minimum of 960.
                if (direction.Contains("e"))
                    next.Width = Math.Max(minWidth, startBounds.Width + dx);
                if (direction.Contains("s"))
                    next.Height = Math.Max(minHeight, startBounds.Height + dy);
                // Dragging the west edge right shrinks the width and moves X with the cursor. When
                // the width is clamped, X is pinned so the right edge stays put. Example: X 100,
                // width 1000, minimum 960, dx 100 gives width 900, so the width becomes 960 and X
                // = 1100 - 960 = 140.
                if (direction.Contains("w")) {
                    int width = startBounds.Width - dx;
                    if (width < minWidth) {
                        next.Width = minWidth;
                        next.X = startBounds.Right - minWidth;
                    } else {
                        next.Width = width;
                        next.X = startBounds.X + dx;
                    }
                }
                // The north edge mirrors the west edge on the vertical axis and keeps
                // startBounds.Bottom fixed once the height hits its minimum.
                if (direction.Contains("n")) {
                    int height = startBounds.Height - dy;
                    if (height < minHeight) {
                        next.Height = minHeight;
                        next.Y = startBounds.Bottom - minHeight;
                    } else {
                        next.Height = height;
                        next.Y = startBounds.Y + dy;
                    }
                }
                // The combined rectangle is applied once per tick, so corner directions such as
                // "ne" change both axes in one move.
                Bounds = next;
            };
            windowResizeTimer.Start();
        }

        /// <summary>
        /// Does nothing when no resize is running, so callers can invoke it unconditionally.
        /// </summary>
        private void StopWindowResize() {
            if (windowResizeTimer == null)
                return;
            windowResizeTimer.Stop();
            windowResizeTimer.Dispose();
            windowResizeTimer = null;
        }

        /// <summary>
        /// Runs only once, guarded by shutdownStarted. The visible steps happen at once on the
        /// calling thread: the window is hidden and removed from the tray and taskbar. The slower
        /// network teardown then runs on a thread-pool task, and the form is closed only after that
        /// task finishes.
        /// </summary>
        private void BeginApplicationShutdown() {
            if (shutdownStarted)
                return;
            StopRenderingStartupWatch();
            shutdownStarted = true;
            allowApplicationExit = true;
            StopWindowTransition();
            StopWindowEffect();
            StopWindowResize();
            // The window disappears before teardown starts, so the app looks closed while cleanup
            // is still running.
            Hide();
            ShowInTaskbar = false;
            hiddenInTray = true;
            try {
                trayIcon.Visible = false;
            } catch { }
            // App is closing: stop watching mihomo so its exit counts as an
            // orderly stop, not a crash.
            mihomoShouldRun = false;
            StopMihomoWatchdog();
            try {
                UnregisterAllHotkeys();
            } catch { }
            // Each release step sits in its own try so one failure never skips the rest. The order
            // is core process, kill switch, IPv6 block, DNS guard, torrent guard, system proxy,
            // then a wait of up to 10 s, then the final disarm.
            Task.Run(delegate {
                try {
                    StopMihomoProcess();
                } catch { }
                try {
                    ReleaseKillSwitch("app exit");
                } catch { }
                try {
                    ReleaseIpv6Block("app exit");
                } catch { }
                try {
                    ReleaseDnsGuard("app exit");
                } catch { }
                try {
                    ReleaseTorrentGuard("app exit");
                } catch { }
                try {
                    DisableSystemProxy();
                } catch { }
                // Let pending allow-rule work finish before the final disarm.
                WaitForAllowRulesWork(10000);
                try {
                    DisarmKillSwitchRules("app exit", false);
                } catch { }
                try {
                    // Disposal and Close are marshalled back to the UI thread. The outer try
                    // covers BeginInvoke itself throwing, for example when the window handle no
                    // longer exists.
                    BeginInvoke(new Action(delegate {
                        try {
                            trayIcon.Dispose();
                        } catch { }
                        try {
                            trayMenu.Dispose();
                        } catch { }
                        Close();
                    }));
                } catch { }
            });
        }

        // Orderly teardown, run synchronously when Windows ends the session.
        private void OnSessionEnding(object sender, Microsoft.Win32.SessionEndingEventArgs args) {
            // Shares the once-only guard with any other caller of PerformShutdownCleanup, so a
            // second session-end notice does nothing.
            PerformShutdownCleanup();
        }

        /// <summary>
        /// Runs at most once across threads: the flag is tested and set under shutdownCleanupLock,
        /// and every later caller returns at once. Unlike BeginApplicationShutdown, all work runs
        /// inline, so it is finished before the caller regains control. The system proxy is
        /// released first.
        /// </summary>
        private void PerformShutdownCleanup() {
            lock (shutdownCleanupLock) {
                if (shutdownCleanupDone)
                    return;
                shutdownCleanupDone = true;
            }
            try {
                DisableSystemProxy();
            } catch { }
            try {
                ClearOrphanedLocalProxy();
            } catch { }
            try {
                HostLog("[shutdown] system proxy released");
            } catch { }
            mihomoShouldRun = false;
            try {
                StopMihomoProcess();
            } catch { }
            // The hold flag is cleared before ReleaseKillSwitch runs.
            killSwitchUpdateHold = false;
            try {
                ReleaseKillSwitch("shutdown");
            } catch { }
            // Pending allow-rule work gets at most 3 s here, a shorter budget than the 10 s used
            // on a normal app exit.
            WaitForAllowRulesWork(3000);
            try {
                ReleaseIpv6Block("shutdown");
            } catch { }
            try {
                ReleaseDnsGuard("shutdown");
            } catch { }
            try {
                ReleaseTorrentGuard("shutdown");
            } catch { }
            try {
                // DNS is flushed last, after the core and every guard have been released.
                FlushDnsCacheAfterCore(false);
            } catch { }
            try {
                HostLog("[shutdown] session-end cleanup completed");
            } catch { }
        }

        /// <summary>
        /// While the probe window is hidden, it returns a bare ok and makes no request. With
        /// useProxy the request goes through the local proxy on ProxyPort, so the result is the
        /// exit address rather than the direct one.
        /// </summary>
        private object GetPublicIp(Dictionary<string, object> payload) {
            if (!probeWindowVisible)
                return new { ok = true };
            bool useProxy = payload != null && payload.ContainsKey("useProxy") && Convert.ToBoolean(payload["useProxy"]);
            // The timeout is clamped to 1200–6000 ms with a default of 2800. Example: 500 becomes
            // 1200 and 9000 becomes 6000.
            int timeoutMs = payload != null && payload.ContainsKey("timeoutMs")
                ? Math.Max(1200, Math.Min(6000, Convert.ToInt32(payload["timeoutMs"])))
                : 2800;
            using (HttpClientHandler handler = new HttpClientHandler {
                UseProxy = useProxy,
                Proxy = useProxy ? new WebProxy("http://127.0.0.1:" + ProxyPort) : null,
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
            })
            using (HttpClient http = new HttpClient(handler)) {
                // GetResult blocks the calling thread until the response or timeout; timeout and
                // HTTP errors propagate to the caller as exceptions.
                http.Timeout = TimeSpan.FromMilliseconds(timeoutMs);
                // The timestamp keeps each check from being served from a cache.
                string body = http.GetStringAsync("https://api.ipify.org?format=json&t="
                    + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()).GetAwaiter().GetResult();
                // The reply must be a JSON object with a non-blank "ip" field; anything else ends
                // in an exception instead of an empty answer.
                Dictionary<string, object> json = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(body);
                string ip = json != null && json.ContainsKey("ip") ? Convert.ToString(json["ip"]) : "";
                if (string.IsNullOrWhiteSpace(ip))
                    throw new InvalidOperationException("IP check returned no address");
                return new Dictionary<string, object> { { "ip", ip } };
            }
        }

        /// <summary>
        /// The machine name is sent as device_model, and the OS field is the full version string
        /// rather than the friendly name built in GetAppFacts.
        /// </summary>
        private object GetDeviceInfo() {
            return new Dictionary<string, object> {
                { "hwid", BuildStableHwid() },
                { "device_fingerprint", DeviceFingerprint.Get() },
                { "device_os", "Windows" },
                { "os_version", Environment.OSVersion.VersionString },
                { "device_model", Environment.MachineName },
                { "app_version", CurrentAppVersion }
            };
        }

        // Device and network context for the renderer. Data only: no network calls here.
        private object GetAppFacts() {
            // Hardware vendor and model from the BIOS registry key.
            string brand = "";
            string model = "";
            try {
                // A missing key or a read failure leaves brand and model as empty strings.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(
                    "HARDWARE\\DESCRIPTION\\System\\BIOS")) {
                    if (key != null) {
                        brand = Convert.ToString(key.GetValue("SystemManufacturer") ?? "").Trim();
                        model = Convert.ToString(key.GetValue("SystemProductName") ?? "").Trim();
                    }
                }
            } catch { }
            // Windows 11 still reports major version 10, so build 22000 is the dividing line.
            // Example: 10.0.22631 gives "11" and 10.0.19045 gives "10"; an unlisted 6.0 falls
            // through to "6.0".
            Version v = Environment.OSVersion.Version;
            string osVersion;
            if (v.Major == 10 && v.Build >= 22000)
                osVersion = "11";
            else if (v.Major == 10)
                osVersion = "10";
            else if (v.Major == 6 && v.Minor == 3)
                osVersion = "8.1";
            else if (v.Major == 6 && v.Minor == 2)
                osVersion = "8";
            else if (v.Major == 6 && v.Minor == 1)
                osVersion = "7";
            else
                osVersion = v.Major + "." + v.Minor;
            // Brand is capped at 64 characters and model at 128.
            return new Dictionary<string, object> {
                { "os_version", osVersion },
                { "os_build", v.Build },
                { "brand", brand.Length > 64 ? brand.Substring(0, 64) : brand },
                { "model", model.Length > 128 ? model.Substring(0, 128) : model },
                { "net_type", PhysicalNetworkType() }
            };
        }

        // "wifi" when any operational adapter with a gateway is not a cellular
        // one, "cell" when only WWAN/PPP adapters have a gateway, "none"
        // otherwise. Loopback, tunnel and our own TUN adapter are skipped.
        private static string PhysicalNetworkType() {
            // Wi-Fi wins whenever any qualifying adapter is non-cellular, even if a cellular one
            // is also up. A failure to enumerate adapters leaves both flags false, which gives
            // "none".
            bool wifi = false;
            bool cell = false;
            try {
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces()) {
                    if (nic.OperationalStatus != OperationalStatus.Up)
                        continue;
                    NetworkInterfaceType type = nic.NetworkInterfaceType;
                    if (type == NetworkInterfaceType.Loopback || type == NetworkInterfaceType.Tunnel)
                        continue;
                    if (LooksLikeOurTunAdapter(nic.Name, nic.Description))
                        continue;
                    bool gateway = false;
                    try {
                        foreach (GatewayIPAddressInformation gw in nic.GetIPProperties().GatewayAddresses) {
                            if (!gw.Address.Equals(IPAddress.Any) && !gw.Address.Equals(IPAddress.IPv6Any)) {
                                gateway = true;
                                break;
                            }
                        }
                    } catch { }
                    if (!gateway)
                        continue;
                    if (type == NetworkInterfaceType.Wwanpp
                        || type == NetworkInterfaceType.Wwanpp2
                        || type == NetworkInterfaceType.Ppp)
                        cell = true;
                    else
                        wifi = true;
                }
            } catch { }
            return wifi ? "wifi" : (cell ? "cell" : "none");
        }

        // Session flags pushed from the renderer.
        private object SetAppFlags(Dictionary<string, object> payload) {
            // The flag changes only when the key is present, and it is logged only when the value
            // actually changes.
            if (payload != null && payload.ContainsKey("netSwitchSoftReset")) {
                bool soft = Convert.ToBoolean(payload["netSwitchSoftReset"]);
                if (soft != netSwitchSoftReset)
                    HostLog("[app-sync] soft network switch " + (soft ? "on" : "off"));
                netSwitchSoftReset = soft;
            }
            return new Dictionary<string, object> { { "ok", true } };
        }

        /// <summary>
        /// Returns null when the dialog is cancelled or returns no name. The display name is the
        /// file description when one exists, otherwise the file name without extension.
        /// </summary>
        private object SelectExecutableFile() {
            using (OpenFileDialog dialog = new OpenFileDialog()) {
                dialog.Title = "Выберите приложение";
                dialog.Filter = "Приложения Windows (*.exe)|*.exe|Все файлы (*.*)|*.*";
                dialog.CheckFileExists = true;
                dialog.Multiselect = false;
                if (dialog.ShowDialog(this) != DialogResult.OK || String.IsNullOrWhiteSpace(dialog.FileName))
                    return null;
                string path = dialog.FileName;
                string processName = Path.GetFileName(path);
                string displayName = Path.GetFileNameWithoutExtension(path);
                try {
                    FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
                    if (!String.IsNullOrWhiteSpace(info.FileDescription))
                        displayName = info.FileDescription.Trim();
                } catch { }
                Dictionary<string, object> payload = new Dictionary<string, object> {
                    { "process_name", processName },
                    { "display_name", displayName },
                    { "process_path", path }
                };
                // The cache key joins name and path, so a picked file never shares a cache entry
                // with a running process of the same name, which is keyed by name alone.
                string icon = GetProcessIconData(processName + "|" + path, path);
                if (!String.IsNullOrWhiteSpace(icon))
                    payload["icon_data"] = icon;
                return payload;
            }
        }

        /// <summary>
        /// Programs are deduplicated by exe name, case-insensitively, so the first process seen for
        /// a name decides its display name, icon and system flag. ProcessName has no extension, so
        /// ".exe" is appended.
        /// </summary>
        private object GetRunningProcesses() {
            Dictionary<string, Dictionary<string, string>> seen = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            foreach (Process process in Process.GetProcesses()) {
                try {
                    string name = process.ProcessName;
                    if (String.IsNullOrWhiteSpace(name))
                        continue;
                    string processName = name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name : name + ".exe";
                    if (!seen.ContainsKey(processName)) {
                        string displayName = name;
                        string icon = "";
                        // Background process of the system folder, never shows a window. Resolved once per exe name.
                        bool isSystem = true;
                        try {
                            string path = process.MainModule != null ? process.MainModule.FileName : "";
                            if (!String.IsNullOrWhiteSpace(path)) {
                                // An entry is marked system only when it lives under the Windows
                                // folder and also has no main window.
                                isSystem = path.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.Windows), StringComparison.OrdinalIgnoreCase)
                                    && process.MainWindowHandle == IntPtr.Zero;
                                FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
                                if (!String.IsNullOrWhiteSpace(info.FileDescription))
                                    displayName = info.FileDescription.Trim();
                                icon = GetProcessIconData(processName, path);
                            }
                        } catch { }
                        seen[processName] = new Dictionary<string, string> {
                            { "display_name", displayName },
                            { "icon_data", icon },
                            { "system", isSystem ? "1" : "" }
                        };
                    }
                } catch {
                } finally {
                    // Every Process object is disposed, including duplicates and ones that threw.
                    process.Dispose();
                }
            }
            List<Dictionary<string, object>> items = new List<Dictionary<string, object>>();
            // Entries are sorted by display name using current-culture, case-insensitive order.
            // The icon and system fields are added only when set, so the renderer sees them as
            // absent rather than empty.
            foreach (KeyValuePair<string, Dictionary<string, string>> pair in seen.OrderBy(delegate(KeyValuePair<string, Dictionary<string, string>> item) {
                return item.Value["display_name"];
            }, StringComparer.CurrentCultureIgnoreCase)) {
                Dictionary<string, object> payload = new Dictionary<string, object> { { "process_name", pair.Key }, { "display_name", pair.Value["display_name"] } };
                if (!String.IsNullOrWhiteSpace(pair.Value["icon_data"]))
                    payload["icon_data"] = pair.Value["icon_data"];
                if (pair.Value["system"] == "1")
                    payload["system"] = true;
                items.Add(payload);
            }
            return items;
        }

        /// <summary>
        /// The cache is checked under the lock, but extraction runs outside it, so two callers may
        /// extract the same icon and the last write is kept. Failures are cached as "", so a bad
        /// file is not retried.
        /// </summary>
        private string GetProcessIconData(string processName, string executablePath) {
            lock (processIconCache) {
                string cached;
                if (processIconCache.TryGetValue(processName, out cached))
                    return cached;
            }
            string data = "";
            try {
                using (Icon icon = Icon.ExtractAssociatedIcon(executablePath))
                if (icon != null) {
                    using (Bitmap bitmap = icon.ToBitmap())
                    using (MemoryStream stream = new MemoryStream()) {
                        bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                        // Icons become PNG data URLs that the renderer can use directly as an
                        // image source.
                        data = "data:image/png;base64," + Convert.ToBase64String(stream.ToArray());
                    }
                }
            } catch {
                data = "";
            }
            lock (processIconCache) {
                processIconCache[processName] = data;
            }
            return data;
        }

        // Matches connection events reported by the renderer to the programs
        // the connection journal saw making them, and describes each program.
        private object MatchTorrentEvents(Dictionary<string, object> payload) {
            // Events are parsed leniently and silently skipped when any key is missing, the
            // address fails NormalizeAddress, the port is outside 1–65535, or a conversion throws.
            // Timestamps are parsed with invariant culture, read as UTC when they carry no zone,
            // and returned as UTC.
            List<TorrentEventInput> events = new List<TorrentEventInput>();
            IEnumerable wire = payload != null && payload.ContainsKey("events")
                ? payload["events"] as IEnumerable
                : null;
            if (wire != null) {
                foreach (object raw in wire) {
                    Dictionary<string, object> item = raw as Dictionary<string, object>;
                    if (item == null || !item.ContainsKey("id") || !item.ContainsKey("ts") || !item.ContainsKey("dst") || !item.ContainsKey("port"))
                        continue;
                    try {
                        string address = ConnectionJournal.NormalizeAddress(Convert.ToString(item["dst"], CultureInfo.InvariantCulture));
                        int port = Convert.ToInt32(item["port"], CultureInfo.InvariantCulture);
                        if (address == null || port <= 0 || port > 65535)
                            continue;
                        events.Add(new TorrentEventInput {
                            Id = Convert.ToInt64(item["id"], CultureInfo.InvariantCulture),
                            At = DateTime.Parse(
                                Convert.ToString(item["ts"], CultureInfo.InvariantCulture),
                                CultureInfo.InvariantCulture,
                                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal),
                            Address = address,
                            Port = port
                        });
                    } catch {
                    }
                }
            }
            // Results are paired back to events by Id with a linear search per event; unmatched
            // events are only logged and get no entry in the reply.
            List<TorrentEventMatch> matches = connectionJournal.Match(events);
            HashSet<string> subscriptionClients = TorrentPrograms.FromProfile(lastMihomoRawProfile);
            // Each program is described once per call, case-insensitively, even when several
            // events point at it.
            Dictionary<string, Dictionary<string, object>> described = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
            List<object> wireMatches = new List<object>();
            foreach (TorrentEventInput wanted in events) {
                TorrentEventMatch found = matches.FirstOrDefault(delegate(TorrentEventMatch item) {
                    return item.Id == wanted.Id;
                });
                if (found == null) {
                    HostLog("[torrent] event " + wanted.Id + ": process not found");
                    continue;
                }
                Dictionary<string, object> info;
                if (!described.TryGetValue(found.Process, out info))
                    described[found.Process] = info = DescribeTorrentProgram(found.Process, subscriptionClients);
                HostLog("[torrent] event " + wanted.Id + ": " + found.Process + " (" + info["kind"] + ", matched " + found.Matched + ")");
                // Each entry is a copy, so adding the per-event id and matched fields never
                // changes the shared description in the per-call cache.
                Dictionary<string, object> entry = new Dictionary<string, object>(info);
                entry["id"] = wanted.Id;
                entry["matched"] = found.Matched;
                wireMatches.Add(entry);
            }
            return new Dictionary<string, object> { { "matches", wireMatches } };
        }

        // One answer per program name: the full path it was seen at (or one found
        // among running processes), its product title, its kind and its icon.
        private Dictionary<string, object> DescribeTorrentProgram(string exe, ICollection<string> subscriptionClients) {
            // The journal path is used only when the file still exists; otherwise a running
            // instance is searched. The title is the file description up to the first " - ", then
            // the product name, then the exe name. Example: "Foo Client - Fast" gives "Foo
            // Client".
            string path = connectionJournal.PathOf(exe);
            if (path.Length == 0 || !File.Exists(path))
                path = FindRunningProgramPath(exe);
            string description = "";
            string product = "";
            string company = "";
            if (path.Length > 0) {
                try {
                    FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
                    description = (info.FileDescription ?? "").Trim();
                    product = (info.ProductName ?? "").Trim();
                    company = (info.CompanyName ?? "").Trim();
                } catch { }
            }
            string title = description;
            int cut = title.IndexOf(" - ", StringComparison.Ordinal);
            if (cut > 0)
                title = title.Substring(0, cut).Trim();
            if (title.Length == 0)
                title = product;
            if (title.Length == 0)
                title = Path.GetFileNameWithoutExtension(exe);
            Dictionary<string, object> answer = new Dictionary<string, object> {
                { "exe", exe },
                { "product", title },
                { "kind", TorrentPrograms.Classify(exe, description, product, company, subscriptionClients) }
            };
            // Path and icon are included only when some path was found.
            if (path.Length > 0) {
                answer["path"] = path;
                string icon = GetProcessIconData(exe, path);
                if (!String.IsNullOrEmpty(icon))
                    answer["icon_data"] = icon;
            }
            return answer;
        }

        // Full path of some running instance of the program, or "".
        private static string FindRunningProgramPath(string exe) {
            // The first instance whose image path resolves wins; the remaining instances are still
            // disposed.
            string found = "";
            Process[] processes;
            try {
                processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe));
            } catch {
                return "";
            }
            foreach (Process process in processes) {
                try {
                    if (found.Length == 0)
                        found = TryGetProcessImagePath(process.Id) ?? "";
                } catch {
                } finally {
                    process.Dispose();
                }
            }
            return found;
        }

        /// <summary>
        /// Tabs and line breaks become spaces and values are truncated to 80 and 40 characters, so
        /// each action logs as one bounded line.
        /// </summary>
        private object LogTorrentAction(Dictionary<string, object> payload) {
            string exe = payload != null && payload.ContainsKey("exe") ? Convert.ToString(payload["exe"]) : "";
            string action = payload != null && payload.ContainsKey("action") ? Convert.ToString(payload["action"]) : "";
            Func<string, string> flat = value => Regex.Replace(value ?? "", @"[\r\n\t]", " ").Trim();
            exe = flat(exe);
            action = flat(action);
            if (exe.Length > 80)
                exe = exe.Substring(0, 80);
            if (action.Length > 40)
                action = action.Substring(0, 40);
            HostLog("[torrent] " + exe + ": " + action);
            return new Dictionary<string, object> { { "ok", true } };
        }

        // A login code handed over on the clipboard, either as a login: prefix
        // or as a cabinet connect link; "" when there is none or the link asks
        // to close.
        private static string ParseLoginHandoff(string raw) {
            // The 2048-character cap is checked before trimming. A "lanvilin-login:" prefix takes
            // the remainder as the code. Otherwise the text must be a connect link on one of the
            // allowed hosts, and its query must not contain for=close.
            if (string.IsNullOrEmpty(raw) || raw.Length > 2048)
                return "";
            string text = raw.Trim();
            string code = "";
            if (text.StartsWith("lanvilin-login:", StringComparison.OrdinalIgnoreCase)) {
                code = text.Substring("lanvilin-login:".Length);
            } else {
                if (!Regex.IsMatch(text, @"^https?://(cabinet|user|sub|panel)\.provider\.example/miniapp/connect-v3\.html(?:[?#]|$)", RegexOptions.IgnoreCase))
                    return "";
                Uri uri;
                if (!Uri.TryCreate(text, UriKind.Absolute, out uri))
                    return "";
                bool found = false;
                // "for=close" returns "" even when a login value came earlier; if "login" appears
                // more than once, the first value is kept.
                foreach (string pair in uri.Query.TrimStart('?').Split('&')) {
                    string[] parts = pair.Split(new[] { '=' }, 2);
                    // A '+' is turned into a space before unescaping, following form encoding.
                    string key = Uri.UnescapeDataString(parts[0].Replace("+", " "));
                    string value = parts.Length > 1 ? Uri.UnescapeDataString(parts[1].Replace("+", " ")) : "";
                    if (key == "for" && value.Trim().Equals("close", StringComparison.OrdinalIgnoreCase))
                        return "";
                    if (key == "login" && !found) {
                        code = value;
                        found = true;
                    }
                }
            }
            // Whitespace and hyphens are removed and letters uppercased, then 10–32 characters
            // from A–Z and 2–9 must remain. Example: "ab2c-de3f-gh" becomes "AB2CDE3FGH" and is
            // accepted, while any 0 or 1 makes the code fail.
            code = Regex.Replace(code, @"[\s-]", "").ToUpperInvariant();
            if (!Regex.IsMatch(code, @"\A[A-Z2-9]{10,32}\z"))
                return "";
            return code;
        }

        private object ReadClipboardText() {
            string text = "";
            try {
                if (Clipboard.ContainsText())
                    text = Clipboard.GetText() ?? "";
            } catch { }
            // Text over 2048 characters is sent as "", matching the cap in ParseLoginHandoff;
            // clipboard errors also give "".
            if (text.Length > 2048)
                text = "";
            return new Dictionary<string, object> { { "text", text } };
        }

        // Whole seconds since the install stamp was written, or null when it
        // is missing, unreadable or dated in the future.
        internal static long? InstalledAgoSeconds(string stampPath, DateTime nowUtc) {
            // The stamp file's last-write time is taken as the install moment. Example: written
            // 90.7 s ago gives 90.
            try {
                if (!File.Exists(stampPath))
                    return null;
                DateTime installed = File.GetLastWriteTimeUtc(stampPath);
                double ago = (nowUtc - installed).TotalSeconds;
                return ago < 0 ? (long?)null : (long)Math.Floor(ago);
            } catch {
                return null;
            }
        }

        private object GetInstalledAgo() {
            // The stamp is looked up in the executable's own folder.
            string stampPath = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), InstallStampFileName);
            long? seconds = InstalledAgoSeconds(stampPath, DateTime.UtcNow);
            Dictionary<string, object> result = new Dictionary<string, object> { { "ok", true } };
            if (seconds.HasValue)
                result["seconds"] = seconds.Value;
            return result;
        }

        private object ClearLoginHandoff(Dictionary<string, object> payload) {
            try {
                string activation = Convert.ToString(payload.ContainsKey("code") ? payload["code"] : "");
                // The clipboard is cleared only while it still holds a handoff that parses to this
                // same code, so other clipboard content is left alone; any error, including a null
                // payload, still answers ok.
                if (activation.Length > 0 && ParseLoginHandoff(Clipboard.GetText()) == activation)
                    Clipboard.Clear();
            } catch { }
            return new Dictionary<string, object> { { "ok", true } };
        }

        private object TakeLoginHandoff() {
            string activation = "";
            try {
                if (Clipboard.ContainsText())
                    activation = ParseLoginHandoff(Clipboard.GetText());
            } catch { }
            // The code is "" when the clipboard has no valid handoff or cannot be read.
            return new Dictionary<string, object> { { "code", activation } };
        }

        private object GetAdminStatus() {
            return new Dictionary<string, object> { { "is_admin", IsAdministrator() } };
        }

        /// <summary>
        /// Any error while getting the identity or checking the role is reported as not
        /// administrator.
        /// </summary>
        private static bool IsAdministrator() {
            try {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent()) {
                    return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                }
            } catch {
                return false;
            }
        }
    }
}
