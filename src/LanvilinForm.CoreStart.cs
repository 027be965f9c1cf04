/*
 * Starts, restarts and reloads the external core process for a profile payload, decides whether
 * the resulting connection is usable, and also describes the process's rights and limits outgoing
 * URLs to allowed hosts. StartMihomo waits for startup recovery, takes a new user-intent number
 * and, under mihomoGate, wraps StartMihomoLocked between BeginModeSwitch and EndModeSwitch.
 * StartMihomoWithGeoRepair calls StartMihomoOnce, which writes active.yaml, launches the core,
 * polls its controller and runs the verification stages. A newer intent number makes an in-flight
 * start cancel itself through CancelCoreStart, and every result is a dictionary with an "ok" flag.
 * ReloadMihomo rewrites the same profile file and asks a running core to load it over the
 * controller API.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace BraroLin
{
    internal sealed partial class LanvilinForm : Form
    {
        /// <summary>
        /// Builds a one-line diagnostic such as "admin=True uac=full sessionUser=same". Any failure
        /// while reading the token is swallowed and leaves the fields at "unknown", while
        /// IsAdministrator is evaluated outside the try.
        /// </summary>
        internal static string DescribeProcessRights()
        {
            string uac = "unknown";
            string sessionUser = "unknown";
            try
            {
                using (WindowsIdentity current = WindowsIdentity.GetCurrent())
                {
                    int elevation;
                    int bytes;
                    // Reads the token elevation type as a 4-byte integer. The Windows values 1, 2
                    // and 3 map to default, full and limited, and any other value is printed as
                    // its number.
                    if (GetTokenInformation(current.Token, TokenElevationType, out elevation, 4, out bytes))
                    {
                        uac = elevation == 3 ? "limited" : elevation == 2 ? "full" : elevation == 1 ? "default" : elevation.ToString(CultureInfo.InvariantCulture);
                    }
                    // Compares the SID from InteractiveSessionUserSid with this process's user
                    // SID, ignoring case. An empty or null SID, or a missing user, leaves the
                    // field at "unknown".
                    string sid = InteractiveSessionUserSid();
                    if (!string.IsNullOrEmpty(sid) && current.User != null)
                    {
                        sessionUser = string.Equals(sid, current.User.Value, StringComparison.OrdinalIgnoreCase) ? "same" : "other";
                    }
                }
            }
            catch
            {
            }
            return "admin=" + IsAdministrator() + " uac=" + uac + " sessionUser=" + sessionUser;
        }

        internal static void EnsureLanvilinUrl(string url)
        {
            Uri uri;
            // URLs with embedded credentials are refused outright, even when the host would be
            // allowed.
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || !string.IsNullOrEmpty(uri.UserInfo))
            {
                throw new InvalidOperationException("Blocked non-Lanvilin request");
            }

            string host = uri.Host;
            bool httpsLanvilin = uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase) &&
                (host.Equals(CabinetRemoteHost, StringComparison.OrdinalIgnoreCase) ||
                 host.Equals("service.example", StringComparison.OrdinalIgnoreCase) ||
                 host.Equals("ru.service.example", StringComparison.OrdinalIgnoreCase) ||
                 HostsList.AllowsApiUrl(CurrentHostsFile(), uri));
            bool localController = uri.Scheme.Equals("http", StringComparison.OrdinalIgnoreCase) &&
                host.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase) &&
                uri.Port == ControllerPort;
            if (!httpsLanvilin && !localController)
            {
                throw new InvalidOperationException("Blocked non-Lanvilin request");
            }
        }

        /// <summary>
        /// Entry point for a user connect. Incrementing coreUserIntent marks this as the newest
        /// request; if another request bumped the counter while this one waited for mihomoGate, it
        /// returns the cancelled result without touching the core.
        /// </summary>
        private object StartMihomo(Dictionary<string, object> payload)
        {
            // The startup recovery must finish before any connect; the wait loops forever in
            // 15 s slices, logging each slice so a stuck recovery stays
            // visible.
            while (!startupGuardsReleased.WaitOne(15000))
            {
                HostLog("[killswitch] still waiting for the startup recovery before connecting");
            }
            killSwitchUserReleased = false;
            int myIntent = Interlocked.Increment(ref coreUserIntent);
            lock (mihomoGate)
            {
                // Checked again inside the lock, because waiting for mihomoGate can last as long
                // as a whole earlier start.
                if (myIntent != Volatile.Read(ref coreUserIntent))
                {
                    return CancelledCoreStartResult();
                }
                ResetWatchdogRestartBackoff();
                ResetProgramBypass();
                // BeginModeSwitch runs before the start and EndModeSwitch runs in finally, so the
                // kept proxy or held block is settled even when StartMihomoLocked throws. In that
                // case switchResult stays null and is handled as a failed switch.
                bool switching = BeginModeSwitch(payload);
                object switchResult = null;
                try
                {
                    switchResult = StartMihomoLocked(payload, myIntent);
                    return switchResult;
                }
                finally
                {
                    if (switching)
                    {
                        EndModeSwitch(payload, switchResult);
                    }
                }
            }
        }

        // A mode switch stops and restarts the core. Keep the proxy in place across the restart and hold the
        // block until the new core answers.
        private bool BeginModeSwitch(Dictionary<string, object> payload)
        {
            // Both flags are cleared on every call, so a plain connect never inherits the state of
            // an earlier switch. StartMihomoOnce and EndModeSwitch read them later.
            modeSwitchKeepProxy = false;
            modeSwitchBlockHeld = false;
            bool switching = payload != null && payload.ContainsKey("modeSwitch") && Convert.ToBoolean(payload["modeSwitch"]);
            if (!switching) return false;
            // A switch only counts when a core is actually running and meant to run. Otherwise the
            // start proceeds as a normal connect and EndModeSwitch is skipped.
            if (mihomoProcess == null || mihomoProcess.HasExited || !mihomoShouldRun) return false;
            // A missing systemProxy key means the proxy is wanted, while a missing tun key means
            // TUN is not, matching the defaults in StartMihomoOnce.
            bool wantProxy = !payload.ContainsKey("systemProxy") || Convert.ToBoolean(payload["systemProxy"]);
            bool wantTun = payload.ContainsKey("tun") && Convert.ToBoolean(payload["tun"]);
            // The proxy is kept whenever the old or the new mode uses it, so StartMihomoOnce skips
            // its DisableSystemProxy step. EndModeSwitch removes it afterwards if the new mode
            // does not want it.
            if (wantProxy || lastMihomoSystemProxy)
            {
                // Going from a non-proxy mode to proxy mode enables the proxy now. A failure here
                // is only logged and the switch continues.
                if (wantProxy && !lastMihomoSystemProxy)
                {
                    string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZenneMex");
                    // Set the system proxy before the block for the restart is engaged.
                    try { EnableSystemProxy(dataDir); }
                    catch (Exception ex) { HostLog("[mode-switch] early system proxy failed: " + ex.Message); }
                }
                modeSwitchKeepProxy = true;
            }
            // The block is engaged only for a TUN-to-TUN switch. modeSwitchBlockHeld records
            // whether it really engaged, read under killSwitchLock, so a failed engage is not
            // later released as if it were held.
            if (lastMihomoTun && wantTun)
            {
                try { EngageKillSwitchForCoreRestart("mode switch"); }
                catch (Exception ex) { HostLog("[mode-switch] block for the restart failed: " + ex.Message); }
                bool engaged;
                lock (killSwitchLock) engaged = killSwitchEngaged;
                modeSwitchBlockHeld = engaged;
            }
            // Logs the old and new mode, for example "proxy -> tun, system proxy kept". "rules"
            // marks an old TUN run with route-only set, and "?" marks a mode with neither flag.
            HostLog("[mode-switch] " + (lastMihomoSystemProxy ? "proxy" : lastMihomoTun ? (lastMihomoRouteOnly ? "rules" : "tun") : "?")
                + " -> " + (wantProxy ? "proxy" : wantTun ? "tun" : "?")
                + (modeSwitchKeepProxy ? ", system proxy kept" : "")
                + (modeSwitchBlockHeld ? ", blocked for the restart" : ""));
            return true;
        }

        /// <summary>
        /// Settles the state BeginModeSwitch left. A null or non-dictionary result, such as after
        /// an exception, counts as a failure.
        /// </summary>
        private void EndModeSwitch(Dictionary<string, object> payload, object result)
        {
            Dictionary<string, object> map = result as Dictionary<string, object>;
            bool ok = map != null && map.ContainsKey("ok") && Convert.ToBoolean(map["ok"]);
            bool wantProxy = !payload.ContainsKey("systemProxy") || Convert.ToBoolean(payload["systemProxy"]);
            // On failure both flags are cleared and the core is stopped rather than left half
            // switched. Exceptions from stopping are only logged.
            if (!ok)
            {
                // The new core failed: do not leave the dead proxy settings or the block in place.
                modeSwitchKeepProxy = false;
                modeSwitchBlockHeld = false;
                try { ResetProgramBypass(); StopMihomoLocked(); }
                catch (Exception ex) { HostLog("[mode-switch] stop after a failed switch: " + ex.Message); }
                HostLog("[mode-switch] failed - VPN stopped");
                return;
            }
            // On success, a proxy kept only for the restart is removed when the new mode does not
            // want it, as in a switch from proxy to tun.
            if (modeSwitchKeepProxy && !wantProxy)
            {
                DisableSystemProxy();
                ClearOrphanedLocalProxy();
            }
            modeSwitchKeepProxy = false;
            // Releases the block if it is still marked as held after a successful start, then
            // clears the mark.
            if (modeSwitchBlockHeld)
            {
                ReleaseKillSwitch(ok ? "mode switch done" : "mode switch failed");
                modeSwitchBlockHeld = false;
            }
        }

        /// <summary>
        /// coreStartInProgress stays true for the whole start, including the geo repair and any
        /// retries, and is cleared in finally even when the start throws.
        /// </summary>
        private object StartMihomoLocked(Dictionary<string, object> payload, int intent)
        {
            coreStartInProgress = true;
            // Kept for the watchdog, which starts the same payload again after a core failure.
            lastCorePayload = payload;
            try { return StartMihomoWithGeoRepair(payload, intent); }
            finally { coreStartInProgress = false; }
        }

        /// <summary>
        /// Runs one start. If it failed with a geodata error, it repairs the databases in the data
        /// folder and tries exactly once more. A second geodata failure has its message replaced
        /// with a user-facing hint; other results pass through unchanged.
        /// </summary>
        private object StartMihomoWithGeoRepair(Dictionary<string, object> payload, int intent)
        {
            object result = StartMihomoOnce(payload, intent);
            if (!LooksLikeGeoDataFailure(result)) return result;
            string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZenneMex");
            HostLog("[geo] core rejected the geo databases: repairing and retrying once");
            RepairGeoDatabases(dataDir);
            result = StartMihomoOnce(payload, intent);
            // map is non-null only when the retry failed for the same geodata reason. That
            // dictionary is edited in place, so the returned result carries the new message.
            Dictionary<string, object> map = LooksLikeGeoDataFailure(result) ? result as Dictionary<string, object> : null;
            if (map != null)
            {
                HostLog("[geo] retry after repair failed as well");
                map["message"] = "Не удалось загрузить базы маршрутизации (GeoIP/GeoSite). Проверьте интернет и попробуйте подключиться снова. "
                    + "Если ошибка повторяется, переустановите приложение — свежие базы входят в установщик.";
            }
            return result;
        }

        /// <summary>
        /// True only for a dictionary whose "ok" is false and whose "message" contains one of the
        /// markers, ignoring case. For example, a message ending in "not found in GeoSite.dat"
        /// matches, while the cancelled result does not.
        /// </summary>
        private static bool LooksLikeGeoDataFailure(object result)
        {
            Dictionary<string, object> map = result as Dictionary<string, object>;
            if (map == null || !map.ContainsKey("ok") || Convert.ToBoolean(map["ok"])) return false;
            string message = map.ContainsKey("message") ? Convert.ToString(map["message"]) : "";
            if (string.IsNullOrEmpty(message)) return false;
            string[] markers = { "failed to decode geodata file", "not found in GeoIP.dat", "not found in GeoSite.dat", "invalid geodata", "geodata file" };
            foreach (string marker in markers)
            {
                if (message.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Adds a "cancelled" key next to "ok" false, which tells a cancellation apart from a
        /// failed start.
        /// </summary>
        private static object CancelledCoreStartResult()
        {
            return new Dictionary<string, object>
            {
                { "ok", false },
                { "cancelled", true },
                { "message", "Подключение отменено." }
            };
        }

        /// <summary>
        /// Tears down whatever this start already launched. mihomoShouldRun is cleared first, so
        /// the Exited handler sees the stop as intended and schedules no watchdog restart.
        /// </summary>
        private object CancelCoreStart()
        {
            mihomoShouldRun = false;
            StopMihomoWatchdog();
            StopMihomoProcess();
            DisableSystemProxy();
            return CancelledCoreStartResult();
        }

        /// <summary>
        /// One full start attempt. It may call itself once with a copied payload, for the gVisor
        /// repair or the antivirus-held retry. Each copy sets a key (tunStack or coreHeldRetry)
        /// that stops the same path from repeating.
        /// </summary>
        private object StartMihomoOnce(Dictionary<string, object> payload, int intent)
        {
            // The intent check is repeated at each slow step; a newer connect or stop aborts this
            // start through CancelCoreStart.
            if (intent != Volatile.Read(ref coreUserIntent)) return CancelCoreStart();
            string profile = payload != null && payload.ContainsKey("profile") ? Convert.ToString(payload["profile"]) : "";
            bool systemProxy = payload == null || !payload.ContainsKey("systemProxy") || Convert.ToBoolean(payload["systemProxy"]);
            bool tun = payload != null && payload.ContainsKey("tun") && Convert.ToBoolean(payload["tun"]);
            bool routeOnly = payload != null && payload.ContainsKey("routeOnly") && Convert.ToBoolean(payload["routeOnly"]);
            bool proxyBefore = systemProxy;
            if (string.IsNullOrWhiteSpace(profile))
            {
                throw new InvalidOperationException("Empty core profile");
            }
            // rawProfile is the unpatched text, kept for the wide-capture fallback and stored as
            // lastMihomoRawProfile.
            string rawProfile = profile;
            // tunnelSweep is set only for TUN with route-only and split tunnelling on. It also
            // needs either no tunnel process rule in the profile, or the program sweep enabled
            // while the user's own rules lack a voice process rule. It is passed negated to
            // WaitForTunRoutes and gates the split-tunnel DNS check.
            bool tunnelSweep = tun && routeOnly && SplitTunnelEnabled()
                && (!HasTunnelProcessRule(profile) || (TunnelProgramSweepEnabled() && !HasVoiceTunnelProcessRule(UserRulesOnly(profile))));
            // The TUN stack is chosen per start and logged. It later drives the mixed-stack
            // self-test and the gvisor persistence.
            tunStackThisStart = ResolveTunStackForStart(payload, tun);
            HostLog("[tun] stack=" + tunStackThisStart);
            // When anonModeServer differs from the last start, the outside-reset flag is cleared
            // and, if AnonActive, a bypass sweep is scheduled.
            string oldAnon = anonModeServer ?? "";
            anonModeServer = PayloadAnonServer(payload);
            if (oldAnon != anonModeServer)
            {
                Interlocked.Exchange(ref anonOutsideResetDone, 0);
                if (AnonActive) ScheduleProgramBypassSweep();
            }
            // Returns a failure before anything is stopped, so an already running core stays up
            // when the local ports are not allowed.
            if (!EnsureLocalPortsAllowed())
            {
                return new Dictionary<string, object>
                {
                    { "ok", false },
                    { "message", LocalPortsForbiddenMessage }
                };
            }
            // The profile is patched before the admin check, but that check still throws before
            // any file or process is touched.
            profile = PatchMihomoProfile(profile, tun, routeOnly);
            if (tun && !IsAdministrator())
            {
                throw new InvalidOperationException("TUN режим требует запуска ZenneMex от имени администратора");
            }

            var dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZenneMex");
            var profilesDir = Path.Combine(dataDir, "profiles");
            var logsDir = Path.Combine(dataDir, "logs");
            Directory.CreateDirectory(profilesDir);
            Directory.CreateDirectory(logsDir);

            var profilePath = Path.Combine(profilesDir, "active.yaml");
            // active.yaml is overwritten on every attempt; ReloadMihomoLocked writes the same
            // path.
            File.WriteAllText(profilePath, profile, new UTF8Encoding(false));
            // Cleared before the old process is stopped, so its Exited handler does not treat the
            // stop as a crash and schedule a restart.
            mihomoShouldRun = false;
            StopMihomoWatchdog();
            StopMihomoProcess();
            string mihomoPath = ResolveMihomoBinary();
            KillOrphanedCores(mihomoPath);
            // TUN starts remove stale adapters; non-TUN starts instead wait for a leftover TUN to
            // go away.
            if (tun) DeleteStaleTunAdapters();
            else WaitForLeftoverTunToRelease();
            // Mode switches keep the system proxy until the new core answers and clean it up on failure.
            if (!modeSwitchKeepProxy)
            {
                DisableSystemProxy();
                ClearOrphanedLocalProxy();
            }
            EnsureGeoDatabase(dataDir);

            string logPath = Path.Combine(logsDir, CoreLogFileName);
            // The log file is truncated on each start (append false). The writer is wrapped with
            // TextWriter.Synchronized so that concurrent writes are serialized.
            mihomoLogWriter = TextWriter.Synchronized(new StreamWriter(logPath, false, new UTF8Encoding(false)) { AutoFlush = true });
            // Output is redirected and read asynchronously, and EnableRaisingEvents is needed for
            // the Exited handler below to fire. Both paths are quoted so data folders with spaces
            // stay single arguments.
            mihomoProcess = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = mihomoPath,
                    Arguments = "-d \"" + dataDir + "\" -f \"" + profilePath + "\"",
                    WorkingDirectory = dataDir,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    StandardOutputEncoding = new UTF8Encoding(false),
                    StandardErrorEncoding = new UTF8Encoding(false)
                },
                EnableRaisingEvents = true
            };
            // Lite mode: tight Go memory limit and more frequent garbage collection.
            if (liteModeActive)
            {
                // GOMEMLIMIT and GOGC are standard Go runtime variables: a 120 MiB soft memory
                // limit, and collection at 50% heap growth instead of Go's default 100%.
                mihomoProcess.StartInfo.EnvironmentVariables["GOMEMLIMIT"] = "120MiB";
                mihomoProcess.StartInfo.EnvironmentVariables["GOGC"] = "50";
            }
            // The line pump is created once and shared by all later starts; both output streams
            // feed it.
            if (coreLines == null)
            {
                coreLines = new CoreLinePump(line => WriteMihomoLog(line), IsCoreConnectionDetail, 20000);
            }
            CoreLinePump pump = coreLines;
            // Fatal lines from the previous run are cleared, so they are not read as this run's.
            lock (coreFatalLines) coreFatalLines.Clear();
            // Any non-null line marks the core as having produced output, which the stall logic
            // uses to tell a silent binary from a slow one. Null data marks the end of a stream
            // and is still passed on.
            mihomoProcess.OutputDataReceived += (sender, args) => { if (args.Data != null) Volatile.Write(ref mihomoProducedOutput, true); NoteCoreFatal(args.Data); NoteCoreFlood(args.Data); pump.Add(args.Data); };
            mihomoProcess.ErrorDataReceived += (sender, args) => { if (args.Data != null) Volatile.Write(ref mihomoProducedOutput, true); NoteCoreFatal(args.Data); NoteCoreFlood(args.Data); pump.Add(args.Data); };
            // startedProcess and startedGeneration are captured so the handler ignores exits of a
            // process that has since been replaced, or of a watchdog generation that is no longer
            // current.
            Process startedProcess = mihomoProcess;
            int startedGeneration = watchdogPolicy.Generation;
            mihomoProcess.Exited += (sender, args) =>
            {
                if (!object.ReferenceEquals(startedProcess, mihomoProcess))
                {
                    return;
                }
                if (!watchdogPolicy.IsCurrent(startedGeneration))
                {
                    return;
                }
                // Only an unexpected exit acts here, because stops clear mihomoShouldRun first.
                // The kill switch is engaged, then released again if a stop or newer connect
                // overtook this core, before the DNS guard release, the crash record and a
                // watchdog restart.
                if (mihomoShouldRun)
                {
                    if (KillSwitchWanted)
                    {
                        try
                        {
                            EngageKillSwitch("confirmed core failure: process exited");
                            if (!IsCurrentCore(startedGeneration, intent))
                            {
                                ReleaseKillSwitch("core exit raced with stop");
                            }
                        }
                        catch (Exception ex)
                        {
                            HostLog("[killswitch] engage on core exit failed: " + ex.Message);
                        }
                    }
                    ReleaseDnsGuard("core exited");
                    RecordCoreCrashLater(startedProcess, logPath);
                    LogCoreExitLater(startedProcess);
                    ScheduleWatchdogRestart("process exited", startedGeneration, intent);
                }
            };

            // Per-start TUN diagnostics are reset and the output flag is cleared just before
            // Start, so only this process's output counts.
            tunStartTimeouts = 0;
            tunDriverStuck = false;
            tunDeviceProblem = 0;
            MarkResolverCacheDirty();
            Volatile.Write(ref mihomoProducedOutput, false);
            mihomoProcess.Start();
            AttachToCoreJob(mihomoProcess);
            // Both BeginRead calls must follow Start; they begin delivering lines to the handlers
            // above.
            mihomoProcess.BeginOutputReadLine();
            mihomoProcess.BeginErrorReadLine();

            // No output and no exit yet usually means an antivirus has the binary held under a real-time scan. Keep watching
            // while the core stays silent, up to a minute; once it has produced output, stop after the regular wait.
            Stopwatch stallClock = Stopwatch.StartNew();
            bool stallNoted = false;
            // The first 4 ticks sleep 80 ms and later ones 140 ms, so tick 72 is reached after
            // 4×80 + 68×140 = 9840 ms of sleep plus probe time. From then on the loop stops once
            // the core has produced output, but keeps polling a silent core until
            // CoreHeldByScanMaxMs.
            for (int tick = 0; ; tick++)
            {
                if (tick >= 72)
                {
                    if (Volatile.Read(ref mihomoProducedOutput) || stallClock.ElapsedMilliseconds > CoreHeldByScanMaxMs) break;
                    if (!stallNoted)
                    {
                        stallNoted = true;
                        HostLog("[core] no output after " + stallClock.ElapsedMilliseconds + "ms — likely held by an antivirus check, waiting up to " + CoreHeldByScanMaxMs / 1000 + " s");
                    }
                }
                // Each tick checks, in order, for cancellation, an early exit of the core, and
                // readiness of both the controller and the local proxy port.
                if (intent != Volatile.Read(ref coreUserIntent)) return CancelCoreStart();
                Thread.Sleep(tick < 4 ? 80 : 140);
                if (mihomoProcess.HasExited)
                {
                    // The exit code and the log tail go into the message so the user sees why the
                    // core stopped.
                    string message = "Ядро остановилось с кодом " + mihomoProcess.ExitCode + ". " + TailText(logPath);
                    StopMihomoProcess();
                    return new Dictionary<string, object>
                    {
                        { "ok", false },
                        { "message", message.Trim() },
                        { "profilePath", profilePath },
                        { "logPath", logPath }
                    };
                }
                // Ready means the controller answered within 180 ms and the proxy port accepts a
                // TCP connection; both are needed.
                if (IsControllerReady(180) && IsLocalTcpEndpointReachable(ProxyPort))
                {
                    PostVpnStage("tunnel");
                    // The system proxy is enabled only after the core listens, so it is not
                    // pointed at a port that is not listening yet.
                    if (proxyBefore) EnableSystemProxy(dataDir);
                    FlushDnsCache();
                    // Non-TUN starts release the kill switch right away. TUN starts hold it until
                    // the route wait below, where a held mode-switch block is released too.
                    if (!modeSwitchBlockHeld && !tun) ReleaseKillSwitch("core started");
                    PostVpnStage("verify");
                    // The verification phase gets its own clock for its budget.
                    Stopwatch verifyClock = Stopwatch.StartNew();
                    // Routes are waited for in TUN only, capped at 8000 ms; a non-TUN start treats
                    // routes as ok.
                    bool routesOk = !tun || WaitForTunRoutes(!tunnelSweep, Math.Min(8000, RemainingBudget(verifyClock, 15000, 8000)));
                    ApplyDnsGuard(tun, routeOnly, "core started");
                    // The mode-switch block is released after the route wait whether or not routes
                    // were confirmed. Clearing the flag first keeps EndModeSwitch from releasing
                    // it again.
                    if (modeSwitchBlockHeld)
                    {
                        modeSwitchBlockHeld = false;
                        ReleaseKillSwitch("mode switch: tunnel routes " + (routesOk ? "ready" : "not confirmed"));
                    }
                    else if (tun)
                    {
                        ReleaseKillSwitch("core started: tunnel routes " + (routesOk ? "ready" : "not confirmed"));
                    }
                    // Removing the update-hold recovery task runs on the thread pool so it does
                    // not delay the start result. The flag is cleared first, so the task is queued
                    // only once.
                    if (updateRecoveryTaskPending)
                    {
                        updateRecoveryTaskPending = false;
                        ThreadPool.QueueUserWorkItem(state => RemoveUpdateHoldRecoveryTask());
                    }
                    ResetAutoStallPins(payload);
                    ApplyStartSelections(payload);
                    AutoOnCoreStarted();
                    // In TUN the node-delay query gets what remains of the verification budget.
                    bool usable = WaitForTunnelReady(tun ? RemainingBudget(verifyClock, 15000, CoreCheckTimeoutMs) : 8000);
                    // The same raw profile is patched again after splitTunnelDisabledForSession is
                    // set. The result is loaded by a controller PUT of the file path, with a 5000
                    // ms limit.
                    if (tunnelSweep && !SplitTunnelDnsWorks())
                    {
                        // Prefer working wide capture over a minimal capture path that cannot resolve DNS.
                        HostLog("[split-tunnel] OS resolver is not reaching the core - reverting to wide capture");
                        splitTunnelDisabledForSession = true;
                        try
                        {
                            string wide = PatchMihomoProfile(rawProfile, tun, routeOnly);
                            File.WriteAllText(profilePath, wide, new UTF8Encoding(false));
                            string reloadBody = serializer.Serialize(new Dictionary<string, object>
                            {
                                { "path", profilePath },
                                { "payload", "" }
                            });
                            if (SendControllerRequest("PUT", ControllerConfigUrl, reloadBody, 5000))
                            {
                                // On success profile becomes the wide text, so lastMihomoProfile
                                // records what the core actually serves.
                                profile = wide;
                                FlushDnsCache();
                                HostLog("[split-tunnel] wide capture restored");
                            }
                            else
                            {
                                // The controller refused the reload and still serves the patched profile, so restore it on disk.
                                File.WriteAllText(profilePath, profile, new UTF8Encoding(false));
                                HostLog("[split-tunnel] revert refused by controller - left as is");
                            }
                        }
                        catch (Exception ex)
                        {
                            // Never fail a connection over this fallback.
                            HostLog("[split-tunnel] revert failed: " + ex.Message);
                        }
                    }
                    bool dataIssueBefore = false;
                    bool nicProblemBefore = false;
                    // The data-path check runs only for TUN. Its out flags report whether a data
                    // issue or an adapter problem was seen, and both feed the self-test and the
                    // reported dataVerified.
                    bool dataVerified = !tun || WaitForDataPath(routeOnly, RemainingBudget(verifyClock, 15000, 6000), out dataIssueBefore, out nicProblemBefore);
                    // In TUN the connection counts as usable when routes are confirmed together with either the node delay
                    // or the data path, or when the data path works without an adapter problem.
                    bool usableNow = tun
                        ? ((routesOk && (usable || dataVerified)) || (dataVerified && !nicProblemBefore))
                        : usable;
                    if (usableNow && tun && !routesOk)
                    {
                        HostLog("routes unconfirmed — keeping the tunnel because data already flows through it");
                    }
                    if (usableNow && tun && !usable)
                    {
                        HostLog("node delay unanswered — keeping the tunnel because routes and data path work");
                    }
                    if (usableNow && tun && !dataVerified)
                    {
                        HostLog("data path unanswered — keeping the tunnel because routes and node delay work");
                    }
                    HostLog("connection usable=" + usableNow + " node=" + usable + " routes=" + routesOk + " data=" + dataVerified + " after " + verifyClock.ElapsedMilliseconds + "ms");
                    // An unusable tunnel is torn down in the same order as CancelCoreStart. The
                    // result suggests proxy mode only when routes failed and the TUN driver was
                    // flagged as stuck.
                    if (!usableNow)
                    {
                        HostLog("connect refused: tunnel is up but unusable");
                        mihomoShouldRun = false;
                        StopMihomoWatchdog();
                        StopMihomoProcess();
                        DisableSystemProxy();
                        return new Dictionary<string, object>
                        {
                            { "ok", false },
                            { "message", ConnectionFailureMessage(tun ? true : usable, routesOk) },
                            { "suggestProxy", !routesOk && tunDriverStuck },
                            { "profilePath", profilePath },
                            { "logPath", logPath }
                        };
                    }
                    {
                        // The TCP self-test runs only for the mixed stack, and only when the data
                        // path was not cleanly confirmed. A clean confirmation skips it with a log
                        // line.
                        bool selfTest = tun && string.Equals(tunStackThisStart, "mixed", StringComparison.OrdinalIgnoreCase)
                            && (!dataVerified || dataIssueBefore || nicProblemBefore);
                        if (tun && string.Equals(tunStackThisStart, "mixed", StringComparison.OrdinalIgnoreCase) && !selfTest)
                            HostLog("[tun] data path confirmed — system stack self-test skipped");
                        // A failed self-test stops the core. Unless the payload already named
                        // gvisor, adapters are deep-cleaned and the start is repeated with a
                        // payload copy set to gvisor, leaving the caller's dictionary unchanged.
                        // Otherwise a repairable error with code tun_adapter is returned.
                        if (selfTest && !ProbeTunTcp(CoreCheckTimeoutMs))
                        {
                            HostLog("[tun] TCP self-test failed — system-stack through the adapter is dead");
                            mihomoShouldRun = false;
                            StopMihomoWatchdog();
                            StopMihomoProcess();
                            DisableSystemProxy();
                            // A dead system-stack path gets one repair cycle: deep adapter cleanup plus a gVisor start.
                            bool alreadyGvisor = payload != null && payload.ContainsKey("tunStack") && string.Equals(Convert.ToString(payload["tunStack"]), "gvisor", StringComparison.OrdinalIgnoreCase);
                            if (!alreadyGvisor)
                            {
                                HostLog("[tun] one repair cycle: deep-clean then gvisor");
                                DeleteStaleTunAdapters(true);
                                var gvisorPayload = payload != null ? new Dictionary<string, object>(payload) : new Dictionary<string, object>();
                                gvisorPayload["tunStack"] = "gvisor";
                                return StartMihomoOnce(gvisorPayload, intent);
                            }
                            return new Dictionary<string, object>
                            {
                                { "ok", false },
                                { "repairable", true },
                                { "code", "tun_adapter" },
                                { "message", "Сетевой адаптер VPN повреждён. Нажмите «Починить»" },
                                { "profilePath", profilePath },
                                { "logPath", logPath }
                            };
                        }
                    }
                    // Last cancellation check before any state is committed; past this point the
                    // start is recorded as the running one.
                    if (intent != Volatile.Read(ref coreUserIntent)) return CancelCoreStart();
                    // These last* fields are what BeginModeSwitch compares against on the next
                    // switch, and what ReloadMihomoLocked updates.
                    lastMihomoProfile = profile;
                    lastMihomoSystemProxy = systemProxy;
                    lastMihomoTun = tun;
                    lastMihomoRouteOnly = routeOnly;
                    lastMihomoTunStack = tunStackThisStart;
                    lastMihomoRawProfile = rawProfile;
                    runningCoreIntent = intent;
                    // mihomoShouldRun is set only now, after verification, so the Exited handler
                    // and the watchdog act on this core from here on. runningCoreIntent ties the
                    // core to this intent, and the failure counters restart from zero.
                    mihomoShouldRun = true;
                    mihomoControllerFailures = 0;
                    mihomoProxyFailures = 0;
                    StartMihomoWatchdog();
                    killSwitchUserReleased = false;
                    ipv6GuardFailedFor = null;
                    if (KillSwitchWanted)
                    {
                        RequestKillSwitchRules(true, "connected");
                    }
                    // The firewall state check runs on the thread pool and only logs its failures,
                    // so it cannot fail the connect.
                    ThreadPool.QueueUserWorkItem(delegate(object state) {
                        try { ReportFirewallStateIfChanged(); }
                        catch (Exception ex) { HostLog("[killswitch] firewall state check failed: " + ex.Message); }
                    });
                    ScheduleDelayedGeoUpdate();
                    // A TUN start on gvisor saves that stack for later starts, while any other TUN
                    // start clears the saved choice; proxy starts leave it alone.
                    if (tun && string.Equals(tunStackThisStart, "gvisor", StringComparison.OrdinalIgnoreCase))
                    {
                        SaveTunStackPersist("gvisor");
                    }
                    else if (tun)
                    {
                        ClearTunStackPersist();
                    }
                    // Proxy mode passes an empty profile here, and a failure is only logged.
                    try { ApplyOutsideTunnelNativePath(tun ? profile : ""); }
                    catch (Exception ex) { HostLog("[outside-tunnel] apply failed: " + ex.Message); }
                    Task.Run(new Action(SweepProgramBypass));
                    ApplyIpv6LeakGuard(tun, routeOnly);
                    // dataVerified is true when the node delay answered, or when the data path
                    // worked without an earlier data issue. compatibilityMode marks the gvisor
                    // stack.
                    return new Dictionary<string, object>
                    {
                        { "ok", true },
                        { "message", "core started" },
                        { "tunnelReady", usableNow },
                        { "dataVerified", usable || (dataVerified && !dataIssueBefore) },
                        { "compatibilityMode", string.Equals(tunStackThisStart, "gvisor", StringComparison.OrdinalIgnoreCase) },
                        { "tunStack", tunStackThisStart },
                        { "profilePath", profilePath },
                        { "logPath", logPath }
                    };
                }
            }

            // Reached only when polling ended without readiness: either a silent core past the
            // scan limit, or a core that produced output after the regular wait. The message is
            // chosen from the log tail and from whether the controller answers within 400 ms.
            string tail = TailText(logPath);
            bool controllerUp = IsControllerReady(400);
            string controllerText = (controllerUp ? "Контроллер ядра отвечает, но локальный прокси не принимает подключения. " : "Ядро запустилось, но локальный контроллер не ответил. ") + tail;
            bool controllerOccupied = tail.IndexOf("127.0.0.1:" + ControllerPort, StringComparison.OrdinalIgnoreCase) >= 0 && tail.IndexOf("bind:", StringComparison.OrdinalIgnoreCase) >= 0;
            if (controllerOccupied) controllerText = "Порты VPN-ядра заняты другой программой — обычно это второй VPN-клиент на том же ядре. Закройте его (или перезагрузите компьютер) и подключитесь снова.";
            else if (controllerUp && LocalPortForbiddenInLog(tail)) controllerText = LocalPortsForbiddenMessage;
            mihomoShouldRun = false;
            StopMihomoWatchdog();
            StopMihomoProcess();
            // A silent controller usually means an antivirus is scanning the core binary: wait the scan out once and
            // start over with the same profile.
            bool coreHeldRetry = payload != null && payload.ContainsKey("coreHeldRetry");
            // The antivirus retry happens once. It waits until 75 s have passed on stallClock,
            // checking for cancellation every 500 ms, then restarts with a payload copy marked
            // coreHeldRetry, which blocks a second retry.
            if (!controllerUp && !controllerOccupied && !coreHeldRetry)
            {
                HostLog("[core] controller silent after " + stallClock.ElapsedMilliseconds + "ms (output=" + Volatile.Read(ref mihomoProducedOutput) + ") — likely held by an antivirus check; restarting the core once");
                while (stallClock.ElapsedMilliseconds < 75000)
                {
                    if (intent != Volatile.Read(ref coreUserIntent)) return CancelCoreStart();
                    Thread.Sleep(500);
                }
                var retryPayload = payload != null ? new Dictionary<string, object>(payload) : new Dictionary<string, object>();
                retryPayload["coreHeldRetry"] = true;
                return StartMihomoOnce(retryPayload, intent);
            }
            return new Dictionary<string, object>
            {
                { "ok", false },
                { "message", controllerText.Trim() },
                { "profilePath", profilePath },
                { "logPath", logPath }
            };
        }

        /// <summary>
        /// Takes mihomoGate with Monitor.Enter(ref locked), so the lock is released only if it was
        /// actually taken, even when ReloadMihomoLocked throws. Unlike StartMihomo, it takes no
        /// intent number and does not wait for startup recovery.
        /// </summary>
        private object ReloadMihomo(Dictionary<string, object> payload)
        {
            bool locked = false;
            object result;
            try
            {
                Monitor.Enter(mihomoGate, ref locked);
                result = ReloadMihomoLocked(payload);
            }
            finally
            {
                if (locked)
                {
                    Monitor.Exit(mihomoGate);
                }
            }
            return result;
        }

        /// <summary>
        /// Writes the patched profile and, when a core is running, tells it over the controller to
        /// load that file without restarting the process. With no running core it only updates the
        /// file and reports reloaded as false.
        /// </summary>
        private object ReloadMihomoLocked(Dictionary<string, object> payload)
        {
            string profile = payload != null && payload.ContainsKey("profile") ? Convert.ToString(payload["profile"]) : "";
            bool systemProxy = payload == null || !payload.ContainsKey("systemProxy") || Convert.ToBoolean(payload["systemProxy"]);
            bool tun = payload != null && payload.ContainsKey("tun") && Convert.ToBoolean(payload["tun"]);
            bool routeOnly = payload != null && payload.ContainsKey("routeOnly") && Convert.ToBoolean(payload["routeOnly"]);
            if (string.IsNullOrWhiteSpace(profile))
            {
                throw new InvalidOperationException("Empty core profile");
            }
            // Unlike a start, this checks no admin rights for TUN and stops nothing.
            profile = PatchMihomoProfile(profile, tun, routeOnly);
            var dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZenneMex");
            var profilesDir = Path.Combine(dataDir, "profiles");
            Directory.CreateDirectory(profilesDir);
            var profilePath = Path.Combine(profilesDir, "active.yaml");
            File.WriteAllText(profilePath, profile, new UTF8Encoding(false));

            if (mihomoProcess == null || mihomoProcess.HasExited)
            {
                return new Dictionary<string, object>
                {
                    { "ok", true },
                    { "reloaded", false },
                    { "message", "Subscription profile updated" },
                    { "profilePath", profilePath }
                };
            }

            var request = serializer.Serialize(new Dictionary<string, object>
            {
                { "path", profilePath },
                { "payload", "" }
            });
            using (var requestBody = new StringContent(request, Encoding.UTF8, "application/json"))
            using (var req = new HttpRequestMessage(HttpMethod.Put, ControllerConfigUrl) { Content = requestBody })
            {
                // The controller is called with the bearer secret. A non-success status throws
                // with the status code and body, and the last* fields are then left unchanged.
                req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + MihomoControllerSecret);
                // Blocking on SendAsync keeps mihomoGate held until the core has answered.
                using (var resp = httpClient.SendAsync(req).GetAwaiter().GetResult())
                {
                    var text = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    if (!resp.IsSuccessStatusCode)
                    {
                        throw new InvalidOperationException("core profile reload failed: HTTP " + (int)resp.StatusCode + " " + text);
                    }
                }
            }
            FlushDnsCache();
            // Only after a successful reload are the last* fields updated and the guards brought
            // in line with the new mode. The system proxy follows CompatibilityProxyWanted rather
            // than the payload's systemProxy flag.
            lastMihomoProfile = profile;
            lastMihomoSystemProxy = systemProxy;
            lastMihomoTun = tun;
            lastMihomoRouteOnly = routeOnly;
            if (CompatibilityProxyWanted()) EnableSystemProxy(dataDir);
            else DisableSystemProxy();
            ApplyDnsGuard(tun, routeOnly, "mode switch");
            ApplyIpv6LeakGuard(tun, routeOnly);
            // The controller failure count is reset because the controller has just answered.
            mihomoControllerFailures = 0;

            return new Dictionary<string, object>
            {
                { "ok", true },
                { "reloaded", true },
                { "message", "Subscription profile reloaded" },
                { "profilePath", profilePath }
            };
        }
    }
}
