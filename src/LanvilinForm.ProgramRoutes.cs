using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Management;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using IOPath = System.IO.Path;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace BraroLin
{
    internal sealed partial class LanvilinForm : Form
    {
        // Adds routes around TUN for «Мимо VPN» compatibility destinations.
        // They stay until process exit; clean close still removes them.
        private void SweepProgramBypass()
        {
            try
            {
                if (AnonActive)
                {
                    List<string> routed;
                    // The key list is copied under the lock so the slow route deletions run
                    // without holding it.
                    lock (outsideTunnelNativeLock) { routed = new List<string>(programBypass.Keys); programBypass.Clear(); }
                    if (routed.Count > 0) RemoveProgramBypassRoutes(routed, "anonymous mode");
                    programBypassActive = false;
                    // reset once per anon session, not on every sweep while in it
                    if (Interlocked.Exchange(ref anonOutsideResetDone, 1) == 0) ResetTcpOutsideTunnel();
                    return;
                }
                // Leaving anonymous mode re-arms the one-time TCP reset for the next anonymous
                // session.
                Interlocked.Exchange(ref anonOutsideResetDone, 0);
                // the bypass routes only make sense around a full TUN connection
                if (!mihomoShouldRun || !lastMihomoTun || lastMihomoRouteOnly) { programBypassActive = false; return; }

                // A null planner means the «Мимо VPN» list is empty, so there is nothing to plan
                // this pass.
                ProgramBypassPlanner planner = CurrentProgramBypassPlanner();
                if (planner == null) return;
                CountryDatabase countries = CurrentCountryDatabase();
                if (countries == null) return;
                // An empty or failed read of the connection list skips this pass; the next sweep
                // tries again.
                string json = ReadControllerJson(ControllerConnectionsUrl, 2000);
                if (string.IsNullOrEmpty(json)) return;
                // MaxJsonLength is raised because the default limit is far smaller than a busy
                // connection list can be.
                Dictionary<string, object> response = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }
                    .Deserialize<Dictionary<string, object>>(json);
                if (response == null || !response.TryGetValue("connections", out object value)) return;
                List<object> connections = new List<object>();
                if (value is System.Collections.IEnumerable all)
                    foreach (object item in all) connections.Add(item);
                // Keep a private copy untouched for HUNG destinations before also planning
                // new compatibility destinations from the same poll.
                List<object> rawSnapshot = new List<object>(connections);
                // flows started while a lookup was still unanswered belong to it now
                lock (programBypassSeen) { connections.AddRange(programBypassSeen); programBypassSeen.Clear(); }

                List<string> added = new List<string>();
                // Planner is pure; lock only programBypass map updates.
                lock (outsideTunnelNativeLock)
                {
                    // The planner is given the keys already in programBypass, so this pass plans
                    // only new destinations.
                    foreach (ProgramBypassPlanner.Pick pick in planner.Plan(
                        connections, countries.CountryOf, programBypass.Keys))
                    {
                        if (pick.Refused == null)
                        {
                            programBypass[pick.Address] = pick.Program;
                            added.Add(pick.Address);
                        }
                        else if (pick.Refused != "fake-ip" &&
                                 programBypassRefused.Count < 512 && programBypassRefused.Add(pick.Address))
                        {
                            HostLog("[bypass] " + pick.Address + " for " + pick.Program +
                                " stays in the tunnel: " + pick.Refused);
                        }
                    }
                }
                if (added.Count > 0)
                {
                    // Routes go in before connections are closed, so a reconnect already finds the
                    // outside route.
                    AddProgramBypassRoutes(added);
                    // a socket that resolved before the list gained this program still holds
                    // the answer it was given: close it so its next connection goes around
                    CloseProgramConnectionsMovedOutside(planner, rawSnapshot, added);
                }
                // rawSnapshot holds only this poll's connections, not the carried-over ones
                CloseHungProgramConnections(planner, rawSnapshot);
            }
            catch (Exception ex) { HostLog("[bypass] sweep failed: " + ex.Message); }
        }

        // A connection already made to an address that has just gone around the tunnel
        // still runs through the core; it is closed so the program reconnects outside.
        private void CloseProgramConnectionsMovedOutside(ProgramBypassPlanner planner,
            List<object> live, List<string> added)
        {
            // Only addresses still in programBypass count: AddProgramBypassRoutes drops them all
            // when no physical gateway is found.
            HashSet<string> moved = new HashSet<string>(StringComparer.Ordinal);
            lock (outsideTunnelNativeLock)
            {
                foreach (string address in added)
                    if (programBypass.ContainsKey(address)) moved.Add(address);
            }
            if (moved.Count == 0) return;

            int closed = 0;
            foreach (object item in live)
            {
                Dictionary<string, object> connection = item as Dictionary<string, object>;
                if (connection == null || !connection.ContainsKey("metadata")) continue;
                var metadata = connection["metadata"] as Dictionary<string, object>;
                if (metadata == null || !metadata.ContainsKey("destinationIP")) continue;
                // A missing destinationIP becomes an empty string, which never matches a moved
                // address.
                if (!moved.Contains(Convert.ToString(metadata["destinationIP"]) ?? "")) continue;
                // only programs the sweep owns: another program sharing the address keeps
                // its connection through the tunnel
                metadata.TryGetValue("process", out object processName);
                metadata.TryGetValue("processPath", out object processPath);
                // Both the process name and its path are checked, since the planner may know a
                // program by either.
                if (!(planner.Owns(Convert.ToString(processName)) || planner.Owns(Convert.ToString(processPath)))) continue;
                if (CloseCoreConnection(connection)) closed++;
            }
            if (closed > 0)
                HostLog("[bypass] closed " + closed + " connection(s) through the core to address(es) now outside the tunnel");
        }

        // Connections the planner reports as hung are closed through the core, so the
        // client's retry can find the destination outside the tunnel. While one is still
        // pending, the sweep is run again once more a while later.
        private void CloseHungProgramConnections(ProgramBypassPlanner planner, List<object> live)
        {
            bool stillPending;
            // stillPending reports connections that are not hung yet but may become hung, which
            // schedules the recheck below.
            List<Dictionary<string, object>> hung = planner.Hung(live, DateTime.UtcNow, out stillPending);
            if (hung.Count > 0)
            {
                Dictionary<string, int> closedByRule = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                int closed = 0;
                foreach (Dictionary<string, object> connection in hung)
                {
                    if (CloseCoreConnection(connection))
                    {
                        closed++;
                        // Connections without a rulePayload are counted under an empty key.
                        string rule = connection.ContainsKey("rulePayload") ? Convert.ToString(connection["rulePayload"]) ?? "" : "";
                        closedByRule.TryGetValue(rule, out int count);
                        closedByRule[rule] = count + 1;
                    }
                }
                // The counter only grows, so at most 200 such lines are ever logged
                // per process.
                if (closed > 0 && Interlocked.Increment(ref programBypassHungLogged) <= 200)
                {
                    List<string> parts = new List<string>();
                    foreach (KeyValuePair<string, int> part in closedByRule)
                        parts.Add(part.Key + " " + part.Value);
                    HostLog("[bypass] closed " + closed + " hung direct connection(s), no answer for " +
                        20 + " s: " + string.Join(", ", parts.ToArray()));
                }
            }
            // a socket still waiting is looked at again later, so it is closed too
            if (stillPending && Interlocked.CompareExchange(ref programBypassRecheckScheduled, 1, 0) == 0)
                Task.Delay(21000).ContinueWith(_ => { Interlocked.Exchange(ref programBypassRecheckScheduled, 0); SweepProgramBypass(); });
        }

        // asks the core to drop one connection by its id
        private static bool CloseCoreConnection(Dictionary<string, object> connection)
        {
            object connectionId;
            // A connection without an id cannot be addressed, so it counts as not closed.
            return connection.TryGetValue("id", out connectionId) && connectionId != null &&
                SendControllerRequest("DELETE", ControllerConnectionsUrl + "/" +
                    Uri.EscapeDataString(Convert.ToString(connectionId)), null, 1000);
        }

        // both profiles are read each pass, and the planner is rebuilt only when either
        // of them has changed since it was last built.
        private ProgramBypassPlanner CurrentProgramBypassPlanner()
        {
            string full = lastMihomoProfile;
            // An empty raw profile falls back to the full one, so both sources are always set.
            string raw = string.IsNullOrEmpty(lastMihomoRawProfile) ? full : lastMihomoRawProfile;
            List<string> owned = new List<string>();
            ProgramBypassPlanner planner;
            lock (outsideTunnelNativeLock)
            {
                // Reference comparison suffices because each new profile arrives as a new string;
                // an equal copy still forces a rebuild, which is harmless.
                if (programBypassPlanner == null ||
                    !object.ReferenceEquals(raw, programBypassUserSource) || !object.ReferenceEquals(full, programBypassFullSource))
                {
                    programBypassPlanner = ProgramBypassPlanner.FromProfiles(raw, full);
                    programBypassUserSource = raw;
                    programBypassFullSource = full;
                    // a program that left the list loses its bypass routes
                    foreach (KeyValuePair<string, string> owner in programBypass)
                        if (!programBypassPlanner.Owns(owner.Value)) owned.Add(owner.Key);
                    foreach (string key in owned) programBypass.Remove(key);
                    // Refusals are forgotten so the new list may accept addresses it refused
                    // before.
                    programBypassRefused.Clear();
                    if (!programBypassPlanner.Empty || owned.Count > 0)
                        HostLog("[bypass] watching " + programBypassPlanner.ProgramCount + " «Мимо VPN» program(s)");
                }
                // the bypass counts as active while the list holds any program
                planner = programBypassPlanner;
                programBypassActive = !planner.Empty;
            }
            // Route removal runs after the lock is released; RemoveProgramBypassRoutes takes the
            // same lock itself.
            if (owned.Count > 0)
                RemoveProgramBypassRoutes(owned, "program left the list");
            return planner.Empty ? null : planner;
        }

        // the country database, reloaded only after the file on disk changes
        private CountryDatabase CurrentCountryDatabase()
        {
            string path = IOPath.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ZenneMex", "country.mmdb");
            try
            {
                // For a missing file GetLastWriteTimeUtc returns a fixed placeholder time and does
                // not throw, so Load is what raises the error.
                DateTime stamp = File.GetLastWriteTimeUtc(path);
                if (countryDatabase == null || stamp != countryDatabaseStamp)
                {
                    countryDatabase = CountryDatabase.Load(path);
                    countryDatabaseStamp = stamp;
                }
                return countryDatabase;
            }
            catch (Exception ex)
            {
                // Once a database has loaded, a later failed reload keeps the old one and stays
                // silent.
                if (countryDatabase == null) HostLog("[bypass] country base unavailable: " + ex.Message);
                return countryDatabase;
            }
        }

        // Bypass routes are ordinary OS routes through the physical gateway; they are
        // removed when the program leaves the list or the connection is reset.
        private void AddProgramBypassRoutes(List<string> addresses)
        {
            // The gateway is looked up before the lock, keeping that system query out of the
            // locked section.
            PhysicalIpv4Path physical = FindPhysicalIpv4Path();
            lock (outsideTunnelNativeLock)
            {
                if (physical == null)
                {
                    // forget them outright, so they stay in the tunnel
                    foreach (string address in addresses) programBypass.Remove(address);
                    HostLog("[bypass] no physical IPv4 gateway - " + addresses.Count + " address(es) stay in the tunnel");
                    return;
                }
                LoadOutsideTunnelNativeStateIfNeeded();
                foreach (string address in addresses)
                {
                    string program;
                    // The address may have left programBypass between planning and this call, when
                    // a planner rebuild removed its program.
                    if (!programBypass.TryGetValue(address, out program)) continue; // truth changed under us
                    string routeArgs = address + " MASK 255.255.255.255 " + physical.Gateway + " METRIC 1 IF " + physical.IfIndex;
                    string output;
                    // ADD fails when a route to the same destination already exists; CHANGE then
                    // repoints it at the physical gateway.
                    if (RunHiddenTool("route.exe", "ADD " + routeArgs, out output) != 0)
                        RunHiddenTool("route.exe", "CHANGE " + routeArgs, out output);
                    // Destinations are recorded and saved so the routes can be found and removed
                    // after a restart.
                    if (!outsideTunnelOsDestinations.Contains(address)) outsideTunnelOsDestinations.Add(address);
                    HostLog("[bypass] " + address + " outside the tunnel for " + program +
                        " via " + physical.Gateway + " if=" + physical.IfIndex + " (" + physical.AdapterName +
                        "), " + programBypass.Count + " in total");
                }
                PersistOutsideTunnelNativeState();
            }
        }

        // uses CollectOutsideTunnelAddresses(lastMihomoProfile) to keep still-routed
        // addresses while pruning removed bypass destinations.
        private void RemoveProgramBypassRoutes(List<string> addresses, string reason)
        {
            lock (outsideTunnelNativeLock)
            {
                HashSet<string> stillRouted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // The profile's outside addresses are in CIDR form; only their IPv4 destination
                // part is compared.
                foreach (string cidr in CollectOutsideTunnelAddresses(lastMihomoProfile ?? ""))
                {
                    string dest, prefix;
                    if (TrySplitIpv4Cidr(cidr, out dest, out prefix)) stillRouted.Add(dest);
                }
                foreach (string address in addresses)
                {
                    // the profile's own outside route for the same destination still needs it
                    if (stillRouted.Contains(address)) continue;
                    string output;
                    RunHiddenTool("route.exe", "DELETE " + address, out output);
                    outsideTunnelOsDestinations.Remove(address);
                    HostLog("[bypass] " + address + " back into the tunnel: " + reason);
                }
                PersistOutsideTunnelNativeState();
            }
        }

        private void ResetProgramBypass()
        {
            lock (outsideTunnelNativeLock)
            {
                programBypass.Clear();
                programBypassRefused.Clear();
                programBypassPlanner = null;
                programBypassActive = false;
            }
            // This runs after the lock is released; the clear waits on a running sweep and must
            // not do so while holding the lock.
            ClearTunnelProgramRoutes("connection reset");
        }

        private static bool TunnelProgramSweepEnabled()
        {
            try
            {
                // A file named no-program-sweep in the data folder turns the sweep off; if the
                // check fails, the sweep stays on.
                return !File.Exists(IOPath.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "ZenneMex", "no-program-sweep"));
            }
            catch { return true; }
        }

        private static string TunnelProgramStatePath()
        {
            return IOPath.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ZenneMex", "via-vpn-routes.txt");
        }

        private void StartTunnelProgramTimer()
        {
            // Only one timer runs; a second call returns here, or loses the CompareExchange below.
            if (tunnelProgramTimer != null) return;
            System.Threading.Timer created = new System.Threading.Timer(delegate
            {
                // the sweep also runs after the engine stopped, so it can take its routes back
                if (!mihomoShouldRun && !tunnelProgramActive) return;
                SweepTunnelPrograms();
            }, null, Timeout.Infinite, Timeout.Infinite);
            // the timer is created disabled, then published: nothing may run
            // before the reference exists
            if (Interlocked.CompareExchange(ref tunnelProgramTimer, created, null) == null)
                created.Change(500, 500);
            else
                created.Dispose();
        }

        // it is the routes that make the split, so a profile without any would send
        // every declared client to the tunnel and the list would mean nothing
        private static bool ProfileHasNarrowRoutes(string profile)
        {
            return !string.IsNullOrEmpty(profile) && Regex.IsMatch(profile, @"(?m)^\s+route-address\s*:");
        }

        // one sweep: read the TCP table, decide what is for a program in the via-VPN
        // list, bring those addresses into the tunnel, and take them back out once the
        // program has gone quiet. Runs on a timer thread - never on the connection path.
        private void SweepTunnelPrograms()
        {
            // A tick that fires while the last sweep is still running is skipped, not queued.
            if (Interlocked.CompareExchange(ref tunnelProgramBusy, 1, 0) != 0) return;
            // The generation is read at the start so every later step can tell if a clear happened
            // meanwhile.
            int generation = Volatile.Read(ref tunnelProgramGeneration);
            try
            {
                string profile = lastMihomoProfile;
                // Via-VPN routes only apply to a route-only TUN setup that has narrow routes.
                bool active = mihomoShouldRun && lastMihomoTun && lastMihomoRouteOnly
                            && SplitTunnelEnabled() && TunnelProgramSweepEnabled()
                            && ProfileHasNarrowRoutes(profile);
                TunnelProgramPlanner planner = active ? CurrentTunnelProgramPlanner() : null;
                if (planner == null)
                {
                    // routes put in but no longer enabled are taken back out, so switching
                    // a rule off does not leave an address captured until idle expiry
                    if (tunnelProgramActive) ClearTunnelProgramRoutesNow(active ? "no program in the via-VPN list" : "narrow routes are off");
                    return;
                }
                if (!tunnelProgramActive)
                {
                    tunnelProgramActive = true;
                    // The index is forced to be looked up fresh for each activation, since the
                    // adapter may have changed.
                    tunnelProgramTunIndex = -1;
                    HostLog("[via-vpn] watching " + planner.ProgramCount + " via-VPN program(s) in narrow routes");
                }
                List<TcpOwnerTable.Row> rows = TcpOwnerTable.Read();
                // Process ids can be reused, so the pid to path cache is cleared every 30 s.
                if ((DateTime.UtcNow - tunnelProgramExeCacheAt).TotalSeconds > 30)
                {
                    tunnelProgramExeCache.Clear();
                    tunnelProgramExeCacheAt = DateTime.UtcNow;
                }
                CountryDatabase countries = CurrentCountryDatabase();
                HashSet<string> added = new HashSet<string>(StringComparer.Ordinal);
                List<TunnelProgramPlanner.Pick> picks;
                HashSet<string> wantedExes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                lock (tunnelProgramLock)
                {
                    picks = planner.Plan(rows, delegate(uint pid)
                    {
                        string cached;
                        if (!tunnelProgramExeCache.TryGetValue(pid, out cached))
                        {
                            cached = ProcessImagePath.Of(pid);
                            tunnelProgramExeCache[pid] = cached;
                        }
                        if (planner.Wants(cached)) wantedExes.Add(cached);
                        return cached;
                    }, delegate(string exe) { return IsBrowserExecutable(exe); },
                    delegate(IPAddress ip) { return countries == null ? "" : countries.CountryOf(ip); },
                    tunnelProgramRoutes.Keys, added);
                    DateTime now = DateTime.UtcNow;
                    // Addresses the planner reports again as in use get a fresh timestamp, which
                    // delays their idle expiry.
                    foreach (string address in added)
                        if (tunnelProgramRoutes.ContainsKey(address)) tunnelProgramRoutes[address] = now;
                }
                // Generation check: a clear can have finished while the reads above were
                // running - a stale sweep must not put those routes back
                if (!StillSweeping(generation)) return;

                // a browser met for the first time gets its QUIC rule before its routes
                foreach (string exe in wantedExes)
                {
                    // A browser's QUIC is blocked before its routes go in, so UDP does not take
                    // the site around the tunnel.
                    if (IsBrowserExecutable(IOPath.GetFileName(exe))) EnsureQuicBlocked(exe, generation);
                }

                List<string> bringIn = new List<string>();
                foreach (TunnelProgramPlanner.Pick pick in picks)
                {
                    if (pick.Refused == null) bringIn.Add(pick.Address);
                    else if (tunnelProgramRefused.Count < 512 && tunnelProgramRefused.Add(pick.Address))
                        HostLog("[via-vpn] " + pick.Address + " for " + pick.Program + " stays outside: " + pick.Refused);
                }
                if (bringIn.Count > 0)
                {
                    AddTunnelProgramRoutes(bringIn, picks, generation);
                    // a socket that tried to leave before the TUN route existed would stay
                    // stuck in SYN-SENT - reset it so the client retries through the tunnel
                    ResetStuckAttempts(rows, bringIn, planner);
                }
                // Expiry runs on every sweep, including ones that added nothing.
                ExpireTunnelProgramRoutes();
            }
            catch (Exception ex)
            {
                HostLog("[via-vpn] sweep failed: " + ex.Message);
            }
            finally
            {
                Interlocked.Exchange(ref tunnelProgramBusy, 0);
            }
        }

        // reset connections stuck in SYN-SENT so their next one takes the route that exists
        // now. Matched by destination AND by the program
        private void ResetStuckAttempts(List<TcpOwnerTable.Row> rows, List<string> added, TunnelProgramPlanner planner)
        {
            HashSet<string> wanted = new HashSet<string>(StringComparer.Ordinal);
            lock (tunnelProgramLock)
            {
                foreach (string address in added)
                    if (tunnelProgramRoutes.ContainsKey(address)) wanted.Add(address);
            }
            if (wanted.Count == 0) return;
            int reset = 0;
            foreach (TcpOwnerTable.Row row in rows)
            {
                // Only SYN-SENT sockets are reset; established connections are left alone.
                if (!row.IsSynSent || !wanted.Contains(TcpOwnerTable.Format(row.RemoteHostOrder))) continue;
                string exe;
                // A pid missing from the cache was not looked up in this sweep, so it is skipped
                // and not guessed.
                if (!tunnelProgramExeCache.TryGetValue(row.Pid, out exe) || !planner.Wants(exe)) continue;
                if (TcpOwnerTable.Reset(row)) reset++;
            }
            if (reset > 0) HostLog("[via-vpn] reset " + reset + " stuck attempt(s) so they retry through the tunnel");
        }

        // the planner is rebuilt only when either profile has changed since it was built
        private TunnelProgramPlanner CurrentTunnelProgramPlanner()
        {
            string full = lastMihomoProfile;
            string raw = string.IsNullOrEmpty(lastMihomoRawProfile) ? full : lastMihomoRawProfile;
            List<string> dropped = new List<string>();
            TunnelProgramPlanner planner;
            lock (tunnelProgramLock)
            {
                if (tunnelProgramPlanner == null ||
                    !object.ReferenceEquals(raw, tunnelProgramUserSource) || !object.ReferenceEquals(full, tunnelProgramFullSource))
                {
                    tunnelProgramPlanner = TunnelProgramPlanner.FromProfiles(raw, full);
                    tunnelProgramUserSource = raw;
                    tunnelProgramFullSource = full;
                    // routes put in for a program that has since left the list are handed
                    // back right away
                    foreach (KeyValuePair<string, string> owner in tunnelProgramOwner)
                        if (!tunnelProgramPlanner.Owns(owner.Value)) dropped.Add(owner.Key);
                    tunnelProgramRefused.Clear();
                }
                planner = tunnelProgramPlanner;
            }
            // the delete runs outside the lock
            if (dropped.Count > 0) RemoveTunnelProgramRoutes(dropped, "program left the list");
            return planner.Empty ? null : planner;
        }

        // index of the adapter this mihomo instance runs on; the index moves between
        // disconnect/reconnect cycles, so it is read fresh whenever the cached one is gone
        private int FindTunInterfaceIndex()
        {
            // The index is cached; a failed route ADD or a new activation resets it to -1.
            if (tunnelProgramTunIndex > 0) return tunnelProgramTunIndex;
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                try
                {
                    if (nic.OperationalStatus != OperationalStatus.Up) continue;
                    if (!LooksLikeOurTunAdapter(nic.Name, nic.Description)) continue;
                    IPv4InterfaceProperties props = nic.GetIPProperties().GetIPv4Properties();
                    if (props == null) continue;
                    // The first running adapter that matches wins.
                    tunnelProgramTunIndex = props.Index;
                    return tunnelProgramTunIndex;
                }
                catch { }
            }
            return -1;
        }

        private bool StillSweeping(int generation)
        {
            // A sweep stays valid only while no clear has bumped the generation and the route-only
            // TUN setup still holds.
            return generation == Volatile.Read(ref tunnelProgramGeneration)
                && mihomoShouldRun && lastMihomoTun && lastMihomoRouteOnly;
        }

        private void AddTunnelProgramRoutes(List<string> addresses, List<TunnelProgramPlanner.Pick> picks, int generation)
        {
            int ifIndex = FindTunInterfaceIndex();
            if (ifIndex <= 0)
            {
                HostLog("[via-vpn] tunnel adapter not found - " + addresses.Count + " address(es) left outside");
                return;
            }
            lock (tunnelProgramLock)
            {
                // Checked again under the lock, since a clear could have started after the sweep's
                // own check.
                if (!StillSweeping(generation)) return;
                DateTime now = DateTime.UtcNow;
                foreach (string address in addresses)
                {
                    // An address already routed keeps its first timestamp and owner.
                    if (tunnelProgramRoutes.ContainsKey(address)) continue;
                    string program = "";
                    foreach (TunnelProgramPlanner.Pick pick in picks)
                        if (pick.Address == address) { program = pick.Program; break; }
                    string routeArgs = address + " MASK 255.255.255.255 0.0.0.0 METRIC 1 IF " + ifIndex;
                    string output;
                    int rc = RunHiddenTool("route.exe", "ADD " + routeArgs, out output);
                    if (rc != 0) rc = RunHiddenTool("route.exe", "CHANGE " + routeArgs, out output);
                    if (rc != 0)
                    {
                        // the adapter's index may have moved: look it up again next time
                        tunnelProgramTunIndex = -1;
                        HostLog("[via-vpn] route " + address + " failed: " + (output ?? "").Trim());
                        continue;
                    }
                    // Only routes the system accepted are recorded, so a failed address is tried
                    // again next sweep.
                    tunnelProgramRoutes[address] = now;
                    tunnelProgramOwner[address] = program;
                    HostLog("[via-vpn] " + address + " into the tunnel for " + program + " if=" + ifIndex +
                        ", " + tunnelProgramRoutes.Count + " in total");
                }
                PersistTunnelProgramState();
            }
        }

        private void ExpireTunnelProgramRoutes()
        {
            List<string> expired = new List<string>();
            lock (tunnelProgramLock)
            {
                DateTime now = DateTime.UtcNow;
                foreach (KeyValuePair<string, DateTime> pair in tunnelProgramRoutes)
                    if (now - pair.Value > TunnelProgramIdle) expired.Add(pair.Key);
            }
            if (expired.Count > 0) RemoveTunnelProgramRoutes(expired, "idle " + (int)TunnelProgramIdle.TotalMinutes + " min");
        }

        private void RemoveTunnelProgramRoutes(List<string> addresses, string reason)
        {
            lock (tunnelProgramLock)
            {
                foreach (string address in addresses)
                {
                    // Addresses no longer recorded are skipped, so removing one twice sends no
                    // second DELETE.
                    if (!tunnelProgramRoutes.ContainsKey(address)) continue;
                    DeleteTunnelProgramRoute(address);
                    tunnelProgramRoutes.Remove(address);
                    tunnelProgramOwner.Remove(address);
                }
                HostLog("[via-vpn] " + addresses.Count + " address(es) out of the tunnel: " + reason +
                    ", " + tunnelProgramRoutes.Count + " left");
                PersistTunnelProgramState();
            }
        }

        // the route sits on the adapter; remove it on that same adapter, and only fall
        // back to a plain DELETE when the index is unknown
        private void DeleteTunnelProgramRoute(string dest)
        {
            string output;
            int idx = tunnelProgramTunIndex;
            if (idx > 0)
                RunHiddenTool("route.exe", "DELETE " + dest + " MASK 255.255.255.255 0.0.0.0 IF " + idx, out output);
            else
                RunHiddenTool("route.exe", "DELETE " + dest + " MASK 255.255.255.255 0.0.0.0", out output);
        }

        // with a host route installed, QUIC over UDP would take the site around the tunnel.
        // Blocking the transport makes the browser fall back to TCP.
        private void EnsureQuicBlocked(string exePath, int generation)
        {
            // A path with a quote would break the quoted netsh argument, so it is rejected.
            if (string.IsNullOrEmpty(exePath) || exePath.IndexOf('"') >= 0) return;
            lock (tunnelProgramLock)
            {
                if (!StillSweeping(generation)) return;
                // HashSet.Add returning false means this path's rule was already added, so no
                // duplicate rule is made.
                if (!tunnelProgramQuicBlocked.Add(exePath)) return;
                // State is saved before netsh runs, so a crash in between still leaves a record
                // that a rule may exist.
                PersistTunnelProgramState();
            }
            // netsh runs outside the lock, so other route work is not held up by it.
            int rc = RunNetsh("advfirewall firewall add rule name=\"ZenneMex QUIC via VPN\" dir=out action=block" +
                              " enable=yes profile=any protocol=UDP remoteport=443" +
                              " program=\"" + exePath + "\"");
            HostLog("[via-vpn] QUIC blocked for " + exePath + (rc == 0 ? "" : " (netsh " + rc + ")"));
            lock (tunnelProgramLock) { PersistTunnelProgramState(); }
        }

        // file format: the adapter index, one route= per line, and quic=1 once a rule was added
        private void PersistTunnelProgramState()
        {
            try
            {
                StringBuilder text = new StringBuilder();
                // The index is saved with the routes so they can be deleted on the same adapter
                // later.
                text.AppendLine("if=" + tunnelProgramTunIndex);
                foreach (string address in tunnelProgramRoutes.Keys)
                    text.AppendLine("route=" + address);
                if (tunnelProgramQuicBlocked.Count > 0) text.AppendLine("quic=1");
                File.WriteAllText(TunnelProgramStatePath(), text.ToString(), new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                HostLog("[via-vpn] failed to persist: " + ex.Message);
            }
        }

        private void ClearTunnelProgramRoutes(string reason)
        {
            // bump the generation first, then wait (bounded) for a sweep already inside to
            // come out, so it cannot put its routes back after the clear
            Interlocked.Increment(ref tunnelProgramGeneration);
            // The wait is capped at 60 × 50 ms = 3 s; after that the clear goes ahead, and a late
            // sweep is still stopped by the generation check.
            for (int i = 0; i < 60 && Volatile.Read(ref tunnelProgramBusy) != 0; i++) System.Threading.Thread.Sleep(50);
            ClearTunnelProgramRoutesNow(reason);
        }
    }
}
