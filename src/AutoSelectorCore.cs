/*
 * Pure static helpers for an automatic proxy-node selector. Node pools come either from a parsed
 * config group tree (ConfigPool) or from a server node list (ServerPool). Ladder orders a pool,
 * Usable filters it with hints, bad marks and slow holds, and StartNode and Wave pick what to try.
 * Per-network AutoNetMemory carries escalating bad marks and bridge-return backoff, and every time
 * check takes the caller's `now` in milliseconds. ProxyEndpoints separately reads server:port
 * pairs from YAML text, and the country helpers read a flag at the start of a proxy name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace BraroLin
{
    internal static class AutoSelectorCore
    {
        internal const int MaxNetworks = 50;
        internal const int MemoryDays = 30;
        internal const int HistoryLimit = 50;
        /// <summary>
        /// One day in milliseconds (86,400,000); a new bad mark within this window of the previous
        /// one escalates its hold level instead of restarting it.
        /// </summary>
        internal const long BadResetMs = 24L * 60 * 60 * 1000;

        /// <summary>
        /// Zero and negative values are ignored and -1 means no data; e.g. {0,3,1,5} gives 3, and
        /// {1,2,3,4} gives (2+3)/2 = 2.5.
        /// </summary>
        internal static double Median(List<double> values)
        {
            var vs = values.Where(v => v > 0).OrderBy(v => v).ToList();
            if (vs.Count == 0) return -1;
            return vs.Count % 2 == 1 ? vs[vs.Count / 2] : (vs[vs.Count / 2 - 1] + vs[vs.Count / 2]) / 2;
        }

        /// <summary>
        /// Nodes sharing a non-empty Entry get the same key "e:&lt;entry&gt;", so one bad mark
        /// covers all of them; otherwise the key is "n:&lt;id&gt;", and the prefixes keep the two
        /// spaces apart.
        /// </summary>
        internal static string EntryOf(AutoNode node)
        {
            if (node == null) return "";
            return string.IsNullOrEmpty(node.Entry) ? "n:" + node.Id : "e:" + node.Entry;
        }

        internal static bool HintBlocked(IEnumerable<AutoHint> hints, string nodeId, long now)
        {
            if (hints == null) return false;
            foreach (var h in hints)
            {
                // The state must be exactly "blocked" (Hints lowercases it); UntilMs <= 0 blocks
                // with no expiry, otherwise the block lasts until that instant.
                if (h.Node == nodeId && h.State == "blocked" && (h.UntilMs <= 0 || h.UntilMs > now))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The first mark starts at Level -1 with LastMs 0, so it lands on level 0. Later marks
        /// within BadResetMs climb one level, capped at the last index of BadHoldMin, and an older
        /// gap drops back to 0. With BadHoldMin {5,15,60}, marks an hour apart hold 5, 15, 60 and
        /// 60 minutes, and a mark 25 hours after the last holds 5 again. Returns the hold end;
        /// BadHoldMin must not be empty.
        /// </summary>
        internal static long MarkBad(AutoNetMemory net, AutoNode node, AutoParams p, long now)
        {
            var key = EntryOf(node);
            AutoBadMark m;
            if (!net.Bad.TryGetValue(key, out m)) net.Bad[key] = m = new AutoBadMark { Level = -1 };
            m.Level = m.LastMs > 0 && now - m.LastMs < BadResetMs ? Math.Min(m.Level + 1, p.BadHoldMin.Length - 1) : 0;
            m.LastMs = now;
            m.UntilMs = now + Minutes(p.BadHoldMin[m.Level]);
            return m.UntilMs;
        }

        internal static bool IsBad(AutoNetMemory net, AutoNode node, long now)
        {
            AutoBadMark m;
            // A null network means nothing is bad; expired marks stay stored but no longer count.
            return net != null && net.Bad.TryGetValue(EntryOf(node), out m) && m.UntilMs > now;
        }

        /// <summary>
        /// Bad marks are removed by the node's entry key, but slow holds by its Id, in every
        /// network given.
        /// </summary>
        internal static void ForgetNode(IEnumerable<AutoNetMemory> nets, AutoNode before)
        {
            foreach (var n in nets)
            {
                n.Bad.Remove(EntryOf(before));
                n.Slow.Remove(before.Id);
            }
        }

        /// <summary>
        /// Arriving on a bridge restarts the return backoff at level 0, so the first attempt to
        /// leave it comes after ReturnGapMin[0] minutes.
        /// </summary>
        internal static void OnBridge(AutoNetMemory net, AutoParams p, long now)
        {
            net.BridgeLevel = 0;
            net.BridgeNextMs = now + Minutes(p.ReturnGapMin[0]);
        }

        internal static void ReturnFailed(AutoNetMemory net, AutoParams p, long now)
        {
            // Each failed return lengthens the wait, capped at the last gap; with ReturnGapMin
            // {2,5,15}, successive failures wait 5, 15, 15 minutes.
            net.BridgeLevel = Math.Min(net.BridgeLevel + 1, p.ReturnGapMin.Length - 1);
            net.BridgeNextMs = now + Minutes(p.ReturnGapMin[net.BridgeLevel]);
        }

        internal static void ReturnRefused(AutoNetMemory net, AutoParams p, long now, long holdUntilMs)
        {
            ReturnFailed(net, p, now);
            // Same backoff as a failure, but never earlier than the refusal's own hold time.
            net.BridgeNextMs = Math.Max(net.BridgeNextMs, holdUntilMs);
        }

        internal static void OffBridge(AutoNetMemory net)
        {
            net.BridgeLevel = 0;
            net.BridgeNextMs = 0;
        }

        internal static long Minutes(double minutes)
        {
            // Fractional minutes are rounded to whole milliseconds, e.g. 1.25 gives 75,000.
            return (long)Math.Round(minutes * 60000);
        }

        /// <summary>
        /// Ranked ids come first in rank order, with unknown or repeated ids skipped, then all
        /// remaining nodes; e.g. pool [A bridge, B main prio 2, C main prio 1] with rank [A] gives
        /// A, C, B.
        /// </summary>
        internal static List<AutoNode> Ladder(IList<AutoNode> pool, IList<string> rank)
        {
            var list = new List<AutoNode>();
            if (rank != null)
            {
                foreach (var id in rank)
                {
                    var n = pool.FirstOrDefault(x => x.Id == id);
                    if (n != null && !list.Contains(n)) list.Add(n);
                }
            }
            var rest = pool.Where(n2 => !list.Contains(n2)).ToList();
            // Stable order: mains first, then by prio, then in pool order.
            list.AddRange(rest.Select((n3, i) => new { n = n3, i })
                .OrderBy(x => x.n.Tier == "main" ? 0 : 1).ThenBy(x => x.n.Prio).ThenBy(x => x.i)
                .Select(x => x.n));
            return list;
        }

        internal static bool Usable(AutoNode node, AutoNetMemory net, IEnumerable<AutoHint> hints,
            ICollection<string> countries, long now)
        {
            // A node needs at least one name; a null country set means any country is allowed.
            if (node.Names.Count == 0) return false;
            if (countries != null && !countries.Contains(node.Country)) return false;
            if (HintBlocked(hints, node.Id, now) || IsBad(net, node, now)) return false;
            long slow;
            // Slow holds store the time until which a node is held back; it becomes usable again
            // once that time is reached.
            return net == null || !net.Slow.TryGetValue(node.Id, out slow) || slow <= now;
        }

        internal static List<AutoNode> CountryCandidates(IList<AutoNode> ladder, bool bridgeFirst, int count)
        {
            // With bridgeFirst, non-main nodes move ahead of mains, each group keeping its ladder
            // order, before the first `count` are taken.
            var ordered = bridgeFirst
                ? ladder.Where(n => n.Tier != "main").Concat(ladder.Where(n => n.Tier == "main"))
                : ladder;
            return ordered.Take(count).ToList();
        }

        /// <summary>
        /// The first pass prefers mains on distinct entry keys so a wave spreads across entries;
        /// the second fills free slots with mains that share an already chosen entry. Both passes
        /// skip tried ids and avoided entries. E.g. mains A(e:x), B(e:x), C(e:y) with count 2 give
        /// A, C; with only A and B, the first pass takes A and the second takes B.
        /// </summary>
        internal static List<AutoNode> NextMains(IList<AutoNode> ladder, ICollection<string> skipIds, ICollection<string> avoidEntries, int count)
        {
            var outList = new List<AutoNode>();
            // Starts as a copy of the avoided entries and also collects chosen entries, so the
            // first pass yields at most one node per entry.
            var seenAvoid = new HashSet<string>(avoidEntries ?? (ICollection<string>)new string[0]);
            foreach (var n in ladder)
            {
                if (outList.Count >= count) break;
                if (n.Tier != "main") continue;
                if (skipIds != null && skipIds.Contains(n.Id)) continue;
                if (seenAvoid.Contains(EntryOf(n))) continue;
                outList.Add(n);
                seenAvoid.Add(EntryOf(n));
            }
            foreach (var n2 in ladder)
            {
                if (outList.Count >= count) break;
                if (n2.Tier != "main") continue;
                if (outList.Contains(n2)) continue;
                if (skipIds != null && skipIds.Contains(n2.Id)) continue;
                if (avoidEntries != null && avoidEntries.Contains(EntryOf(n2))) continue;
                outList.Add(n2);
            }
            return outList;
        }

        internal static AutoNode FirstBridge(IList<AutoNode> ladder, ICollection<string> skipIds)
        {
            // Only tier "bridge" counts; returns null when every bridge was skipped.
            return ladder.FirstOrDefault(n => n.Tier == "bridge" && (skipIds == null || !skipIds.Contains(n.Id)));
        }

        /// <summary>
        /// Up to two untried mains off dead entries, plus the first untried bridge when bridgesOnly
        /// is set, no main is left, or failed mains plus this wave reach BridgeAfterMains. With
        /// BridgeAfterMains 3 and 1 main failed, two new mains make 3, so a bridge is added; with 0
        /// failed it is not. The result may be empty.
        /// </summary>
        internal static List<AutoNode> Wave(IList<AutoNode> ladder, ICollection<string> tried, ICollection<string> deadEntries,
            int mainsFailed, AutoParams p, bool bridgesOnly)
        {
            var wave = bridgesOnly ? new List<AutoNode>() : NextMains(ladder, tried, deadEntries, 2);
            if (bridgesOnly || wave.Count == 0 || mainsFailed + wave.Count >= p.BridgeAfterMains)
            {
                var bridge = FirstBridge(ladder, tried);
                if (bridge != null) wave.Add(bridge);
            }
            return wave;
        }

        /// <summary>
        /// The network's last node wins if it is still usable and not shed, which sets `known`.
        /// Otherwise fallbacks widen in turn: usable unshed main, any usable unshed node, any
        /// usable node, then simply the first node; null only for an empty ladder.
        /// </summary>
        internal static AutoNode StartNode(IList<AutoNode> ladder, AutoNetMemory net,
            Func<AutoNode, bool> usable, out bool known)
        {
            known = false;
            if (net != null && !string.IsNullOrEmpty(net.LastNode))
            {
                var last = ladder.FirstOrDefault(n => n.Id == net.LastNode);
                if (last != null && usable(last) && !last.Shed)
                {
                    known = true;
                    return last;
                }
            }
            return ladder.FirstOrDefault(n => n.Tier == "main" && usable(n) && !n.Shed)
                ?? ladder.FirstOrDefault(n => usable(n) && !n.Shed)
                ?? ladder.FirstOrDefault(usable)
                ?? ladder.FirstOrDefault();
        }

        // Maps each proxy name in the YAML `proxies:` section to "server:port".
        // Both flow entries and block entries are read; the first entry of a name wins.
        internal static Dictionary<string, string> ProxyEndpoints(string yaml)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(yaml)) return result;
            // CRLF is normalised so the `$` anchors in the patterns see no trailing carriage
            // return.
            var lines = yaml.Replace("\r\n", "\n").Split('\n');
            int idx = 0;
            while (idx < lines.Length && !Regex.IsMatch(lines[idx], @"^proxies:\s*$")) idx++;
            // Fields of the entry being read; Flush stores it only when all three are set and the
            // name is new, then clears them.
            string name = null, server = null, port = null;
            Action Flush = () =>
            {
                if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(server) && !string.IsNullOrEmpty(port) && !result.ContainsKey(name))
                    result[name] = server + ":" + port;
                name = server = port = null;
            };
            // Steps past the `proxies:` line; if none was found idx is already past the end and
            // the loop never runs.
            idx++;
            for (; idx < lines.Length; idx++)
            {
                var line = lines[idx];
                if (line.Length > 0 && !char.IsWhiteSpace(line[0]) && line[0] != '-') break; // next top-level key
                // Flow entry: - { name: '...', type: ..., server: ..., port: ..., ... }
                var flow = Regex.Match(line, @"^\s*-\s*\{(.*)\}\s*$");
                if (flow.Success)
                {
                    // Commits a block entry still pending before the flow entry replaces the
                    // fields.
                    Flush();
                    name = Unquote(FlowField(flow.Groups[1].Value, "name"));
                    server = Unquote(FlowField(flow.Groups[1].Value, "server"));
                    port = Unquote(FlowField(flow.Groups[1].Value, "port"));
                    Flush();
                    continue;
                }
                // Block entry: - name: / deeper-indent server: / port:
                var start = Regex.Match(line, @"^\s*-\s+name:\s*(.+?)\s*$");
                if (start.Success) { Flush(); name = Unquote(start.Groups[1].Value); continue; }
                var field = Regex.Match(line, @"^\s+(server|port):\s*(.+?)\s*$");
                // Field lines count only after a `- name:` line, and only the first server and
                // first port of an entry are kept.
                if (field.Success && name != null)
                {
                    if (field.Groups[1].Value == "server" && server == null) server = Unquote(field.Groups[2].Value);
                    else if (field.Groups[1].Value == "port" && port == null) port = Unquote(field.Groups[2].Value);
                }
            }
            // Commits the last block entry, which no following line flushed.
            Flush();
            return result;
        }

        private static string FlowField(string body, string key)
        {
            // The key must open the body or follow a comma, optionally quoted; a quoted value may
            // contain commas. E.g. body ` name: 'a, b', server: h, port: 443` yields "'a, b'", "h"
            // and "443".
            var m = Regex.Match(body, "(?:^|,)\\s*['\"]?" + key + "['\"]?\\s*:\\s*('[^']*'|\"[^\"]*\"|[^,]*)");
            return m.Success ? m.Groups[1].Value.Trim() : null;
        }

        // Strips one pair of matching outer single or double quotes.
        internal static string Unquote(string value)
        {
            if (value == null) return null;
            // Trims first; mismatched quotes such as 'x" are left as they are.
            var t = value.Trim();
            if (t.Length >= 2 && ((t[0] == '\'' && t[t.Length - 1] == '\'') || (t[0] == '"' && t[t.Length - 1] == '"')))
                return t.Substring(1, t.Length - 2);
            return t;
        }

        // A leading flag (two regional-indicator symbols) gives the two-letter country code.
        internal static string CountryFromName(string name)
        {
            // Each regional-indicator symbol is a surrogate pair, so a flag takes four UTF-16
            // chars; indices 0 and 2 read the two code points.
            if (string.IsNullOrEmpty(name) || name.Length < 4) return "";
            int a = char.ConvertToUtf32(name, 0);
            if (a < 0x1F1E6 || a > 0x1F1FF) return "";
            int b = char.ConvertToUtf32(name, 2);
            if (b < 0x1F1E6 || b > 0x1F1FF) return "";
            // Each symbol's offset from U+1F1E6 is the letter; e.g. U+1F1FA U+1F1F8 gives offsets
            // 20 and 18, i.e. "US".
            return new string(new[] { (char)('A' + a - 0x1F1E6), (char)('A' + b - 0x1F1E6) });
        }

        internal static string CountryNameFromName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            // The country name is the text after the flag, up to the first middle dot.
            var text = CountryFromName(name).Length > 0 ? name.Substring(4) : name;
            // Strips leftover leading whitespace, symbols, surrogate chars and the variation
            // selector U+FE0F.
            text = Regex.Replace(text, @"^[\s\p{So}\p{Cs}\uFE0F]+", "");
            int i = text.IndexOf('·');
            // A dot at index 0 is ignored, so the whole text is kept.
            return (i > 0 ? text.Substring(0, i) : text).Trim();
        }

        // Builds the pool from the leaf proxies reachable from the auto group, in their listed order.
        internal static List<AutoNode> ConfigPool(Dictionary<string, object> proxies, string autoGroup)
        {
            var pool = new List<AutoNode>();
            // The map takes a proxy or group name to its parsed settings; a missing group gives an
            // empty pool.
            if (proxies == null || string.IsNullOrEmpty(autoGroup) || !proxies.ContainsKey(autoGroup)) return pool;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            CollectLeaves(proxies, autoGroup, pool, seen, 0);
            return pool;
        }

        private static readonly HashSet<string> Builtins = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "DIRECT", "REJECT", "REJECT-DROP", "PASS", "COMPATIBLE"
        };

        private static void CollectLeaves(Dictionary<string, object> proxies, string group, List<AutoNode> pool,
            HashSet<string> seen, int depth)
        {
            // The seen set walks each group once and stops cycles; groups deeper than three
            // nesting levels below the auto group are ignored.
            if (depth > 3 || !seen.Add(group)) return;
            // A group is any entry with an `all` list; anything else ends the walk here.
            var node = proxies.ContainsKey(group) ? proxies[group] as Dictionary<string, object> : null;
            var all = node != null && node.ContainsKey("all") ? node["all"] as IEnumerable : null;
            if (all == null) return;
            foreach (var item in all)
            {
                var name = Convert.ToString(item);
                if (string.IsNullOrEmpty(name) || Builtins.Contains(name)) continue;
                var child = proxies.ContainsKey(name) ? proxies[name] as Dictionary<string, object> : null;
                // Names that refer to groups are descended into instead of becoming nodes.
                if (child != null && child.ContainsKey("all"))
                {
                    // Nested UDP subgroups are skipped.
                    if (name.IndexOf("UDP", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    CollectLeaves(proxies, name, pool, seen, depth + 1);
                    continue;
                }
                // A name with no settings of its own gets an empty type and is still added as a
                // node.
                var type = child != null && child.ContainsKey("type") ? Convert.ToString(child["type"]) : "";
                if (Builtins.Contains(type)) continue;
                // Names containing this phrase are never added.
                if (name.IndexOf("лимит устройств", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                // The first occurrence of a name wins when several groups list it.
                if (pool.Any(n => n.Id == name)) continue;
                var low = name.ToLowerInvariant();
                // The bridge words are checked first, so a name containing both a bridge word and
                // "lte" is a bridge.
                var tier = low.Contains("мост") || low.Contains("bridge") ? "bridge" : low.Contains("lte") ? "lte" : "main";
                if (tier == "lte") continue; // LTE nodes are left out
                var country = CountryFromName(name);
                // Config nodes have no Entry, so EntryOf keys them by Id, and Prio stays at its
                // default.
                pool.Add(new AutoNode { Id = name, Tier = tier, Country = country,
                    CountryName = CountryNameFromName(name), Names = new List<string> { name } });
            }
        }

        /// <summary>
        /// Entries must be dictionaries with an id and tier main or bridge (missing tier means
        /// main); anything else, including lte, is dropped.
        /// </summary>
        internal static List<AutoNode> ServerPool(IEnumerable nodes)
        {
            var pool = new List<AutoNode>();
            if (nodes == null) return pool;
            foreach (var o in nodes)
            {
                var d = o as Dictionary<string, object>;
                if (d == null) continue;
                var id = Get(d, "id");
                var tier = (Get(d, "tier") ?? "main").ToLowerInvariant();
                if (string.IsNullOrEmpty(id) || (tier != "main" && tier != "bridge")) continue;
                var names = new List<string>();
                object nm;
                if (d.TryGetValue("names", out nm) && nm is IEnumerable && !(nm is string))
                    foreach (var n in (IEnumerable)nm)
                    {
                        var s = Convert.ToString(n);
                        if (!string.IsNullOrEmpty(s) && !names.Contains(s)) names.Add(s);
                    }
                // Names come from the `names` list, de-duplicated, with a single `name` as
                // fallback; a node with neither ends up unusable.
                if (names.Count == 0 && !string.IsNullOrEmpty(Get(d, "name"))) names.Add(Get(d, "name"));
                var country = (Get(d, "country") ?? "").ToUpperInvariant();
                bool? alive = null;
                object ao;
                // Alive stays null unless the value is a real bool, so "unknown" is kept apart
                // from false.
                if (d.TryGetValue("alive", out ao) && ao is bool) alive = (bool)ao;
                bool shed = d.TryGetValue("shed", out ao) && ao is bool && (bool)ao;
                int prio;
                // Non-integer prio becomes 0 and the result is clamped to 0..9, e.g. "12" gives 9
                // and "-3" gives 0.
                if (!int.TryParse((Get(d, "prio") ?? "0"), NumberStyles.Integer, CultureInfo.InvariantCulture, out prio)) prio = 0;
                pool.Add(new AutoNode { Id = id, Tier = tier, Country = country,
                    CountryName = Get(d, "country_name") ?? "", Names = names,
                    Entry = Get(d, "entry") ?? "", Ep = Get(d, "ep") ?? "", Alive = alive,
                    Prio = Math.Max(0, Math.Min(9, prio)), Shed = shed });
            }
            return pool;
        }

        internal static List<AutoHint> Hints(IEnumerable raw)
        {
            var list = new List<AutoHint>();
            if (raw == null) return list;
            foreach (var o in raw)
            {
                var d = o as Dictionary<string, object>;
                if (d == null || string.IsNullOrEmpty(Get(d, "node"))) continue;
                long until = 0; DateTime dt;
                // Times without a zone are read as UTC; a missing or unparseable time leaves
                // UntilMs 0, which HintBlocked treats as no expiry.
                if (DateTime.TryParse(Get(d, "until") ?? "", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out dt))
                    until = (long)(dt - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
                list.Add(new AutoHint { Node = Get(d, "node"), State = (Get(d, "state") ?? "").ToLowerInvariant(), UntilMs = until });
            }
            return list;
        }

        private static string Get(Dictionary<string, object> o, string key)
        {
            object v;
            if (!o.TryGetValue(key, out v) || v == null) return null;
            // Invariant formatting keeps numbers such as 1.5 from taking a culture's decimal
            // comma; blank results become null.
            var s = Convert.ToString(v, CultureInfo.InvariantCulture);
            return !string.IsNullOrWhiteSpace(s) ? s.Trim() : null;
        }
    }
}
