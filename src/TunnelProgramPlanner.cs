/*
 * Chooses which remote addresses of listed programs are pulled into the tunnel. FromProfiles takes
 * programs from user-profile local rules whose target is neither DIRECT nor REJECT, plus networks
 * from DIRECT IP-CIDR rules that must stay outside; the full profile is read only for
 * fake-ip-range. Plan walks rows of the Windows TCP table, maps each pid to an executable through
 * exeOf, and returns one Pick per new address of a wanted program, accepted or refused. Callers
 * supply the executable, browser and country lookups and the routed and seen collections.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace BraroLin
{
    // Only connections of the listed programs are pulled into the tunnel.
    // Everything else stays on the machine's own path.
    internal sealed class TunnelProgramPlanner
    {
        // A limit on how many addresses are pulled into the tunnel.
        internal const Int32 Capacity = 4096;

        internal const String LocalRulesStart = "# LANVILIN-LOCAL-RULES-START";
        internal const String LocalRulesEnd = "# LANVILIN-LOCAL-RULES-END";

        private readonly HashSet<String> names = new HashSet<String>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<String> paths = new HashSet<String>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Each entry is {network, mask} in host byte order, from DIRECT IP-CIDR local rules; Plan
        /// refuses any address inside one of them.
        /// </summary>
        private readonly List<UInt32[]> keepOutside = new List<UInt32[]>();

        // fake-ip-range as a mask range: addresses from the range
        // are its own result, not a target.
        private UInt32 fakeNet;
        private UInt32 fakeMask;

        internal Boolean Empty
        {
            get { return names.Count == 0 && paths.Count == 0; }
        }

        internal Int32 ProgramCount
        {
            get { return names.Count + paths.Count; }
        }

        internal static TunnelProgramPlanner FromProfiles(String userProfile, String fullProfile)
        {
            TunnelProgramPlanner p = new TunnelProgramPlanner();
            Boolean localRules = false;

            foreach (String raw in (userProfile ?? "").Split('\n'))
            {
                String line = raw.Trim();
                if (line == LocalRulesStart)
                {
                    localRules = true;
                    continue;
                }
                if (line == LocalRulesEnd)
                {
                    localRules = false;
                    continue;
                }
                if (!localRules || !line.StartsWith("- ", StringComparison.Ordinal))
                {
                    continue;
                }

                String[] fields = line.Substring(2).Split(',');
                // The target is the third field; options such as no-resolve may follow it.
                if (fields.Length < 3)
                {
                    continue;
                }

                String type = fields[0].Trim().ToUpperInvariant();
                String value = fields[1].Trim();
                String target = Target(fields[2]);
                if (value.Length == 0) continue;

                Boolean direct = IsDirect(target);
                // Only IP-CIDR rules sent DIRECT are collected. An IP-CIDR rule to any other
                // target falls through and matches neither type below.
                if (type == "IP-CIDR" && direct)
                {
                    UInt32 net, mask;
                    if (TryParseCidr(value, out net, out mask))
                    {
                        p.keepOutside.Add(new[] { net, mask });
                    }
                    continue;
                }

                // Rules that send a program DIRECT or to REJECT add nothing; any other target,
                // such as a proxy group name, adds the program.
                if (direct || target.StartsWith("REJECT", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (type == "PROCESS-NAME")
                {
                    p.names.Add(value);
                }
                else if (type == "PROCESS-PATH")
                {
                    p.paths.Add(value);
                }
            }

            // The default range comes first. Each parseable fake-ip-range line in the full profile
            // replaces it, so the last valid one wins.
            p.SetFakeRange("198.18.0.1/16");
            foreach (String raw in (fullProfile ?? "").Split('\n'))
            {
                String line = raw.Trim();
                if (line.StartsWith("fake-ip-range:", StringComparison.Ordinal))
                {
                    p.SetFakeRange(line.Substring("fake-ip-range:".Length).Trim().Trim('"', '\''));
                }
            }

            return p;
        }

        // A program is matched by the executable path (PROCESS-PATH) or by its name (PROCESS-NAME).
        internal Boolean Wants(String exePath)
        {
            // A full path listed by PROCESS-PATH wins first. Otherwise the file name is looked up
            // among PROCESS-NAME values, ignoring case. A path that Path.GetFileName rejects
            // matches nothing.
            if (String.IsNullOrEmpty(exePath))
            {
                return false;
            }
            if (paths.Contains(exePath))
            {
                return true;
            }

            String fileName;
            try
            {
                fileName = Path.GetFileName(exePath);
            }
            catch (Exception)
            {
                return false;
            }
            return names.Contains(fileName);
        }

        // PROCESS-PATH rules are checked first - a name alone is not unique.
        internal String ProgramOf(String exePath)
        {
            // Returns the key under which the program is listed: the path itself when PROCESS-PATH
            // lists it, otherwise the file name, or the raw path when no name can be taken.
            if (String.IsNullOrEmpty(exePath))
            {
                return "";
            }
            if (paths.Contains(exePath))
            {
                return exePath;
            }
            try
            {
                return Path.GetFileName(exePath);
            }
            catch (Exception)
            {
                return exePath;
            }
        }

        internal Boolean Owns(String program)
        {
            // Expects a key in the form ProgramOf returns; null or empty never matches.
            return !String.IsNullOrEmpty(program) && (names.Contains(program) || paths.Contains(program));
        }

        // seen collects every destination of a tracked program, already routed ones included.
        internal List<Pick> Plan(IEnumerable<TcpOwnerTable.Row> rows, Func<UInt32, String> exeOf, Func<String, Boolean> isBrowser, Func<IPAddress, String> country, ICollection<String> routed, ICollection<String> seen)
        {
            List<Pick> result = new List<Pick>();
            if (rows == null || Empty) return result;

            // picked gives one Pick per address per call, from the first row that reaches it.
            // extra counts the picks accepted in this call toward Capacity.
            HashSet<String> picked = new HashSet<String>(StringComparer.Ordinal);
            Int32 extra = 0;
            foreach (TcpOwnerTable.Row row in rows)
            {
                // Only SYN_SENT and ESTABLISHED rows count, and a zero remote address is skipped
                // as well.
                if (!row.IsActive || row.RemoteHostOrder == 0)
                {
                    continue;
                }

                String exe = exeOf(row.Pid);
                if (!Wants(exe))
                {
                    continue;
                }

                String taken = TcpOwnerTable.Format(row.RemoteHostOrder);
                // seen is optional and null skips this step; routed must be supplied.
                if (seen != null) seen.Add(taken);
                if (routed.Contains(taken) || !picked.Add(taken))
                {
                    continue;
                }

                Pick pick = new Pick();
                pick.Address = taken;
                pick.Program = ProgramOf(exe);

                UInt32 value = row.RemoteHostOrder;
                if ((value & fakeMask) == fakeNet || (value & 0xFFFE0000u) == 0xC6120000u)
                {
                    pick.Refused = "fake-ip";
                }
                else if (IsSpecial(value))
                {
                    pick.Refused = "local address";
                }
                else if (keepOutside.Exists(delegate(UInt32[] net) { return (value & net[1]) == net[0]; }))
                {
                    // An explicit user rule: the address always goes by them, the program does not change it.
                    pick.Refused = "excluded by a user rule";
                }
                else if (isBrowser(Path.GetFileName(exe)))
                {
                    // A browser's Russian destinations stay outside the tunnel.
                    String found = country(new IPAddress(new[]
                    {
                        (Byte)(value >> 24), (Byte)(value >> 16), (Byte)(value >> 8), (Byte)value
                    })) ?? "";

                    // The country is asked for only for browser rows that passed every check
                    // above, with an IPv4 address built high byte first. Only an exact "RU" answer
                    // refuses; a null answer becomes empty and the address is accepted.
                    if (found == "RU")
                    {
                        pick.Refused = "RU address for a browser";
                    }
                }

                // The limit counts routed addresses plus those accepted earlier in this call. For
                // example, 4090 routed and 6 accepted gives 4096, so this candidate and each later
                // one are refused.
                if (pick.Refused == null && routed.Count + extra >= TunnelProgramPlanner.Capacity)
                {
                    pick.Refused = "limit of " + TunnelProgramPlanner.Capacity + " addresses";
                }
                if (pick.Refused == null)
                {
                    extra++;
                }
                // Refused picks are returned as well, each with its reason.
                result.Add(pick);
            }

            return result;
        }

        /// <summary>
        /// An unparseable range leaves the previous one in place.
        /// </summary>
        private void SetFakeRange(String cidr)
        {
            UInt32 net, mask;
            if (TryParseCidr(cidr, out net, out mask))
            {
                fakeNet = net;
                fakeMask = mask;
            }
        }

        // A special address - multicast/reserved and private, including 100.64/10:
        // in any case not a target for the tunnel.
        internal static Boolean IsSpecial(UInt32 ip)
        {
            UInt32 head = ip >> 24;
            if (head == 0 || head == 10 || head == 127 || head >= 224)
            {
                return true;
            }
            return (ip & 0xFFC00000u) == 0x64400000u
                || (ip & 0xFFFF0000u) == 0xA9FE0000u
                || (ip & 0xFFF00000u) == 0xAC100000u
                || (ip & 0xFFFF0000u) == 0xC0A80000u;
        }

        private static Boolean TryParseCidr(String text, out UInt32 net, out UInt32 mask)
        {
            net = 0u;
            mask = 0u;
            String address = text;
            Int32 bits = 32;
            Int32 slash = text.IndexOf('/');
            if (slash >= 0)
            {
                address = text.Substring(0, slash);
                if (!Int32.TryParse(text.Substring(slash + 1), out bits) || bits < 0 || bits > 32)
                {
                    return false;
                }
            }

            IPAddress ip;
            if (!IPAddress.TryParse(address.Trim(), out ip) || ip.AddressFamily != AddressFamily.InterNetwork)
            {
                return false;
            }

            Byte[] b = ip.GetAddressBytes();
            // /0 is set directly because C# reduces a shift count of 32 to 0, which would leave
            // the mask all ones.
            mask = bits == 0 ? 0u : UInt32.MaxValue << 32 - bits;
            net = ((UInt32)b[0] << 24 | (UInt32)b[1] << 16 | (UInt32)b[2] << 8 | b[3]) & mask;
            return true;
        }

        private static String Target(String part)
        {
            String target = part ?? "";
            // Cuts an inline comment at " #" and trims, so "Proxy # note" gives "Proxy".
            Int32 tab = target.IndexOf(" #", StringComparison.Ordinal);
            return (tab < 0 ? target : target.Substring(0, tab)).Trim();
        }

        private static Boolean IsDirect(String target)
        {
            return String.Equals(target, "DIRECT", StringComparison.OrdinalIgnoreCase);
        }

        // Result of what to do with one destination.
        internal sealed class Pick
        {
            public String Address;
            public String Program;
            /// <summary>
            /// Null when the address is accepted; otherwise the reason, such as "fake-ip" or the
            /// limit message.
            /// </summary>
            public String Refused;
        }
    }
}
