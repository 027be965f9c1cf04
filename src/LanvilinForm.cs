/*
 * Handles the form's host-side housekeeping: a shared host log, flushing the Windows DNS resolver
 * cache, and reacting to power and network-address events. Resume and address changes both lead to
 * ScheduleDnsRecoveryFlush, which restarts a 3-second UI timer. Its tick compares a snapshot of
 * the physical interfaces, allows at most one flush per 10 seconds, and hands the work to a
 * background task. That task refreshes the direct nameserver, asks the core's controller to flush
 * its DNS cache, flushes the OS cache and re-applies the outside-tunnel path. Address changes also
 * schedule a delayed IPv6 leak-guard recheck, which runs under mihomoGate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;

namespace BraroLin {
    sealed partial class LanvilinForm : Form {
        /// <summary>
        /// A major version below 10, such as 6, counts as legacy.
        /// </summary>
        static bool IsLegacyWindows() {
            return System.Environment.OSVersion.Version.Major < 10;
        }

        /// <summary>
        /// Chooses the WebView2 help link from IsLegacyWindows, so legacy systems get a different
        /// page.
        /// </summary>
        static string WebViewHelpLink() {
            return IsLegacyWindows()
                ? "vpnhost-help.example/help/windows-7/"
                : "developer.microsoft.com/microsoft-edge/webview2";
        }

        static bool IsOurFakeIp(byte[] octets) {
            return octets.Length == 4 && octets[0] == 28 && octets[1] == 0;
        }

        /// <summary>
        /// Matches four-byte addresses starting 198.18 or 198.19; PhysicalNetworkSnapshot uses this
        /// check and IsOurFakeIp to recognise tunnel adapters.
        /// </summary>
        static bool IsRouterFakeIp(byte[] octets) {
            return octets.Length == 4 && octets[0] == 198 && (octets[1] == 18 || octets[1] == 19);
        }

        /// <summary>
        /// Anonymous mode is active whenever anonModeServer is non-empty, and KillSwitchWanted then
        /// returns true even with the user's kill-switch toggle off.
        /// </summary>
        bool AnonActive { get { return !string.IsNullOrEmpty(anonModeServer); } }
        bool KillSwitchWanted { get { return killSwitchEnabled || AnonActive; } }

        /// <summary>
        /// Creates the hidden hotkey window lazily, and recreates it when its handle is zero, so
        /// callers get a handle whose messages reach HandleHotkey.
        /// </summary>
        IntPtr HotkeyHandle() {
            if (hotkeyWindow == null || hotkeyWindow.Handle == IntPtr.Zero)
                hotkeyWindow = new HotkeyMessageWindow(HandleHotkey);
            return hotkeyWindow.Handle;
        }

        /// <summary>
        /// On the UI thread the action runs inline; from other threads it is queued without
        /// waiting, and a failed BeginInvoke is swallowed, so the action may never run.
        /// </summary>
        void RunOnUi(Action action) {
            if (!InvokeRequired) { action(); return; }
            try { BeginInvoke((Delegate)action); } catch { }
        }

        bool CompatibilityProxyWanted() {
            return lastMihomoSystemProxy;
        }

        internal static string HostLogPath() { return hostLogFilePath; }
        /// <summary>
        /// Appends one line stamped with local time to the millisecond, as UTF-8 without a BOM. The
        /// directory is created before each write. The lock keeps this process's writers from
        /// interleaving, and any I/O error is dropped so logging never throws into callers.
        /// </summary>
        internal static void HostLog(string line) {
            try {
                var path = HostLogPath();
                var dir = System.IO.Path.GetDirectoryName(path);
                System.IO.Directory.CreateDirectory(dir);
                lock (hostLogLock) {
                    System.IO.File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + line + Environment.NewLine, new System.Text.UTF8Encoding(false));
                }
            } catch { }
        }

        static void FlushDnsCache() {
            // Any exception from the native flush is ignored.
            try { DnsFlushResolverCache(); } catch { }
        }

        static string ResolverCacheMarkerPath() {
            return System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ZenneMex", "core-session.marker");
        }

        /// <summary>
        /// Records staleness both in memory and as a marker file, so a later run that finds the
        /// file still owes a flush after this one exits.
        /// </summary>
        static void MarkResolverCacheDirty() {
            resolverCacheDirty = true;
            try { File.WriteAllText(ResolverCacheMarkerPath(), ""); } catch { }
        }

        /// <summary>
        /// Flushes only when forced, when the in-memory flag is set or when the marker file exists,
        /// then clears both; with force false and nothing pending it does nothing.
        /// </summary>
        static void FlushDnsCacheAfterCore(bool force) {
            var marker = ResolverCacheMarkerPath();
            if (!force && !resolverCacheDirty && !File.Exists(marker)) return;
            FlushDnsCache();
            resolverCacheDirty = false;
            try { File.Delete(marker); } catch { }
        }

        // DateTime.MinValue means no suspend was ever captured.
        static string PowerLogLine(bool resume, DateTime suspendedAt, DateTime now) {
            if (!resume) return "[power] suspend";
            // A suspend at 10:00 UTC and a resume at 10:45 give "resume after 45.0 min asleep"; a
            // missing suspend time or a clock that went backwards gives plain "resume". Invariant
            // culture keeps the dot as decimal separator.
            return suspendedAt == DateTime.MinValue || now < suspendedAt
                ? "[power] resume"
                : "[power] resume after " + (now - suspendedAt).TotalMinutes.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " min asleep";
        }

        /// <summary>
        /// Suspend only stores the time and logs it. Resume logs the sleep length, then forces a
        /// DNS recovery and an immediate watchdog pass. Every other mode is ignored.
        /// </summary>
        void OnPowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs args) {
            if (args.Mode == Microsoft.Win32.PowerModes.Suspend) {
                // UTC: DST jumps make local-time deltas run backwards.
                powerSuspendedAt = DateTime.UtcNow;
                HostLog(PowerLogLine(false, powerSuspendedAt, powerSuspendedAt));
                return;
            }
            if (args.Mode != Microsoft.Win32.PowerModes.Resume) return;
            HostLog(PowerLogLine(true, powerSuspendedAt, DateTime.UtcNow));
            ScheduleDnsRecoveryFlush("resume from sleep", true);
            ScheduleImmediateWatchdog(true);
        }

        void OnNetworkAddressChanged(object sender, EventArgs args) {
            // An address change clears the cabinet-mirror deadline and the CDN state for the
            // network, then schedules an unforced DNS recovery, a watchdog pass and an IPv6
            // recheck.
            System.Threading.Interlocked.Exchange(ref cabinetMirrorUntilTicks, 0);
            CdnForgetNetwork();
            ScheduleDnsRecoveryFlush("network changed", false);
            ScheduleImmediateWatchdog(false);
            ScheduleIpv6Recheck();
        }

        void ScheduleIpv6Recheck() {
            // Only meaningful while the core should run in full TUN mode, not route-only, and IPv6
            // is not already blocked.
            if (!mihomoShouldRun || !lastMihomoTun || lastMihomoRouteOnly || ipv6Blocked)
                return;
            // The compare-exchange lets at most one delayed recheck be pending, so a burst of
            // address events collapses into one pass.
            if (System.Threading.Interlocked.CompareExchange(ref ipv6RecheckScheduled, 1, 0) != 0)
                return;
            // Global IPv6 may show up after the connect-time check, and later
            // local-network changes need a fresh pass.
            System.Threading.Tasks.Task.Delay(3000).ContinueWith(t => {
                // The flag is cleared before the recheck, so an event during it can schedule
                // another; generation and intent are read after the delay.
                System.Threading.Interlocked.Exchange(ref ipv6RecheckScheduled, 0);
                try { RecheckIpv6LeakGuard(watchdogPolicy.Generation, runningCoreIntent); }
                catch (Exception ex) { HostLog("[ipv6] recheck failed: " + ex.Message); }
            });
        }

        void RecheckIpv6LeakGuard(int generation, int intent) {
            if (ipv6Blocked || !lastMihomoTun || lastMihomoRouteOnly) return;
            // Scan off the lock, and only take the lock when the answer changed.
            var signature = GlobalIpv6Signature();
            // An empty signature means no global IPv6 was found, so there is nothing to guard.
            if (signature.Length == 0) return;
            // A signature the guard already failed on is skipped, so the same address set is not
            // retried on every event.
            if (string.Equals(signature, ipv6GuardFailedFor, StringComparison.Ordinal)) return;
            lock (mihomoGate) {
                // Rechecked under the lock because the core may have been restarted or
                // reconfigured during the scan; a stale generation or intent abandons the pass.
                if (!IsCurrentCore(generation, intent) || ipv6Blocked
                    || !lastMihomoTun || lastMihomoRouteOnly) return;
                if (string.Equals(signature, ipv6GuardFailedFor, StringComparison.Ordinal)) return;
                HostLog("[ipv6] global IPv6 appeared after connect");
                ApplyIpv6LeakGuard(true, false);
            }
            // Clearing lastReportedFirewallOff forces the next report to be sent even if the
            // cached value matched.
            if (ipv6Blocked) {
                lastReportedFirewallOff = null;
                ReportFirewallStateIfChanged();
                PostKillSwitchState();
            }
        }

        /// <summary>
        /// Does nothing unless the core should run. The timer is created and restarted on the UI
        /// thread; each call pushes the tick 3 seconds out, the last reason wins, and a force flag
        /// stays set until a tick consumes it.
        /// </summary>
        void ScheduleDnsRecoveryFlush(string reason, bool force) {
            if (!mihomoShouldRun) return;
            try {
                BeginInvoke((Action)(() => {
                    if (dnsRecoveryTimer == null) {
                        dnsRecoveryTimer = new System.Windows.Forms.Timer();
                        dnsRecoveryTimer.Interval = 3000;
                        dnsRecoveryTimer.Tick += DnsRecoveryTick;
                    }
                    dnsRecoveryReason = reason;
                    if (force) dnsRecoveryForced = true;
                    dnsRecoveryTimer.Stop();
                    dnsRecoveryTimer.Start();
                }));
            } catch { }
        }

        void DnsRecoveryTick(object sender, EventArgs args) {
            // The timer acts one-shot: it is stopped here and restarted only by a new schedule or
            // the rate-limit retry.
            if (dnsRecoveryTimer != null) dnsRecoveryTimer.Stop();
            if (!mihomoShouldRun) return;
            var current = PhysicalNetworkSnapshot();
            bool forced = dnsRecoveryForced;
            if (!forced) {
                // On the unforced path the first tick only records a baseline; later ticks compare
                // against it, and the pending flag survives until a flush runs.
                if (!networkSnapshotTaken) {
                    networkSnapshot = current;
                    networkSnapshotTaken = true;
                    return;
                }
                if (current != networkSnapshot) {
                    networkSnapshotDiff = DescribeNetworkChange(networkSnapshot, current);
                    dnsRecoveryPending = true;
                    if (AppNotices.UnderlayLost(networkSnapshot, current)) {
                        dnsRecoveryUnderlayLost = true;
                    }
                }
                networkSnapshot = current;
                if (!dnsRecoveryPending) return;
            } else {
                // A forced tick resets the baseline without computing a diff.
                networkSnapshot = current;
                networkSnapshotTaken = true;
            }
            // If the last flush was under 10 seconds ago, the timer restarts and the tick retries
            // 3 seconds later with its pending state kept.
            if ((DateTime.UtcNow - lastDnsRecoveryFlushUtc).TotalSeconds < 10) {
                if (dnsRecoveryTimer != null) dnsRecoveryTimer.Start();
                return;
            }
            // Shared state is copied and cleared on the UI thread before the task starts, so
            // events arriving during the flush begin a fresh cycle.
            lastDnsRecoveryFlushUtc = DateTime.UtcNow;
            dnsRecoveryPending = false;
            dnsRecoveryForced = false;
            var reason = dnsRecoveryReason;
            var diff = networkSnapshotDiff;
            networkSnapshotDiff = "";
            bool underlayLost = dnsRecoveryUnderlayLost;
            dnsRecoveryUnderlayLost = false;
            System.Threading.Tasks.Task.Run(delegate {
                // Resolvers are refreshed only on the unforced, network-change path; a forced
                // resume skips that step.
                RunDnsRecoveryFlush(reason, diff, !forced);
                if (underlayLost) SoftResetAfterNetworkSwitch();
            });
        }

        // Closes the core's connections after the network they went through
        // is gone; a core that has exited is left alone.
        void SoftResetAfterNetworkSwitch() {
            // Needs the soft-reset setting and a live core process; the DELETE to the connections
            // endpoint gets a 3-second timeout.
            if (!netSwitchSoftReset || !mihomoShouldRun) return;
            if (mihomoProcess == null || mihomoProcess.HasExited) return;
            bool closed = SendControllerRequest("DELETE", ControllerConnectionsUrl, "", 3000);
            HostLog("[net-switch] network the traffic went through is gone - core connections " + (closed ? "closed, core untouched" : "close failed"));
        }

        void RunDnsRecoveryFlush(string reason, string diff, bool refreshResolvers) {
            // The nameserver refresh runs before the core's cache flush, then the OS cache is
            // flushed; in TUN mode with a stored profile the outside-tunnel path is re-applied,
            // and its failure is only logged.
            if (refreshResolvers) RefreshDirectNameserver();
            bool coreFlushed = SendControllerRequest("POST", ControllerDnsFlushUrl, "", 3000);
            FlushDnsCache();
            HostLog("[dns-recovery] " + reason + (string.IsNullOrEmpty(diff) ? "" : " (" + diff + ")") + " - core dns cache " + (coreFlushed ? "flushed" : "flush failed"));
            if (mihomoShouldRun && lastMihomoTun && !string.IsNullOrEmpty(lastMihomoProfile)) {
                try { ApplyOutsideTunnelNativePath(lastMihomoProfile); }
                catch (Exception ex) { HostLog("[outside-tunnel] re-apply after network change failed: " + ex.Message); }
            }
        }

        static string PhysicalNetworkSnapshot() {
            var parts = new List<string>();
            try {
                foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()) {
                    try {
                        if (ni.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                        if (ni.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) continue;
                        var props = ni.GetIPProperties();
                        var ips = new List<string>();
                        var gws = new List<string>();
                        var dns = new List<string>();
                        bool isOurTun = false;
                        foreach (var ip in props.UnicastAddresses) {
                            if (ip.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
                            var b = ip.Address.GetAddressBytes();
                            if (IsOurFakeIp(b) || IsRouterFakeIp(b)) { isOurTun = true; break; }
                            ips.Add(ip.Address.ToString());
                        }
                        if (isOurTun) continue;
                        foreach (var gw in props.GatewayAddresses) {
                            if (gw.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
                            gws.Add(gw.Address.ToString());
                        }
                        foreach (var d in props.DnsAddresses) {
                            if (d.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
                            dns.Add(d.ToString());
                        }
                        // An interface with neither IPv4 addresses nor DNS servers adds nothing.
                        if (ips.Count == 0 && dns.Count == 0) continue;
                        ips.Sort(StringComparer.Ordinal);
                        gws.Sort(StringComparer.Ordinal);
                        dns.Sort(StringComparer.Ordinal);
                        parts.Add(ni.Name + " ip=" + string.Join(",", ips.ToArray()) + " gw=" + string.Join(",", gws.ToArray()) + " dns=" + string.Join(",", dns.ToArray()));
                    } catch { }
                }
            } catch { }
            parts.Sort(StringComparer.Ordinal);
            return string.Join("; ", parts.ToArray());
        }

        // Per-line diff of two snapshots: added lines with "+", removed with "-".
        static string DescribeNetworkChange(string before, string after) {
            // Before "A; B" and after "B; C" give "+ C | - A"; identical snapshots give "".
            var beforeSet = new List<string>(before.Split(new string[] { "; " }, StringSplitOptions.RemoveEmptyEntries));
            var afterSet = new List<string>(after.Split(new string[] { "; " }, StringSplitOptions.RemoveEmptyEntries));
            var changed = new List<string>();
            foreach (var line in afterSet) if (!beforeSet.Contains(line)) changed.Add("+ " + line);
            foreach (var line in beforeSet) if (!afterSet.Contains(line)) changed.Add("- " + line);
            return changed.Count == 0 ? "" : string.Join(" | ", changed.ToArray());
        }

        // Rebuilds the profile's direct-nameserver and hot-pushes it to the
        // core; on refusal the previous profile is written back.
        void RefreshDirectNameserver() {
            try {
                // Skipped when there is no stored profile, no live core, or anonymous mode is
                // active.
                if (string.IsNullOrEmpty(lastMihomoProfile)) return;
                if (mihomoProcess == null || mihomoProcess.HasExited) return;
                if (!string.IsNullOrEmpty(anonModeServer)) return;
                // Preserve the line endings the profile was read with.
                var crlf = lastMihomoProfile.IndexOf("\r\n", StringComparison.Ordinal) >= 0;
                var profile = crlf ? lastMihomoProfile.Replace("\r\n", "\n") : lastMihomoProfile;
                var refreshed = EnsureDirectNameserver(profile);
                // An unchanged rebuild means there is nothing to push.
                if (refreshed == profile) return;
                if (crlf) refreshed = refreshed.Replace("\n", "\r\n");
                var activePath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "ZenneMex", "profiles", "active.yaml");
                File.WriteAllText(activePath, refreshed, new System.Text.UTF8Encoding(false));
                // The core is asked to hot-load active.yaml by path with an empty payload, with a
                // 4.5-second timeout.
                var hotBody = serializer.Serialize(new Dictionary<string, object> { { "path", activePath }, { "payload", "" } });
                if (!SendControllerRequest("PUT", ControllerConfigHotUrl, hotBody, 4500)) {
                    // On refusal the previous text is written back, and lastMihomoProfile changes
                    // only on success.
                    File.WriteAllText(activePath, lastMihomoProfile, new System.Text.UTF8Encoding(false));
                    HostLog("[dns-recovery] direct-nameserver refresh refused by controller");
                    return;
                }
                lastMihomoProfile = refreshed;
                HostLog("[dns-recovery] direct-nameserver rebuilt for the new network");

            } catch (Exception ex) {
                HostLog("[dns-recovery] direct-nameserver refresh failed: " + ex.Message);
            }
        }

        protected override CreateParams CreateParams {
            get {
                CreateParams cp = base.CreateParams;
                // Three window-style bits are ORed into the base parameters each time the form's
                // handle is created.
                cp.Style |= 0x00080000 | 0x00020000 | 0x00010000;
                return cp;
            }
        }
    }
}
