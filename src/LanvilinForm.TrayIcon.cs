/*
 * Gives the main form its tray behaviour and background housekeeping: the tray tooltip and state
 * icon, the profile submenu, latency probes for a list of targets, and Windows scheduled tasks
 * plus a guard watcher process. Tooltip and icon read tray fields set elsewhere in the form, and
 * the icon is redrawn only when its state string changes. The profile update and latency probe
 * take dictionary payloads and return dictionaries; the profile update defers its menu work to the
 * form's own thread. Scheduled tasks all go through RunSchtasks, and the task-creating paths write
 * XML to a temporary file via CreateTaskFromXml first.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

namespace BraroLin {
internal sealed partial class LanvilinForm : Form {
    /// <summary>
    /// Builds up to three lines: status, then the server label with ping, then mode and time left.
    /// Lines are dropped from the bottom until the text fits in 63 characters. For example,
    /// "LanviLin · Подключено" (21 chars), a 40-char label line and a 10-char third line join to 73
    /// characters; the third line is dropped, leaving 62.
    /// </summary>
    private string BuildTrayTooltip(bool connected, bool connecting) {
        string status = connected ? "Подключено" : (connecting ? "Подключаемся…" : "VPN выключен");
        System.Collections.Generic.List<string> lines = new System.Collections.Generic.List<string>();
        lines.Add("LanviLin · " + status);
        string label = String.IsNullOrWhiteSpace(trayServerLabel) ? "" : trayServerLabel.Trim();
        if (!String.IsNullOrEmpty(label)) {
            // Ping is shown only while connected and only when positive, so a zero or negative
            // trayPing means no measured value.
            string second = connected && trayPing > 0 ? label + " · " + trayPing + " мс" : label;
            lines.Add(second);
        }
        System.Collections.Generic.List<string> third = new System.Collections.Generic.List<string>();
        if (!String.IsNullOrEmpty(trayMode)) third.Add(trayMode);
        // A negative trayDaysLeft hides the time-left part entirely, even if trayTimeLeft holds
        // text.
        if (trayDaysLeft >= 0) third.Add(TrayTimeLeftText());
        if (third.Count > 0) {
            lines.Add(String.Join(" · ", third.ToArray()));
        }
        string text = String.Join("\n", lines.ToArray());
        // Notify limit is 63 chars; drop lines until it fits instead of producing a broken tail.
        while (text.Length > 63 && lines.Count > 1) {
            lines.RemoveAt(lines.Count - 1);
            text = String.Join("\n", lines.ToArray());
        }
        // Reached with text over 63 only when a single line is left; 60 characters plus "..."
        // gives exactly 63.
        return text.Length > 63 ? text.Substring(0, 60) + "..." : text;
    }

    /// <summary>
    /// A ready-made trayTimeLeft string wins; otherwise the day count is formatted with the Russian
    /// plural rules in DaysLeftText.
    /// </summary>
    private string TrayTimeLeftText() {
        if (!String.IsNullOrWhiteSpace(trayTimeLeft)) {
            return trayTimeLeft;
        }
        return DaysLeftText(trayDaysLeft);
    }

    /// <summary>
    /// Picks the Russian plural form. For 21, mod100 is 21 and 21 % 10 is 1, giving "21 день". For
    /// 112, mod100 is 12, so the 11–14 rule gives "112 дней". Negative input yields an empty
    /// string.
    /// </summary>
    private static string DaysLeftText(int days) {
        if (days < 0) return "";
        int mod100 = days % 100;
        if (mod100 >= 11 && mod100 <= 14) return days + " дней";
        switch (days % 10) {
            case 1: return days + " день";
            case 2: case 3: case 4: return days + " дня";
            default: return days + " дней";
        }
    }

    // ApplyTrayIcon — a cheap path, told how it looks now. BuildTrayIcon is
    // the part that draws, and it runs only when the look actually changes.
    private void ApplyTrayIcon(string visual) {
        if (trayIcon == null) return;
        // Null or empty is treated as "off", which TrayRingColors draws with its default grey
        // palette.
        string state = String.IsNullOrEmpty(visual) ? "off" : visual;
        // Comparing with the cached state keeps repeated calls from redrawing and leaking GDI
        // icons.
        if (state == trayIconState) return;
        try {
            Icon icon = BuildTrayIcon(state);
            // A null icon leaves trayIconState unchanged, so the next call with the same state
            // tries again.
            if (icon == null) return;

            // The old icon is disposed only after the tray holds the new one, so the tray never
            // shows a disposed icon.
            Icon oldIcon = trayStateIcon;
            trayStateIcon = icon;
            trayIconState = state;
            trayIcon.Icon = icon;
            if (oldIcon != null) {
                oldIcon.Dispose();
            }
        } catch (Exception ex) {
            // On failure the cached state is not updated either, so the same state is retried on
            // the next call.
            HostLog("[tray] icon repaint failed: " + ex.Message);
        }
    }

    // 32x32: two rings, a core and a dot, coloured by state.
    private static Icon BuildTrayIcon(string visual) {
        Color ring;
        Color core;
        Color dot;
        // Any state other than "on", "busy" or "warn" falls to the grey default palette.
        TrayRingColors(visual, out ring, out core, out dot);
        using (Bitmap bitmap = new Bitmap(32, 32, System.Drawing.Imaging.PixelFormat.Format32bppArgb)) {
            using (Graphics graphics = Graphics.FromImage(bitmap)) {
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                graphics.Clear(Color.Transparent);

                // The outer ring uses the ring colour at alpha 120, so it shows as a faint halo
                // around the solid track ring.
                using (Pen outerRing = new Pen(Color.FromArgb(120, ring), 1.6f)) {
                    graphics.DrawEllipse(outerRing, 2.2f, 2.2f, 27.6f, 27.6f);
                }
                using (Pen trackRing = new Pen(ring, 4.4f)) {
                    graphics.DrawEllipse(trackRing, 6.5f, 6.5f, 19f, 19f);
                }
                // The arc is fixed — what changes between icons is its colour alone.
                using (Pen progressRing = new Pen(Color.FromArgb(235, Lighten(ring)), 4.4f)) {
                    progressRing.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                    progressRing.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                    graphics.DrawArc(progressRing, 6.5f, 6.5f, 19f, 19f, -35f, 70f);
                }

                using (Brush coreBrush = new SolidBrush(core)) {
                    graphics.FillEllipse(coreBrush, 11.5f, 11.5f, 9f, 9f);
                }
                using (Brush dotBrush = new SolidBrush(dot)) {
                    graphics.FillEllipse(dotBrush, 24.2f, 14.2f, 3.6f, 3.6f);
                }
            }

            // GetHicon creates an unmanaged icon handle that Icon.FromHandle does not own. The
            // clone is a separate icon, so the handle can be released in finally without breaking
            // the icon that is returned.
            IntPtr handle = bitmap.GetHicon();
            try {
                using (Icon iconRef = Icon.FromHandle(handle)) {
                    return (Icon)iconRef.Clone();
                }
            } finally {
                DestroyIcon(handle);
            }
        }
    }

    private static void TrayRingColors(string visual, out Color ring, out Color core, out Color dot) {
        switch (visual) {
            case "on":
                ring = Color.FromArgb(65, 211, 148);
                core = Color.FromArgb(123, 237, 192);
                dot = Color.FromArgb(155, 245, 210);
                break;
            case "busy":
                ring = Color.FromArgb(107, 116, 255);
                core = Color.FromArgb(167, 139, 250);
                dot = Color.FromArgb(91, 224, 255);
                break;
            case "warn":
                ring = Color.FromArgb(247, 178, 59);
                core = Color.FromArgb(255, 206, 122);
                dot = Color.FromArgb(255, 225, 163);
                break;
            default:
                ring = Color.FromArgb(138, 148, 175);
                core = Color.FromArgb(154, 163, 188);
                dot = Color.FromArgb(195, 202, 222);
                break;
        }
    }

    /// <summary>
    /// Adds 60 to each channel, capped at 255, and the result is fully opaque. For example, (65,
    /// 211, 148) becomes (125, 255, 208). Callers reapply alpha as needed.
    /// </summary>
    private static Color Lighten(Color value) {
        return Color.FromArgb(Math.Min(255, value.R + 60), Math.Min(255, value.G + 60), Math.Min(255, value.B + 60));
    }

    /// <summary>
    /// Null or empty names fall back to PrimaryGroupName. Anything over 63 characters becomes its
    /// first 60 plus "...", so a 70-character name is shown as 63.
    /// </summary>
    private static string TrimTrayText(string value) {
        if (String.IsNullOrEmpty(value)) return PrimaryGroupName;
        if (value.Length > 63) return value.Substring(0, 60) + "...";
        return value;
    }

    private ToolStripMenuItem BuildTrayProfileItem(TrayProfileEntry profile) {
        // The id is copied into a local so the click handler sends the id this item was built for.
        string profileId = profile.Id;
        ToolStripMenuItem item = new ToolStripMenuItem(TrimTrayText(profile.Name));
        // The check mark goes in Tag, not Checked; inactive profiles get an empty Tag.
        item.Tag = profile.Active ? "✓" : "";
        item.ForeColor = Color.FromArgb(234, 240, 255);
        item.TextAlign = ContentAlignment.MiddleLeft;
        // AutoSize is off so the DPI-scaled 190×32 size is kept for every profile item.
        item.AutoSize = false;
        item.Size = new Size(Dpi(190), Dpi(32));
        item.Padding = Padding.Empty;
        item.Margin = Padding.Empty;
        item.Click += delegate { SendTrayProfileCommand(profileId); };
        return item;
    }

    // BeginInvoke: trayProfilesItem трогаем только в потоке самой формы,
    // а payload приходит не оттуда.
    private object UpdateTrayProfiles(System.Collections.Generic.Dictionary<string, object> payload) {
        System.Collections.Generic.List<TrayProfileEntry> profiles = new System.Collections.Generic.List<TrayProfileEntry>();
        // A missing "profiles" key or a non-enumerable value gives an empty list, which hides the
        // submenu below.
        object profilesRaw = payload != null && payload.ContainsKey("profiles") ? payload["profiles"] : null;
        System.Collections.IEnumerable profileArr = profilesRaw as System.Collections.IEnumerable;
        if (profileArr != null) {
            foreach (object item in profileArr) {
                System.Collections.Generic.Dictionary<string, object> obj = item as System.Collections.Generic.Dictionary<string, object>;
                if (obj == null) continue;
                string id = obj.ContainsKey("id") ? Convert.ToString(obj["id"]) : "";
                string name = obj.ContainsKey("name") ? Convert.ToString(obj["name"]) : "";
                // Entries with a blank id or name, or entries that are not dictionaries, are
                // skipped rather than rejected.
                if (String.IsNullOrWhiteSpace(id) || String.IsNullOrWhiteSpace(name)) continue;
                bool active = obj.ContainsKey("active") && Convert.ToBoolean(obj["active"]);
                profiles.Add(new TrayProfileEntry { Id = id, Name = name.Trim(), Active = active });
                // At most 24 profiles are kept; later entries are ignored.
                if (profiles.Count >= 24) break;
            }
        }
        // The parsed list is captured by the delegate, so the menu is rebuilt from this call's
        // data even if another update arrives meanwhile.
        BeginInvoke((MethodInvoker)delegate {
            if (trayProfilesItem == null) return;
            // Flat items are removed from the root menu and disposed before the submenu is
            // refilled, so after this only the dropdown holds profile items.
            foreach (ToolStripItem flat in trayFlatProfileItems) {
                trayMenu.Items.Remove(flat);
                flat.Dispose();
            }
            trayFlatProfileItems.Clear();
            trayProfilesItem.DropDownItems.Clear();
            if (profiles.Count == 0) {
                trayProfilesItem.Visible = false;
                return;
            }
            string activeLabel = "";
            foreach (TrayProfileEntry profile in profiles) {
                trayProfilesItem.DropDownItems.Add(BuildTrayProfileItem(profile));
                // Only the first active profile names the submenu's Tag; if none is active the Tag
                // is an empty string.
                if (profile.Active && activeLabel.Length == 0) activeLabel = profile.Name;
            }
            trayProfilesItem.Tag = activeLabel;
            trayProfilesItem.Visible = true;
            StyleTrayDropDown(trayProfilesItem);
        });
        // Returns before the queued menu rebuild has run, so "ok" means only that the payload was
        // accepted.
        return new System.Collections.Generic.Dictionary<string, object>(){{ "ok", true }};
    }

    /// <summary>
    /// Posts a profile_select tray command to the web view as JSON. Nothing is sent before
    /// CoreWebView2 exists, and any error is swallowed, so a menu click never throws.
    /// </summary>
    private void SendTrayProfileCommand(string profileId) {
        try {
            if (webView.CoreWebView2 == null) return;
            webView.CoreWebView2.PostWebMessageAsJson(serializer.Serialize(
                new System.Collections.Generic.Dictionary<string, object>{
                    {"event", "tray_command"},
                    {"action", "profile_select"},
                    {"profileId", profileId}
                }));
        } catch {
        }
    }

    /// <summary>
    /// The core counts as up if it should run, is starting, or its process is still alive. While it
    /// is up, each target is probed over the physical interface so the tunnel is bypassed;
    /// otherwise ICMP and TCP are tried directly. If the core is up but AnonActive is set or no
    /// physical interface is found, no probes run and empty results come back with coreRunning
    /// true.
    /// </summary>
    private object ProbeLatency(System.Collections.Generic.Dictionary<string, object> payload) {
        Process proc = mihomoProcess;
        bool alive = false; try { alive = proc != null && !proc.HasExited; } catch {}
        bool coreUp = mihomoShouldRun || coreStartInProgress || alive;
        int physicalIf = -1;
        if (coreUp) {
            IPAddress physicalAddress;
            IPAddress physicalGw;
            if (AnonActive || !AutoPhysicalInterface(out physicalIf, out physicalAddress, out physicalGw)) {
                return new System.Collections.Generic.Dictionary<string, object>(){{ "ok", true }, { "results", new System.Collections.Generic.Dictionary<string, object>() }, { "coreRunning", true }};
            }
        }

        System.Collections.Generic.List<ProbeTarget> targets = new System.Collections.Generic.List<ProbeTarget>();
        object targetsRaw = payload != null && payload.ContainsKey("targets") ? payload["targets"] : null;
        System.Collections.IEnumerable targetArr = targetsRaw as System.Collections.IEnumerable;
        if (targetArr != null) {
            foreach (object item in targetArr) {
                System.Collections.Generic.Dictionary<string, object> obj = item as System.Collections.Generic.Dictionary<string, object>;
                if (obj == null) continue;
                string name = obj.ContainsKey("name") ? Convert.ToString(obj["name"]) : "";
                string host = obj.ContainsKey("host") ? Convert.ToString(obj["host"]) : "";
                int port = 0;
                // A port that fails to convert stays 0. ProbeThroughInterface and ProbeTcpTarget
                // return null for it, so such a target is answered only by ICMP when the core is
                // down.
                if (obj.ContainsKey("port")) { try { port = Convert.ToInt32(obj["port"]); } catch {} }
                if (String.IsNullOrWhiteSpace(name) || String.IsNullOrWhiteSpace(host)) continue;
                targets.Add(new ProbeTarget { Name = name, Host = host.Trim(), Port = port });
                // At most 64 targets are probed per call.
                if (targets.Count >= 64) break;
            }
        }
        System.Collections.Generic.Dictionary<string, object> results = new System.Collections.Generic.Dictionary<string, object>();
        if (targets.Count == 0) {
            HostLog("probe_latency: no targets in payload");
            // The "direct" key always mirrors coreUp, meaning the probes went over the physical
            // interface.
            return new System.Collections.Generic.Dictionary<string, object>(){{ "ok", true }, { "results", results }, { "coreRunning", coreUp }, { "direct", coreUp }};
        }

        System.Collections.Generic.List<System.Threading.Tasks.Task<object>> tasks = new System.Collections.Generic.List<System.Threading.Tasks.Task<object>>();
        foreach (ProbeTarget target in targets) {
            ProbeTarget captured = target;
            // Each target runs on its own thread-pool task. captured keeps every delegate bound to
            // its own target.
            tasks.Add(System.Threading.Tasks.Task.Run<object>(delegate { return coreUp ? ProbeThroughInterface(captured, physicalIf) : ProbeSingleTarget(captured); }));
        }
        // The 7-second wait covers all targets together. Tasks still running afterwards are not
        // cancelled and keep running in the background, but their results are ignored.
        try { System.Threading.Tasks.Task.WaitAll(tasks.ToArray(), 7000); } catch {}

        int answered = 0;
        for (int i = 0; i < targets.Count; i++) {
            // Unfinished or faulted tasks give null. Results are keyed by name, so a repeated name
            // keeps the later target's value.
            object value = tasks[i].Status == System.Threading.Tasks.TaskStatus.RanToCompletion ? tasks[i].Result : null;
            if (value != null) answered++;
            results[targets[i].Name] = value;
        }

        // targets[0] is safe here because the empty case returned earlier.
        HostLog("probe_latency: targets=" + targets.Count + " answered=" + answered + " first=" + targets[0].Host + ":" + targets[0].Port + "=" + (results[targets[0].Name] == null ? "null" : results[targets[0].Name].ToString()));
        return new System.Collections.Generic.Dictionary<string, object>(){{ "ok", true }, { "results", results }, { "coreRunning", coreUp }, { "direct", coreUp }};
    }

    // TCP-зонд, привязанный к физическому интерфейсу: при работающем ядре
    // он идёт мимо туннеля. Отказ в соединении тоже считается ответом.
    private static object ProbeThroughInterface(ProbeTarget target, int ifIndex) {
        // Ports outside 1–65535 cannot be connected, so they are answered with null.
        if (target.Port <= 0 || target.Port > 65535) return null;
        IPAddress address = ResolveProbeHost(target.Host);
        if (address == null) return null;
        try {
            using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)) {
                // The index is passed in network byte order, as the code converts it before
                // setting the option. This binds the socket to that interface instead of the
                // default route.
                socket.SetSocketOption(SocketOptionLevel.IP, (SocketOptionName)IpUnicastIf, IPAddress.HostToNetworkOrder(ifIndex));
                Stopwatch watch = Stopwatch.StartNew();
                IAsyncResult pending = socket.BeginConnect(address, target.Port, null, null);
                // If no connect result arrives within 2.5 seconds, the target gives null.
                // Disposing the socket then abandons the pending connect.
                if (!pending.AsyncWaitHandle.WaitOne(2500)) return null;
                try {
                    socket.EndConnect(pending);
                } catch (SocketException ex) {
                    // A refused or reset connection still proves the host answered, so only other
                    // errors give null.
                    if (ex.SocketErrorCode != SocketError.ConnectionRefused && ex.SocketErrorCode != SocketError.ConnectionReset) return null;
                }
                // Time runs from before BeginConnect and is at least 1 ms, so an answered target
                // never reports 0.
                return Math.Max(1L, watch.ElapsedMilliseconds);
            }
        } catch {
            return null;
        }
    }

    /// <summary>
    /// IP literals are used directly if IsRealProbeAddress accepts them. Host names are resolved as
    /// A records through the local controller's DNS endpoint with a 2-second limit, not through
    /// system DNS. Any status other than 200 gives null.
    /// </summary>
    private static IPAddress ResolveProbeHost(string host) {
        IPAddress literal;
        if (IPAddress.TryParse(host, out literal)) {
            return IsRealProbeAddress(literal) ? literal : null;
        }
        int status;
        string answer = ReadControllerWithStatus("http://127.0.0.1:" + ControllerPort + "/dns/query?name=" + Uri.EscapeDataString(host) + "&type=A", 2000, out status);
        if (status != 200) return null;
        return ProbeAddressFromDnsAnswer(answer);
    }

    /// <summary>
    /// Takes the first record in "Answer" that has DNS type 1 (A), parses as an IP, and passes
    /// IsRealProbeAddress. Bad JSON, a missing Answer, or a type value that fails conversion makes
    /// the whole answer null, even if a later record would have been usable.
    /// </summary>
    internal static IPAddress ProbeAddressFromDnsAnswer(string json) {
        try {
            System.Collections.Generic.Dictionary<string, object> parsed = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string, object>>(json ?? "");
            object records;
            if (parsed == null || !parsed.TryGetValue("Answer", out records) || !(records is System.Collections.IEnumerable)) return null;
            foreach (object item in (System.Collections.IEnumerable)records) {
                System.Collections.Generic.Dictionary<string, object> record = item as System.Collections.Generic.Dictionary<string, object>;
                IPAddress address;
                if (record != null
                    && record.ContainsKey("type") && Convert.ToInt32(record["type"]) == 1
                    && record.ContainsKey("data") && IPAddress.TryParse(Convert.ToString(record["data"]), out address)
                    && IsRealProbeAddress(address)) {
                    return address;
                }
            }
        } catch {
        }
        return null;
    }

    internal static bool IsRealProbeAddress(IPAddress address) {
        if (address == null || address.AddressFamily != AddressFamily.InterNetwork) return false;
        byte[] bytes = address.GetAddressBytes();
        if (IsOurFakeIp(bytes) || IsRouterFakeIp(bytes)) return false;
        if (bytes[0] == 0 || bytes[0] == 10 || bytes[0] == 127) return false;
        if (bytes[0] == 169 && bytes[1] == 254) return false;
        if (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31) return false;
        if (bytes[0] == 192 && bytes[1] == 168) return false;
        return true;
    }

    // ICMP и TCP идут параллельно; берётся первый ответ.
    private static object ProbeSingleTarget(ProbeTarget target) {
        System.Collections.Generic.List<System.Threading.Tasks.Task<object>> pending = new System.Collections.Generic.List<System.Threading.Tasks.Task<object>>();
        pending.Add(System.Threading.Tasks.Task.Run<object>(delegate { return ProbeIcmpTarget(target); }));
        pending.Add(System.Threading.Tasks.Task.Run<object>(delegate { return ProbeTcpTarget(target); }));
        Stopwatch watch = Stopwatch.StartNew();
        while (pending.Count > 0) {
            // Both probes share one 2.7-second budget. If ICMP returns null after 300 ms, the loop
            // waits at most about 2.4 seconds more for TCP.
            int remaining = 2700 - (int)watch.ElapsedMilliseconds;
            if (remaining <= 0) break;
            int index;
            try { index = System.Threading.Tasks.Task.WaitAny(pending.ToArray(), remaining); } catch { break; }
            if (index < 0) break;
            System.Threading.Tasks.Task<object> done = pending[index];
            pending.RemoveAt(index);
            // A finished probe with a null result is removed and the loop keeps waiting on the
            // other, so one failure does not end the target.
            if (done.Status == System.Threading.Tasks.TaskStatus.RanToCompletion && done.Result != null) return done.Result;
        }
        return null;
    }

    private static object ProbeIcmpTarget(ProbeTarget target) {
        try {
            using (Ping ping = new Ping()) {
                // The host string goes straight to Ping, so names are resolved by the system here.
                // The 1.8-second timeout fits inside the caller's 2.7-second budget.
                PingReply reply = ping.Send(target.Host, 1800);
                if (reply != null && reply.Status == IPStatus.Success) {
                    return Math.Max(1L, reply.RoundtripTime);
                }
            }
        } catch {
        }
        return null;
    }

    private static object ProbeTcpTarget(ProbeTarget target) {
        if (target.Port <= 0 || target.Port > 65535) return null;
        Stopwatch watch = Stopwatch.StartNew();
        try {
            using (TcpClient client = new TcpClient()) {
                // Wait(2500) returns false on timeout and throws AggregateException if the connect
                // faulted, which the catch below handles.
                System.Threading.Tasks.Task connect = client.ConnectAsync(target.Host, target.Port);
                if (connect.Wait(2500)) {
                    watch.Stop();
                    return Math.Max(1L, watch.ElapsedMilliseconds);
                }
                return null;
            }
        } catch (AggregateException ex) {
            watch.Stop();
            SocketException socketError = ex.InnerException as SocketException;
            if (socketError != null
                && (socketError.SocketErrorCode == SocketError.ConnectionRefused || socketError.SocketErrorCode == SocketError.ConnectionReset)) {
                return Math.Max(1L, watch.ElapsedMilliseconds);
            }
            return null;
        } catch {
            return null;
        }
    }

    /// <summary>
    /// Runs schtasks with the given arguments and discards its output.
    /// </summary>
    private static int RunSchtasks(string arguments) {
        string output;
        return RunSchtasks(arguments, out output);
    }

    // Тот же вызов, что выше, но возвращает ещё stdout.
    private static int RunSchtasks(string arguments, out string output) {
        ProcessStartInfo psi = new ProcessStartInfo();
        psi.FileName = "schtasks.exe";
        psi.Arguments = arguments;
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        // Both streams are redirected. Stdout is returned and stderr is read only to be thrown
        // away.
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        using (Process proc = Process.Start(psi)) {
            output = proc.StandardOutput.ReadToEnd();
            proc.StandardError.ReadToEnd();
            // The 15-second wait starts only after both streams have been read to the end. On
            // timeout the process is killed and -1 is returned, which callers see as a nonzero
            // exit.
            if (!proc.WaitForExit(15000)) {
                try { proc.Kill(); } catch {}
                return -1;
            }
            return proc.ExitCode;
        }
    }

    private static void EnsureLaunchTask() {
        // Without administrator rights nothing is registered. The task is only queried to log
        // whether it is missing, or whether its XML mentions this user's SID or another user.
        if (!IsAdministrator()) {
            string visibility = "unknown";
            try {
                string taskXml;
                int queryExit = RunSchtasks("/Query /TN \"" + LaunchTaskName + "\" /XML ONE", out taskXml);
                visibility = queryExit != 0
                    ? "not visible (exit " + queryExit + ")"
                    : taskXml.IndexOf(System.Security.Principal.WindowsIdentity.GetCurrent().User.Value, StringComparison.OrdinalIgnoreCase) >= 0
                        ? "this user" : "another user";
            } catch {}
            HostLog("launch task: skipped, no administrator rights; task " + visibility);
            return;
        }
        try {
            string desiredPath = Application.ExecutablePath;
            string queried;
            int queryExit = RunSchtasks("/Query /TN \"" + LaunchTaskName + "\" /XML ONE", out queried);
            // A task that exists and already names this executable path and LaunchTaskDescription
            // is left alone. A moved executable fails the path check and is registered again.
            if (queryExit == 0
                && queried.IndexOf(desiredPath, StringComparison.OrdinalIgnoreCase) >= 0
                && queried.IndexOf(LaunchTaskDescription, StringComparison.Ordinal) >= 0) {
                return;
            }
            // CreateTaskFromXml passes /F, so an outdated task of the same name is overwritten.
            int exit = CreateTaskFromXml(LaunchTaskName, BuildLaunchTaskXml(desiredPath), "launch task");
            HostLog("launch task: registered exit=" + exit);
        } catch (Exception ex) {
            HostLog("launch task: " + ex.Message);
        }
    }

    private static int CreateTaskFromXml(string taskName, string xml, string logTag) {
        // The XML goes to the Windows Temp folder under a random GUID name. CreateNew makes an
        // existing file an error instead of something to overwrite.
        string tempDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp");
        Directory.CreateDirectory(tempDir);
        string taskPath = Path.Combine(tempDir, "lanvilin-task-" + Guid.NewGuid().ToString("N") + ".xml");
        using (FileStream fileStream = new FileStream(taskPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        using (StreamWriter writer = new StreamWriter(fileStream, System.Text.Encoding.Unicode)) {
            writer.Write(xml);
        }
        int exit;
        try {
            exit = RunSchtasks("/Create /F /TN \"" + taskName + "\" /XML \"" + taskPath + "\"");
        }
        finally {
            try {
                // The temporary file is deleted even if RunSchtasks throws; a failed delete is
                // only logged.
                File.Delete(taskPath);
            } catch (Exception ex) {
                HostLog(logTag + ": temp file left behind (" + ex.Message + ")");
            }
        }
        return exit;
    }

    private void SyncGuardRecoveryTask() {
        // The gate serializes register/remove decisions. killSwitchLock is taken inside it only to
        // read killSwitchEngaged.
        lock (guardRecoveryTaskGate) {
            bool engaged;
            lock (killSwitchLock) engaged = killSwitchEngaged;
            bool stateOnDisk;
            try { stateOnDisk = File.Exists(KillSwitchAllowRulesPath()) || File.Exists(KillSwitchStatePath()); }
            catch { stateOnDisk = true; }
            if (engaged || stateOnDisk) RegisterGuardRecoveryTask();
            else RemoveGuardRecoveryTask();
        }
    }

    /// <summary>
    /// Recreates the task with /F on every call, even when it already exists.
    /// </summary>
    private static void RegisterGuardRecoveryTask() {
        try {
            int exit = CreateTaskFromXml(GuardRecoveryTaskName, BuildGuardRecoveryTaskXml(Application.ExecutablePath), "[killswitch] recovery task");
            HostLog("[killswitch] recovery task registered exit=" + exit);
        } catch (Exception ex) {
            HostLog("[killswitch] recovery task not registered: " + ex.Message);
        }
    }

    private static void RemoveGuardRecoveryTask() {
        try {
            // Querying first means an absent task causes no delete attempt and no log line.
            int queryExit = RunSchtasks("/Query /TN \"" + GuardRecoveryTaskName + "\"");
            if (queryExit != 0) return;
            int exit = RunSchtasks("/Delete /F /TN \"" + GuardRecoveryTaskName + "\"");
            HostLog("[killswitch] recovery task removed exit=" + exit);
        } catch (Exception ex) {
            HostLog("[killswitch] recovery task not removed: " + ex.Message);
        }
    }

    /// <summary>
    /// The current user's SID is used both as the principal and in the logon trigger, so the task
    /// runs only at this user's logon, with the highest rights available. SecurityElement.Escape
    /// keeps path characters such as &amp; or &lt; from breaking the XML. The action runs the
    /// executable with --release-orphaned-guards, limited to 5 minutes, with overlapping starts
    /// ignored.
    /// </summary>
    private static string BuildGuardRecoveryTaskXml(string exePath) {
        string user = System.Security.Principal.WindowsIdentity.GetCurrent().User.Value;
        string escapedExe = System.Security.SecurityElement.Escape(exePath);
        string escapedDir = System.Security.SecurityElement.Escape(Path.GetDirectoryName(exePath));
        return "" + "<?xml version=\"1.0\" encoding=\"UTF-16\"?>" + "\n" +
                "<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">" + "\n" +
                "  <RegistrationInfo>" + "\n" +
                "    <Description>Returns internet access if ZenneMex is not running but its kill switch block was left on.</Description>" + "\n" +
                "  </RegistrationInfo>" + "\n" +
                "  <Principals>" + "\n" +
                "    <Principal id=\"Author\">" + "\n" +
                "      <UserId>" + user + "</UserId>" + "\n" +
                "      <LogonType>InteractiveToken</LogonType>" + "\n" +
                "      <RunLevel>HighestAvailable</RunLevel>" + "\n" +
                "    </Principal>" + "\n" +
                "  </Principals>" + "\n" +
                "  <Settings>" + "\n" +
                "    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>" + "\n" +
                "    <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>" + "\n" +
                "    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>" + "\n" +
                "    <ExecutionTimeLimit>PT5M</ExecutionTimeLimit>" + "\n" +
                "    <IdleSettings>" + "\n" +
                "      <StopOnIdleEnd>false</StopOnIdleEnd>" + "\n" +
                "      <RestartOnIdle>false</RestartOnIdle>" + "\n" +
                "    </IdleSettings>" + "\n" +
                "  </Settings>" + "\n" +
                "  <Triggers>" + "\n" +
                "    <LogonTrigger>" + "\n" +
                "      <UserId>" + user + "</UserId>" + "\n" +
                "    </LogonTrigger>" + "\n" +
                "  </Triggers>" + "\n" +
                "  <Actions Context=\"Author\">" + "\n" +
                "    <Exec>" + "\n" +
                "      <Command>" + escapedExe + "</Command>" + "\n" +
                "      <Arguments>--release-orphaned-guards</Arguments>" + "\n" +
                "      <WorkingDirectory>" + escapedDir + "</WorkingDirectory>" + "\n" +
                "    </Exec>" + "\n" +
                "  </Actions>" + "\n" +
                "</Task>";
    }

    private static void StartGuardWatcher() {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        string launcher = Path.Combine(dir, "ZenneMexLauncher.exe");
        // The launcher executable must sit in the application's base directory; without it no
        // watcher is started.
        if (!File.Exists(launcher)) {
            HostLog("[guard] launcher not found, watcher not started");
            return;
        }
        if (IsAdministrator()) {
            try {
                string taskXml;
                // The task counts as registered only if it exists and its XML names this launcher
                // path; otherwise it is recreated.
                bool registered = RunSchtasks("/Query /TN \"" + GuardWatcherTaskName + "\" /XML ONE", out taskXml) == 0
                    && taskXml.IndexOf(launcher, StringComparison.OrdinalIgnoreCase) >= 0;
                if (!registered) {
                    int exit = CreateTaskFromXml(GuardWatcherTaskName, BuildGuardWatcherTaskXml(launcher), "[guard] task");
                    HostLog("[guard] task registered exit=" + exit);
                }
                // The task start counts only if the watcher's mutex then appears. Otherwise, as
                // for non-administrators, control falls through to a direct start as well.
                if (RunSchtasks("/Run /TN \"" + GuardWatcherTaskName + "\"") == 0 && GuardWatcherAppeared()) {
                    HostLog("[guard] watcher started by the task");
                    return;
                }
            } catch (Exception ex) {
                HostLog("[guard] task: " + ex.Message);
            }
        }
        try {
            ProcessStartInfo spawn = new ProcessStartInfo(launcher, "--guard-spawn");
            spawn.UseShellExecute = false;
            spawn.CreateNoWindow = true;
            spawn.WorkingDirectory = dir;
            // The launcher is started with --guard-spawn and the Process object is disposed at
            // once, without waiting for it.
            using (Process.Start(spawn)) {}
            HostLog("[guard] watcher started directly");
        } catch (Exception ex) {
            HostLog("[guard] watcher not started: " + ex.Message);
        }
    }

    /// <summary>
    /// Polls for the mutex up to 15 times, 200 ms apart, so it gives up after about 3 seconds.
    /// </summary>
    private static bool GuardWatcherAppeared() {
        for (int i = 0; i < 15; i++) {
            if (NamedMutexExists(ElevatedGuardMutexName)) return true;
            Thread.Sleep(200);
        }
        return false;
    }

    private static bool NamedMutexExists(string name) {
        try {
            // The handle is opened only to test for the mutex and is closed straight away.
            using (Mutex opened = Mutex.OpenExisting(name)) {
                return true;
            }
        } catch (WaitHandleCannotBeOpenedException) {
            // A mutex that is not found, or any other error, is reported as absent.
            return false;
        } catch (UnauthorizedAccessException) {
            return true; // exists, this process only isn't allowed to use it
        } catch {
            return false;
        }
    }
}
}
