/*
 * Decides which destination addresses of programs that the user's local rules send DIRECT by
 * PROCESS-NAME or PROCESS-PATH may be taken out of the tunnel, and which of their connections look
 * hung. FromProfiles builds an instance from two profile texts: the user profile supplies the
 * program names and paths, and the full profile supplies the fake-ip range and the IP-CIDR
 * networks kept in the tunnel. Plan and Hung then read connection snapshots shaped as nested
 * dictionaries and never change the instance; such a snapshot comes from the core or is built from
 * a log line by FromLogLine. Plan returns one Pick per new address, with a refusal reason, or null
 * when the address is accepted.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace BraroLin
{
    // Plans which destinations of programs sent DIRECT by PROCESS-NAME/PROCESS-PATH rules
    // are excluded from the tunnel by address, and which of their connections hang.
    internal sealed class ProgramBypassPlanner
    {
        // Maximum number of addresses excluded from the tunnel.
        internal const Int32 Capacity = 256;

        /// <summary>
        /// Program names and full paths from DIRECT PROCESS-NAME and PROCESS-PATH rules, compared
        /// ignoring case, so entries that differ only in case collapse into one. When both sets are
        /// empty, Plan and Hung return empty lists.
        /// </summary>
        private readonly HashSet<String> names = new HashSet<String>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<String> paths = new HashSet<String>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Each entry is {network, mask} in host byte order, taken from full-profile IP-CIDR rules
        /// whose target is not DIRECT. Plan refuses any address inside one of them.
        /// </summary>
        private readonly List<UInt32[]> keepInTunnel = new List<UInt32[]>();

        // An outgoing connection to 443 that has sent data but received no reply
        // for this long is considered hung.
        internal const Int32 HungAfterSeconds = 20;

        // The user profile frames the local rules with these marker lines;
        // only lines between them are read as user rules.
        private const String LocalRulesStart = "# LANVILIN-LOCAL-RULES-START";
        private const String LocalRulesEnd = "# LANVILIN-LOCAL-RULES-END";

        // fake-ip-range as a mask range: the core may hand out addresses FROM
        // this range itself, and the planner must not count them toward programs.
        private UInt32 fakeNet;
        private UInt32 fakeMask;

        // Public DNS resolvers are never excluded by address.
        private static readonly HashSet<String> PublicResolvers = new HashSet<String>(new String[]
        {
            "8.8.8.8", "8.8.4.4", "1.1.1.1", "1.0.0.1",
            "9.9.9.9", "149.112.112.112",
            "208.67.222.222", "208.67.220.220",
            "94.140.14.14", "94.140.15.15"
        }, StringComparer.Ordinal);

        private static readonly Regex DirectProgramLine = new Regex(
            @" --> (?<dst>\S+) match (?<rule>ProcessName|ProcessPath)\((?<payload>.+)\) using DIRECT""?\s*$", RegexOptions.CultureInvariant);

        // A line of mihomo's log reduced to the shape of a connection, or null
        // if the line is not about a DIRECT program connection to an IPv4 address.
        internal static Dictionary<String, Object> FromLogLine(String line)
        {
            // A cheap substring test rejects most lines before the regex runs; the regex alone
            // decides what is accepted.
            if (String.IsNullOrEmpty(line) || line.IndexOf(" using DIRECT", StringComparison.Ordinal) < 0)
            {
                return null;
            }

            Match m = DirectProgramLine.Match(line);
            if (!m.Success)
            {
                return null;
            }

            String dst = m.Groups["dst"].Value;
            // The port follows the last colon. A dst with no colon, or one that starts with it,
            // has no address part and is dropped.
            Int32 colon = dst.LastIndexOf(':');
            if (colon <= 0)
            {
                return null;
            }

            IPAddress address;
            // Only IPv4 passes. IPv6 or any other text gives null, because Plan works with IPv4
            // addresses only.
            if (!IPAddress.TryParse(dst.Substring(0, colon), out address)
                || address.AddressFamily != AddressFamily.InterNetwork)
            {
                return null;
            }

            // The shape copies the keys Plan reads from a core snapshot: metadata.destinationIP, a
            // single DIRECT chain, rule and rulePayload. So a log line can be passed to Plan next
            // to real connections. It has no id, so Hung skips it.
            return new Dictionary<String, Object>
            {
                { "metadata", new Dictionary<String, Object> { { "destinationIP", address.ToString() } } },
                { "chains", new ArrayList { "DIRECT" } },
                { "rule", m.Groups["rule"].Value },
                { "rulePayload", m.Groups["payload"].Value }
            };
        }

        internal Boolean Empty
        {
            get { return names.Count == 0 && paths.Count == 0; }
        }

        internal Int32 ProgramCount
        {
            get { return names.Count + paths.Count; }
        }

        /// <summary>
        /// True when program is one of the listed names or paths, ignoring case; null or empty is
        /// never owned.
        /// </summary>
        internal Boolean Owns(String program)
        {
            return !String.IsNullOrEmpty(program) && (names.Contains(program) || paths.Contains(program));
        }

        /// <summary>
        /// Either text may be null and then counts as empty.
        /// </summary>
        internal static ProgramBypassPlanner FromProfiles(String userProfile, String fullProfile)
        {
            ProgramBypassPlanner p = new ProgramBypassPlanner();
            Boolean localRules = false;

            foreach (String raw in (userProfile ?? "").Split('\n'))
            {
                String line = raw.Trim();
                // Markers are compared after Trim and with exact case. A start marker without an
                // end keeps local mode to the end of the text, and lines outside the markers are
                // ignored.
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

                // For example, "- PROCESS-NAME,app.exe,DIRECT # note" splits into PROCESS-NAME,
                // app.exe and "DIRECT # note". Target cuts the comment, so app.exe is added to
                // names. Fields after the third are ignored.
                String[] fields = line.Substring(2).Split(',');
                if (fields.Length < 3 || !IsDirect(Target(fields[2])))
                {
                    continue;
                }

                // The rule type is matched ignoring case, and the value is kept as written. Other
                // rule types, such as DOMAIN, add nothing.
                String type = fields[0].Trim().ToUpperInvariant();
                String value = fields[1].Trim();
                if (value.Length == 0) continue;
                if (type == "PROCESS-NAME")
                {
                    p.names.Add(value);
                }
                else if (type == "PROCESS-PATH")
                {
                    p.paths.Add(value);
                }
            }

            p.SetFakeRange("198.18.0.1/16");

            foreach (String raw in (fullProfile ?? "").Split('\n'))
            {
                String line = raw.Trim();
                // Each fake-ip-range line that parses replaces the previous range, so the last
                // valid one wins. Surrounding quotes are stripped first.
                if (line.StartsWith("fake-ip-range:", StringComparison.Ordinal))
                {
                    p.SetFakeRange(line.Substring("fake-ip-range:".Length).Trim().Trim('"', '\''));
                    continue;
                }

                // Only lines that start exactly with "- IP-CIDR," count here, in any part of the
                // profile; case and spacing must match.
                if (!line.StartsWith("- IP-CIDR,", StringComparison.Ordinal))
                {
                    continue;
                }
                String[] fields = line.Substring(2).Split(',');
                if (fields.Length < 3 || IsDirect(Target(fields[2])))
                {
                    continue;
                }
                UInt32 net, mask;
                // A CIDR that fails to parse, or an IPv6 one, is dropped without notice.
                if (TryParseCidr(fields[1].Trim(), out net, out mask))
                {
                    p.keepInTunnel.Add(new[] { net, mask });
                }
            }

            return p;
        }

        // Result of what to do with one connection.
        internal sealed class Pick
        {
            public String Address;
            public String Program;

            // Why the address was not excluded, e.g. "local address", "public DNS resolver",
            // "used through the tunnel by another program"; null when it was accepted.
            public String Refused;
        }

        // connections is the core's connections snapshot; taken holds the addresses already excluded.
        internal List<Pick> Plan(IEnumerable connections, Func<IPAddress, String> country, ICollection<String> taken)
        {
            // Null connections or an empty program list give an empty result before taken is
            // looked at.
            List<Pick> result = new List<Pick>();
            if (connections == null || Empty) return result;

            // First pass: the destination of each connection whose chain is neither a lone DIRECT,
            // nor empty, nor a REJECT is recorded. A program's DIRECT address that another
            // connection also uses through the tunnel is then refused.
            HashSet<String> tunneled = new HashSet<String>(StringComparer.Ordinal);
            List<Dictionary<String, Object>> direct = new List<Dictionary<String, Object>>();
            foreach (Object raw in connections)
            {
                Dictionary<String, Object> conn = raw as Dictionary<String, Object>;
                if (conn == null)
                {
                    continue;
                }
                List<String> chains = Names(Value(conn, "chains"));
                // Only a chain of exactly one DIRECT entry counts as direct; these connections are
                // held for the second pass.
                if (chains.Count == 1 && chains[0] == "DIRECT")
                {
                    direct.Add(conn);
                    continue;
                }
                // Rejected connections and ones without chains say nothing about tunnel use and
                // stay out of tunneled.
                if (chains.Count == 0 || chains.Exists(delegate(String n) { return n.StartsWith("REJECT", StringComparison.Ordinal); }))
                {
                    continue;
                }
                String taken1 = Text(Value(conn, "metadata") as Dictionary<String, Object>, "destinationIP");
                if (taken1.Length > 0)
                {
                    tunneled.Add(taken1);
                }
            }

            // Second pass: pulled lets each address yield one Pick per call, from the first
            // connection that reaches it. Later connections to that address add nothing, even when
            // the first was refused.
            HashSet<String> pulled = new HashSet<String>(StringComparer.Ordinal);
            foreach (Dictionary<String, Object> conn in direct)
            {
                String rule = Text(conn, "rule");
                String payload = Text(conn, "rulePayload");
                // The rule kind must match: a ProcessName payload is looked up only among names,
                // and a ProcessPath payload only among paths.
                Boolean byName = String.Equals(rule, "ProcessName", StringComparison.OrdinalIgnoreCase) && names.Contains(payload);
                Boolean byPath = String.Equals(rule, "ProcessPath", StringComparison.OrdinalIgnoreCase) && paths.Contains(payload);
                if (!byName && !byPath)
                {
                    continue;
                }

                Dictionary<String, Object> metadata = Value(conn, "metadata") as Dictionary<String, Object>;
                String address = Text(metadata, "destinationIP");
                if (address.Length == 0)
                {
                    continue;
                }

                IPAddress parsed;
                // Empty and non-IPv4 destinations are skipped without a Pick.
                if (!IPAddress.TryParse(address, out parsed) || parsed.AddressFamily != AddressFamily.InterNetwork)
                {
                    continue;
                }
                // Rewritten to the canonical dotted form before the lookups in taken, pulled,
                // tunneled and the resolver list.
                address = parsed.ToString();
                // An address the caller already excluded, or one already picked in this call, is
                // skipped entirely.
                if (taken.Contains(address) || !pulled.Add(address))
                {
                    continue;
                }

                Pick pick = new Pick();
                pick.Address = address;
                pick.Program = payload;

                UInt32 value = ToUInt(parsed);

                // An address from the core's fake range: going to it directly is pointless,
                // it is valid only inside the core.
                String found = "";
                if ((value & fakeMask) == fakeNet || (value & 0xFFFE0000u) == 0xC6120000u)
                {
                    pick.Refused = "fake-ip";
                }
                else if (IsSpecial(value))
                {
                    pick.Refused = "local address";
                }
                else if (keepInTunnel.Exists(delegate(UInt32[] net) { return (value & net[1]) == net[0]; }))
                {
                    pick.Refused = "in an IP rule to the tunnel";
                }
                else if (tunneled.Contains(address))
                {
                    pick.Refused = "used through the tunnel by another program";
                }
                else if (PublicResolvers.Contains(address))
                {
                    pick.Refused = "public DNS resolver";
                }
                else
                {
                    // The country lookup runs only for addresses that passed every check above,
                    // and a null answer counts as unknown. With dnsMode "mapping" and country
                    // "DE", the pick is refused as "not RU (DE), name resolved by the core". An RU
                    // address, or one with any other dnsMode, stays accepted.
                    found = country(parsed) ?? "";
                    // A non-RU address of a name resolved by the core goes by name, not address:
                    // a CDN may give a different address every time.
                    if (found != "RU" && ResolvedByCore(Text(metadata, "dnsMode")))
                    {
                        pick.Refused = "not RU (" + (found.Length > 0 ? found : "unknown") + "), name resolved by the core";
                    }
                }

                // The limit counts the caller's excluded addresses plus the picks accepted earlier
                // in this result; refused picks do not use it. For example, 250 taken and 6
                // accepted gives 256 >= 256, so this candidate and every later one are refused.
                if (pick.Refused == null)
                {
                    Int32 accepted = 0;
                    foreach (Pick already in result)
                    {
                        if (already.Refused == null)
                        {
                            accepted++;
                        }
                    }
                    if (taken.Count + accepted >= Capacity)
                    {
                        pick.Refused = "limit of " + Capacity + " addresses";
                    }
                }

                // Refused picks are returned too, so the caller sees why each new address was not
                // excluded.
                result.Add(pick);
            }

            return result;
        }

        // Only a name the core itself resolved (fake-ip mapping or hosts) counts.
        private static Boolean ResolvedByCore(String dnsMode)
        {
            // Compared ignoring case; an empty or missing dnsMode gives false.
            return String.Equals(dnsMode, "mapping", StringComparison.OrdinalIgnoreCase)
                || String.Equals(dnsMode, "hosts", StringComparison.OrdinalIgnoreCase);
        }

        // DIRECT 443/tcp connections of listed programs that have sent data but received nothing
        // for HungAfterSeconds; waiting tells whether younger such connections remain.
        internal List<Dictionary<String, Object>> Hung(IEnumerable connections, DateTime nowUtc, out Boolean waiting)
        {
            // waiting is set even when no connection is hung yet. So the caller can tell "nothing
            // due yet" apart from "nothing to watch".
            waiting = false;
            List<Dictionary<String, Object>> hung = new List<Dictionary<String, Object>>();
            if (connections == null || Empty) return hung;

            foreach (Object raw in connections)
            {
                Dictionary<String, Object> conn = raw as Dictionary<String, Object>;
                // An id is required, so entries built by FromLogLine are always skipped here.
                if (conn == null || Text(conn, "id").Length == 0) continue;

                List<String> chains = Names(Value(conn, "chains"));
                if (chains.Count != 1 || chains[0] != "DIRECT") continue;

                String rule = Text(conn, "rule");
                String payload = Text(conn, "rulePayload");
                Boolean byName = String.Equals(rule, "ProcessName", StringComparison.OrdinalIgnoreCase) && names.Contains(payload);
                Boolean byPath = String.Equals(rule, "ProcessPath", StringComparison.OrdinalIgnoreCase) && paths.Contains(payload);
                if (!byName && !byPath) continue;

                Dictionary<String, Object> metadata = Value(conn, "metadata") as Dictionary<String, Object>;
                // The port is compared as text, so a numeric 443 matches after Convert.ToString.
                // UDP on 443 fails the network check below.
                if (Text(metadata, "destinationPort") != "443") continue;
                if (!String.Equals(Text(metadata, "network"), "tcp", StringComparison.OrdinalIgnoreCase)) continue;

                // Hung means bytes went out and none came back: upload above zero and download
                // exactly zero.
                if (Number(Value(conn, "upload")) <= 0L || Number(Value(conn, "download")) != 0L) continue;

                DateTime start;
                // RoundtripKind keeps a trailing Z or offset. A start with neither is read as
                // unspecified, and ToUniversalTime treats it as local time. An unreadable start
                // skips the connection without setting waiting.
                if (!DateTime.TryParse(Text(conn, "start"), CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out start))
                {
                    continue;
                }
                // For example, start 12:00:05Z and now 12:00:20Z give 15 seconds, so the
                // connection is still waiting. At 12:00:25Z the age is 20, no longer below
                // HungAfterSeconds, and the connection is listed.
                if ((nowUtc - start.ToUniversalTime()).TotalSeconds < ProgramBypassPlanner.HungAfterSeconds)
                {
                    // Too young to judge yet.
                    waiting = true;
                    continue;
                }
                hung.Add(conn);
            }

            return hung;
        }

        // Byte counters may come as any numeric type; anything unreadable counts as no traffic.
        private static Int64 Number(Object value)
        {
            try
            {
                // Convert accepts numeric types and numeric strings, and a fractional value is
                // rounded. A format or overflow error lands in the catch.
                return value == null ? 0L : Convert.ToInt64(value, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return 0L;
            }
        }

        private void SetFakeRange(String cidr)
        {
            UInt32 net, mask;
            // A failed parse leaves whatever range was set before.
            if (TryParseCidr(cidr, out net, out mask))
            {
                fakeNet = net;
                fakeMask = mask;
            }
        }

        // A special address - multicast/reserved and private, including 100.64/10:
        // in any case not a target for a bypass.
        private static Boolean IsSpecial(UInt32 ip)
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

        // A single address counts as a /32 network, so it compares with the same & mask
        // as real CIDRs.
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

            // C# masks a 32-bit shift count to its low five bits, so a shift by 32 would leave all
            // ones; /0 is therefore set to 0 directly. For example, /8 gives 0xFFFFFFFF << 24 =
            // 0xFF000000.
            mask = bits == 0 ? 0u : UInt32.MaxValue << 32 - bits;
            net = ToUInt(ip) & mask;
            return true;
        }

        private static UInt32 ToUInt(IPAddress ip)
        {
            Byte[] b = ip.GetAddressBytes();
            // GetAddressBytes returns network order, so the first octet becomes the high byte.
            return (UInt32)b[0] << 24 | (UInt32)b[1] << 16 | (UInt32)b[2] << 8 | b[3];
        }

        private static String Target(String part)
        {
            String target = part ?? "";
            // Cuts an inline comment that starts at " #" and trims the rest, so "DIRECT # home"
            // becomes "DIRECT". A # with no space before it stays part of the target.
            Int32 tab = target.IndexOf(" #", StringComparison.Ordinal);
            return (tab < 0 ? target : target.Substring(0, tab)).Trim();
        }

        private static Boolean IsDirect(String target)
        {
            return String.Equals(target, "DIRECT", StringComparison.OrdinalIgnoreCase);
        }

        private static Object Value(Dictionary<String, Object> source, String key)
        {
            Object value;
            // A null source and a missing key both give null, so lookups on absent metadata fall
            // through to empty values.
            return source != null && source.TryGetValue(key, out value) ? value : null;
        }

        private static String Text(Dictionary<String, Object> source, String key)
        {
            Object value = Value(source, key);
            // Missing values become an empty string, so callers test Length rather than null.
            return value == null ? "" : Convert.ToString(value);
        }

        // chains is a JSON array, reduced to a list of names; anything else gives an empty list.
        private static List<String> Names(Object raw)
        {
            List<String> list = new List<String>();
            IEnumerable enumerable = raw as IEnumerable;
            // A string is itself an IEnumerable of chars. Excluding it keeps a single-string
            // chains value from being split into letters. Null and empty items are dropped.
            if (enumerable == null || (Object)enumerable is String) return list;
            foreach (Object item in enumerable)
            {
                String name = Convert.ToString(item);
                if (!String.IsNullOrEmpty(name)) list.Add(name);
            }
            return list;
        }
    }
}
