/*
 * Keeps two proxy groups of a proxy controller in line with the group the user is on, and reads
 * countries of IPv4 addresses from a country database. Both routing classes reach the controller
 * only through injected get/put/delete delegates on paths such as "/proxies/<name>" and
 * "/connections". They parse the replies into dictionaries with identical private helpers, and
 * they run each Sync under a lock. After changing a selection they delete matching connections, so
 * clients reconnect over the new route. CountryDatabase stands apart: Load finds and decodes the
 * metadata at the end of the file, then CountryOf walks the search tree bit by bit and decodes the
 * record it lands on.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace BraroLin
{
    // Switches the YouTube selector group between the separate YouTube route and the
    // primary group: when the server currently used behind the primary group is listed
    // in the YouTube list group, YouTube goes through the separate route, otherwise it
    // goes back to the primary group. Proxy API access is injected (get/put/delete
    // delegates) so the class stays unit testable.
    internal sealed class YoutubeServerRouting
    {
        /// <summary>
        /// Group names as the controller reports them. They contain spaces and emoji, so every path
        /// built from them goes through Uri.EscapeDataString.
        /// </summary>
        internal const string Group = "📺 YouTube";
        internal const string Separate = "📺 YouTube отдельно";
        internal const string ListGroup = "📺 YouTube список";
        internal const string DefaultPrimary = "ZenneMex";
        /// <summary>
        /// Limit on how many nested groups CurrentServer follows below the primary group's pick.
        /// </summary>
        private const int MaxGroupSteps = 3;
        /// <summary>
        /// get returns a response body, and null or empty is read as failure. put sends a JSON body
        /// and delete reports success.
        /// </summary>
        private readonly Func<string, string> get;
        private readonly Func<string, string, bool> put;
        private readonly Func<string, bool> delete;
        private readonly Action<string> log;
        private HashSet<string> list;                       // null = not fetched yet
        /// <summary>
        /// Held for a whole Sync, so concurrent calls cannot interleave reads and writes of the
        /// cached list.
        /// </summary>
        private readonly object gate = new object();

        internal YoutubeServerRouting(Func<string, string> get, Func<string, string, bool> put,
            Func<string, bool> delete, Action<string> log)
        {
            this.get = get; this.put = put; this.delete = delete; this.log = log;
        }

        // fresh: forget the cached list so that it is read again.
        internal string Sync(string primary, bool fresh)
        {
            lock (gate)
            {
                // A cleared cache makes the list group be read again further down in this same
                // call.
                if (fresh) list = null;
                if (string.IsNullOrWhiteSpace(primary)) primary = DefaultPrimary;
                var sel = Read(Group);
                if (sel == null) return "no-group";
                // Only a Selector accepts a chosen member through the put below, so any other
                // group type stops here.
                if (!string.Equals(Text(sel, "type"), "Selector", StringComparison.OrdinalIgnoreCase)) return "not-select";
                var all = Names(sel, "all");
                if (!all.Contains(Separate)) return "no-separate";
                // Example: primary "A" is not a member but DefaultPrimary is, so restore is
                // DefaultPrimary. If neither is a member, there is nothing to switch back to.
                var restore = all.Contains(primary) ? primary : all.Contains(DefaultPrimary) ? DefaultPrimary : null;
                if (restore == null) return "no-primary";
                // read the list group only when it is not cached yet: most syncs are the
                // cheap reads above.
                if (list == null)
                {
                    var listGroup = Read(ListGroup);
                    // The list stays null on this return, so the next Sync tries to read it again.
                    if (listGroup == null) return "no-list";
                    list = new HashSet<string>(Names(listGroup, "all"), StringComparer.Ordinal);
                }
                string via;
                // The list is loaded before this call because CurrentServer stops at any listed
                // name, even one that is itself a group.
                var effective = CurrentServer(primary, out via);
                if (string.IsNullOrEmpty(effective)) return "no-server";
                var want = list.Contains(effective) ? Separate : restore;
                // An unchanged selection skips both the put and the closing of connections.
                if (string.Equals(Text(sel, "now"), want, StringComparison.Ordinal)) return "same";
                var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
                // The controller gets a body of the form {"name": want}, the member the selector
                // should pick.
                if (!put("/proxies/" + Uri.EscapeDataString(Group), ser.Serialize(new Dictionary<string, object> { { "name", want } })))
                    return "put-failed";
                // Runs only after the put succeeded, so closed connections reconnect over the new
                // pick.
                var closed = CloseYoutubeConnections();
                log("[yt] server=" + effective + (string.IsNullOrEmpty(via) ? "" : " (через " + via + ")")
                    + " → " + want + (closed > 0 ? ", closed " + closed + " YouTube connection(s)" : ""));
                return "switched";
            }
        }

        // The server actually in use behind the primary group: when its pick is itself a
        // group, walk a couple of group steps so the nested pick is resolved to a server.
        private string CurrentServer(string primary, out string via)
        {
            via = "";
            var chain = Read(primary);
            var name = chain == null ? "" : Text(chain, "now");
            // Trace: primary picks "G1", and G1 is a group whose pick is "S". via becomes "G1" and
            // name becomes "S". The next pass reads S, finds no "all" key and returns "S".
            for (var i = 0; i < MaxGroupSteps && !string.IsNullOrEmpty(name); i++)
            {
                if (list != null && list.Contains(name)) return name;
                var inner = Read(name);
                // An "all" key marks a group. A name without one, or one that cannot be read, is
                // taken as the server.
                if (inner == null || !inner.ContainsKey("all")) return name;
                var deeper = Text(inner, "now");
                if (string.IsNullOrEmpty(deeper)) return name;
                via = name; name = deeper;
            }
            // After MaxGroupSteps steps the name is returned even if it is still a group.
            return name;
        }

        // A YouTube connection already established keeps its route until it is closed -
        // close the connections going through the YouTube group and let the client
        // reconnect.
        private int CloseYoutubeConnections()
        {
            var raw = get("/connections");
            if (string.IsNullOrEmpty(raw)) return 0;
            Dictionary<string, object> root;
            try
            {
                // The connection list can exceed the default length limit of JavaScriptSerializer,
                // so the limit is raised here. A parse error counts as nothing closed.
                root = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue }
                    .Deserialize<Dictionary<string, object>>(raw);
            }
            catch { return 0; }
            var conns = root == null ? null : Value(root, "connections") as IEnumerable;
            if (conns == null) return 0;
            var closed = 0;
            foreach (var item in conns)
            {
                var conn = item as Dictionary<string, object>;
                if (conn == null) continue;
                // "chains" lists the proxies a connection passed through, so only connections
                // routed via the YouTube selector are closed.
                if (!Names(conn, "chains").Contains(Group)) continue;
                var id = Text(conn, "id");
                // Only deletes the controller confirms are counted.
                if (!string.IsNullOrEmpty(id) && delete("/connections/" + Uri.EscapeDataString(id))) closed++;
            }
            return closed;
        }

        /// <summary>
        /// Returns null when the reply is empty or not a JSON object, and every caller turns that
        /// into a status string.
        /// </summary>
        private Dictionary<string, object> Read(string proxy)
        {
            var json = get("/proxies/" + Uri.EscapeDataString(proxy));
            if (string.IsNullOrEmpty(json)) return null;
            try
            {
                return new System.Web.Script.Serialization.JavaScriptSerializer()
                    .Deserialize<Dictionary<string, object>>(json);
            }
            catch { return null; }
        }

        private static object Value(Dictionary<string, object> source, string key)
        {
            object value;
            // Null-safe lookup: a missing map or key both give null.
            return source != null && source.TryGetValue(key, out value) ? value : null;
        }

        private static string Text(Dictionary<string, object> source, string key)
        {
            var value = Value(source, key);
            // A missing value becomes "", so string comparisons on it never meet null.
            return value == null ? "" : Convert.ToString(value);
        }

        private static List<string> Names(Dictionary<string, object> source, string key)
        {
            var result = new List<string>();
            var list = Value(source, key) as IEnumerable;
            // A string is rejected even though it is IEnumerable, since enumerating it would give
            // single characters.
            if (list == null || list is string) return result;
            foreach (var item in list)
            {
                var name = Convert.ToString(item);
                if (!string.IsNullOrEmpty(name)) result.Add(name);
            }
            return result;
        }
    }

    // Pins the Discord fallback group to the primary group while the primary group is on a
    // chosen server, and hands it back to the template order while the primary group is on
    // an automatic pick. A pin that does not hold is retried: quickly a few times after a
    // new target, otherwise at most once a minute. After a successful pin the connections
    // that went over the backup legs are closed; UDP only when the target is new, so that a
    // periodical re-pin does not drop a running call.
    internal sealed class DiscordServerPin
    {
        internal const string Group = "🎮 Discord";
        /// <summary>
        /// Retry timing in milliseconds of the Stopwatch below. QuickRetries is the number of
        /// 10-second retries before falling back to the one-minute pace.
        /// </summary>
        private const long RetryMs = 60000;
        private const long QuickRetryMs = 10000;
        private const int QuickRetries = 3;
        /// <summary>
        /// Quick retries left for the current target. It is refilled on a new target or a fresh
        /// sync and zeroed once a pin holds.
        /// </summary>
        private int quickLeft;
        private readonly Func<string, string> get;
        private readonly Func<string, string, bool> put;
        private readonly Func<string, bool> delete;
        private readonly Action<string> log;
        private readonly object gate = new object();
        /// <summary>
        /// Monotonic clock for retryAtMs, unaffected by changes to the wall clock.
        /// </summary>
        private readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// True while the last pin was confirmed by reading the group back.
        /// </summary>
        private bool pinned;
        /// <summary>
        /// Server the pin was made for. "" means no pin from this instance.
        /// </summary>
        private string pinnedFor = "";
        /// <summary>
        /// Earliest clock time for another pin attempt on the same server.
        /// </summary>
        private long retryAtMs;

        internal DiscordServerPin(Func<string, string> get, Func<string, string, bool> put,
            Func<string, bool> delete, Action<string> log)
        {
            this.get = get; this.put = put; this.delete = delete; this.log = log;
        }

        // isAuto: tells whether the current pick of the primary group is an automatic one
        // rather than a chosen server.
        internal string Sync(string primary, bool fresh, Func<string, bool> isAuto)
        {
            lock (gate)
            {
                var group = Read(Group);
                if (group == null) return "no-group";
                if (!string.Equals(Text(group, "type"), "Fallback", StringComparison.OrdinalIgnoreCase))
                    return "not-fallback";
                // Pinning needs the primary group to be a member of the fallback group.
                if (!Names(group, "all").Contains(primary)) return "no-primary";
                var primaryGroup = Read(primary);
                var current = primaryGroup == null ? "" : Text(primaryGroup, "now");
                if (string.IsNullOrEmpty(current)) return "no-server";

                // "fixed" is the member pinned in the fallback group. When it equals primary, the
                // group is pinned to it.
                var fixedNow = Text(group, "fixed");
                if (isAuto(current))
                {
                    // main group is on Auto: hand Discord over to the fallback order. Whatever
                    // was pinned before - this process or a leftover from before a restart -
                    // must not stay.
                    var wasPinned = pinnedFor.Length > 0;
                    // The state is cleared before any check, so a later chosen server counts as a
                    // new target.
                    pinnedFor = ""; pinned = false;
                    if (!string.Equals(fixedNow, primary, StringComparison.Ordinal)) return "auto";
                    // Deleting the group path removes the fixed pick, which hands the group back
                    // to its normal order.
                    delete("/proxies/" + Uri.EscapeDataString(Group));
                    log("[dc] main group is on \"" + current + "\" - Discord back to the template order"
                        + (wasPinned ? "" : " (pin left from before)"));
                    return "unpinned";
                }
                // The pin holds when the group is fixed to primary and actually uses it, and the
                // pin was made for the same server.
                if (string.Equals(fixedNow, primary, StringComparison.Ordinal)
                    && string.Equals(Text(group, "now"), primary, StringComparison.Ordinal)
                    && string.Equals(pinnedFor, current, StringComparison.Ordinal))
                {
                    // Logs only on the change from not pinned to pinned, so repeated holds stay
                    // quiet.
                    if (!pinned) log("[dc] Discord back on the chosen server \"" + current + "\"");
                    pinned = true; quickLeft = 0;
                    return "same";
                }
                // A pin for the same server that no longer holds means the fallback moved to
                // the backup legs: report that and try the pin again no sooner than in a minute.
                if (pinned && !fresh && string.Equals(pinnedFor, current, StringComparison.Ordinal))
                {
                    // With pinned cleared, later calls reach the retry path below once retryAtMs
                    // has passed.
                    pinned = false; retryAtMs = clock.ElapsedMilliseconds + RetryMs;
                    log("[dc] chosen server \"" + current + "\" does not answer - Discord on the template backup legs");
                    return "backup";
                }
                var newTarget = !string.Equals(pinnedFor, current, StringComparison.Ordinal);
                var now = clock.ElapsedMilliseconds;
                // A fresh sync or a new server bypasses the wait.
                if (!newTarget && !fresh && now < retryAtMs) return "wait";
                if (newTarget || fresh) quickLeft = QuickRetries;
                // The one-minute delay is set before the attempt. A failed attempt with quick
                // retries left replaces it with ten seconds.
                retryAtMs = now + RetryMs;
                pinnedFor = current;
                // Whether the pin worked is judged by reading the group back, not by the put
                // result.
                put("/proxies/" + Uri.EscapeDataString(Group),
                    new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "name", primary } }));
                var readBack = Read(Group);
                if (readBack == null || !string.Equals(Text(readBack, "fixed"), primary, StringComparison.Ordinal)
                    || !string.Equals(Text(readBack, "now"), primary, StringComparison.Ordinal))
                {
                    pinned = false;
                    // Trace for a new target: quickLeft starts at 3. Failures leave 2, 1 and 0,
                    // each answered "wait" for 10 s. The fourth failure returns "backup" and keeps
                    // the one-minute delay.
                    if (quickLeft > 0)
                    {
                        quickLeft--; retryAtMs = now + QuickRetryMs;
                        log("[dc] chosen server \"" + current + "\" not checked yet - pin again in " + (QuickRetryMs / 1000) + " s");
                        return "wait";
                    }
                    log("[dc] chosen server \"" + current + "\" does not answer - Discord on the template backup legs");
                    return "backup";
                }
                pinned = true; quickLeft = 0;
                // UDP connections are closed only for a new target.
                var closed = CloseBackupConnections(primary, newTarget);
                log("[dc] Discord through the chosen server \"" + current + "\"" + (newTarget ? "" : " again") + ", backup - template legs"
                    + (closed > 0 ? ", closed " + closed + " Discord connection(s) on the backup" : ""));
                return "pinned";
            }
        }

        // Drop the connections of this group that did NOT go through the chosen server
        // (the backup legs of the fallback). udp is left alone unless includeUdp is set:
        // closing it would drop a running call.
        private int CloseBackupConnections(string primary, bool includeUdp)
        {
            var raw = get("/connections");
            if (string.IsNullOrEmpty(raw)) return 0;
            Dictionary<string, object> root;
            try
            {
                root = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue }
                    .Deserialize<Dictionary<string, object>>(raw);
            }
            catch { return 0; }
            var conns = root == null ? null : Value(root, "connections") as IEnumerable;
            if (conns == null) return 0;
            var closed = 0;
            foreach (var item in conns)
            {
                var conn = item as Dictionary<string, object>;
                if (conn == null) continue;
                var chains = Names(conn, "chains");
                // Connections whose chain includes primary already use the chosen server and are
                // kept.
                if (!chains.Contains(Group) || chains.Contains(primary)) continue;
                var meta = Value(conn, "metadata") as Dictionary<string, object>;
                // With no metadata the network is "", so such connections are not spared as UDP.
                var network = Text(meta, "network");
                if (!includeUdp && string.Equals(network, "udp", StringComparison.OrdinalIgnoreCase)) continue;
                var id = Text(conn, "id");
                // Only deletes the controller confirms are counted.
                if (!string.IsNullOrEmpty(id) && delete("/connections/" + Uri.EscapeDataString(id))) closed++;
            }
            return closed;
        }

        private Dictionary<string, object> Read(string proxy)
        {
            var json = get("/proxies/" + Uri.EscapeDataString(proxy));
            if (string.IsNullOrEmpty(json)) return null;
            try
            {
                return new System.Web.Script.Serialization.JavaScriptSerializer()
                    .Deserialize<Dictionary<string, object>>(json);
            }
            catch { return null; }
        }

        private static object Value(Dictionary<string, object> source, string key)
        {
            object value;
            return source != null && source.TryGetValue(key, out value) ? value : null;
        }

        private static string Text(Dictionary<string, object> source, string key)
        {
            var value = Value(source, key);
            return value == null ? "" : Convert.ToString(value);
        }

        private static List<string> Names(Dictionary<string, object> source, string key)
        {
            var result = new List<string>();
            var list = Value(source, key) as IEnumerable;
            if (list == null || list is string) return result;
            foreach (var item in list)
            {
                var name = Convert.ToString(item);
                if (!string.IsNullOrEmpty(name)) result.Add(name);
            }
            return result;
        }
    }
    // Reads the country of an IPv4 address out of country.mmdb (a MaxMind database whose
    // records carry country / registered_country with an iso_code). Pure C#, no third
    // party reader.
    internal sealed class CountryDatabase
    {
        /// <summary>
        /// Byte sequence that comes right before the metadata map. Load searches for its last
        /// occurrence.
        /// </summary>
        private static readonly byte[] MetadataMarker = { 0xAB, 0xCD, 0xEF, 0x4D, 0x61, 0x78, 0x4D, 0x69, 0x6E, 0x64, 0x2E, 0x63, 0x6F, 0x6D };
        private readonly byte[] data;
        /// <summary>
        /// Number of search-tree nodes. Record values at or above it are not tree nodes.
        /// </summary>
        private readonly int nodeCount;
        /// <summary>
        /// Bits per record (24, 28 or 32). Each node holds two records, one for bit 0 and one for
        /// bit 1.
        /// </summary>
        private readonly int recordSize;
        private readonly int dataStart;
        private readonly int ipv4Start;

        private CountryDatabase(byte[] data, int nodeCount, int recordSize, int ipVersion)
        {
            this.data = data; this.nodeCount = nodeCount; this.recordSize = recordSize;
            // Example: 24-bit records and 1000 nodes give 6 × 1000 + 16 = 6016. The 16 skips the
            // separator between the tree and the data section.
            dataStart = recordSize * 2 / 8 * nodeCount + 16;
            var ipv4 = 0;
            // An IPv4 address sits under 96 zero bits of an IPv6 tree, so the walk follows the
            // zero side that far before any IPv4 lookup starts.
            if (ipVersion == 6)
                for (var i = 0; i < 96 && ipv4 < nodeCount; i++) ipv4 = Record(ipv4, 0);
            ipv4Start = ipv4;
        }

        internal static CountryDatabase Load(string path)
        {
            var bytes = System.IO.File.ReadAllBytes(path);
            var marker = LastIndexOf(bytes, MetadataMarker);
            if (marker < 0) throw new System.IO.InvalidDataException("country.mmdb: no metadata");
            var offset = marker + MetadataMarker.Length;
            // Metadata pointers resolve from the start of the metadata.
            var meta = new Decoder(bytes, offset).Decode(ref offset) as Dictionary<string, object>;
            if (meta == null) throw new System.IO.InvalidDataException("country.mmdb: bad metadata");
            // The indexer throws when a key is missing. Decoded integers arrive as long and are
            // narrowed here.
            var nodes = Convert.ToInt32(meta["node_count"]);
            var records = Convert.ToInt32(meta["record_size"]);
            var version = Convert.ToInt32(meta["ip_version"]);
            // Only the three record sizes that Record can read are accepted.
            switch (records)
            {
                case 24: case 28: case 32: return new CountryDatabase(bytes, nodes, records, version);
                default: throw new System.IO.InvalidDataException("country.mmdb: record size " + records);
            }
        }

        internal string CountryOf(System.Net.IPAddress address)
        {
            // IPv6 addresses and null give "".
            if (address == null || address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) return "";
            var ip = address.GetAddressBytes();
            var node = ipv4Start;
            // Bit 0 is the top bit of the first byte. Example: first byte 10 (00001010) gives 1 at
            // bit 4. The walk stops early once a record leaves the tree.
            for (var bit = 0; bit < 32 && node < nodeCount; bit++)
                node = Record(node, (ip[bit >> 3] >> (7 - (bit & 7))) & 1);
            // nodeCount itself means no data, and a value still below it after 32 bits is a node,
            // not a record.
            if (node <= nodeCount) return "";
            // Example: node = nodeCount + 16 + 100 points 100 bytes into the data section.
            var start = dataStart + (node - nodeCount - 16);
            if (start < dataStart || start >= data.Length) return "";
            // Data-section pointers are relative to dataStart, so the decoder uses it as its base.
            var rec = new Decoder(data, dataStart).Decode(ref start) as Dictionary<string, object>;
            var code = IsoCode(rec, "country");
            // The registered country is used only when the record has no country code.
            return code.Length > 0 ? code : IsoCode(rec, "registered_country");
        }

        private static string IsoCode(Dictionary<string, object> record, string key)
        {
            object country;
            if (record == null || !record.TryGetValue(key, out country)) return "";
            var map = country as Dictionary<string, object>;
            object iso;
            // A map without a string iso_code gives "". A found code is upper-cased.
            if (map == null || !map.TryGetValue("iso_code", out iso) || !(iso is string)) return "";
            return ((string)iso).ToUpperInvariant();
        }

        private int Record(int node, int side)
        {
            // Example with 24-bit records: a node is 6 bytes, so node 10 starts at byte 60, and
            // its side-1 record starts at byte 63.
            var nodeBytes = (recordSize * 2) / 8;
            var offset = node * nodeBytes;
            if (recordSize == 24)
            {
                offset += side * 3;
                return (data[offset] << 16) | (data[offset + 1] << 8) | data[offset + 2];
            }
            if (recordSize == 28)
            {
                // 28-bit records share the middle byte: its high nibble becomes bits 24–27 of the
                // left record and its low nibble those of the right record.
                if (side == 0) return ((data[offset + 3] & 0xF0) << 20) | (data[offset] << 16) | (data[offset + 1] << 8) | data[offset + 2];
                return ((data[offset + 3] & 0x0F) << 24) | (data[offset + 4] << 16) | (data[offset + 5] << 8) | data[offset + 6];
            }
            // 32-bit records use four whole bytes per side.
            offset += side * 4;
            return (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];
        }

        // The marker is within the last 128 KiB of the file; scan backwards from the end.
        private static int LastIndexOf(byte[] haystack, byte[] needle)
        {
            // Example: a 1,000,000-byte file and a 14-byte needle give a lowest start of 868,914.
            var lowest = Math.Max(0, haystack.Length - 131072 - needle.Length);
            for (var i = haystack.Length - needle.Length; i >= lowest; i--)
            {
                var match = true;
                for (var j = 0; j < needle.Length; j++) if (haystack[i + j] != needle[j]) { match = false; break; }
                if (match) return i;
            }
            return -1;
        }

        // The MaxMind data-section format: a control byte with the type in the top 3 bits,
        // type 0 extending the type by the following byte (7 + n), sizes 29/30/31 extended by
        // the following byte(s), type 1 a pointer. Doubles and floats are skipped.
        private sealed class Decoder
        {
            private readonly byte[] bytes;
            private readonly int pointerBase;

            internal Decoder(byte[] bytes, int pointerBase) { this.bytes = bytes; this.pointerBase = pointerBase; }

            internal object Decode(ref int offset)
            {
                int control = bytes[offset++], type = control >> 5;
                // Pointer data follows the control byte directly. The target is decoded in place,
                // and offset moves past the pointer only.
                if (type == 1) { var target = pointerBase + Pointer(control, ref offset); return Decode(ref target); }
                // Example: an extension byte of 4 gives type 11 (list), and 7 gives type 14
                // (boolean).
                if (type == 0) type = 7 + bytes[offset++];
                var size = control & 0x1F;
                // Example: size bits 30 followed by 0x01 0x00 give 285 + 256 = 541.
                if (size == 29) size = 29 + bytes[offset++];
                else if (size == 30) { size = 285 + ((bytes[offset] << 8) | bytes[offset + 1]); offset += 2; }
                else if (size == 31) { size = 65821 + ((bytes[offset] << 16) | (bytes[offset + 1] << 8) | bytes[offset + 2]); offset += 3; }
                switch (type)
                {
                    case 2:
                        { var text = System.Text.Encoding.UTF8.GetString(bytes, offset, size); offset += size; return text; }
                    case 7:
                        {
                            var map = new Dictionary<string, object>(size, StringComparer.Ordinal);
                            // Keys are decoded like any value, so a key stored as a pointer still
                            // resolves. A repeated key keeps its last value.
                            for (var i = 0; i < size; i++) { var key = Convert.ToString(Decode(ref offset)); map[key] = Decode(ref offset); }
                            return map;
                        }
                    case 11:
                        {
                            var list = new List<object>(size);
                            for (var i = 0; i < size; i++) list.Add(Decode(ref offset));
                            return list;
                        }
                    // The bytes of a double or float are stepped over and a zero value is
                    // returned.
                    case 3: offset += 8; return 0.0;
                    case 15: offset += 4; return 0.0f;
                    // A boolean keeps its value in the size bits and has no payload.
                    case 14: return size != 0;
                    case 5: case 6: case 8: case 9: case 10:
                        { ulong value = 0; for (var i = 0; i < size; i++) value = (value << 8) | bytes[offset + i]; offset += size; return (long)value; }
                    // Skipping size bytes keeps the offset aligned for the values that follow.
                    default: offset += size; return null; // unknown type: skipped
                }
            }

            private int Pointer(int control, ref int offset)
            {
                // Bits 3–4 give the pointer length and bits 0–2 its top bits. Example: length 1
                // with bits 0 and bytes 0x00 0x10 gives 16 + 2048 = 2064.
                var size = (control >> 3) & 3;
                var value = control & 7;
                switch (size)
                {
                    case 0: value = (value << 8) | bytes[offset++]; return value;
                    case 1: value = ((value << 16) | (bytes[offset] << 8) | bytes[offset + 1]) + 2048; offset += 2; return value;
                    case 2: value = ((value << 24) | (bytes[offset] << 16) | (bytes[offset + 1] << 8) | bytes[offset + 2]) + 526336; offset += 3; return value;
                    default: value = (bytes[offset] << 24) | (bytes[offset + 1] << 16) | (bytes[offset + 2] << 8) | bytes[offset + 3]; offset += 4; return value;
                }
            }
        }
    }
}
