using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace BraroLin
{
    // The helpers PatchMihomoProfile (LanvilinForm.ProfilePatch.cs) rewrites the core's profile with. Like
    // the rest of the file they work on the YAML as text with "\n" line ends: top-level sections
    // start at column 0, rules are "- TYPE,VALUE,TARGET" items of the rules: section.
    internal sealed partial class LanvilinForm : Form
    {
        // Our fake-ip range: IsOurFakeIp and the "IP-CIDR,28.0.0.0/16" rule stand on it, and the
        // core takes the tun adapter's address from the same range.
        private const string OurFakeIpRange = "28.0.0.1/16";
        // What a router that answers DNS with its own fake addresses hands out (IsRouterFakeIp).
        private const string RouterFakeIpRange = "198.18.0.0/15";
        // Catches connections to our fake addresses whose name the core no longer knows.
        private const string FakeRangeRule = "IP-CIDR,28.0.0.0/16,ZenneMex,no-resolve";
        private const string RouteServersStart = "# LANVILIN-ROUTE-SERVERS-START";
        private const string RouteServersEnd = "# LANVILIN-ROUTE-SERVERS-END";

        // Loopback and the local network: never through the tunnel, whatever the mode.
        private static readonly string[] LocalNetworkRules =
        {
            "DOMAIN,localhost,DIRECT",
            "IP-CIDR,127.0.0.0/8,DIRECT,no-resolve",
            "IP-CIDR,::1/128,DIRECT,no-resolve",
            "IP-CIDR,10.0.0.0/8,DIRECT,no-resolve",
            "IP-CIDR,172.16.0.0/12,DIRECT,no-resolve",
            "IP-CIDR,192.168.0.0/16,DIRECT,no-resolve",
            "IP-CIDR,169.254.0.0/16,DIRECT,no-resolve"
        };

        // Voice and call programs: their calls go over UDP, which the program sweep (it reads the
        // TCP table) cannot bring into narrow routes.
        private static readonly HashSet<string> VoicePrograms = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Discord.exe", "DiscordPTB.exe", "DiscordCanary.exe", "Telegram.exe", "WhatsApp.exe", "Viber.exe",
            "Zoom.exe", "Skype.exe", "Teams.exe", "ms-teams.exe", "ts3client_win64.exe", "ts3client_win32.exe", "TeamSpeak.exe"
        };

        // ----- the page's commands -----

        // Applies a new subscription profile to the running core without a restart when it can;
        // the flood re-apply comes through here as well.
        private object ApplyMihomoRules(Dictionary<string, object> payload)
        {
            lock (mihomoGate)
            {
                return ApplyMihomoSubscriptionLocked(payload);
            }
        }

        // Not an error: ok with hot=false, the reason as the message, and the caller reconnects
        // with the new profile.
        private static object HotApplyRejected(string reason)
        {
            HostLog("[subscription] hot apply not possible: " + reason);
            return new Dictionary<string, object> { { "ok", true }, { "hot", false }, { "message", reason } };
        }

        // The server anonymous mode sends everything through; "" when the mode is off.
        private static string PayloadAnonServer(Dictionary<string, object> payload)
        {
            object value;
            if (payload == null || !payload.TryGetValue("anonServer", out value) || value == null) return "";
            return Convert.ToString(value, CultureInfo.InvariantCulture).Trim();
        }

        // While a start runs, the stack it resolved; otherwise the running core's, so a reload or
        // a subscription keeps the stack the core is on.
        private string ResolvePatchTunStack()
        {
            string stack = coreStartInProgress ? tunStackThisStart : lastMihomoTunStack;
            if (string.IsNullOrEmpty(stack)) stack = coreStartInProgress ? lastMihomoTunStack : tunStackThisStart;
            return string.IsNullOrEmpty(stack) ? "mixed" : stack;
        }

        // A file named router-dns in the data folder says the router answers DNS with its own fake
        // addresses; route-only mode then leaves that range to the router.
        private static bool RouterDnsEnabled()
        {
            try
            {
                return File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZenneMex", "router-dns"));
            }
            catch { return false; }
        }

        // ----- top-level settings and sections -----

        // Sets a top-level "key: value": the first one is replaced where it stands (with any lines
        // under it) and repeats are dropped; a missing key goes in as the first line.
        internal static string EnsureTopLevelSetting(string profile, string key, string value)
        {
            if (profile == null) return profile;
            int header, body, end;
            if (!FindSection(profile, key, out header, out body, out end)) return key + ": " + value + "\n" + profile;
            return profile.Substring(0, header) + key + ": " + value + "\n" + RemoveTopLevelSetting(profile.Substring(end), key);
        }

        // Drops every top-level "key:" line with the lines under it.
        internal static string RemoveTopLevelSetting(string profile, string key)
        {
            if (string.IsNullOrEmpty(profile)) return profile;
            int header, body, end;
            while (FindSection(profile, key, out header, out body, out end)) profile = profile.Substring(0, header) + profile.Substring(end);
            return profile;
        }

        // A top-level section: its "key:" line at column 0 and the body under it up to the next
        // top-level key. Body lines are indented ones, "- " items, comments and blank lines, as
        // ProfileWithoutSections reads them.
        private static bool FindSection(string profile, string key, out int header, out int body, out int end)
        {
            header = body = end = -1;
            Match m = Regex.Match(profile ?? "", "(?m)^" + Regex.Escape(key) + "[ \\t]*:");
            if (!m.Success) return false;
            header = m.Index;
            body = NextLine(profile, header);
            end = body;
            while (end < profile.Length)
            {
                char c = profile[end];
                if (c != ' ' && c != '\t' && c != '-' && c != '#' && c != '\n' && c != '\r') break;
                end = NextLine(profile, end);
            }
            return true;
        }

        private static int NextLine(string text, int pos)
        {
            int eol = text.IndexOf('\n', pos);
            return eol < 0 ? text.Length : eol + 1;
        }

        private static string LineAt(string text, int pos)
        {
            return text.Substring(pos, NextLine(text, pos) - pos);
        }

        // Where a new key goes at the end of a section: after its last non-blank line.
        private static int SectionAppendPoint(string profile, int body, int end)
        {
            int at = body;
            for (int pos = body; pos < end; pos = NextLine(profile, pos))
                if (LineAt(profile, pos).Trim().Length != 0) at = NextLine(profile, pos);
            return at;
        }

        // The indent of the keys inside a section (two spaces when it has none yet).
        private static string SectionIndent(string profile, int body, int end)
        {
            for (int pos = body; pos < end; pos = NextLine(profile, pos))
            {
                int i = pos;
                while (i < end && profile[i] == ' ') i++;
                if (i > pos && i < end && profile[i] != '#' && profile[i] != '-' && profile[i] != '\n' && profile[i] != '\r')
                    return profile.Substring(pos, i - pos);
            }
            return "  ";
        }

        // The "key:" line directly inside a section and the lines that belong to it: deeper lines,
        // "- " items at its own indent, comments. stop is the end of its last non-blank line.
        private static bool FindSectionKey(string profile, int body, int end, string key, out int start, out int stop, out string indent)
        {
            indent = SectionIndent(profile, body, end);
            start = stop = -1;
            string head = indent + key;
            for (int pos = body; pos < end; pos = NextLine(profile, pos))
            {
                if (pos + head.Length > end || string.CompareOrdinal(profile, pos, head, 0, head.Length) != 0) continue;
                int after = pos + head.Length;
                while (after < end && (profile[after] == ' ' || profile[after] == '\t')) after++;
                if (after >= end || profile[after] != ':') continue;
                start = pos;
                stop = NextLine(profile, pos);
                for (int next = stop; next < end; next = NextLine(profile, next))
                {
                    string line = LineAt(profile, next).TrimEnd('\n', '\r');
                    string trimmed = line.TrimStart();
                    int depth = line.Length - trimmed.Length;
                    bool child = trimmed.Length == 0 || trimmed[0] == '#' || depth > indent.Length
                        || (depth == indent.Length && trimmed[0] == '-');
                    if (!child) break;
                    if (trimmed.Length != 0) stop = NextLine(profile, next);
                }
                return true;
            }
            return false;
        }

        // The items of a key inside a section ("- x" lines, a flow "[x, y]" or a single value),
        // unquoted; null when the key is missing.
        private static List<string> SectionKeyItems(string profile, string section, string key)
        {
            int header, body, end, start, stop;
            string indent;
            if (!FindSection(profile, section, out header, out body, out end) || !FindSectionKey(profile, body, end, key, out start, out stop, out indent)) return null;
            var items = new List<string>();
            string[] lines = profile.Substring(start, stop - start).Split('\n');
            string inline = StripComment(lines[0].Substring(lines[0].IndexOf(':') + 1)).Trim();
            if (inline.StartsWith("[", StringComparison.Ordinal) && inline.EndsWith("]", StringComparison.Ordinal))
            {
                foreach (string part in inline.Substring(1, inline.Length - 2).Split(','))
                    if (Unquote(part).Length != 0) items.Add(Unquote(part));
                return items;
            }
            if (inline.Length != 0) { items.Add(Unquote(inline)); return items; }
            for (int i = 1; i < lines.Length; i++)
            {
                string t = lines[i].Trim();
                if (t.StartsWith("-", StringComparison.Ordinal) && Unquote(StripComment(t.Substring(1))).Length != 0) items.Add(Unquote(StripComment(t.Substring(1))));
            }
            return items;
        }

        // Sets a key inside a top-level section: replaced where it stands, or added at the end of
        // the section; a missing section is added at the end of the profile. A list is given as
        // items ("- item" lines; an item starting with "#" is written as a comment line at column
        // 0, as the route-server markers are), a single value as value.
        private static string SetSectionKey(string profile, string section, string key, string value, IList<string> items)
        {
            if (profile.Length != 0 && !profile.EndsWith("\n", StringComparison.Ordinal)) profile += "\n";
            int header, body, end, start, stop;
            string indent;
            if (!FindSection(profile, section, out header, out body, out end)) return profile + section + ":\n" + KeyLines("  ", key, value, items);
            // A flow-style section ("tun: {...}") becomes a block section; its inline settings go.
            string headerLine = profile.Substring(header, body - header);
            if (StripComment(headerLine.Substring(headerLine.IndexOf(':') + 1)).Trim().Length != 0)
            {
                profile = profile.Substring(0, header) + section + ":\n" + profile.Substring(body);
                FindSection(profile, section, out header, out body, out end);
            }
            if (FindSectionKey(profile, body, end, key, out start, out stop, out indent))
                return profile.Substring(0, start) + KeyLines(indent, key, value, items) + profile.Substring(stop);
            int at = SectionAppendPoint(profile, body, end);
            return profile.Substring(0, at) + KeyLines(indent, key, value, items) + profile.Substring(at);
        }

        private static string KeyLines(string indent, string key, string value, IList<string> items)
        {
            if (items == null) return indent + key + ": " + value + "\n";
            if (items.Count == 0) return indent + key + ": []\n";
            var text = new StringBuilder(indent).Append(key).Append(":\n");
            foreach (string item in items)
            {
                if (item.StartsWith("#", StringComparison.Ordinal)) text.Append(item).Append('\n');
                else text.Append(indent).Append("- ").Append(item).Append('\n');
            }
            return text.ToString();
        }

        private static string StripComment(string text)
        {
            int note = text.IndexOf(" #", StringComparison.Ordinal);
            return note < 0 ? text : text.Substring(0, note);
        }

        private static string Unquote(string text)
        {
            string t = (text ?? "").Trim();
            if (t.Length >= 2 && t[0] == '\'' && t[t.Length - 1] == '\'') return t.Substring(1, t.Length - 2).Replace("''", "'");
            if (t.Length >= 2 && t[0] == '"' && t[t.Length - 1] == '"') return t.Substring(1, t.Length - 2);
            return t;
        }

        private static string Quote(string text)
        {
            return "'" + text.Replace("'", "''") + "'";
        }

        private static List<string> Quoted(IEnumerable<string> items)
        {
            var result = new List<string>();
            foreach (string item in items) result.Add(Quote(item));
            return result;
        }

        // ----- tun -----

        // TUN on: the tun section is forced on with the stack, our adapter name, automatic routes
        // and DNS capture; its other settings are kept. TUN off: a tun section the profile carries
        // is switched off, so a proxy-mode core never opens an adapter.
        internal static string EnsureTunMode(string profile, bool useTun, string stack)
        {
            int header, body, end;
            if (!useTun) return FindSection(profile, "tun", out header, out body, out end) ? SetSectionKey(profile, "tun", "enable", "false", null) : profile;
            profile = SetSectionKey(profile, "tun", "enable", "true", null);
            profile = SetSectionKey(profile, "tun", "stack", string.IsNullOrEmpty(stack) ? "mixed" : stack, null);
            profile = SetSectionKey(profile, "tun", "device", TunDeviceName, null);
            profile = SetSectionKey(profile, "tun", "auto-route", "true", null);
            profile = SetSectionKey(profile, "tun", "auto-detect-interface", "true", null);
            if (SectionKeyItems(profile, "tun", "dns-hijack") == null)
                profile = SetSectionKey(profile, "tun", "dns-hijack", null, new[] { "any:53", "tcp://any:53" });
            return profile;
        }

        // Anonymous mode: strict routing keeps every program, DNS included, inside the tunnel.
        private static string ForceTunStrictRoute(string profile)
        {
            int header, body, end;
            return FindSection(profile, "tun", out header, out body, out end) ? SetSectionKey(profile, "tun", "strict-route", "true", null) : profile;
        }

        // Adds to the tun's route-exclude-address the outside-tunnel addresses and, when the router
        // answers DNS with fake addresses, the router's range; the profile's own entries stay.
        private static string EnsureTunRouteExcludeAddress(string profile, bool routerDns, List<string> outsideAddresses)
        {
            int header, body, end;
            if (!FindSection(profile, "tun", out header, out body, out end)) return profile;
            var wanted = new List<string>();
            if (outsideAddresses != null) wanted.AddRange(outsideAddresses);
            if (routerDns) wanted.Add(RouterFakeIpRange);
            List<string> items = SectionKeyItems(profile, "tun", "route-exclude-address") ?? new List<string>();
            int before = items.Count;
            foreach (string cidr in wanted)
                if (!items.Exists(delegate(string have) { return have.Equals(cidr, StringComparison.OrdinalIgnoreCase); })) items.Add(cidr);
            return items.Count == before ? profile : SetSectionKey(profile, "tun", "route-exclude-address", null, Quoted(items));
        }

        // "1.2.3.4" or "1.2.3.4/24" as the network in CIDR form ("1.2.3.4/32", "1.2.3.0/24"); ""
        // when the value is not an address.
        internal static string NormalizeOutsideTunnelCidr(string value)
        {
            string text = Unquote(StripComment(value ?? ""));
            int slash = text.IndexOf('/');
            IPAddress ip;
            if (!IPAddress.TryParse((slash < 0 ? text : text.Substring(0, slash)).Trim(), out ip)) return "";
            int max = ip.AddressFamily == AddressFamily.InterNetwork ? 32 : 128;
            int bits = max;
            if (slash >= 0 && (!int.TryParse(text.Substring(slash + 1).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out bits) || bits > max)) return "";
            byte[] bytes = ip.GetAddressBytes();
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] &= (byte)(0xFF << (8 - Math.Max(0, Math.Min(8, bits - i * 8))));
            return new IPAddress(bytes) + "/" + bits.ToString(CultureInfo.InvariantCulture);
        }

        // ----- dns -----

        // The dns section's fake-ip-range set to ours.
        private static string EnsureFakeIpRange(string profile)
        {
            return SetSectionKey(profile, "dns", "fake-ip-range", OurFakeIpRange, null);
        }

        // direct-nameserver set to the physical network's DNS servers, so names that leave DIRECT
        // resolve as they would without the VPN. Rebuilt on every patch and after a network change
        // (RefreshDirectNameserver); the profile comes back as it is when no server is known or it
        // has no dns section.
        private string EnsureDirectNameserver(string profile)
        {
            var servers = new List<string>();
            foreach (string server in PhysicalDnsServers())
            {
                string s = (server ?? "").Trim();
                if (s.Length != 0 && !servers.Contains(s)) servers.Add(s);
            }
            int header, body, end;
            if (servers.Count == 0 || !FindSection(profile, "dns", out header, out body, out end)) return profile;
            return SetSectionKey(profile, "dns", "direct-nameserver", null, Quoted(servers));
        }

        // nameserver-policy entries sending each host to the given servers, for the hosts the
        // policy does not name yet. The same string comes back when nothing was added.
        private static string AppendDirectNameserverPolicy(string profile, IEnumerable<string> hosts, IEnumerable<string> servers)
        {
            var serverList = new List<string>();
            if (servers != null)
                foreach (string server in servers)
                {
                    string s = (server ?? "").Trim();
                    if (s.Length != 0 && !serverList.Contains(s)) serverList.Add(s);
                }
            int header, body, end, start, stop;
            string indent;
            if (hosts == null || serverList.Count == 0 || !FindSection(profile, "dns", out header, out body, out end)) return profile;
            string text = profile.EndsWith("\n", StringComparison.Ordinal) ? profile : profile + "\n";
            FindSection(text, "dns", out header, out body, out end);
            bool hasKey = FindSectionKey(text, body, end, "nameserver-policy", out start, out stop, out indent);
            string childIndent = indent + "  ";
            var named = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (hasKey)
            {
                string keyLine = LineAt(text, start);
                string inline = StripComment(keyLine.Substring(keyLine.IndexOf(':') + 1)).Trim();
                // A flow-style policy with entries is left as the profile wrote it.
                if (inline.Length != 0 && inline != "{}") return profile;
                bool first = true;
                for (int pos = NextLine(text, start); pos < stop; pos = NextLine(text, pos))
                {
                    string line = LineAt(text, pos).TrimEnd('\n', '\r');
                    string t = line.Trim();
                    if (t.Length == 0 || t[0] == '#' || t[0] == '-') continue;
                    if (first) { childIndent = line.Substring(0, line.Length - line.TrimStart().Length); first = false; }
                    named.Add(PolicyKey(t));
                }
            }
            string value = "[" + string.Join(", ", Quoted(serverList).ToArray()) + "]";
            var added = new StringBuilder();
            foreach (string host in hosts)
            {
                string h = (host ?? "").Trim();
                if (h.Length != 0 && named.Add(h)) added.Append(childIndent).Append(Quote(h)).Append(": ").Append(value).Append('\n');
            }
            if (added.Length == 0) return profile;
            if (!hasKey)
            {
                int at = SectionAppendPoint(text, body, end);
                return text.Substring(0, at) + indent + "nameserver-policy:\n" + added + text.Substring(at);
            }
            int keyEnd = NextLine(text, start);
            return text.Substring(0, start) + indent + "nameserver-policy:\n" + text.Substring(keyEnd, stop - keyEnd) + added + text.Substring(stop);
        }

        // The key of a "'key': value" or "key: value" map line, unquoted.
        private static string PolicyKey(string line)
        {
            if (line.Length > 1 && (line[0] == '\'' || line[0] == '"'))
            {
                int close = line.IndexOf(line[0], 1);
                if (close > 0) return Unquote(line.Substring(0, close + 1));
            }
            int colon = line.IndexOf(": ", StringComparison.Ordinal);
            return (colon < 0 ? line.TrimEnd(':') : line.Substring(0, colon)).Trim();
        }

        // DNS for the names the rules send DIRECT: the core resolves them through the network's
        // own DNS (nameserver-policy to the direct-nameserver), so they get the answers they would
        // get without the VPN; every other name keeps the profile's nameservers. Full TUN and
        // route-only with wide routes are treated alike.
        internal static string ApplyDirectDnsBypass(string profile, bool routeOnly)
        {
            int header, body, end;
            if (!FindSection(profile, "dns", out header, out body, out end)) throw new InvalidOperationException("the profile has no dns section");
            List<string> names = DirectRuleNames(profile);
            List<string> servers = SectionKeyItems(profile, "dns", "direct-nameserver");
            return servers == null || names.Count == 0 ? profile : AppendDirectNameserverPolicy(profile, names, servers);
        }

        // Split tunnel (route-only TUN without a program bound to the tunnel): the adapter takes
        // routes only for the fake range (every name the core answers), the address ranges the
        // rules send to the tunnel, and the network's DNS servers (between the route-server
        // markers) so the system resolver still reaches the core; direct names resolve as
        // ApplyDirectDnsBypass has them. Everything else stays on the machine's own path.
        internal static string ApplySplitTunnel(string profile)
        {
            int header, body, end;
            if (!FindSection(profile, "tun", out header, out body, out end)) throw new InvalidOperationException("the profile has no tun section");
            profile = ApplyDirectDnsBypass(profile, true);
            List<string> range = SectionKeyItems(profile, "dns", "fake-ip-range");
            string fake = range != null && range.Count > 0 ? NormalizeOutsideTunnelCidr(range[0]) : "";
            if (fake.Length == 0) throw new InvalidOperationException("the profile has no fake-ip-range");
            var routes = new List<string> { fake };
            FindSection(profile, "rules", out header, out body, out end);
            for (int pos = body; pos >= 0 && pos < end; pos = NextLine(profile, pos))
            {
                string line = LineAt(profile, pos);
                string type, condition, tail;
                if (RuleText(line) == null || !SplitRule(line, out type, out condition, out tail) || (type != "IP-CIDR" && type != "IP-CIDR6")) continue;
                string target = RuleTarget(line);
                if (IsDirectTarget(target) || target.StartsWith("REJECT", StringComparison.OrdinalIgnoreCase)) continue;
                string cidr = NormalizeOutsideTunnelCidr(condition);
                if (cidr.Length != 0 && !routes.Contains(cidr)) routes.Add(cidr);
            }
            var dnsServers = new List<string>();
            foreach (string server in SectionKeyItems(profile, "dns", "direct-nameserver") ?? new List<string>())
            {
                string cidr = NormalizeOutsideTunnelCidr(server);
                if (cidr.Length != 0 && !routes.Contains(cidr) && !dnsServers.Contains(cidr)) dnsServers.Add(cidr);
            }
            List<string> items = Quoted(routes);
            if (dnsServers.Count > 0)
            {
                items.Add(RouteServersStart);
                items.AddRange(Quoted(dnsServers));
                items.Add(RouteServersEnd);
            }
            HostLog("[split-tunnel] narrow routes: " + routes.Count + " range(s), " + dnsServers.Count + " DNS server(s)");
            return SetSectionKey(profile, "tun", "route-address", null, items);
        }

        // The names the rules send DIRECT, as nameserver-policy writes them ("x" for DOMAIN, "+.x"
        // for DOMAIN-SUFFIX, "geosite:x"); a name an earlier rule sends elsewhere is not one.
        private static List<string> DirectRuleNames(string profile)
        {
            var direct = new List<string>();
            int header, body, end;
            if (!FindSection(profile, "rules", out header, out body, out end)) return direct;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int pos = body; pos < end; pos = NextLine(profile, pos))
            {
                string line = LineAt(profile, pos);
                string type, condition, tail;
                if (RuleText(line) == null || !SplitRule(line, out type, out condition, out tail)) continue;
                if (type != "DOMAIN" && type != "DOMAIN-SUFFIX" && type != "GEOSITE") continue;
                string value = Unquote(condition);
                string name = type == "DOMAIN" ? value : type == "DOMAIN-SUFFIX" ? "+." + value : "geosite:" + value;
                if (seen.Add(name) && IsDirectTarget(RuleTarget(line))) direct.Add(name);
            }
            return direct;
        }

        // ----- rules -----

        // The text of a list item line without its "- " (null when the line is no item).
        private static string RuleText(string line)
        {
            string t = (line ?? "").Trim();
            if (!t.StartsWith("-", StringComparison.Ordinal) || t.StartsWith("--", StringComparison.Ordinal)) return null;
            return t.Substring(1).Trim();
        }

        // A rule as its type, its condition and what follows (target, then options):
        // "IP-CIDR,1.2.3.0/24,DIRECT,no-resolve" is IP-CIDR, "1.2.3.0/24" and "DIRECT,no-resolve".
        // A logical rule's condition is its bracketed part; MATCH has none. A " #" note is cut off.
        private static bool SplitRule(string rule, out string type, out string condition, out string tail)
        {
            type = condition = tail = "";
            string text = StripComment(RuleText(rule) ?? (rule ?? "").Trim()).TrimEnd();
            int comma = text.IndexOf(',');
            if (comma <= 0) return false;
            type = text.Substring(0, comma).Trim().ToUpperInvariant();
            string rest = text.Substring(comma + 1);
            if (type == "MATCH") { tail = rest.Trim(); return true; }
            int stop = -1;
            if (rest.TrimStart().StartsWith("(", StringComparison.Ordinal))
            {
                int depth = 0;
                for (int i = 0; i < rest.Length && stop < 0; i++)
                {
                    if (rest[i] == '(') depth++;
                    else if (rest[i] == ')' && --depth == 0) stop = i + 1;
                }
            }
            else stop = rest.IndexOf(',');
            if (stop < 0) return false;
            condition = rest.Substring(0, stop).Trim();
            int next = rest.IndexOf(',', stop);
            tail = next < 0 ? "" : rest.Substring(next + 1).Trim();
            return true;
        }

        // The target of a rule line ("- TYPE,VALUE,TARGET[,options]", "- MATCH,TARGET" or a logical
        // "- AND,((...),(...)),TARGET"); "" when it has none.
        internal static string RuleTarget(string rule)
        {
            string type, condition, tail;
            if (!SplitRule(rule, out type, out condition, out tail)) return "";
            int comma = tail.IndexOf(',');
            return Unquote(comma < 0 ? tail : tail.Substring(0, comma));
        }

        private static bool IsDirectTarget(string target)
        {
            return string.Equals((target ?? "").Trim(), "DIRECT", StringComparison.OrdinalIgnoreCase);
        }

        // Guard rules keep loopback and the local network off the tunnel; they lead the built-in
        // block, above even the user's overrides.
        private static bool IsGuardRule(string rule)
        {
            string type, condition, tail;
            if (!SplitRule(rule, out type, out condition, out tail) || !IsDirectTarget(RuleTarget(rule))) return false;
            if (type == "DOMAIN") return condition.Equals("localhost", StringComparison.OrdinalIgnoreCase);
            if (type != "IP-CIDR" && type != "IP-CIDR6") return false;
            string cidr = NormalizeOutsideTunnelCidr(condition);
            if (cidr.Length == 0) return false;
            byte[] b = IPAddress.Parse(cidr.Substring(0, cidr.IndexOf('/'))).GetAddressBytes();
            int bits = int.Parse(cidr.Substring(cidr.IndexOf('/') + 1), CultureInfo.InvariantCulture);
            if (b.Length == 4)
                return (bits >= 8 && (b[0] == 127 || b[0] == 10))
                    || (bits >= 12 && b[0] == 172 && b[1] >= 16 && b[1] <= 31)
                    || (bits >= 16 && ((b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254)));
            return (bits == 128 && cidr == "::1/128") || (bits >= 10 && b[0] == 0xFE && (b[1] & 0xC0) == 0x80) || (bits >= 7 && (b[0] & 0xFE) == 0xFC);
        }

        // Drops every line of the rules section that is exactly this rule.
        private static string RemoveRuleLine(string profile, string rule)
        {
            int header, body, end;
            if (!FindSection(profile, "rules", out header, out body, out end)) return profile;
            var kept = new StringBuilder(end - body);
            bool removed = false;
            for (int pos = body; pos < end; pos = NextLine(profile, pos))
            {
                string line = LineAt(profile, pos);
                if (RuleText(line) == rule) removed = true;
                else kept.Append(line);
            }
            return removed ? profile.Substring(0, body) + kept + profile.Substring(end) : profile;
        }

        private static bool ProfileHasRule(string profile, string rule)
        {
            int header, body, end;
            if (!FindSection(profile, "rules", out header, out body, out end)) return false;
            for (int pos = body; pos < end; pos = NextLine(profile, pos))
                if (RuleText(LineAt(profile, pos)) == rule) return true;
            return false;
        }

        // Adds a built-in rule ("- TYPE,VALUE,TARGET") unless the list or the profile's rules
        // already hold that rule, so each is written once.
        internal static void AddRuleIfMissing(List<string> rules, string profile, string rule)
        {
            string text = RuleText(rule);
            foreach (string have in rules) if (RuleText(have) == text) return;
            if (!ProfileHasRule(profile, text)) rules.Add(rule);
        }

        // Puts a rule right above the first GEOIP rule (above MATCH when there is none, else at the
        // end of the rules), unless the rules already hold it.
        private static string InsertRuleAboveGeoip(string profile, string rule)
        {
            int header, body, end;
            if (!FindSection(profile, "rules", out header, out body, out end) || ProfileHasRule(profile, RuleText(rule))) return profile;
            int geoip = -1, match = -1;
            for (int pos = body; pos < end && geoip < 0; pos = NextLine(profile, pos))
            {
                string line = LineAt(profile, pos);
                string type, condition, tail;
                if (RuleText(line) == null || !SplitRule(line, out type, out condition, out tail)) continue;
                if (type == "GEOIP") geoip = pos;
                else if (type == "MATCH" && match < 0) match = pos;
            }
            int at = geoip >= 0 ? geoip : match >= 0 ? match : SectionAppendPoint(profile, body, end);
            string before = at == profile.Length && !profile.EndsWith("\n", StringComparison.Ordinal) ? "\n" : "";
            string indent = "";
            if (at < profile.Length)
            {
                string line = LineAt(profile, at);
                if (RuleText(line) != null) indent = line.Substring(0, line.Length - line.TrimStart().Length);
            }
            return profile.Substring(0, at) + before + indent + rule + "\n" + profile.Substring(at);
        }

        // The user's own rules (between the local-rule markers, the block the planners read); ""
        // when the profile has none.
        private static string UserRulesOnly(string profile)
        {
            var text = new StringBuilder();
            bool inside = false;
            foreach (string raw in (profile ?? "").Replace("\r\n", "\n").Split('\n'))
            {
                string line = raw.Trim();
                if (line == TunnelProgramPlanner.LocalRulesStart) { inside = true; continue; }
                if (line == TunnelProgramPlanner.LocalRulesEnd) { inside = false; continue; }
                if (inside) text.Append(raw).Append('\n');
            }
            return text.ToString();
        }

        // The user's rules that decide otherwise about something a built-in rule covers (the same
        // condition, or a name under a built-in DOMAIN-SUFFIX, with another target). They go
        // above the built-in rules, so the user's choice wins.
        internal static List<string> CollectUserOverrides(string profile, List<string> builtin)
        {
            var result = new List<string>();
            foreach (string line in UserRulesOnly(profile).Split('\n'))
            {
                string text = RuleText(line);
                if (string.IsNullOrEmpty(text) || result.Contains("- " + text)) continue;
                string target = RuleTarget(text);
                foreach (string rule in builtin)
                {
                    if (!RuleCovers(rule, text) || string.Equals(RuleTarget(rule), target, StringComparison.Ordinal)) continue;
                    result.Add("- " + text);
                    break;
                }
            }
            return result;
        }

        private static bool RuleCovers(string builtin, string user)
        {
            string bType, bValue, uType, uValue, tail;
            if (!SplitRule(builtin, out bType, out bValue, out tail) || !SplitRule(user, out uType, out uValue, out tail) || bType == "MATCH") return false;
            if (bType == uType && bValue.Equals(uValue, StringComparison.OrdinalIgnoreCase)) return true;
            return bType == "DOMAIN-SUFFIX" && (uType == "DOMAIN" || uType == "DOMAIN-SUFFIX")
                && uValue.EndsWith("." + bValue, StringComparison.OrdinalIgnoreCase);
        }

        // The user's own rules (the local-rule block) go to the top of the rules, above the
        // subscription's managed rules, so the user's choice wins. In route-only mode the
        // fake-range rule, which PatchMihomoProfile leaves where the subscription put it there,
        // moves right under them, so a stale fake address never falls to the DIRECT rules below.
        internal static string ReorderManagedRules(string profile, bool routeOnly)
        {
            int header, body, end;
            if (!FindSection(profile, "rules", out header, out body, out end)) return profile;
            var user = new StringBuilder();
            var rest = new StringBuilder();
            string catchRule = null;
            bool inside = false;
            for (int pos = body; pos < end; pos = NextLine(profile, pos))
            {
                string line = LineAt(profile, pos);
                if (!line.EndsWith("\n", StringComparison.Ordinal)) line += "\n";
                string t = line.Trim();
                if (t == TunnelProgramPlanner.LocalRulesStart) inside = true;
                if (inside)
                {
                    user.Append(line);
                    if (t == TunnelProgramPlanner.LocalRulesEnd) inside = false;
                }
                else if (routeOnly && RuleText(line) == FakeRangeRule) { if (catchRule == null) catchRule = line; }
                else rest.Append(line);
            }
            if (user.Length == 0 && catchRule == null) return profile;
            return profile.Substring(0, body) + user + catchRule + rest + profile.Substring(end);
        }

        // Some rule binds a program (PROCESS-NAME / PROCESS-PATH) to anything but DIRECT or REJECT.
        private static bool HasTunnelProcessRule(string profile)
        {
            return HasTunnelProcessRule(profile, false);
        }

        // As HasTunnelProcessRule, for a voice or call program.
        private static bool HasVoiceTunnelProcessRule(string profile)
        {
            return HasTunnelProcessRule(profile, true);
        }

        private static bool HasTunnelProcessRule(string profile, bool voiceOnly)
        {
            foreach (string line in (profile ?? "").Split('\n'))
            {
                string type, condition, tail;
                if (RuleText(line) == null || !SplitRule(line, out type, out condition, out tail)) continue;
                if (type != "PROCESS-NAME" && type != "PROCESS-PATH") continue;
                string target = RuleTarget(line);
                if (target.Length == 0 || IsDirectTarget(target) || target.StartsWith("REJECT", StringComparison.OrdinalIgnoreCase)) continue;
                if (!voiceOnly) return true;
                string program = Unquote(condition).Replace('/', '\\');
                if (VoicePrograms.Contains(program.Substring(program.LastIndexOf('\\') + 1))) return true;
            }
            return false;
        }

        // ----- proxies, anonymous mode, listeners -----

        private static bool ProfileHasProxyNamed(string profile, string name)
        {
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(profile)) return false;
            Dictionary<string, string> entries = ProfileProxyEntries(profile.Replace("\r\n", "\n"));
            if (entries != null) return entries.ContainsKey(name);
            // A proxies layout ProfileProxyEntries refuses is searched for the name directly.
            int header, body, end;
            if (!FindSection(profile, "proxies", out header, out body, out end)) return false;
            return Regex.IsMatch(profile.Substring(body, end - body),
                "(?m)(?:^[ \\t-]*|[{,][ \\t]*)name:[ \\t]*[\"']?" + Regex.Escape(name) + "[\"']?[ \\t]*(?:$|[,}])");
        }

        // Anonymous mode: every connection leaves through the chosen server; only loopback and
        // the local network stay direct. The same string comes back when the profile has no
        // proxy of that name, which tells the caller the mode was not applied.
        private static string ApplyAnonMode(string profile, string server)
        {
            if (!ProfileHasProxyNamed(profile, server))
            {
                HostLog("[anon] \"" + server + "\" is not a proxy of this profile - anonymous mode not applied");
                return profile;
            }
            var rules = new StringBuilder("rules:\n").Append(BuiltinRulesStart).Append('\n');
            foreach (string rule in LocalNetworkRules) rules.Append("- ").Append(rule).Append('\n');
            rules.Append("- MATCH,").Append(server).Append('\n').Append(BuiltinRulesEnd).Append('\n');
            string text = profile.EndsWith("\n", StringComparison.Ordinal) ? profile : profile + "\n";
            int header, body, end;
            if (!FindSection(text, "rules", out header, out body, out end)) return text + rules;
            return text.Substring(0, header) + rules + text.Substring(end);
        }

        // The direct core listener on DirectProxyPort (straight out, around the tunnel) that the
        // cabinet and the auto checks fall back on. Without withDirect it is left out, and taken
        // out: anonymous mode gives no path around its server.
        private static string EnsureCompatListener(string profile, bool withDirect)
        {
            string name = "lanvilin-direct-" + DirectProxyPort.ToString(CultureInfo.InvariantCulture);
            Regex ours = new Regex("(?m)^([ \\t]*)- name: " + Regex.Escape(name) + "[ \\t]*\n(?:\\1  .*\n)*");
            string text = profile.EndsWith("\n", StringComparison.Ordinal) ? profile : profile + "\n";
            int header, body, end;
            bool hasSection = FindSection(text, "listeners", out header, out body, out end);
            bool removed = false;
            if (hasSection)
            {
                Match old = ours.Match(text.Substring(body, end - body));
                if (old.Success)
                {
                    text = text.Remove(body + old.Index, old.Length);
                    removed = true;
                    FindSection(text, "listeners", out header, out body, out end);
                }
            }
            if (!withDirect)
            {
                if (!removed) return profile;
                // An emptied listeners section goes as well.
                if (!Regex.IsMatch(text.Substring(body, end - body), "(?m)^[ \\t]*-")) text = text.Remove(header, end - header);
                return text;
            }
            if (!hasSection) return text + "listeners:\n" + ListenerEntry("", name);
            // The entry takes the indent of the profile's own listener items.
            Match item = Regex.Match(text.Substring(body, end - body), "(?m)^([ \\t]*)- ");
            return text.Insert(body, ListenerEntry(item.Success ? item.Groups[1].Value : "", name));
        }

        private static string ListenerEntry(string indent, string name)
        {
            string port = DirectProxyPort.ToString(CultureInfo.InvariantCulture);
            return indent + "- name: " + name + "\n" + indent + "  type: mixed\n" + indent + "  port: " + port + "\n"
                + indent + "  listen: 127.0.0.1\n" + indent + "  proxy: DIRECT\n";
        }
    }
}
