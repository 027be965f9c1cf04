/*
 * Checks a new proxy profile and, when only replaceable sections differ, swaps it into the running
 * core. PatchMihomoProfile turns a raw profile into the text the core runs: it sets the controller
 * and listener settings, tun and DNS options, and a marked block of built-in rules.
 * ApplyMihomoSubscriptionLocked patches the new profile and compares it with lastMihomoProfile
 * after stripping SubscriptionSections. It then writes active.yaml, asks the controller to load
 * that file, and reads back rule counts and proxy names to confirm before it updates
 * lastMihomoProfile and lastMihomoRawProfile. NoteCoreFlood and WithFloodBlocks share the flood
 * maps under floodGate: the first fills them from core log lines, and the second turns active
 * blocks into REJECT rules whenever a profile is patched again through ScheduleFloodApply.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Resources;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Management;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace BraroLin
{
    internal sealed partial class LanvilinForm : Form
    {
        // All that is needed to check a new profile and, if possible, switch to it without a
        // restart. The core is asked controller-first (PUT /configs) and is not restarted here.
        private object ApplyMihomoSubscriptionLocked(Dictionary<string, object> payload)
        {
            string profile = payload != null && payload.ContainsKey("profile") ? Convert.ToString(payload["profile"]) : "";
            // systemProxy defaults to true when the payload or its key is missing, while tun and
            // routeOnly default to false; Convert.ToBoolean throws on a value it cannot parse,
            // such as the string "yes".
            bool systemProxy = payload == null || !payload.ContainsKey("systemProxy") || System.Convert.ToBoolean(payload["systemProxy"]);
            bool tun = payload != null && payload.ContainsKey("tun") && System.Convert.ToBoolean(payload["tun"]);
            bool routeOnly = payload != null && payload.ContainsKey("routeOnly") && System.Convert.ToBoolean(payload["routeOnly"]);
            if (string.IsNullOrWhiteSpace(profile)) throw new InvalidOperationException("Empty core profile");
            // The profile is patched with the requested flags before any checks, so it can be
            // compared with lastMihomoProfile, which this method only ever sets to patched text.
            string patchedProfile = PatchMihomoProfile(profile, tun, routeOnly);
            // A hot apply needs a live core process that mihomoShouldRun says should keep running;
            // every refusal goes through HotApplyRejected.
            if (mihomoProcess == null || mihomoProcess.HasExited || !mihomoShouldRun)
                return HotApplyRejected("core is not running");
            // Switching tun, routeOnly, system proxy or anon server changes settings outside the
            // swappable sections, so any such difference is refused rather than hot-applied.
            if (tun != lastMihomoTun || routeOnly != lastMihomoRouteOnly || systemProxy != lastMihomoSystemProxy
                || PayloadAnonServer(payload) != anonModeServer)
                return HotApplyRejected("mode changed");
            if (string.IsNullOrEmpty(lastMihomoProfile)) return HotApplyRejected("no running profile");
            // Both sides are normalised to LF, so a profile that differs only in CRLF versus LF
            // counts as unchanged; the raw text is still stored so later re-patches start from it.
            if (patchedProfile.Replace("\r\n", "\n") == lastMihomoProfile.Replace("\r\n", "\n"))
            {
                lastMihomoRawProfile = profile;
                HostLog("[subscription] profile unchanged - core untouched");
                return SubscriptionApplied(false, new List<string>(), false);
            }
            // Everything except the listed sections and the route-servers marker block must match
            // exactly; for example, a changed mixed-port line makes the stripped texts differ and
            // the apply is refused.
            if (ProfileWithoutSections(patchedProfile, SubscriptionSections)
                != ProfileWithoutSections(lastMihomoProfile, SubscriptionSections))
                return HotApplyRejected("profile changed outside proxies/groups/rules");
            // oldProxies is null when the running profile's proxy list cannot be split or named,
            // and proxiesRebuilt then asks the caller to close everything instead of a per-name
            // list.
            var oldProxies = ProfileProxyEntries(lastMihomoProfile);
            var newProxies = ProfileProxyEntries(patchedProfile);
            if (newProxies == null || newProxies.Count == 0)
                return HotApplyRejected("no proxies in the new profile");
            bool proxiesRebuilt = oldProxies == null;
            List<string> goneProxies = new List<string>();
            if (oldProxies != null)
            {
                // A proxy counts as gone when its name disappears or its raw YAML entry text
                // changes at all; old "A" on port 443 and new "A" on port 8443 puts "A" in
                // goneProxies, and newly added names are never listed.
                foreach (var oldProxy in oldProxies)
                {
                    string newEntry;
                    if (!newProxies.TryGetValue(oldProxy.Key, out newEntry) || newEntry != oldProxy.Value) goneProxies.Add(oldProxy.Key);
                }
            }
            // The patched text goes to active.yaml under the roaming AppData folder, and the
            // controller is then given that path with an empty inline payload.
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZenneMex");
            string profilesDir = Path.Combine(root, "profiles");
            Directory.CreateDirectory(profilesDir);
            string path = Path.Combine(profilesDir, "active.yaml");
            // The previous text is kept so the file can be put back if the controller refuses the
            // reload; UTF8Encoding(false) writes the file without a byte-order mark.
            string oldProfile = lastMihomoProfile;
            File.WriteAllText(path, patchedProfile, new UTF8Encoding(false));
            string request = serializer.Serialize(new Dictionary<string, object> { { "path", path }, { "payload", "" } });
            if (!SendControllerRequest("PUT", ControllerConfigHotUrl, request, 6000))
            {
                File.WriteAllText(path, oldProfile, new UTF8Encoding(false));
                return HotApplyRejected("controller refused the reload");
            }
            // Confirmation compares the number of rules entries in the patched text with the count
            // the controller reports, and requires every new proxy name to appear in the /proxies
            // listing; a -1 on either side fails it, and so does 120 expected against 119 live.
            int expectedRules = CountProfileRules(patchedProfile);
            int liveRules = ReadControllerRuleCount();
            var liveProxies = ReadControllerProxyNames();
            bool allProxiesLive = liveProxies != null;
            if (liveProxies != null) foreach (string name in newProxies.Keys) if (!liveProxies.Contains(name)) { allProxiesLive = false; break; }
            // On this path active.yaml already holds the new text while lastMihomoProfile still
            // holds the old one, and the caller receives a rejection.
            if (expectedRules < 0 || liveRules != expectedRules || !allProxiesLive)
            {
                HostLog("[subscription] hot apply not confirmed (rules " + liveRules + "/" + expectedRules + ", proxies " + (allProxiesLive ? "ok" : "missing") + ") - falling back to reconnect");
                return HotApplyRejected("core did not confirm the new profile");
            }
            // The cached profiles move forward only after confirmation; the controller failure
            // counter is reset, and the result of the DNS flush request is not checked.
            lastMihomoProfile = patchedProfile;
            lastMihomoRawProfile = profile;
            mihomoControllerFailures = 0;
            SendControllerRequest("POST", ControllerDnsFlushUrl, "", 3000);
            HostLog("[subscription] hot apply ok (" + newProxies.Count + " proxies, " + goneProxies.Count + " gone/changed, core untouched)");
            // closeAll is true only when the old proxy list could not be parsed.
            return SubscriptionApplied(true, goneProxies, proxiesRebuilt);
        }

        /// <summary>
        /// Builds the success reply; "hot" is true both when the profile was unchanged and when it
        /// was applied, and "changed" tells the two apart.
        /// </summary>
        private static object SubscriptionApplied(bool changed, List<string> goneProxies, bool closeAll)
        {
            return new Dictionary<string, object>
            {
                { "ok", true }, { "hot", true }, { "changed", changed },
                { "goneProxies", goneProxies.ToArray() }, { "closeAll", closeAll },
                { "message", changed ? "Subscription applied without restarting the core" : "Subscription unchanged" }
            };
        }

        // Profile text with the given YAML sections removed (top-level blocks, including their indented body).
        private static string ProfileWithoutSections(string profile, string[] sections)
        {
            // Null or empty input gives an empty string, so two empty profiles compare equal.
            if (string.IsNullOrEmpty(profile)) return "";
            string[] lines = profile.Replace("\r\n", "\n").Split('\n');
            StringBuilder builder = new StringBuilder(profile.Length);
            bool skipping = false;
            bool skippingRouteServers = false;
            foreach (string line in lines)
            {
                // The block from RouteServersStart to RouteServersEnd is dropped whole, with both
                // markers matched as exact full lines; without an end marker, everything after the
                // start is dropped.
                if (line == RouteServersStart) { skippingRouteServers = true; continue; }
                if (skippingRouteServers) { if (line == RouteServersEnd) skippingRouteServers = false; continue; }
                // A skipped section ends at the first non-empty line that starts with none of '-',
                // '#' or a space, and that line is then checked itself, so two listed sections in
                // a row are both removed.
                if (skipping)
                {
                    if (line.Length == 0 || line.StartsWith("-", StringComparison.Ordinal) || line.StartsWith("#", StringComparison.Ordinal) || line.StartsWith(" ", StringComparison.Ordinal)) continue;
                    skipping = false;
                }
                bool isSection = false;
                // A header matches only as the exact line "name:" at column zero; a header with
                // trailing spaces or a comment stays as ordinary text.
                foreach (string section in sections) if (line == section + ":") { isSection = true; break; }
                if (isSection) { skipping = true; continue; }
                // Output is always LF with a newline after every piece, including the last empty
                // piece that the split leaves when the text ends in a newline.
                builder.Append(line).Append('\n');
            }
            return builder.ToString();
        }

        // Name -> raw YAML entry (top-level list item with its indented continuation lines).
        private static Dictionary<string, string> ProfileProxyEntries(string profile)
        {
            // Returns null for empty input or whenever entries cannot be split or named; a profile
            // with no exact "proxies:" line instead gives an empty dictionary.
            if (string.IsNullOrEmpty(profile)) return null;
            string[] lines = profile.Replace("\r\n", "\n").Split('\n');
            List<string> entries = new List<string>();
            StringBuilder current = null;
            bool inProxies = false;
            foreach (string line in lines)
            {
                if (!inProxies) { if (line == "proxies:") inProxies = true; continue; }
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                // Each "- " at column zero starts a new entry, and indented lines are appended to
                // the entry in progress.
                if (line.StartsWith("- ", StringComparison.Ordinal))
                {
                    if (current != null) entries.Add(current.ToString());
                    current = new StringBuilder(line).Append('\n');
                    continue;
                }
                // The first non-empty, non-comment line without indentation ends the proxies
                // block; an indented line before any "- " item makes the whole parse return null.
                if (!line.StartsWith(" ", StringComparison.Ordinal)) break;
                if (current == null) return null;
                current.Append(line).Append('\n');
            }
            if (current != null) entries.Add(current.ToString());
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            // The block form "name:", on the item line or on an indented line, is tried first; an
            // inline mapping such as "- {name: A, type: ss}" then yields A through the flow
            // pattern.
            Regex namePattern = new Regex("^(?:- |\\s+)name:\\s*(.+?)\\s*$", RegexOptions.Multiline);
            Regex flowPattern = new Regex("[{,]\\s*name:\\s*([^,}]+?)\\s*[,}]");
            foreach (string entry in entries)
            {
                Match name = namePattern.Match(entry);
                if (!name.Success) name = flowPattern.Match(entry);
                if (!name.Success) return null;
                string proxyName = name.Groups[1].Value.Trim();
                // Matching outer quotes are stripped, so "\"HK 1\"" becomes HK 1; an empty or
                // repeated name returns null because names are the dictionary keys.
                if (proxyName.Length >= 2 && (proxyName[0] == '"' || proxyName[0] == '\'') && proxyName[proxyName.Length - 1] == proxyName[0]) proxyName = proxyName.Substring(1, proxyName.Length - 2);
                if (proxyName.Length == 0 || result.ContainsKey(proxyName)) return null;
                result[proxyName] = entry;
            }
            return result;
        }

        // Names mihomo actually parsed, from the controller's /proxies listing.
        private HashSet<string> ReadControllerProxyNames()
        {
            // A missing reply, malformed JSON or a reply without a "proxies" object gives null,
            // and the caller treats null as proxies not confirmed.
            string json = ReadControllerJson(ControllerProxiesUrl, 3000);
            if (string.IsNullOrEmpty(json)) return null;
            try
            {
                // MaxJsonLength is raised so a large proxies listing does not exceed
                // JavaScriptSerializer's default length limit and throw; the names are the keys of
                // the "proxies" object.
                JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                var payload = serializer.Deserialize<Dictionary<string, object>>(json);
                object raw;
                if (payload == null || !payload.TryGetValue("proxies", out raw)) return null;
                var proxies = raw as Dictionary<string, object>;
                return proxies == null ? null : new HashSet<string>(proxies.Keys, StringComparer.Ordinal);
            }
            catch { return null; }
        }

        // Profile text with its rules: section removed.
        private static string ProfileWithoutRules(string profile)
        {
            // Uses the same line rules as ProfileWithoutSections, but only for the "rules:" header
            // and without the route-servers block; a rules section that runs to the end removes
            // everything after it.
            if (string.IsNullOrEmpty(profile)) return "";
            string[] lines = profile.Replace("\r\n", "\n").Split('\n');
            StringBuilder builder = new StringBuilder(profile.Length);
            bool skipping = false;
            foreach (string line in lines)
            {
                if (skipping)
                {
                    if (line.Length == 0 || line.StartsWith("-", StringComparison.Ordinal) || line.StartsWith("#", StringComparison.Ordinal) || line.StartsWith(" ", StringComparison.Ordinal)) continue;
                    skipping = false;
                }
                if (line == "rules:") { skipping = true; continue; }
                builder.Append(line).Append('\n');
            }
            return builder.ToString();
        }

        // Number of rule entries in a profile; -1 when the profile has no top-level rules section.
        private static int CountProfileRules(string profile)
        {
            // Only "- " at column zero counts, and counting stops at the first unindented
            // non-comment line; "rules:", "- A", "# c", "- B", "dns:" gives 2, while a list
            // indented under "rules:" gives 0.
            if (string.IsNullOrEmpty(profile)) return -1;
            string[] lines = profile.Replace("\r\n", "\n").Split('\n');
            int count = -1;
            bool inRules = false;
            foreach (string line in lines)
            {
                if (inRules)
                {
                    if (line.StartsWith("- ", StringComparison.Ordinal)) count++;
                    else if (line.Length != 0 && !line.StartsWith("#", StringComparison.Ordinal) && !line.StartsWith(" ", StringComparison.Ordinal)) break;
                    continue;
                }
                if (line == "rules:") { inRules = true; count = 0; }
            }
            return count;
        }

        // Rule count the running core actually carries; -1 when unreachable.
        private int ReadControllerRuleCount()
        {
            // Counts the non-null items of the "rules" array in the controller reply; a missing
            // key leaves raw null and gives -1, while an empty array gives 0.
            string json = ReadControllerJson(ControllerRulesUrl, 3000);
            if (string.IsNullOrEmpty(json)) return -1;
            try
            {
                var payload = serializer.Deserialize<Dictionary<string, object>>(json);
                if (payload == null) return -1;
                object raw;
                payload.TryGetValue("rules", out raw);
                var list = raw as IEnumerable;
                if (list == null) return -1;
                int count = 0;
                foreach (object item in list) if (item != null) count++;
                return count;
            }
            catch { return -1; }
        }

        /// <summary>
        /// Returns the live count as text, otherwise the count from active.yaml with a Russian note
        /// that it came from the profile because the core did not answer, otherwise a Russian word
        /// for unknown; a file with zero rules also gives unknown.
        /// </summary>
        private string DescribeRuleCount()
        {
            int live = ReadControllerRuleCount();
            if (live >= 0) return live.ToString();
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZenneMex", "profiles", "active.yaml");
            string profile = File.Exists(path) ? File.ReadAllText(path) : "";
            int fromFile = CountProfileRules(profile);
            return fromFile > 0 ? (fromFile + " (из профиля, ядро не ответило)") : "неизвестно";
        }

        internal string PatchMihomoProfile(string profile, bool useTun, bool routeOnly)
        {
            // Blank input is returned as it is; otherwise the work is done on LF text and
            // converted back to CRLF at the end if the input contained any CRLF.
            if (string.IsNullOrWhiteSpace(profile)) return profile;
            string eol = profile.Contains("\r\n") ? "\r\n" : "\n";
            string patched = profile.Replace("\r\n", "\n");
            // Our own sections are regenerated: every apply starts from a profile
            // without them.
            patched = Regex.Replace(patched, Regex.Escape(BuiltinRulesStart) + ".*?" + Regex.Escape(BuiltinRulesEnd) + "\n?", "", RegexOptions.Singleline);
            patched = RemoveTopLevelSetting(patched, "external-controller");
            patched = RemoveTopLevelSetting(patched, "secret");
            patched = EnsureTopLevelSetting(patched, "external-controller", "127.0.0.1:" + ControllerPort);
            patched = EnsureTopLevelSetting(patched, "secret", "\"" + MihomoControllerSecret + "\"");
            patched = EnsureTopLevelSetting(patched, "mixed-port", ProxyPort.ToString(CultureInfo.InvariantCulture));
            // socks-port is rewritten only when the profile already declares one at the start of a
            // line, while mixed-port is always set.
            if (Regex.IsMatch(patched, "(?im)^socks-port\\s*:"))
                patched = EnsureTopLevelSetting(patched, "socks-port", SocksPort.ToString(CultureInfo.InvariantCulture));
            patched = RemoveTopLevelSetting(patched, "geodata-mode");
            patched = EnsureTopLevelSetting(patched, "geodata-mode", "false");
            patched = RemoveTopLevelSetting(patched, "geo-auto-update");
            patched = EnsureTopLevelSetting(patched, "geo-auto-update", "false");
            // Profiles without an ZenneMex proxy stop here, with only listener, controller and
            // geodata settings patched.
            if (patched.IndexOf("name: ZenneMex", StringComparison.OrdinalIgnoreCase) < 0) return eol == "\r\n" ? patched.Replace("\n", "\r\n") : patched;
            patched = RemoveTopLevelSetting(patched, "redir-port");
            patched = RemoveTopLevelSetting(patched, "tproxy-port");
            patched = RemoveTopLevelSetting(patched, "global-client-fingerprint");
            patched = EnsureTunMode(patched, useTun, ResolvePatchTunStack());
            patched = EnsureFakeIpRange(patched);
            if (useTun)
            {
                // While AnonActive is set, the outside-tunnel list stays empty, so marked rules
                // are not collected and nothing is logged.
                List<string> outsideAddresses = AnonActive ? new List<string>() : CollectOutsideTunnelAddresses(patched);
                patched = EnsureTunRouteExcludeAddress(patched, routeOnly && RouterDnsEnabled(), outsideAddresses);
                if (outsideAddresses.Count > 0)
                    HostLog("[outside-tunnel] " + outsideAddresses.Count + " address(es) routed around the core: " + string.Join(", ", outsideAddresses.ToArray()));
            }
            if (routeOnly)
            {
                patched = ApplyRouteOnlySafety(patched);
            }
            patched = EnsureTopLevelSetting(patched, "find-process-mode", "always");
            patched = EnsureTopLevelSetting(patched, "tcp-concurrent", "true");
            patched = EnsureTopLevelSetting(patched, "unified-delay", "false");
            // The compat-listener flag is true when no anon server is set or the patched profile
            // has no proxy with that name.
            patched = EnsureCompatListener(patched, string.IsNullOrEmpty(anonModeServer) || !ProfileHasProxyNamed(patched, anonModeServer));
            // Anon mode never uses the auto-probe groups.
            if (string.IsNullOrEmpty(anonModeServer))
                patched = EnsureAutoProbe(patched);
            // Rule rewriting runs only when "rules:" sits alone at the start of a line; without
            // it, no built-in rule block is added at all.
            if (Regex.IsMatch(patched, "(?m)^rules:\n"))
            {
                // Each built-in rule is first removed from the profile's own rules so that it
                // appears once, inside the marker block; the fake-range rule is removed here and
                // put back above GEOIP further down.
                if (!routeOnly) patched = RemoveRuleLine(patched, FakeRangeRule);
                patched = ReorderManagedRules(patched, routeOnly);
                patched = RemoveRuleLine(patched, "DOMAIN,localhost,DIRECT");
                patched = RemoveRuleLine(patched, "IP-CIDR,127.0.0.0/8,DIRECT,no-resolve");
                patched = RemoveRuleLine(patched, "IP-CIDR,::1/128,DIRECT,no-resolve");
                patched = RemoveRuleLine(patched, "IP-CIDR,10.0.0.0/8,DIRECT,no-resolve");
                patched = RemoveRuleLine(patched, "IP-CIDR,172.16.0.0/12,DIRECT,no-resolve");
                patched = RemoveRuleLine(patched, "IP-CIDR,192.168.0.0/16,DIRECT,no-resolve");
                patched = RemoveRuleLine(patched, "IP-CIDR,169.254.0.0/16,DIRECT,no-resolve");
                patched = RemoveRuleLine(patched, "PROCESS-NAME,claude.exe,ZenneMex");
                var rules = new List<string>();
                rules.Add("- DOMAIN,localhost,DIRECT");
                rules.Add("- IP-CIDR,127.0.0.0/8,DIRECT,no-resolve");
                rules.Add("- IP-CIDR,::1/128,DIRECT,no-resolve");
                rules.Add("- IP-CIDR,10.0.0.0/8,DIRECT,no-resolve");
                rules.Add("- IP-CIDR,172.16.0.0/12,DIRECT,no-resolve");
                rules.Add("- IP-CIDR,192.168.0.0/16,DIRECT,no-resolve");
                rules.Add("- IP-CIDR,169.254.0.0/16,DIRECT,no-resolve");
                AddRuleIfMissing(rules, patched, "- PROCESS-NAME,FlClashX.exe,DIRECT");
                AddRuleIfMissing(rules, patched, "- PROCESS-NAME,FlClashCore.exe,DIRECT");
                // Payment domains are always removed from the profile rules and re-added here with
                // DIRECT, so they land in the built-in block ahead of the profile's own rules.
                foreach (string paymentDomain in PaymentDomains)
                {
                    string paymentRule = "DOMAIN-SUFFIX," + paymentDomain + ",DIRECT";
                    patched = RemoveRuleLine(patched, paymentRule);
                    rules.Add("- " + paymentRule);
                }
                AddRuleIfMissing(rules, patched, "- DOMAIN,ru.lanvilindata.com,DIRECT");
                AddRuleIfMissing(rules, patched, "- DOMAIN-SUFFIX,lanvilindata.com,ZenneMex");
                AddRuleIfMissing(rules, patched, "- DOMAIN-SUFFIX,anthropic.services,ZenneMex");
                AddRuleIfMissing(rules, patched, "- DOMAIN-SUFFIX,anthropic.com,ZenneMex");
                AddRuleIfMissing(rules, patched, "- DOMAIN-SUFFIX,claude.ai,ZenneMex");
                AddRuleIfMissing(rules, patched, "- DOMAIN-SUFFIX,claude.com,ZenneMex");
                AddRuleIfMissing(rules, patched, "- DOMAIN-SUFFIX,claudeusercontent.com,ZenneMex");
                foreach (string telemetryHost in new string[] { "statsigapi.net", "datadoghq.com", "sentry.io", "launchdarkly.com", "segment.io" })
                {
                    // In route-only mode the telemetry suffixes go to the proxy only for the
                    // listed processes or loopback sources; otherwise the whole suffix is proxied
                    // for every client.
                    AddRuleIfMissing(rules, patched, routeOnly
                        ? "- AND,((DOMAIN-SUFFIX," + telemetryHost + "),(OR,((PROCESS-NAME,claude.exe),(PROCESS-NAME,ChatGPT.exe),(SRC-IP-CIDR,127.0.0.0/8)))),ZenneMex"
                        : "- DOMAIN-SUFFIX," + telemetryHost + ",ZenneMex");
                }
                if (routeOnly)
                {
                    AddRuleIfMissing(rules, patched, "- AND,((DOMAIN,api.ipify.org),(SRC-IP-CIDR,127.0.0.0/8)),ZenneMex");
                }
                // Only with route-only and split tunnel on are the listed DNS-over-HTTPS hosts
                // sent through the proxy, and the DoH canary domain is rejected.
                if (routeOnly && SplitTunnelEnabled())
                {
                    foreach (string dohHost in new string[] { "dns.google", "cloudflare-dns.com", "mozilla.cloudflare-dns.com", "dns.quad9.net", "doh.opendns.com", "dns.adguard-dns.com", "dns.nextdns.io", "doh.cleanbrowsing.org" })
                    {
                        AddRuleIfMissing(rules, patched, "- DOMAIN-SUFFIX," + dohHost + ",ZenneMex");
                    }
                    AddRuleIfMissing(rules, patched, "- DOMAIN,use-application-dns.net,REJECT");
                }
                AddRuleIfMissing(rules, patched, "- DOMAIN-SUFFIX,chatgpt.com,ZenneMex");
                AddRuleIfMissing(rules, patched, "- DOMAIN-SUFFIX,openai.com,ZenneMex");
                AddRuleIfMissing(rules, patched, "- DOMAIN-SUFFIX,oaistatic.com,ZenneMex");
                AddRuleIfMissing(rules, patched, "- DOMAIN-SUFFIX,oaiusercontent.com,ZenneMex");
                // At this point rules always holds the seven local-network entries, so this block
                // always runs.
                if (rules.Count > 0)
                {
                    // Built-in rules must sit ABOVE the profile's own rules.
                    // Guard rules go FIRST, ahead of everything else.
                    List<string> guardBlock = new List<string>();
                    List<string> directBlock = new List<string>();
                    // IsGuardRule splits the rules into two blocks, and each block keeps the order
                    // in which its rules were added above.
                    foreach (string rule in rules) { if (IsGuardRule(rule)) guardBlock.Add(rule); else directBlock.Add(rule); }
                    // User overrides win over the built-in rules below them.
                    List<string> combined = new List<string>();
                    combined.AddRange(guardBlock);
                    combined.AddRange(CollectUserOverrides(patched, directBlock));
                    combined.AddRange(directBlock);
                    // Only the first "rules:" header is replaced, and the combined block is
                    // wrapped in the start and end markers that the removal near the top strips on
                    // the next patch.
                    patched = new Regex("(?m)^rules:\n").Replace(patched, m => "rules:" + "\n" + BuiltinRulesStart + "\n" + string.Join("\n", combined.ToArray()) + "\n" + BuiltinRulesEnd + "\n", 1);
                }
                if (!routeOnly) patched = InsertRuleAboveGeoip(patched, "- " + FakeRangeRule);
            }
            {
                bool anonApplied = false;
                if (!string.IsNullOrEmpty(anonModeServer))
                {
                    string afterAnon = ApplyAnonMode(patched, anonModeServer);
                    // ApplyAnonMode signals a change by returning a different string instance;
                    // because the comparison is by reference, a new string with equal content
                    // still counts as applied.
                    anonApplied = !object.ReferenceEquals(afterAnon, patched);
                    patched = afterAnon;
                    if (anonApplied && useTun) patched = ForceTunStrictRoute(patched);
                }
                if (!anonApplied)
                {
                    // Split tunnel is applied in route-only tun mode when no tunnel process rule
                    // exists yet, or when the program sweep is on and the voice process rule is
                    // missing; errors are logged and the profile is kept as patched so far.
                    if (useTun && routeOnly && SplitTunnelEnabled() && (!HasTunnelProcessRule(patched) || (TunnelProgramSweepEnabled() && !HasVoiceTunnelProcessRule(patched))))
                    {
                        try
                        {
                            patched = EnsureDirectNameserver(patched);
                            patched = ApplySplitTunnel(patched);
                        }
                        catch (Exception ex) { HostLog("[split-tunnel] skipped: " + ex.Message); }
                    }
                    else if (useTun && SplitTunnelEnabled())
                    {
                        try
                        {
                            if (routeOnly) HostLog("[split-tunnel] a program is bound to the tunnel - keeping routes wide so its bare-IP traffic reaches the core");
                            patched = EnsureDirectNameserver(patched);
                            patched = ApplyDirectDnsBypass(patched, routeOnly);
                        }
                        catch (Exception ex) { HostLog("[direct-dns] skipped: " + ex.Message); }
                    }
                }
                // Flood REJECT rules go in last, directly under the rules header and so above the
                // built-in marker block; this happens whether or not anon mode was applied.
                patched = WithFloodBlocks(patched);
                return eol == "\r\n" ? patched.Replace("\n", "\r\n") : patched;
            }
        }

        // Counts FAILED TCP dials per process from the core's own log stream.
        private void NoteCoreFlood(string line)
        {
            // Only core log lines with "[TCP] dial " and " error:" are considered, and
            // FloodFailLine must match with a non-empty "proc" group.
            if (line == null || line.IndexOf("[TCP] dial ", StringComparison.Ordinal) < 0 || line.IndexOf(" error:", StringComparison.Ordinal) < 0) return;
            Match m = FloodFailLine.Match(line);
            if (!m.Success) return;
            string proc = m.Groups["proc"].Value.Trim();
            // Never block our own processes.
            if (proc.Length == 0 || proc.StartsWith("Lanvilin", StringComparison.OrdinalIgnoreCase) || proc.StartsWith(LegacyCoreProcessName, StringComparison.OrdinalIgnoreCase) || proc.Equals("msedgewebview2.exe", StringComparison.OrdinalIgnoreCase)) return;
            int count;
            lock (floodGate)
            {
                DateTime until;
                // A process that is already blocked is ignored until its block expires.
                if (floodBlockedUntil.TryGetValue(proc, out until) && until > DateTime.UtcNow) return;
                Queue<long> window;
                // When a new process arrives while 64 are already tracked, all windows are
                // cleared, which caps memory at the cost of losing partial counts.
                if (!floodFails.TryGetValue(proc, out window)) { if (floodFails.Count >= 64) floodFails.Clear(); window = new Queue<long>(); floodFails[proc] = window; }
                long now = DateTime.UtcNow.Ticks;
                // Each failure is enqueued, entries older than 30 seconds are dropped, and the
                // rest are counted; reaching FloodFailThreshold clears that window and blocks the
                // process for 10 minutes.
                long cutoff = now - TimeSpan.FromSeconds(30).Ticks;
                window.Enqueue(now);
                while (window.Count > 0 && window.Peek() < cutoff) window.Dequeue();
                count = window.Count;
                if (count < FloodFailThreshold) return;
                floodFails.Remove(proc);
                floodBlockedUntil[proc] = DateTime.UtcNow.AddMinutes(10);
            }
            HostLog("[flood] " + proc + ": " + count + " failed connections in " + 30 + " s - rejecting its new connections for " + 10 + " min");
            // One apply adds the REJECT rule now; a second run, 10 minutes and 5 seconds later,
            // rebuilds the profile after the block has lapsed, so WithFloodBlocks no longer emits
            // it.
            ScheduleFloodApply();
            Task.Delay(TimeSpan.FromMinutes(10).Add(TimeSpan.FromSeconds(5))).ContinueWith(delegate { ScheduleFloodApply(); });
        }

        // Inserts "- PROCESS-NAME,<proc>,REJECT" rules for flood-blocked processes at the
        // top of rules:, so they outrank the yaml's own rules.
        private string WithFloodBlocks(string profile)
        {
            List<string> procs = new List<string>();
            lock (floodGate)
            {
                // Expired entries are only filtered out by time here and stay in
                // floodBlockedUntil.
                DateTime now = DateTime.UtcNow;
                foreach (var kv in floodBlockedUntil) if (kv.Value > now) procs.Add(kv.Key);
            }
            if (procs.Count == 0) return profile;
            // The header is found only as "rules:\n" at the very start or after a newline; for "a:
            // 1\nrules:\n- X" it is found at 4, so insertAt is 4 + 8 = 12, just before "- X".
            int rulesHeader = profile.StartsWith("rules:\n", StringComparison.Ordinal) ? 0 : profile.IndexOf("\nrules:\n", StringComparison.Ordinal);
            if (rulesHeader < 0) return profile;
            int insertAt = rulesHeader == 0 ? "rules:\n".Length : rulesHeader + "\nrules:\n".Length;
            var insert = new StringBuilder();
            foreach (string p in procs) insert.Append("- PROCESS-NAME,").Append(p).Append(",REJECT\n");
            return profile.Insert(insertAt, insert.ToString());
        }

        private void ScheduleFloodApply()
        {
            // floodApplyPending merges bursts: a call made while a run is queued but not yet
            // started returns at once, and the flag is cleared as the task starts, so a block
            // noted during the apply queues another run.
            if (Interlocked.Exchange(ref floodApplyPending, 1) == 1) return;
            Task.Run(delegate()
            {
                Interlocked.Exchange(ref floodApplyPending, 0);
                try
                {
                    // The last raw profile is sent through ApplyMihomoRules with the last recorded
                    // mode flags, and nothing happens when there is no raw profile or the core is
                    // not meant to run.
                    string raw = lastMihomoRawProfile;
                    if (string.IsNullOrWhiteSpace(raw) || !mihomoShouldRun) return;
                    var resultDict = ApplyMihomoRules(new Dictionary<string, object> { { "profile", raw }, { "systemProxy", lastMihomoSystemProxy }, { "tun", lastMihomoTun }, { "routeOnly", lastMihomoRouteOnly } }) as Dictionary<string, object>;
                    // A reply without a true "hot" value is logged as applying at the next core
                    // restart, together with its message or "?".
                    bool hot = resultDict != null && resultDict.ContainsKey("hot") && Convert.ToBoolean(resultDict["hot"]);
                    HostLog("[flood] rules " + (hot ? "applied" : "not applied now (" + (resultDict != null && resultDict.ContainsKey("message") ? Convert.ToString(resultDict["message"]) : "?") + "), next core restart takes them"));
                }
                catch (Exception ex) { HostLog("[flood] apply failed: " + ex.Message); }
            });
        }

        private static string ApplyRouteOnlySafety(string profile)
        {
            // Every indented strict-route value is set to false.
            string patched = Regex.Replace(profile, "(?m)^(\\s+strict-route\\s*:).*$", "$1 false");
            // "- system" is inserted under a "nameserver:" line with exactly two spaces of indent,
            // and only when no "- system" item exists anywhere in the profile.
            if (!Regex.IsMatch(patched, "(?m)^\\s*-\\s+system\\s*$"))
                patched = Regex.Replace(patched, "(?m)^(  nameserver:\\s*\\n)", "$1  - system\n");
            if (!SplitTunnelEnabled())
            {
                // Without split tunnel, enhanced-mode is forced to redir-host and every indented
                // dns-hijack key is removed along with its list items.
                patched = Regex.Replace(patched, "(?m)^(\\s*enhanced-mode\\s*:).*$", "$1 redir-host");
                patched = Regex.Replace(patched, "(?m)^\\s+dns-hijack:\\s*\\n(?:\\s+-\\s+[^\\n]*\\n)*", "");
            }
            return patched;
        }

        private static List<string> CollectOutsideTunnelAddresses(string profile)
        {
            var addresses = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Scans every line, indented or not, for list items that carry OutsideTunnelMark and
            // have at least three comma-separated parts with an IP-CIDR or IP-CIDR6 type.
            foreach (string raw in profile.Split('\n'))
            {
                string trimmed = raw.Trim();
                if (!trimmed.StartsWith("- ", StringComparison.Ordinal)) continue;
                if (trimmed.IndexOf(OutsideTunnelMark, StringComparison.OrdinalIgnoreCase) < 0) continue;
                string[] parts = trimmed.Substring(2).Split(',');
                if (parts.Length < 3) continue;
                string kind = parts[0].Trim().ToUpperInvariant();
                if (kind != "IP-CIDR" && kind != "IP-CIDR6") continue;
                // An outside-tunnel mark counts only on a rule with a direct target.
                if (!IsDirectTarget(RuleTarget(trimmed))) continue;
                string cidr = NormalizeOutsideTunnelCidr(parts[1]);
                if (cidr.Length != 0 && seen.Add(cidr)) addresses.Add(cidr);
            }
            return addresses;
        }
    }
}
