/*
 * Switches a firewall-based traffic block (kill switch) and a separate global-IPv6 block on and
 * off, and reports both to the hosted web page. To engage, the current per-profile firewall policy
 * is saved to a state file, every profile is set to block inbound and outbound, and then DNS-block
 * and allow-rule suspension work is queued. To release, the saved policy (or the Windows default)
 * is put back, the allow rules are restored and the state file is deleted. The shared
 * killSwitchLock and the killSwitchEpoch counter keep engage, release and the queued work in
 * order. Static entry points repeat the same recovery without a form instance, at uninstall and
 * when a later start finds no running instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace BraroLin
{
    internal sealed partial class LanvilinForm
    {
        /// <summary>
        /// Parses the saved firewall policy. Two formats are accepted: the old single token
        /// ("blockinbound,allowoutbound") is applied to all three profiles; the new format is
        /// per-profile ("domain=...;private=...;public=..."). Null means unreadable/invalid
        /// state => the caller falls back to the Windows defaults.
        /// </summary>
        private static Dictionary<string, string> ParseFirewallPolicy(string saved)
        {
            // Missing or blank text counts as no snapshot, so callers use DefaultFirewallPolicy
            // instead.
            if (string.IsNullOrWhiteSpace(saved))
            {
                return null;
            }
            // Keys are lowercased before they are stored, so ordinal comparison is enough for
            // lookups.
            var policy = new Dictionary<string, string>(StringComparer.Ordinal);
            // The single-token form has no '=' anywhere in the string, so one check picks the
            // format.
            if (saved.IndexOf('=') < 0)
            {
                // Example: " BlockInbound,AllowOutbound " becomes "blockinbound,allowoutbound".
                // That token must be in AllowedFirewallPolicies, otherwise the whole snapshot is
                // treated as invalid.
                string single = saved.Trim().ToLowerInvariant();
                if (!AllowedFirewallPolicies.Contains(single))
                {
                    return null;
                }
                // The same token is copied to every profile in FirewallProfiles, so the legacy
                // form restores all of them alike.
                foreach (string profile in FirewallProfiles)
                {
                    policy[profile] = single;
                }
                return policy;
            }
            // In the per-profile form one bad entry rejects the whole string, so a partly valid
            // snapshot is never half applied.
            foreach (string part in saved.Split(new[] { ';' }))
            {
                string entry = part.Trim();
                // Empty segments, for example from a trailing or doubled ';', are skipped rather
                // than rejected.
                if (entry.Length == 0)
                {
                    continue;
                }
                int eq = entry.IndexOf('=');
                // A result of 0 or less covers both a segment with no '=' and an empty profile
                // name such as "=blockinbound,allowoutbound".
                if (eq <= 0)
                {
                    return null;
                }
                // Example: "PrivateProfile = BlockInbound,BlockOutbound" gives profile
                // "privateprofile" and value "blockinbound,blockoutbound". Both must pass the
                // membership checks below.
                string profile = entry.Substring(0, eq).Trim().ToLowerInvariant();
                string value = entry.Substring(eq + 1).Trim().ToLowerInvariant();
                if (Array.IndexOf(FirewallProfiles, profile) < 0)
                {
                    return null;
                }
                if (!AllowedFirewallPolicies.Contains(value))
                {
                    return null;
                }
                // If a profile appears twice, the later entry wins. A profile that is never
                // mentioned is left out of the map, so ApplyFirewallPolicy will not touch it.
                policy[profile] = value;
            }
            // A string made only of separators, such as ";;", yields no entries and is reported as
            // invalid.
            return policy.Count > 0 ? policy : null;
        }

        /// <summary>
        /// Fallback restore target: inbound blocked and outbound allowed on every profile, written
        /// as the token netsh accepts for firewallpolicy.
        /// </summary>
        private static Dictionary<string, string> DefaultFirewallPolicy()
        {
            var policy = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string profile in FirewallProfiles)
            {
                policy[profile] = "blockinbound,allowoutbound";
            }
            return policy;
        }

        /// <summary>
        /// Each profile is set through the COM policy object first and through netsh only if that
        /// fails. The first netsh failure throws, so profiles earlier in the loop stay changed and
        /// later ones stay untouched. The finally block hands the COM object back on every path.
        /// </summary>
        private static void ApplyFirewallPolicy(Dictionary<string, string> policy)
        {
            object fw = null;
            try
            {
                // If the COM policy cannot be opened, fw stays null and every profile goes through
                // netsh.
                fw = FirewallAllowRules.OpenPolicy();
            }
            catch (Exception ex)
            {
                HostLog("[killswitch] firewall COM unavailable, using netsh: " + ex.Message);
            }
            try
            {
                foreach (var pair in policy)
                {
                    // Example: "blockinbound,allowoutbound" gives inbound=true and outbound=false,
                    // while "blockinbound,blockoutbound" sets both to true. A value starting with
                    // "allow" leaves inbound false.
                    bool inbound = pair.Value.StartsWith("block", StringComparison.Ordinal);
                    bool outbound = pair.Value.EndsWith("blockoutbound", StringComparison.Ordinal);
                    // Prefer the COM policy write; netsh stays as fallback.
                    if (fw == null || !FirewallAllowRules.TrySetDefaultActions(
                        fw, FirewallProfileType(pair.Key), inbound, outbound))
                    {
                        // The dictionary key is used directly as the netsh profile token, so keys
                        // must be profile names netsh accepts.
                        if (RunNetsh("advfirewall set " + pair.Key + " firewallpolicy " + pair.Value) != 0)
                        {
                            // Throwing stops the loop, and callers report the restore as still
                            // pending.
                            throw new IOException("Не удалось восстановить политику брандмауэра: " + pair.Key);
                        }
                    }
                }
            }
            finally
            {
                FirewallAllowRules.Release(fw);
            }
        }

        /// <summary>
        /// Maps a netsh profile name to the COM profile value. Any unrecognised name, not only
        /// "publicprofile", falls to 4.
        /// </summary>
        private static int FirewallProfileType(string netshProfile)
        {
            switch (netshProfile)
            {
                case "domainprofile": return 1;  // NET_FW_PROFILE2_DOMAIN
                case "privateprofile": return 2; // NET_FW_PROFILE2_PRIVATE
                default: return 4;               // NET_FW_PROFILE2_PUBLIC
            }
        }

        /// <summary>
        /// Returns 0 on success, the same meaning as a netsh exit code, so callers check both paths
        /// alike. The compound &amp;= still calls TrySetDefaultActions for all three profiles even
        /// after one fails.
        /// </summary>
        private static int BlockAllFirewallProfiles()
        {
            object fw = null;
            try
            {
                fw = FirewallAllowRules.OpenPolicy();
                bool ok = true;
                foreach (int profile in new[] { 1, 2, 4 })
                {
                    ok &= FirewallAllowRules.TrySetDefaultActions(fw, profile, true, true);
                }
                if (ok)
                {
                    return 0;
                }
                // If COM set only some profiles, netsh below still sets all of them.
                HostLog("[killswitch] firewall COM did not take the block, using netsh");
            }
            catch (Exception ex)
            {
                HostLog("[killswitch] firewall COM block failed, using netsh: " + ex.Message);
            }
            finally
            {
                // Runs on the success return too, so the COM object is released on every path.
                FirewallAllowRules.Release(fw);
            }
            // The netsh exit code is returned unchanged. Non-zero means the block did not take.
            return RunNetsh("advfirewall set allprofiles firewallpolicy blockinbound,blockoutbound");
        }

        /// <summary>
        /// The path goes between double quotes on a netsh command line, so a quote or a line break
        /// in it would split the argument. Blank paths are refused as well.
        /// </summary>
        private static bool IsSafeNetshPath(string path)
        {
            return !string.IsNullOrWhiteSpace(path)
                && path.IndexOf('"') < 0
                && path.IndexOf('\r') < 0
                && path.IndexOf('\n') < 0;
        }

        /// <summary>
        /// Each rule is deleted by name and the exit codes are ignored, so one missing rule does
        /// not stop the others. Some names are literals rather than constants, so rules under those
        /// fixed names are cleared too.
        /// </summary>
        private static void RemoveKillSwitchRules()
        {
            RunNetsh("advfirewall firewall delete rule name=\"" + KillSwitchRuleApp + "\"");
            RunNetsh("advfirewall firewall delete rule name=\"" + KillSwitchRuleCore + "\"");
            RunNetsh("advfirewall firewall delete rule name=\"" + KillSwitchRuleLan + "\"");
            RunNetsh("advfirewall firewall delete rule name=\"" + KillSwitchRuleDhcp + "\"");
            RunNetsh("advfirewall firewall delete rule name=\"" + KillSwitchRuleLoopback + "\"");
            RunNetsh("advfirewall firewall delete rule name=\"" + KillSwitchRuleDns + "\"");
            RunNetsh("advfirewall firewall delete rule name=\"ZenneMex Kill Switch (DoH)\"");
            RunNetsh("advfirewall firewall delete rule name=\"" + KillSwitchRuleOutside + "\"");
            RunNetsh("advfirewall firewall delete rule name=\"ZenneMex Kill Switch (anonymous: no LAN DNS)\"");
            RunNetsh("advfirewall firewall delete rule name=\"ZenneMex Kill Switch (no DNS while blocked)\"");
        }

        /// <summary>
        /// Blocks Windows DNS resolution through the DNS Client service (port 53 UDP/TCP and
        /// DNS over TLS on TCP 853) while the block is on.
        /// </summary>
        private static void AddKillSwitchDnsBlockRules()
        {
            // The DNS Client service runs inside svchost.exe in the system folder. Scoping the
            // rules to that program plus service=dnscache blocks only that service's lookups.
            string svchost = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "svchost.exe");
            // If the path cannot be quoted, the DNS block is skipped without a message while the
            // main block stays on.
            if (!IsSafeNetshPath(svchost))
            {
                return;
            }
            // Both rules share one name, so the single delete-by-name in
            // RemoveKillSwitchDnsBlockRules removes both.
            int udp = RunNetsh("advfirewall firewall add rule name=\"ZenneMex Kill Switch (no DNS while blocked)\" dir=out action=block enable=yes profile=any program=\"" + svchost + "\" service=dnscache protocol=UDP remoteport=53");
            // 853 = DNS over TLS.
            int tcp = RunNetsh("advfirewall firewall add rule name=\"ZenneMex Kill Switch (no DNS while blocked)\" dir=out action=block enable=yes profile=any program=\"" + svchost + "\" service=dnscache protocol=TCP remoteport=53,853");
            // The exit codes are only logged. A failed DNS rule does not undo or fail the engage.
            HostLog("[killswitch] Windows DNS blocked while the block is on (exit " + udp + "/" + tcp + ")");
        }

        private static void RemoveKillSwitchDnsBlockRules()
        {
            // Success is logged only for exit 0. Any other result is dropped without a log line.
            int removed = RunNetsh("advfirewall firewall delete rule name=\"ZenneMex Kill Switch (no DNS while blocked)\"");
            if (removed == 0)
            {
                HostLog("[killswitch] Windows DNS block removed");
            }
        }

        /// <summary>
        /// Same as an unplanned engage: a failure is reported to the page.
        /// </summary>
        private void EngageKillSwitch(string reason)
        {
            EngageKillSwitch(reason, false);
        }

        /// <summary>planned=true is a deliberate in-app re-apply (preset change, etc.): traffic must still drop for a moment, but the block is reported as planned and a firewall failure is not reported to the page.</summary>
        private void EngageKillSwitch(string reason, bool planned)
        {
            // With the kill switch turned off in settings, nothing is blocked.
            if (!KillSwitchWanted)
            {
                return;
            }
            // Checked before any locking, so a user release is never overridden by an automatic
            // engage.
            if (killSwitchUserReleased)
            {
                HostLog("[killswitch] not engaged (" + reason + "): released by the user until the core recovers");
                return;
            }
            // Turns an already active planned-restart block into a failure block. The planned flag
            // is cleared, the new state is posted, and the firewall is not touched again.
            bool keepOpen = false;
            lock (killSwitchLock)
            {
                if (killSwitchEngaged && !planned && killSwitchPlannedRestart)
                {
                    killSwitchPlannedRestart = false;
                    keepOpen = true;
                }
            }
            if (keepOpen)
            {
                HostLog("[killswitch] restart block kept as a failure block (" + reason + ")");
                PostKillSwitchState();
                return;
            }
            // The whole engage runs under this lock, so concurrent engage and release calls cannot
            // interleave their firewall changes.
            lock (killSwitchLock)
            {
                // Already blocked, for example by the WFP fallback: nothing to do, and no state is
                // re-posted.
                if (killSwitchEngaged)
                {
                    return;
                }
                if (!IsAdministrator())
                {
                    HostLog("[killswitch] cannot block traffic without administrator rights");
                    PostKillSwitchFailure("Для защиты при обрыве перезапустите приложение от имени администратора.");
                    return;
                }
                // ReleaseKillSwitch takes killSwitchLock again on the same thread. That works
                // because C# lock is re-entrant.
                if (File.Exists(KillSwitchStatePath()))
                {
                    // A block survived from an earlier run: release it before engaging a new one.
                    ReleaseKillSwitch("retry recovery", true);
                    // A state file that is still present means the earlier block could not be
                    // fully lifted. Engaging now would overwrite the saved policy with the current
                    // one, so the engage stops here.
                    if (File.Exists(KillSwitchStatePath()))
                    {
                        return;
                    }
                }
                object scope = null;
                try
                {
                    // The scope is released on both the success and the failure path before
                    // anything else happens.
                    scope = FirewallAllowRules.OpenPolicy();
                    // A disabled firewall makes the block inert, so engaging would protect nothing.
                    FirewallAllowRules.AssertFirewallEnabled(scope);
                    FirewallAllowRules.Release(scope);
                }
                catch (Exception ex)
                {
                    FirewallAllowRules.Release(scope);
                    // InvalidOperationException is the disabled-firewall case. Only that case
                    // tries the WFP fallback, and a WFP success counts as a normal engage.
                    if (ex is InvalidOperationException && EngageKillSwitchWfpLocked(reason, planned))
                    {
                        PostKillSwitchState();
                        return;
                    }
                    HostLog("[killswitch] cannot engage (" + reason + "): " + ex.Message);
                    // A planned re-apply fails only in the log. An unplanned one also shows the
                    // user a message chosen by the exception type.
                    if (!planned)
                    {
                        PostKillSwitchFailure(ex is InvalidOperationException
                            ? "Kill Switch не сработал: брандмауэр Windows выключен (часто его выключает антивирус). Включите брандмауэр или пользуйтесь без Kill Switch."
                            : "Не удалось включить защиту при обрыве. Проверьте настройки брандмауэра Windows.");
                    }
                    return;
                }
                // The snapshot is read before any change, so it holds the policy the user had.
                string restorePolicy = ReadFirewallRestorePolicy();
                try
                {
                    // Saved before the block, so a reboot in the middle of the block can still give the network back.
                    Directory.CreateDirectory(Path.GetDirectoryName(KillSwitchStatePath()));
                    // Written as UTF-8 without a byte-order mark, and trimmed again when read. If
                    // the write fails, the engage stops before blocking, so no block exists
                    // without a recovery snapshot.
                    File.WriteAllText(KillSwitchStatePath(), restorePolicy, new UTF8Encoding(false));
                }
                catch (Exception ex)
                {
                    HostLog("[killswitch] cannot save recovery state: " + ex.Message);
                    PostKillSwitchFailure("Не удалось сохранить настройки брандмауэра. Защита при обрыве не включилась.");
                    return;
                }
                // Block first; explicit allow rules are suspended after the block is already active.
                Stopwatch blockClock = Stopwatch.StartNew();
                int policyResult = BlockAllFirewallProfiles();
                if (policyResult != 0)
                {
                    HostLog("[killswitch] netsh refused to block outbound traffic (exit " + policyResult + ")");
                    // netsh may have applied a partial policy first — restore what was read before
                    // it, otherwise a failed block would also leave the firewall half-changed.
                    try
                    {
                        // The snapshot is applied back. If it cannot be parsed, the Windows
                        // defaults are used instead.
                        ApplyFirewallPolicy(ParseFirewallPolicy(restorePolicy) ?? DefaultFirewallPolicy());
                    }
                    catch (Exception ex)
                    {
                        HostLog("[killswitch] partial policy recovery pending: " + ex.Message);
                        PostKillSwitchFailure("Не удалось восстановить настройки сети. Перезапустите приложение от имени администратора.");
                        // The state file is kept on this path, so a later release or start-up
                        // recovery can retry the restore.
                        return;
                    }
                    // No block is active and the snapshot is already back in place, so the state file is no longer needed.
                    try
                    {
                        File.Delete(KillSwitchStatePath());
                    }
                    catch (Exception ex)
                    {
                        HostLog("[killswitch] could not delete the state file after a failed engage: " + ex.Message);
                    }
                    PostKillSwitchFailure("Не удалось включить защиту при обрыве. Проверьте настройки брандмауэра Windows.");
                    return;
                }
                // The block is now active. The engaged flag is set only after it has really taken
                // effect.
                long blockMs = blockClock.ElapsedMilliseconds;
                killSwitchEngaged = true;
                // A planned engage is remembered, so a later unplanned failure can take over this
                // block through the keepOpen path above.
                killSwitchPlannedRestart = planned;

                // Both queued items capture this epoch. Any later engage or release increments the
                // counter, which turns these items into no-ops.
                int epoch = Interlocked.Increment(ref killSwitchEpoch);
                // The DNS block runs in its own work item and is skipped once a newer engage or release has happened.
                EnqueueAllowRulesWork("dns block", delegate
                {
                    if (Volatile.Read(ref killSwitchEpoch) != epoch)
                    {
                        return;
                    }
                    AddKillSwitchDnsBlockRules();
                });
                // Suspend gets the set of this app's own kill-switch rule names and a cancel
                // delegate. The delegate returns true once the epoch moves on, so suspension can
                // stop partway through.
                EnqueueAllowRulesWork("allow-rule suspension", delegate
                {
                    if (Volatile.Read(ref killSwitchEpoch) != epoch)
                    {
                        return;
                    }
                    Stopwatch suspendClock = Stopwatch.StartNew();
                    object suspendScope = FirewallAllowRules.OpenPolicy();
                    try
                    {
                        // completed is false when the cancel delegate stopped the work, which is
                        // logged as a block that was already released.
                        bool completed = FirewallAllowRules.Suspend(
                            KillSwitchAllowRulesPath(),
                            suspendScope,
                            new HashSet<string>(StringComparer.Ordinal)
                            {
                                KillSwitchRuleApp,
                                KillSwitchRuleCore,
                                KillSwitchRuleLan,
                                KillSwitchRuleDhcp,
                                KillSwitchRuleLoopback,
                                KillSwitchRuleDns,
                                KillSwitchRuleOutside
                            },
                            delegate { return Volatile.Read(ref killSwitchEpoch) != epoch; });
                        HostLog(completed
                            ? "[killswitch] explicit allow rules suspended in " + suspendClock.ElapsedMilliseconds + "ms"
                            : "[killswitch] allow-rule suspension stopped after " + suspendClock.ElapsedMilliseconds + "ms: block already released");
                    }
                    catch (Exception ex)
                    {
                        HostLog("[killswitch] some explicit allow rules stay active: " + ex.Message);
                    }
                    finally
                    {
                        FirewallAllowRules.Release(suspendScope);
                    }
                });
                // Logs the saved restore policy, so the log alone is enough to put the firewall
                // back by hand.
                HostLog("[killswitch] engaged (" + reason + ") block in " + blockMs + "ms, allow rules " + (killSwitchRulesArmed ? "prepared" : "not prepared yet") + ", restore policy = " + restorePolicy);
                // The recovery task is synced off the calling thread, while the block stays in
                // place.
                ThreadPool.QueueUserWorkItem(delegate { SyncGuardRecoveryTask(); });
            }
            // Reached only after a new block took effect. Every other branch above returns from
            // inside the lock.
            PostKillSwitchState();
            // The allow rules are refreshed on the thread pool. Exceptions are caught here because
            // an unhandled exception on a pool thread ends the process.
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    RefreshKillSwitchRulesAfterEngage();
                }
                catch (Exception ex)
                {
                    HostLog("[killswitch] allow rules after engage failed: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// An unforced release: it does nothing unless there is a block, a state file or an
        /// allow-rule inventory.
        /// </summary>
        private void ReleaseKillSwitch(string reason)
        {
            ReleaseKillSwitch(reason, false);
        }

        /// <summary>force=true runs the recovery even when this instance holds no block and no state file or allow-rule inventory exists.</summary>
        private void ReleaseKillSwitch(string reason, bool force)
        {
            // While an update install holds the block, only release reasons starting with "update
            // hold" get through. Every other release leaves the block in place.
            if (killSwitchUpdateHold && !reason.StartsWith("update hold", StringComparison.Ordinal))
            {
                HostLog("[killswitch] kept for the update install (" + reason + ")");
                return;
            }
            bool wasEngaged = false;
            lock (killSwitchLock)
            {
                // The WFP block is a second layer next to the firewall policy change: drop it first.
                if (killSwitchWfp != null)
                {
                    try
                    {
                        // A failed dispose is only logged. The reference is cleared anyway, so a
                        // second release does not dispose it again.
                        killSwitchWfp.Dispose();
                    }
                    catch (Exception ex)
                    {
                        HostLog("[killswitch] WFP release failed: " + ex.Message);
                    }
                    killSwitchWfp = null;
                    // The WFP branch reports its own release. It does not return, so the
                    // firewall-policy path below still runs if a state file exists.
                    bool wasWfpEngaged = killSwitchEngaged;
                    killSwitchEngaged = false;
                    killSwitchPlannedRestart = false;
                    HostLog("[killswitch] released WFP block (" + reason + ")");
                    if (wasWfpEngaged)
                    {
                        PostKillSwitchState();
                    }
                    EnqueueAllowRulesWork("recovery task", SyncGuardRecoveryTask);
                }
                Dictionary<string, string> restorePolicy = null;
                bool readFromState = false;
                try
                {
                    // readFromState is set as soon as the file exists, even if its content turns
                    // out invalid. An invalid file therefore still leads to a restore, using the
                    // defaults.
                    if (File.Exists(KillSwitchStatePath()))
                    {
                        readFromState = true;
                        string saved = File.ReadAllText(KillSwitchStatePath()).Trim();
                        restorePolicy = ParseFirewallPolicy(saved);
                        if (restorePolicy == null)
                        {
                            HostLog("[killswitch] state file is not a valid policy — restoring Windows defaults");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A file that exists but cannot be read is also treated as a block to lift.
                    readFromState = true;
                    HostLog("[killswitch] state file unreadable (" + ex.Message + ") — restoring Windows defaults");
                }
                // Restore whenever the block is this instance's, OR a state file exists (recovery path after a crash lost the in-memory flag).
                bool shouldRestore = killSwitchEngaged || readFromState;
                // The allow-rule recovery also runs when only the allow-rule inventory exists.
                if (!force && !shouldRestore && !File.Exists(KillSwitchAllowRulesPath()))
                {
                    return;
                }
                // Bumping the epoch cancels any DNS-block or suspension work still queued from the
                // last engage before the recovery work is queued.
                Interlocked.Increment(ref killSwitchEpoch);
                // Queued ahead of the policy restore. Because the queue keeps order, it runs after
                // any suspension already waiting.
                EnqueueAllowRulesWork("allow-rule recovery", delegate
                {
                    Stopwatch restoreClock = Stopwatch.StartNew();
                    // Checked before restoring, because the restore can remove the inventory file.
                    // The timing is logged only when there were rules to restore.
                    bool rulesExist = File.Exists(KillSwitchAllowRulesPath());
                    try
                    {
                        RestoreKillSwitchAllowRules();
                    }
                    catch (Exception ex)
                    {
                        HostLog("[killswitch] allow-rule recovery pending: " + ex.Message);
                        PostKillSwitchFailure("Не удалось восстановить часть разрешений брандмауэра. Перезапустите приложение от имени администратора.");
                        return;
                    }
                    if (rulesExist)
                    {
                        HostLog("[killswitch] explicit allow rules restored in " + restoreClock.ElapsedMilliseconds + "ms");
                    }
                });
                Stopwatch releaseClock = Stopwatch.StartNew();
                if (shouldRestore)
                {
                    if (restorePolicy == null)
                    {
                        restorePolicy = DefaultFirewallPolicy();
                    }
                    try
                    {
                        // On failure this returns before the state file is deleted and before
                        // killSwitchEngaged is cleared. The block still counts as held, and the
                        // snapshot stays for a retry.
                        ApplyFirewallPolicy(restorePolicy);
                    }
                    catch (Exception ex)
                    {
                        HostLog("[killswitch] policy recovery pending: " + ex.Message);
                        PostKillSwitchFailure("Не удалось снять блокировку интернета. Перезапустите приложение от имени администратора.");
                        return;
                    }
                }
                if (shouldRestore)
                {
                    // The DNS rule removal is started on the thread pool and is also queued behind
                    // the allow-rule work.
                    ThreadPool.QueueUserWorkItem(delegate { RemoveKillSwitchDnsBlockRules(); });
                    EnqueueAllowRulesWork("dns block removal", RemoveKillSwitchDnsBlockRules);
                    // The log shows the restored policy in the same "profile=value;..." form that
                    // ParseFirewallPolicy accepts.
                    HostLog("[killswitch] released (" + reason + ") policy in " + releaseClock.ElapsedMilliseconds + "ms, policy restored to " + string.Join(";", restorePolicy.Select(delegate (KeyValuePair<string, string> pair) { return pair.Key + "=" + pair.Value; }).ToArray()));
                }
                else
                {
                    HostLog("[killswitch] recovery checked (" + reason + "), policy untouched");
                }
                // Deleted only after the policy was put back. A failed delete is logged, and the
                // next engage will find the file and run recovery first.
                try
                {
                    if (File.Exists(KillSwitchStatePath()))
                    {
                        File.Delete(KillSwitchStatePath());
                    }
                }
                catch (Exception ex)
                {
                    HostLog("[killswitch] could not delete the state file: " + ex.Message);
                }
                // Captured under the lock, so the state is posted outside the lock only when this
                // call really ended a block.
                wasEngaged = killSwitchEngaged;
                killSwitchEngaged = false;
                killSwitchPlannedRestart = false;
                if (shouldRestore)
                {
                    // The recovery task is synced only when a policy was restored.
                    EnqueueAllowRulesWork("recovery task", SyncGuardRecoveryTask);
                }
            }
            if (wasEngaged)
            {
                PostKillSwitchState();
            }
        }

        /// <summary>
        /// Uninstall entry point: restores the saved firewall policy, removes the kill switch and
        /// IPv6 rules, restores explicit allow rules and removes the recovery task, without a
        /// form instance.
        /// </summary>
        internal static void ReleaseGuardsStandalone()
        {
            // Without administrator rights nothing is touched, not even the IPv6 rule or the
            // recovery task.
            if (!IsAdministrator())
            {
                HostLog("[uninstall] cannot release firewall guards without administrator rights");
                return;
            }
            try
            {
                string statePath = KillSwitchStatePath();
                // The firewall policy is changed only when a saved block exists. Otherwise only
                // the rules are cleaned up.
                if (File.Exists(statePath))
                {
                    Dictionary<string, string> restorePolicy = null;
                    try
                    {
                        restorePolicy = ParseFirewallPolicy(File.ReadAllText(statePath).Trim());
                    }
                    catch (Exception ex)
                    {
                        HostLog("[uninstall] state file unreadable (" + ex.Message + ") — restoring Windows defaults");
                    }
                    // If this throws, the outer catch skips deleting the state file and the rule
                    // cleanup below. The IPv6 cleanup and the recovery-task removal still run.
                    ApplyFirewallPolicy(restorePolicy ?? DefaultFirewallPolicy());
                    try
                    {
                        File.Delete(statePath);
                    }
                    catch (Exception ex)
                    {
                        HostLog("[uninstall] could not delete the state file: " + ex.Message);
                    }
                }
                // Removes the kill-switch rules first, then restores suspended allow rules, then
                // drops the other guard rules.
                RemoveKillSwitchRules();
                RestoreKillSwitchAllowRules();
                RemoveTorrentGuardRules();
                RemoveDnsGuardRule();
            }
            catch (Exception ex)
            {
                HostLog("[uninstall] kill switch release failed: " + ex.Message);
            }
            try
            {
                // The IPv6 rule is deleted by name whether or not its marker exists, and then the
                // marker is removed.
                RunNetsh("advfirewall firewall delete rule name=\"ZenneMex (IPv6 leak block)\"");
                DeleteIpv6BlockMarker();
            }
            catch (Exception ex)
            {
                HostLog("[uninstall] ipv6 release failed: " + ex.Message);
            }
            // Runs outside both try blocks, so the recovery task is removed even when an earlier
            // step failed.
            RemoveGuardRecoveryTask();
            HostLog("[uninstall] firewall guards released");
        }

        /// <summary>
        /// Startup backstop: when no app instance holds the single-instance mutex and no update
        /// install holds the block, releases the firewall guards left behind by an earlier run,
        /// then releases a local proxy setting the app may have left.
        /// </summary>
        internal static void ReleaseOrphanedGuards(string singleInstanceMutexName)
        {
            try
            {
                // If the open succeeds, an instance is running. The using block disposes the
                // handle at once, because only its existence matters.
                using (Mutex.OpenExisting(singleInstanceMutexName))
                {
                    HostLog("[boot-release] app is running, guards left to it");
                    return;
                }
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                // No instance mutex currently exists: nothing to protect.
            }
            catch (UnauthorizedAccessException)
            {
                // A mutex exists but cannot be opened: treat the app as running.
                HostLog("[boot-release] app is running (instance mutex not accessible), guards left to it");
                return;
            }
            catch (Exception ex)
            {
                // For any other failure the guards are released anyway, because a stuck block
                // would leave the machine offline.
                HostLog("[boot-release] instance check failed (" + ex.Message + "), releasing anyway");
            }
            // A fresh update-hold marker means an update install holds the block: leave it to the new copy.
            double holdAgeSeconds;
            // holdAgeSeconds is filled by the check and used only in the log line.
            if (UpdateHoldMarkerFresh(out holdAgeSeconds))
            {
                HostLog("[boot-release] update install in progress (hold marker " + Math.Round(holdAgeSeconds) + " s old), block left to the new copy");
            }
            else
            {
                // Captured before the release, so the notice is left only when this run really
                // removed a saved block.
                bool hadState = File.Exists(KillSwitchStatePath());
                HostLog("[boot-release] app is not running, kill switch state " + (hadState ? "found" : "absent"));
                ReleaseGuardsStandalone();
                // The state file is gone only when the saved policy was applied without throwing.
                if (hadState && !File.Exists(KillSwitchStatePath()))
                {
                    // Leave a notice for the next app instance.
                    MarkKillSwitchReleasedByGuard();
                }
            }
            // Release a local proxy setting the app may have left behind.
            try
            {
                // Works on the current user's registry hive. A true result means a setting was
                // changed, and only then are other programs notified.
                if (ReleaseLocalProxyIn(Microsoft.Win32.Registry.CurrentUser, ProxyRestorePath(), "boot-release"))
                {
                    NotifyProxyChanged();
                }
            }
            catch (Exception ex)
            {
                HostLog("[boot-release] proxy release failed: " + ex.Message);
            }
        }

        /// <summary>
        /// A marker file in the roaming AppData folder, read and deleted by
        /// ShowKillSwitchReleasedByGuardNotice.
        /// </summary>
        private static string KillSwitchReleasedByGuardPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZenneMex", "killswitch-released-by-guard");
        }

        private static void MarkKillSwitchReleasedByGuard()
        {
            try
            {
                // Holds a UTC timestamp in round-trip format. The reader checks only that the file
                // exists.
                File.WriteAllText(KillSwitchReleasedByGuardPath(), DateTime.UtcNow.ToString("o"), new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                HostLog("[boot-release] could not leave the notice marker: " + ex.Message);
            }
        }

        /// <summary>Next app instance: tell the user the block was lifted while they were away by the firewall guard.</summary>
        private void ShowKillSwitchReleasedByGuardNotice()
        {
            try
            {
                string marker = KillSwitchReleasedByGuardPath();
                if (!File.Exists(marker))
                {
                    return;
                }
                // The marker is deleted before the balloon is shown, so the notice appears once
                // even if showing it fails. The balloon timeout is 5000 ms.
                File.Delete(marker);
                HostLog("[killswitch] previous block was released by the guard while the app was closed");
                trayIcon.ShowBalloonTip(5000, PrimaryGroupName, "Kill Switch был снят, потому что программа была закрыта.", ToolTipIcon.Info);
            }
            catch (Exception ex)
            {
                HostLog("[killswitch] guard notice failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Tells the page the block started/stopped, so it can show it instead of faking a
        /// connection that is no longer alive.
        /// </summary>
        private void PostKillSwitchState()
        {
            try
            {
                // Called from worker threads too. BeginInvoke posts the same method to the UI
                // thread and returns at once.
                if (InvokeRequired)
                {
                    BeginInvoke(new Action(PostKillSwitchState));
                    return;
                }
                // Before the web view has initialised, the update is dropped. Nothing retries it
                // later.
                if (webView == null || webView.CoreWebView2 == null)
                {
                    return;
                }
                // "planned" can be true only while engaged, so the page never sees a planned flag
                // for a released block.
                webView.CoreWebView2.PostWebMessageAsJson(serializer.Serialize(new Dictionary<string, object>
                {
                    { "event", "kill_switch" },
                    { "engaged", killSwitchEngaged },
                    { "planned", killSwitchEngaged && killSwitchPlannedRestart },
                    { "firewallOff", KillSwitchFirewallWarning(lastReportedFirewallOff) },
                    { "ipv6Guarded", ipv6Blocked }
                }));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Tells the page that engaging or releasing the block failed, with a message for the user.
        /// </summary>
        private void PostKillSwitchFailure(string message)
        {
            try
            {
                if (InvokeRequired)
                {
                    BeginInvoke(new Action(delegate
                    {
                        PostKillSwitchFailure(message);
                    }));
                    return;
                }
                if (webView == null || webView.CoreWebView2 == null)
                {
                    return;
                }
                // Same event name as PostKillSwitchState, but it carries "error" in place of the
                // firewall and IPv6 fields.
                webView.CoreWebView2.PostWebMessageAsJson(new JavaScriptSerializer().Serialize(new Dictionary<string, object>
                {
                    { "event", "kill_switch" },
                    { "engaged", killSwitchEngaged },
                    { "planned", killSwitchEngaged && killSwitchPlannedRestart },
                    { "error", message }
                }));
            }
            catch
            {
            }
        }

        /// <summary>
        /// A native tray bubble was clicked: tells the page which notification it belongs to.
        /// </summary>
        private void PostNotificationClick(string tag)
        {
            try
            {
                if (InvokeRequired)
                {
                    BeginInvoke(new Action(delegate
                    {
                        PostNotificationClick(tag);
                    }));
                    return;
                }
                if (webView == null || webView.CoreWebView2 == null)
                {
                    return;
                }
                // Marshalled to the UI thread the same way, and dropped if the web view is not
                // ready yet.
                webView.CoreWebView2.PostWebMessageAsJson(serializer.Serialize(new Dictionary<string, object>
                {
                    { "event", "notification_click" },
                    { "tag", tag }
                }));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Marker file for the netsh IPv6 rule: it exists whenever that rule might be in place.
        /// </summary>
        private static string Ipv6BlockStatePath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZenneMex", "ipv6block.state");
        }

        /// <summary>
        /// True when an adapter other than the VPN tunnel has a global IPv6 address.
        /// </summary>
        private static bool HasGlobalIpv6()
        {
            // An empty signature means no global IPv6 address was found, or that adapter
            // enumeration failed.
            return GlobalIpv6Signature().Length > 0;
        }

        /// <summary>
        /// Sorted, comma-joined global IPv6 addresses. Ignores loopback, link-local (fe80::/10),
        /// site-local (fec0::/10) and ULA (fc00::/7), so only a genuinely global address counts.
        /// </summary>
        private static string GlobalIpv6Signature()
        {
            List<string> signature = new List<string>();
            try
            {
                foreach (System.Net.NetworkInformation.NetworkInterface adapter in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Adapters that are down and loopback adapters are skipped before their
                    // addresses are read.
                    if (adapter.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up
                        || adapter.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
                    {
                        continue;
                    }
                    System.Net.NetworkInformation.IPInterfaceProperties properties = adapter.GetIPProperties();
                    if (IsVpnTunnelAdapter(adapter, properties))
                    {
                        // Addresses on the tunnel itself are not a leak path.
                        continue;
                    }
                    foreach (System.Net.NetworkInformation.UnicastIPAddressInformation unicast in properties.UnicastAddresses)
                    {
                        System.Net.IPAddress ip = unicast.Address;
                        // Keeps only IPv6 addresses outside the link-local, site-local and
                        // loopback ranges.
                        if (ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6
                            || ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || System.Net.IPAddress.IsLoopback(ip))
                        {
                            continue;
                        }
                        // Example: fd12::1 has first byte 0xfd, and 0xfd & 0xfe = 0xfc, so it is
                        // skipped. 2001:db8::1 has first byte 0x20, so it is kept.
                        byte firstByte = ip.GetAddressBytes()[0];
                        if ((firstByte & 0xfe) == 0xfc) // fc00::/7 unique-local (ULA is not globally routable)
                        {
                            continue;
                        }
                        signature.Add(ip.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure the addresses gathered so far are kept, which may be none. The caller
                // then sees no global IPv6.
                HostLog("[ipv6] could not enumerate adapters: " + ex.Message);
            }
            // Sorting makes the same set of addresses give the same string whatever the adapter
            // order, so two signatures can be compared directly.
            signature.Sort(StringComparer.Ordinal);
            return string.Join(",", signature.ToArray());
        }

        /// <summary>
        /// Returns true when IPv6 was already blocked or a new block took effect. Returns false
        /// otherwise.
        /// </summary>
        private bool EngageIpv6Block(string reason)
        {
            lock (ipv6Lock)
            {
                if (ipv6Blocked)
                {
                    return true;
                }
                if (!IsAdministrator())
                {
                    HostLog("[ipv6] cannot add the block rule without administrator rights");
                    return false;
                }
                // With Windows Firewall off a firewall rule is not enforced, so the WFP block is used instead.
                bool? fwOff6 = FirewallAllowRules.IsFirewallOff();
                // Only a definite true uses WFP. A null (unknown firewall state) takes the
                // firewall-rule path.
                if (fwOff6 == true && WfpUsable())
                {
                    string ipv6WfpError;
                    WfpGuard ipv6Guard = WfpGuard.BlockGlobalIpv6(true, out ipv6WfpError);
                    if (ipv6Guard != null)
                    {
                        // The WFP block writes no marker file. It lives only in ipv6Wfp, and
                        // ReleaseIpv6Block disposes it.
                        ipv6Wfp = ipv6Guard;
                        ipv6Blocked = true;
                        HostLog("[ipv6] global IPv6 blocked via WFP, Windows Firewall is off (" + reason + ")");
                        return true;
                    }
                    HostLog("[ipv6] WFP block failed, using the firewall rule: " + ipv6WfpError);
                }
                string statePath = Ipv6BlockStatePath();
                try
                {
                    // Marker BEFORE the rule: otherwise a forced close (or a crash) in the
                    // window between the two would strand a permanent rule with no recovery path.
                    Directory.CreateDirectory(Path.GetDirectoryName(statePath));
                    // The marker content is not read anywhere in this code. Only whether the file
                    // exists is checked.
                    File.WriteAllText(statePath, "blocked", new UTF8Encoding(false));
                }
                catch (Exception ex)
                {
                    HostLog("[ipv6] refusing to block: cannot write the recovery marker: " + ex.Message);
                    return false;
                }
                // 2000::/3 is the IPv6 global unicast range, so outbound link-local and ULA
                // traffic is not affected.
                int exitCode = RunNetsh("advfirewall firewall add rule name=\"ZenneMex (IPv6 leak block)\" dir=out action=block enable=yes profile=any remoteip=2000::/3");
                if (exitCode != 0)
                {
                    HostLog("[ipv6] netsh refused to add the block rule (exit " + exitCode + ")");
                    // The marker is removed when the rule was not added, so there is nothing left
                    // for recovery to find.
                    DeleteIpv6BlockMarker();
                    return false;
                }
                ipv6Blocked = true;
                HostLog("[ipv6] global IPv6 blocked (" + reason + ")");
                return true;
            }
        }

        private static void DeleteIpv6BlockMarker()
        {
            try
            {
                if (File.Exists(Ipv6BlockStatePath()))
                {
                    File.Delete(Ipv6BlockStatePath());
                }
            }
            catch (Exception ex)
            {
                HostLog("[ipv6] could not delete the recovery marker: " + ex.Message);
            }
        }

        private void ReleaseIpv6Block(string reason)
        {
            ReleaseIpv6Block(reason, false);
        }

        /// <summary>force=true removes the rule and its recovery marker even when neither the flag nor the marker shows a block.</summary>
        private void ReleaseIpv6Block(string reason, bool force)
        {
            // Uses the same lock as EngageIpv6Block, so a release cannot run while the rule or
            // marker is being created.
            lock (ipv6Lock)
            {
                bool markerPresent;
                try
                {
                    markerPresent = File.Exists(Ipv6BlockStatePath());
                }
                catch (Exception ex)
                {
                    // An unreadable marker is treated as present, so the release still goes ahead.
                    markerPresent = true;
                    HostLog("[ipv6] cannot read the recovery marker, assuming it exists: " + ex.Message);
                }
                // Without force, nothing happens when neither the in-memory flag nor the marker
                // shows a block.
                if (!force && !ipv6Blocked && !markerPresent)
                {
                    return;
                }
                if (ipv6Wfp != null)
                {
                    try
                    {
                        ipv6Wfp.Dispose();
                    }
                    catch (Exception ex)
                    {
                        HostLog("[ipv6] WFP release failed: " + ex.Message);
                    }
                    ipv6Wfp = null;
                }
                // The rule is deleted by name on every path past the guard, whether the block was
                // made through WFP or through netsh.
                RunNetsh("advfirewall firewall delete rule name=\"ZenneMex (IPv6 leak block)\"");
                DeleteIpv6BlockMarker();
                bool wasIpv6Blocked = ipv6Blocked;
                ipv6Blocked = false;
                // The release is logged only when there was a flagged block or a marker. A forced
                // release with neither stays silent.
                if (wasIpv6Blocked || markerPresent)
                {
                    HostLog("[ipv6] block released (" + reason + ")");
                }
            }
        }
    }
}
