/*
 * Manages two things: the app's Task Scheduler entries and the kill switch lifecycle around
 * updates and firewall changes. Task XML is built here, and schtasks.exe is run to query and
 * delete tasks. For updates, a timestamped hold marker next to the kill switch state file lets a
 * block outlive the process; the next start adopts it if the marker is under 180 s old, and a
 * one-shot scheduled task is the fallback. Allow rules are added through netsh under
 * killSwitchArmLock, and killSwitchLock guards the engaged state. When Windows Firewall is off, a
 * WFP filter set is used instead, and whether WFP can be opened is cached in static fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace BraroLin {
    internal sealed partial class LanvilinForm {
        /// <summary>
        /// Returns task XML with a logon trigger for the current user's SID that runs the launcher
        /// with --guard at the highest available run level. PT0S sets no execution time limit, and
        /// IgnoreNew stops a second guard starting while one runs. Both paths are XML-escaped with
        /// SecurityElement.Escape, so a path containing &amp; or &lt; still yields valid XML.
        /// </summary>
        private static string BuildGuardWatcherTaskXml(string launcherPath) {
            string userSid = System.Security.Principal.WindowsIdentity.GetCurrent().User.Value;
            string exe = System.Security.SecurityElement.Escape(launcherPath);
            string dir = System.Security.SecurityElement.Escape(Path.GetDirectoryName(launcherPath));
            return "<?xml version=\"1.0\" encoding=\"UTF-16\"?>\n"
                + "<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">\n"
                + "  <RegistrationInfo>\n"
                + "    <Description>Gives the network back (system proxy, kill switch block) if ZenneMex was closed abnormally.</Description>\n"
                + "  </RegistrationInfo>\n"
                + "  <Principals>\n"
                + "    <Principal id=\"Author\">\n"
                + "      <UserId>" + userSid + "</UserId>\n"
                + "      <LogonType>InteractiveToken</LogonType>\n"
                + "      <RunLevel>HighestAvailable</RunLevel>\n"
                + "    </Principal>\n"
                + "  </Principals>\n"
                + "  <Settings>\n"
                + "    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>\n"
                + "    <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>\n"
                + "    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>\n"
                + "    <ExecutionTimeLimit>PT0S</ExecutionTimeLimit>\n"
                + "    <IdleSettings>\n"
                + "      <StopOnIdleEnd>false</StopOnIdleEnd>\n"
                + "      <RestartOnIdle>false</RestartOnIdle>\n"
                + "    </IdleSettings>\n"
                + "  </Settings>\n"
                + "  <Triggers>\n"
                + "    <LogonTrigger>\n"
                + "      <UserId>" + userSid + "</UserId>\n"
                + "    </LogonTrigger>\n"
                + "  </Triggers>\n"
                + "  <Actions Context=\"Author\">\n"
                + "    <Exec>\n"
                + "      <Command>" + exe + "</Command>\n"
                + "      <Arguments>--guard</Arguments>\n"
                + "      <WorkingDirectory>" + dir + "</WorkingDirectory>\n"
                + "    </Exec>\n"
                + "  </Actions>\n"
                + "</Task>";
        }

        /// <summary>
        /// Same principal and settings as the guard task, but the Triggers element is empty, so
        /// nothing starts this task by itself. It runs only when started explicitly, launching the
        /// executable without arguments from its own folder.
        /// </summary>
        private static string BuildLaunchTaskXml(string exePath) {
            string userSid = System.Security.Principal.WindowsIdentity.GetCurrent().User.Value;
            string exe = System.Security.SecurityElement.Escape(exePath);
            string dir = System.Security.SecurityElement.Escape(Path.GetDirectoryName(exePath));
            return "<?xml version=\"1.0\" encoding=\"UTF-16\"?>\n"
                + "<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">\n"
                + "  <RegistrationInfo>\n"
                + "    <Description>Starts ZenneMex with the rights it needs, without a UAC prompt.</Description>\n"
                + "  </RegistrationInfo>\n"
                + "  <Principals>\n"
                + "    <Principal id=\"Author\">\n"
                + "      <UserId>" + userSid + "</UserId>\n"
                + "      <LogonType>InteractiveToken</LogonType>\n"
                + "      <RunLevel>HighestAvailable</RunLevel>\n"
                + "    </Principal>\n"
                + "  </Principals>\n"
                + "  <Settings>\n"
                + "    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>\n"
                + "    <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>\n"
                + "    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>\n"
                + "    <ExecutionTimeLimit>PT0S</ExecutionTimeLimit>\n"
                + "    <IdleSettings>\n"
                + "      <StopOnIdleEnd>false</StopOnIdleEnd>\n"
                + "      <RestartOnIdle>false</RestartOnIdle>\n"
                + "    </IdleSettings>\n"
                + "  </Settings>\n"
                + "  <Triggers />\n"
                + "  <Actions Context=\"Author\">\n"
                + "    <Exec>\n"
                + "      <Command>" + exe + "</Command>\n"
                + "      <WorkingDirectory>" + dir + "</WorkingDirectory>\n"
                + "    </Exec>\n"
                + "  </Actions>\n"
                + "</Task>";
        }

        /// <summary>
        /// Reports autostart as on only when schtasks /Query finds the task, which means exit code
        /// 0. Any exception from starting schtasks is swallowed and reads as off. "ok" is true in
        /// every result.
        /// </summary>
        private object GetAutostart() {
            bool enabled = false;
            try {
                enabled = RunSchtasks("/Query /TN \"ZenneMex Autostart\"") == 0;
            } catch { }
            return new Dictionary<string, object> { { "ok", true }, { "enabled", enabled } };
        }

        /// <summary>
        /// A null payload, a missing "enabled" key or a false value all mean disable.
        /// Convert.ToBoolean accepts bools and "true"/"false" strings, and throws on other strings
        /// such as "yes".
        /// </summary>
        private object SetAutostart(Dictionary<string, object> payload) {
            bool enabled = payload != null && payload.ContainsKey("enabled") && Convert.ToBoolean(payload["enabled"]);
            int code;
            if (enabled) {
                string exe = Application.ExecutablePath;
                // /F replaces an existing task of the same name, so enabling twice does not fail.
                // The executable path is wrapped in escaped quotes inside /TR, which keeps a path
                // with spaces as one command with --autostart as its argument.
                code = RunSchtasks("/Create /F /RL HIGHEST /SC ONLOGON /TN \"ZenneMex Autostart\" /TR \"\\\"" + exe + "\\\" --autostart\"");
            } else {
                /* Deleting a task that does not exist also fails, which must
                   not be reported as a failed disable. */
                code = RunSchtasks("/Delete /F /TN \"ZenneMex Autostart\"");
                // Example: the delete returns 1 because no task exists; the query then also fails,
                // so code becomes 0 and the disable counts as done. If the query still finds the
                // task, the original failure code stays.
                if (code != 0 && RunSchtasks("/Query /TN \"ZenneMex Autostart\"") != 0) {
                    code = 0;
                }
            }
            // Any nonzero exit code surfaces to the caller as an exception rather than as ok=false
            // in the result.
            if (code != 0) {
                throw new InvalidOperationException("schtasks failed with exit code " + code);
            }
            return new Dictionary<string, object> { { "ok", true }, { "enabled", enabled } };
        }

        /// <summary>
        /// Lives in the roaming application data folder of the current user, so each Windows user
        /// has a separate state file. The hold marker and allow-rule files are derived from this
        /// same path.
        /// </summary>
        private static string KillSwitchStatePath() {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZenneMex", "killswitch.state");
        }

        private static string KillSwitchUpdateHoldPath() {
            return KillSwitchStatePath() + ".update-hold";
        }

        /* Keeps the kill switch block engaged through an update install, so
           no traffic leaves outside the tunnel while the new version starts. */
        private bool BeginKillSwitchUpdateHold() {
            // A hold is only attempted when the kill switch is wanted, the core is meant to run,
            // the user has not released the block, and the process is elevated. Otherwise the
            // caller gets false and no marker is written.
            if (!KillSwitchWanted || !mihomoShouldRun || killSwitchUserReleased || !IsAdministrator()) {
                return false;
            }
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(KillSwitchUpdateHoldPath()));
                // The marker holds UTC ticks as an invariant-culture integer without a BOM, which
                // is exactly the format UpdateHoldMarkerFresh and AdoptKillSwitchUpdateHold parse
                // back.
                File.WriteAllText(KillSwitchUpdateHoldPath(), DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture),
                    new UTF8Encoding(false));
            } catch (Exception ex) {
                HostLog("[update] kill switch hold marker not written: " + ex.Message);
                return false;
            }
            // The hold flag is set before engaging, so EngageKillSwitch already sees the hold. The
            // second argument marks the engagement as planned.
            killSwitchUpdateHold = true;
            EngageKillSwitch("update install", true);
            bool held;
            lock (killSwitchLock) {
                // Held means three things: the block is engaged, it did not go through WFP
                // (killSwitchWfp is null), and the state file exists. This check is read under
                // killSwitchLock so it matches one consistent engagement.
                held = killSwitchEngaged && killSwitchWfp == null && File.Exists(KillSwitchStatePath());
            }
            if (!held) {
                /* Only a block kept by the firewall policy outlives this
                   process; a WFP-only block cannot be counted on. */
                EndKillSwitchUpdateHold("block not engaged by the firewall policy");
                return false;
            }
            HostLog("[update] kill switch block kept for the install");
            RegisterUpdateHoldRecoveryTask();
            return true;
        }

        /// <summary>
        /// Undoes every step of BeginKillSwitchUpdateHold: clears the flag, deletes the marker
        /// while ignoring a missing file or other errors, removes the recovery task and releases
        /// the block. It is used both when a hold cannot be kept and when it ends normally.
        /// </summary>
        private void EndKillSwitchUpdateHold(string reason) {
            killSwitchUpdateHold = false;
            try {
                File.Delete(KillSwitchUpdateHoldPath());
            } catch { }
            RemoveUpdateHoldRecoveryTask();
            ReleaseKillSwitch("update hold ended: " + reason);
        }

        /* If the new version never comes back, this one-shot task runs the
           app's recovery mode, which gives the network back. */
        private static void RegisterUpdateHoldRecoveryTask() {
            try {
                // Example: registered at 10:00:00, the task may start at 10:04:00 and its trigger
                // ends at 10:34:00. Starting at 240 s is later than the 180 s in which a new
                // process would still adopt the marker.
                DateTime start = DateTime.Now.AddSeconds(240);
                DateTime end = start.AddMinutes(30);
                int code = CreateTaskFromXml(UpdateHoldRecoveryTaskName,
                    BuildUpdateHoldRecoveryTaskXml(Application.ExecutablePath, start, end), "[update] recovery task");
                HostLog("[update] recovery task at " + start.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + " registered exit=" + code);
            } catch (Exception ex) {
                HostLog("[update] recovery task not registered: " + ex.Message);
            }
        }

        private static void RemoveUpdateHoldRecoveryTask() {
            try {
                // The query comes first so that no delete runs, and nothing is logged, when the
                // task was never registered or has already deleted itself after expiring.
                if (RunSchtasks("/Query /TN \"" + UpdateHoldRecoveryTaskName + "\"") != 0) {
                    return;
                }
                int code = RunSchtasks("/Delete /F /TN \"" + UpdateHoldRecoveryTaskName + "\"");
                HostLog("[update] recovery task removed exit=" + code);
            } catch (Exception ex) {
                HostLog("[update] recovery task not removed: " + ex.Message);
            }
        }

        /// <summary>
        /// Boundaries are local times without an offset, matching DateTime.Now in
        /// RegisterUpdateHoldRecoveryTask. StartWhenAvailable lets a missed start run late, each
        /// run is capped at five minutes by PT5M, and DeleteExpiredTaskAfter PT0S removes the task
        /// once its end boundary has passed. The action runs the executable with
        /// --release-orphaned-guards.
        /// </summary>
        internal static string BuildUpdateHoldRecoveryTaskXml(string exePath, DateTime start, DateTime end) {
            string userSid = System.Security.Principal.WindowsIdentity.GetCurrent().User.Value;
            string exe = System.Security.SecurityElement.Escape(exePath);
            string dir = System.Security.SecurityElement.Escape(Path.GetDirectoryName(exePath));
            return "<?xml version=\"1.0\" encoding=\"UTF-16\"?>\n"
                + "<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">\n"
                + "  <RegistrationInfo>\n"
                + "    <Description>Returns internet access if ZenneMex did not start after an update while its kill switch block was kept.</Description>\n"
                + "  </RegistrationInfo>\n"
                + "  <Principals>\n"
                + "    <Principal id=\"Author\">\n"
                + "      <UserId>" + userSid + "</UserId>\n"
                + "      <LogonType>InteractiveToken</LogonType>\n"
                + "      <RunLevel>HighestAvailable</RunLevel>\n"
                + "    </Principal>\n"
                + "  </Principals>\n"
                + "  <Settings>\n"
                + "    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>\n"
                + "    <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>\n"
                + "    <StartWhenAvailable>true</StartWhenAvailable>\n"
                + "    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>\n"
                + "    <ExecutionTimeLimit>PT5M</ExecutionTimeLimit>\n"
                + "    <DeleteExpiredTaskAfter>PT0S</DeleteExpiredTaskAfter>\n"
                + "    <IdleSettings>\n"
                + "      <StopOnIdleEnd>false</StopOnIdleEnd>\n"
                + "      <RestartOnIdle>false</RestartOnIdle>\n"
                + "    </IdleSettings>\n"
                + "  </Settings>\n"
                + "  <Triggers>\n"
                + "    <TimeTrigger>\n"
                + "      <StartBoundary>" + start.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture) + "</StartBoundary>\n"
                + "      <EndBoundary>" + end.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture) + "</EndBoundary>\n"
                + "    </TimeTrigger>\n"
                + "  </Triggers>\n"
                + "  <Actions Context=\"Author\">\n"
                + "    <Exec>\n"
                + "      <Command>" + exe + "</Command>\n"
                + "      <Arguments>--release-orphaned-guards</Arguments>\n"
                + "      <WorkingDirectory>" + dir + "</WorkingDirectory>\n"
                + "    </Exec>\n"
                + "  </Actions>\n"
                + "</Task>";
        }

        /// <summary>
        /// ageSeconds stays -1 whenever the method returns false before computing an age. Every
        /// read or parse error also yields false.
        /// </summary>
        private static bool UpdateHoldMarkerFresh(out double ageSeconds) {
            ageSeconds = -1;
            try {
                string holdPath = KillSwitchUpdateHoldPath();
                if (!File.Exists(holdPath)) {
                    return false;
                }
                long ticks;
                // A non-numeric, empty or non-positive marker counts as not fresh.
                if (!long.TryParse(File.ReadAllText(holdPath).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out ticks) || ticks <= 0) {
                    return false;
                }
                ageSeconds = (DateTime.UtcNow - new DateTime(ticks, DateTimeKind.Utc)).TotalSeconds;
                // Example: a marker written 100 s ago gives 100, which is fresh; one written 200 s
                // ago gives 200, which is stale. A negative age, from a clock set back or a future
                // timestamp, is also rejected.
                return ageSeconds >= 0 && ageSeconds <= 180;
            } catch {
                return false;
            }
        }

        /// <summary>Takes over a kill switch block kept through an update. Returns false when there is no fresh
        /// hold marker to adopt.</summary>
        private bool AdoptKillSwitchUpdateHold() {
            // The marker is deleted before any freshness check, so a marker is consumed exactly
            // once whether or not it is adopted.
            string holdPath = KillSwitchUpdateHoldPath();
            long ticks = 0;
            try {
                if (!File.Exists(holdPath)) {
                    return false;
                }
                // A failed parse leaves ticks at 0, which becomes an age of -1 below, so an
                // unreadable marker is ignored and logged as age -1.
                long.TryParse(File.ReadAllText(holdPath).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out ticks);
            } catch { }
            try {
                File.Delete(holdPath);
            } catch { }
            // Unlike UpdateHoldMarkerFresh, adoption also needs the kill switch state file on disk
            // and administrator rights; the block it takes over is the firewall-policy one that
            // persisted from the previous process.
            double ageSeconds = ticks > 0 ? (DateTime.UtcNow - new DateTime(ticks, DateTimeKind.Utc)).TotalSeconds : -1;
            /* A marker counts only while it is fresh and the firewall-policy
               block state is still on disk. */
            if (ageSeconds < 0 || ageSeconds > 180 || !File.Exists(KillSwitchStatePath()) || !IsAdministrator()) {
                HostLog("[killswitch] update hold marker ignored (age " + Math.Round(ageSeconds) + " s)");
                return false;
            }
            lock (killSwitchLock) {
                // Only the flags are set here. No rules are added, because the block from before
                // the update is already in place, and it is marked as a planned restart.
                killSwitchEngaged = true;
                killSwitchPlannedRestart = true;
            }
            HostLog("[killswitch] block kept after the update (marker " + Math.Round(ageSeconds) + " s old), waiting for the VPN");
            updateRecoveryTaskPending = true;
            /* The block is released if the VPN has not resumed in time. */
            System.Threading.ThreadPool.QueueUserWorkItem(delegate {
                // The watchdog sleeps for UpdateHoldResumeSeconds and then does nothing if the
                // core has been started again or the block has already been released.
                System.Threading.Thread.Sleep(UpdateHoldResumeSeconds * 1000);
                if (mihomoShouldRun) {
                    return;
                }
                bool engaged;
                lock (killSwitchLock) {
                    engaged = killSwitchEngaged;
                }
                if (!engaged) {
                    return;
                }
                ReleaseKillSwitch("update hold: VPN did not resume in " + UpdateHoldResumeSeconds + " s");
                // Waiting up to 10 s lets queued allow-rule work finish before the rules are
                // removed. The forced disarm removes rules even though killSwitchRulesArmed was
                // never set in this process, since adoption only set the engaged flags.
                WaitForAllowRulesWork(10000);
                DisarmKillSwitchRules("update hold expired", true);
            });
            return true;
        }

        /// <summary>
        /// Sits beside the state file and is read by FirewallAllowRules.Restore when it exists.
        /// </summary>
        private static string KillSwitchAllowRulesPath() {
            return KillSwitchStatePath() + ".allow-rules.json";
        }

        private static void RestoreKillSwitchAllowRules() {
            /* Nothing to restore without a saved state. */
            if (File.Exists(KillSwitchAllowRulesPath())) {
                // The policy handle from OpenPolicy is released in the finally block even when
                // Restore throws, and the exception still propagates to the caller.
                object policy = FirewallAllowRules.OpenPolicy();
                try {
                    FirewallAllowRules.Restore(KillSwitchAllowRulesPath(), policy);
                } finally {
                    FirewallAllowRules.Release(policy);
                }
            }
        }

        /// <summary>
        /// Work items run one at a time in enqueue order because each is a continuation of the
        /// previous tail. allowRulesChainLock makes read-then-replace of the tail atomic, so two
        /// callers cannot both chain onto the same task.
        /// </summary>
        private void EnqueueAllowRulesWork(string what, Action work) {
            lock (allowRulesChainLock) {
                // ContinueWith without options runs whatever state the previous task ended in.
                // Catching here also keeps every link completing normally, so one failure does not
                // fault later work.
                allowRulesChain = allowRulesChain.ContinueWith(delegate {
                    try {
                        work();
                    } catch (Exception ex) {
                        HostLog("[killswitch] " + what + " failed: " + ex.Message);
                    }
                }, TaskScheduler.Default);
            }
        }

        /// <summary>
        /// Only work queued up to the moment of the snapshot is awaited; items added afterwards are
        /// not. A timeout is logged and otherwise ignored, so the caller continues regardless.
        /// </summary>
        private void WaitForAllowRulesWork(int timeoutMs) {
            Task tail;
            lock (allowRulesChainLock) {
                tail = allowRulesChain;
            }
            try {
                if (!tail.Wait(timeoutMs)) {
                    HostLog("[killswitch] allow-rule work still running after " + timeoutMs + "ms");
                }
            } catch { }
        }

        /// <summary>
        /// killSwitchEnabled is stored before anything else, so the reply and later checks reflect
        /// the new choice even when the block itself stays on.
        /// </summary>
        private object SetKillSwitch(Dictionary<string, object> payload) {
            bool enabled = payload != null && payload.ContainsKey("enabled") && Convert.ToBoolean(payload["enabled"]);
            killSwitchEnabled = enabled;
            HostLog("[killswitch] setting enabled=" + enabled);
            /* The block stays while the anonymous mode is on. */
            if (!enabled && AnonActive) {
                HostLog("[killswitch] stays on while the anonymous mode is on");
            } else if (!enabled) {
                ReleaseKillSwitch("kill switch turned off");
                RequestKillSwitchRules(false, "kill switch turned off");
            } else if (mihomoShouldRun) {
                RequestKillSwitchRules(true, "kill switch turned on while connected");
            }
            // The returned firewallOff is true only when the firewall is off and WFP is also
            // unusable. Example: firewall off with WFP usable gives firewallOff=false and logs
            // that WFP filters will be used; firewall off without WFP gives true and the warning.
            bool? firewall = FirewallAllowRules.IsFirewallOff();
            lastReportedFirewallOff = firewall;
            if (enabled && firewall == true) {
                HostLog(KillSwitchFirewallWarning(firewall)
                    ? "[killswitch] warning: Windows Firewall is off, the block cannot work"
                    : "[killswitch] Windows Firewall is off — the block will use WFP filters");
            }
            return new Dictionary<string, object> {
                { "ok", true }, { "enabled", killSwitchEnabled }, { "engaged", killSwitchEngaged },
                { "firewallOff", KillSwitchFirewallWarning(firewall) }, { "ipv6Guarded", ipv6Blocked }
            };
        }

        /// <summary>
        /// All rules are outbound and share the "ZenneMex Kill Switch" name prefix.
        /// </summary>
        private void AddKillSwitchAllowRules(List<string> outside) {
            // AnonActive is read once, so every rule in this pass follows the same mode even if
            // the mode flips while netsh runs.
            bool anon = AnonActive;
            string exe = Application.ExecutablePath;
            if (anon) {
                HostLog("[killswitch] anonymous mode: no allow rules for the app and the DNS client");
                /* In anonymous mode the DNS client may not query DNS servers
                   on the local networks. */
                string dnscache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "svchost.exe");
                // Two block rules limit the DNS client service: one for UDP port 53, one for TCP
                // ports 53 and 853. Both cover the 10/8, 172.16/12, 192.168/16 and 169.254/16
                // ranges.
                RunNetsh("advfirewall firewall add rule name=\"ZenneMex Kill Switch (anonymous: no LAN DNS)\" dir=out action=block enable=yes profile=any program=\"" + dnscache + "\" service=dnscache protocol=UDP remoteport=53 remoteip=10.0.0.0/8,172.16.0.0/12,192.168.0.0/16,169.254.0.0/16");
                RunNetsh("advfirewall firewall add rule name=\"ZenneMex Kill Switch (anonymous: no LAN DNS)\" dir=out action=block enable=yes profile=any program=\"" + dnscache + "\" service=dnscache protocol=TCP remoteport=53,853 remoteip=10.0.0.0/8,172.16.0.0/12,192.168.0.0/16,169.254.0.0/16");
            } else if (IsSafeNetshPath(exe)) {
                // In normal mode the app executable gets an outbound allow rule only if
                // IsSafeNetshPath accepts its path; a rejected path is logged and gets no rule.
                RunNetsh("advfirewall firewall add rule name=\"ZenneMex Kill Switch (app)\" dir=out action=allow enable=yes profile=any program=\"" + exe + "\"");
            } else {
                HostLog("[killswitch] refusing to build a rule for an unsafe app path");
            }
            /* The core gets its own allow rule in both modes. */
            try {
                // A failure to resolve the core binary, or an empty result, skips only the core
                // rule; the remaining rules are still added.
                string mihomo = ResolveMihomoBinary();
                if (!string.IsNullOrEmpty(mihomo) && IsSafeNetshPath(mihomo)) {
                    RunNetsh("advfirewall firewall add rule name=\"ZenneMex Kill Switch (core)\" dir=out action=allow enable=yes profile=any program=\"" + mihomo + "\"");
                }
            } catch (Exception ex) {
                HostLog("[killswitch] core allow-rule skipped: " + ex.Message);
            }
            // LAN, DHCP and loopback allow rules are added in both modes and do not depend on any
            // path.
            RunNetsh("advfirewall firewall add rule name=\"ZenneMex Kill Switch (LAN)\" dir=out action=allow enable=yes profile=any remoteip=LocalSubnet");
            /* DHCP renewals go to the broadcast address, which the LocalSubnet
               rule does not cover. */
            RunNetsh("advfirewall firewall add rule name=\"ZenneMex Kill Switch (DHCP)\" dir=out action=allow enable=yes profile=any protocol=UDP remoteport=67,68");
            RunNetsh("advfirewall firewall add rule name=\"ZenneMex Kill Switch (loopback)\" dir=out action=allow enable=yes profile=any remoteip=127.0.0.0/8");
            string svchost = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "svchost.exe");
            /* Skipped with anonymity on, which keeps the DNS client off
               local servers. */
            if (!anon) {
                if (IsSafeNetshPath(svchost)) {
                    RunNetsh("advfirewall firewall add rule name=\"ZenneMex Kill Switch (DNS)\" dir=out action=allow enable=yes profile=any program=\"" + svchost + "\" service=dnscache protocol=UDP remoteport=53");
                } else {
                    HostLog("[killswitch] refusing to build the DNS rule for an unsafe system path");
                }
            }
            /* Addresses the tunnel itself must reach outside the tunnel. */
            if (outside.Count > 0) {
                // Example: outside holding two addresses adds one rule with remoteip set to both,
                // comma-separated. An empty list adds no rule, since netsh needs a remote address.
                RunNetsh("advfirewall firewall add rule name=\"ZenneMex Kill Switch (outside tunnel)\" dir=out action=allow enable=yes profile=any remoteip=" + string.Join(",", outside.ToArray()));
            }
        }

        /* Adding the rules forks netsh, so it is done ahead of the block
           engaging. No-op when already armed for the current mode. */
        private void ArmKillSwitchRules(string reason) {
            // Arm, Refresh and Disarm all serialize on killSwitchArmLock. Monitor locks are
            // reentrant, so the nested calls from RequestKillSwitchRules and
            // RefreshKillSwitchRulesAfterEngage on the same thread do not deadlock.
            lock (killSwitchArmLock) {
                // Only a mode change forces a rebuild here. A change in the outside-tunnel
                // addresses is handled by RefreshKillSwitchRulesAfterEngage, which compares
                // against killSwitchArmedOutside.
                if (killSwitchRulesArmed && killSwitchArmedAnon == AnonActive) {
                    return; /* already armed for this mode */
                }
                // Without elevation the method returns with killSwitchRulesArmed still false, so a
                // later call tries again.
                if (!IsAdministrator()) {
                    return;
                }
                /* Always rebuild: rules left from before are removed first. */
                Stopwatch sw = Stopwatch.StartNew();
                List<string> outside = OutsideTunnelAllowAddresses();
                RemoveKillSwitchRules();
                AddKillSwitchAllowRules(outside);
                // The mode and address list recorded here are what the early return and the
                // refresh compare against. Rules are marked armed only after
                // AddKillSwitchAllowRules has returned.
                killSwitchArmedAnon = AnonActive;
                killSwitchArmedOutside = string.Join(",", outside.ToArray());
                killSwitchRulesArmed = true;
                HostLog("[killswitch] allow rules prepared (" + reason + ") in " + sw.ElapsedMilliseconds + "ms");
            }
        }

        /* The outside-tunnel addresses can change after the block engaged;
           the one rule that lists them is refreshed when they did. */
        private void RefreshKillSwitchRulesAfterEngage() {
            // The arm lock is taken before the kill switch lock, the same order
            // DisarmKillSwitchRules uses.
            lock (killSwitchArmLock) {
                bool engaged;
                lock (killSwitchLock) {
                    engaged = killSwitchEngaged;
                }
                if (!engaged) {
                    return;
                }
                if (!killSwitchRulesArmed) {
                    /* Nothing was armed before the block engaged: arm now. */
                    ArmKillSwitchRules("engaged before preparation");
                    return;
                }
                List<string> outside = OutsideTunnelAllowAddresses();
                string joined = string.Join(",", outside.ToArray());
                // The comparison is on the joined string, so the same addresses in a different
                // order still count as a change and rebuild the rule.
                if (joined == killSwitchArmedOutside) {
                    return;
                }
                // Deleting first keeps at most one outside-tunnel rule. When the new list is
                // empty, the old rule is only removed.
                RunNetsh("advfirewall firewall delete rule name=\"ZenneMex Kill Switch (outside tunnel)\"");
                if (outside.Count > 0) {
                    RunNetsh("advfirewall firewall add rule name=\"ZenneMex Kill Switch (outside tunnel)\" dir=out action=allow enable=yes profile=any remoteip=" + joined);
                }
                killSwitchArmedOutside = joined;
                HostLog("[killswitch] outside-tunnel allow rule refreshed");
            }
        }

        /* The allow rules stay while the block is engaged. */
        private void DisarmKillSwitchRules(string reason, bool force) {
            // force skips only the armed-flag check; an engaged block still prevents removal in
            // every case.
            lock (killSwitchArmLock) {
                if (!killSwitchRulesArmed && !force) {
                    return;
                }
                bool engaged;
                lock (killSwitchLock) {
                    engaged = killSwitchEngaged;
                }
                // Allow rules are kept while the block is engaged, because removing them would cut
                // LAN, DNS and core traffic under the block.
                if (engaged) {
                    return;
                }
                RemoveKillSwitchRules();
                killSwitchRulesArmed = false;
                killSwitchArmedOutside = "";
                HostLog("[killswitch] allow rules removed (" + reason + ")");
            }
        }

        /* The newest request wins, so a fast off-on does not leave a stale
           rule state behind. */
        private void RequestKillSwitchRules(bool wanted, string reason) {
            // Example: turning off takes ticket 5 and turning on takes ticket 6. Whichever worker
            // gets the lock compares its ticket with the latest value, so worker 5 sees 6 and
            // exits, and only worker 6 acts.
            int ticket = Interlocked.Increment(ref killSwitchArmTicket);
            ThreadPool.QueueUserWorkItem(delegate {
                try {
                    lock (killSwitchArmLock) {
                        // The ticket is compared inside killSwitchArmLock, so among queued workers
                        // only the one holding the newest ticket when it gets the lock changes the
                        // rules.
                        if (ticket != Volatile.Read(ref killSwitchArmTicket)) {
                            return;
                        }
                        if (!wanted) {
                            DisarmKillSwitchRules(reason, false);
                        } else if (KillSwitchWanted && mihomoShouldRun) {
                            ArmKillSwitchRules(reason);
                        }
                    }
                } catch (Exception ex) {
                    HostLog("[killswitch] rule preparation failed: " + ex.Message);
                }
            });
        }

        /* Planned restart: the block stays up while the core restarts. */
        private void EngageKillSwitchForCoreRestart(string reason) {
            // The second argument marks the engagement as planned, the same flag the update hold
            // passes.
            EngageKillSwitch("core restart: " + reason, true);
        }

        /* A failure is remembered and checked again only after
           60 s. */
        private static bool WfpUsable() {
            // wfpUsableState holds 0 when never checked, 1 when usable and 2 when the last check
            // failed. Once it is 1, this method returns true without probing again.
            int state = Volatile.Read(ref wfpUsableState);
            if (state == 1) {
                return true;
            }
            // The elapsed time is computed in int from Environment.TickCount, so it stays right
            // across the counter's wraparound. Example: a failure at tick 1000 and a check at tick
            // 40000 gives 39000 ms, so false is returned without a new probe.
            if (state == 2 && Environment.TickCount - (int)Interlocked.Read(ref wfpLastFailureTicks) < 60000) {
                return false;
            }
            string why = null;
            // Without administrator rights CanOpen is not called and why stays null, which selects
            // the "no administrator rights" log text.
            bool usable = IsAdministrator() && WfpGuard.CanOpen(out why);
            if (!usable) {
                HostLog("[killswitch] WFP is not usable now" + (why != null ? ": " + why : " (no administrator rights)"));
                Interlocked.Exchange(ref wfpLastFailureTicks, (long)Environment.TickCount);
            }
            // Each probe result is published with Volatile.Write, so other threads see a
            // consistent state together with the failure tick written just before it.
            Volatile.Write(ref wfpUsableState, usable ? 1 : 2);
            return usable;
        }

        private static bool KillSwitchFirewallWarning(bool? firewallOff) {
            return firewallOff == true && !WfpUsable();
        }

        /// <summary>
        /// Sets killSwitchWfp, killSwitchEngaged and killSwitchPlannedRestart without taking
        /// killSwitchLock itself. It returns false when WFP is unusable or BlockAllExcept gives no
        /// guard, and in either case no state changes.
        /// </summary>
        private bool EngageKillSwitchWfpLocked(string reason, bool planned) {
            if (!WfpUsable()) {
                return false;
            }
            Stopwatch sw = Stopwatch.StartNew();
            string mihomo = null;
            try {
                mihomo = ResolveMihomoBinary();
            } catch { }
            List<string> allow;
            try {
                allow = OutsideTunnelAllowAddresses();
            } catch {
                allow = new List<string>();
            }
            /* The profile's IPv6 outside addresses are added to the allow list. */
            try {
                // Only entries containing ':' (IPv6) are added from the last profile, and
                // duplicates are skipped. A null profile is read as empty, and any error here
                // leaves the list as it was.
                foreach (string a in CollectOutsideTunnelAddresses(lastMihomoProfile ?? "")) {
                    if (a.IndexOf(':') >= 0 && !allow.Contains(a)) {
                        allow.Add(a);
                    }
                }
            } catch { }
            string why;
            // In anonymous mode only the core binary is exempt from the block; otherwise the app
            // executable is exempt as well.
            WfpGuard guard = WfpGuard.BlockAllExcept(
                AnonActive ? new string[] { mihomo } : new string[] { Application.ExecutablePath, mihomo },
                null, allow, true, true, out why);
            if (guard == null) {
                HostLog("[killswitch] WFP block failed (" + reason + "): " + why);
                return false;
            }
            killSwitchWfp = guard;
            killSwitchEngaged = true;
            killSwitchPlannedRestart = planned;
            HostLog("[killswitch] engaged via WFP, Windows Firewall is off (" + reason + ") in " + sw.ElapsedMilliseconds + "ms, filters=" + guard.FilterCount);
            return true;
        }

        /* Reports a change of the Windows Firewall state while the kill
           switch or the IPv6 block depends on it. */
        private void ReportFirewallStateIfChanged() {
            // The state is only checked when something depends on it. A null result, meaning
            // unknown, neither reports nor overwrites the last known state, so only real on/off
            // changes trigger PostKillSwitchState.
            if (!KillSwitchWanted && !ipv6Blocked) {
                return;
            }
            bool? off = FirewallAllowRules.IsFirewallOff();
            if (off == null || off == lastReportedFirewallOff) {
                return;
            }
            lastReportedFirewallOff = off;
            HostLog("[killswitch] Windows Firewall is " + (off == true ? "OFF — Kill Switch and the IPv6 block work via WFP" : "on"));
            PostKillSwitchState();
        }

        /// <summary>
        /// Returns netsh's exit code, or -1 on a timeout or when the process cannot start. Errors
        /// are logged, not thrown, so callers building many rules go on after one failure.
        /// </summary>
        private static int RunNetsh(string arguments) {
            try {
                using (Process p = new Process()) {
                    p.StartInfo = new ProcessStartInfo("netsh.exe", arguments) {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    };
                    p.Start();
                    // Both streams are redirected and drained asynchronously into empty handlers,
                    // so netsh cannot stall on a full output pipe.
                    p.OutputDataReceived += delegate { };
                    p.ErrorDataReceived += delegate { };
                    p.BeginOutputReadLine();
                    p.BeginErrorReadLine();
                    // After 15 s netsh is killed and -1 returned; a kill that fails because the
                    // process has just exited is ignored.
                    if (!p.WaitForExit(15000)) {
                        try { p.Kill(); } catch { }
                        return -1;
                    }
                    // The parameterless WaitForExit also waits for the asynchronous output readers
                    // to reach end of stream before ExitCode is read.
                    p.WaitForExit();
                    return p.ExitCode;
                }
            } catch (Exception ex) {
                HostLog("[killswitch] netsh failed: " + ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// Pairs FirewallProfiles[i] with FirewallRegistryKeys[i] by index, so both arrays must
        /// list profiles in the same order.
        /// </summary>
        private static string ReadFirewallRestorePolicy() {
            string[] values = new string[FirewallProfiles.Length];
            for (int i = 0; i < FirewallProfiles.Length; i++) {
                // These defaults stand when a profile's key is missing or cannot be read.
                int inbound = 1; /* Windows Default Block Inbound */
                int outbound = 0; /* Windows Default Allow Outbound */
                try {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(
                        @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\" + FirewallRegistryKeys[i])) {
                        if (key != null) {
                            inbound = Convert.ToInt32(key.GetValue("DefaultInboundAction", 1));
                            outbound = Convert.ToInt32(key.GetValue("DefaultOutboundAction", 0));
                        }
                    }
                } catch { }
                // Only inbound 0 means allow and only outbound 1 means block; any other value maps
                // to the default action. Example: inbound 0 with outbound 1 gives
                // "<profile>=allowinbound,blockoutbound".
                values[i] = FirewallProfiles[i]
                    + "=" + (inbound == 0 ? "allowinbound" : "blockinbound")
                    + "," + (outbound == 1 ? "blockoutbound" : "allowoutbound");
            }
            // Profiles are joined with ';' in FirewallProfiles order, for example
            // "a=blockinbound,allowoutbound;b=blockinbound,allowoutbound" for two profiles.
            return string.Join(";", values);
        }
    }
}
