/*
 * Tests the routing helpers against an in-memory controller. The controller answers GET requests
 * with serialized proxy and connection data and records every PUT and DELETE.
 * `YoutubeServerRouting` and `DiscordServerPin` receive the fake's `Get`, `Put`, `Delete` and a
 * log sink as delegates. Each `Sync` call returns a status word that the tests compare against.
 * `CountryDatabase` is tested by assembling tiny database files byte by byte, loading them from a
 * temp path and deleting them afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace BraroLin.Tests
{
    /// <summary>A stand-in for the core's controller: proxies by name, connections, and the calls
    /// made.</summary>
    sealed class FakeController
    {
        /// <summary>
        /// Keyed by unescaped proxy name. Each entry holds `type` and `now`, `all` only when
        /// members were given, and `fixed` once a PUT or DELETE touches it.
        /// </summary>
        internal readonly Dictionary<string, Dictionary<string, object>> Proxies = new Dictionary<string, Dictionary<string, object>>();
        internal readonly List<Dictionary<string, object>> Connections = new List<Dictionary<string, object>>();
        /// <summary>
        /// `Puts` records `name=body` before `AcceptPut` is checked, so refused pins are still
        /// counted.
        /// </summary>
        internal readonly List<string> Puts = new List<string>(), Deletes = new List<string>(), Log = new List<string>();
        /// <summary>
        /// When false, `Put` returns false and changes nothing, which lets a pin fail to hold.
        /// </summary>
        internal bool AcceptPut = true;

        internal void Proxy(string name, string type, string now, params string[] all)
        {
            var p = new Dictionary<string, object> { { "type", type }, { "now", now } };
            if (all.Length > 0) p["all"] = all.ToList();
            Proxies[name] = p;
        }

        internal void Conn(string id, string network, params string[] chains)
        {
            Connections.Add(new Dictionary<string, object> { { "id", id }, { "chains", chains.ToList() },
                { "metadata", new Dictionary<string, object> { { "network", network } } } });
        }

        /// <summary>
        /// Strips the `/proxies/` prefix and unescapes the rest, so `/proxies/a%20b` gives `a b`.
        /// </summary>
        static string Name(string path) { return Uri.UnescapeDataString(path.Substring("/proxies/".Length)); }

        /// <summary>
        /// An unknown proxy yields null, and the code under test sees that as a failed read.
        /// </summary>
        internal string Get(string path)
        {
            var ser = new JavaScriptSerializer();
            if (path == "/connections") return ser.Serialize(new Dictionary<string, object> { { "connections", Connections } });
            Dictionary<string, object> p;
            return Proxies.TryGetValue(Name(path), out p) ? ser.Serialize(p) : null;
        }

        /// <summary>
        /// Reads `name` from the JSON body and sets both `now` and `fixed` to it, as a pinned
        /// selector would report.
        /// </summary>
        internal bool Put(string path, string body)
        {
            Puts.Add(Name(path) + "=" + body);
            if (!AcceptPut) return false;
            string want = (string)new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(body)["name"];
            Proxies[Name(path)]["now"] = want;
            Proxies[Name(path)]["fixed"] = want;
            return true;
        }

        /// <summary>
        /// Every path is recorded, but only proxy paths clear `fixed`; connection deletes are just
        /// logged.
        /// </summary>
        internal bool Delete(string path)
        {
            Deletes.Add(path);
            if (path.StartsWith("/proxies/", StringComparison.Ordinal)) Proxies[Name(path)]["fixed"] = "";
            return true;
        }
    }

    public class YoutubeServerRoutingTests
    {
        /// <summary>
        /// `Group` chooses between `Separate` and ZenneMex. `ListGroup` holds the listed servers.
        /// ZenneMex resolves through the nested `Auto` test group to node-A. Only c1 runs through
        /// `Group`.
        /// </summary>
        static FakeController Core()
        {
            var c = new FakeController();
            c.Proxy(YoutubeServerRouting.Group, "Selector", "ZenneMex", YoutubeServerRouting.Separate, "ZenneMex");
            c.Proxy(YoutubeServerRouting.ListGroup, "Selector", "node-A", "node-A");
            c.Proxy("ZenneMex", "Selector", "Auto", "Auto", "node-A", "node-B");
            c.Proxy("Auto", "URLTest", "node-A", "node-A", "node-B");
            c.Proxy("node-A", "Vless", "");
            c.Proxy("node-B", "Vless", "");
            c.Conn("c1", "tcp", "node-A", YoutubeServerRouting.Group);
            c.Conn("c2", "tcp", "node-A", "ZenneMex");
            return c;
        }

        static YoutubeServerRouting Routing(FakeController c) { return new YoutubeServerRouting(c.Get, c.Put, c.Delete, c.Log.Add); }

        [Fact]
        public void ListedServerBehindNestedGroupSendsYoutubeToTheSeparateRoute()
        {
            var c = Core();
            var yt = Routing(c);
            // ZenneMex resolves to `Auto`, and `Auto` resolves to node-A, which is listed, so a
            // single PUT moves `Group` to `Separate`.
            Assert.Equal("switched", yt.Sync("ZenneMex", false));
            Assert.Equal(YoutubeServerRouting.Group + "={\"name\":\"" + YoutubeServerRouting.Separate + "\"}", c.Puts.Single());
            // Only c1 has `Group` in its chain, so c2 stays open.
            Assert.Equal(new[] { "/connections/c1" }, c.Deletes);
            Assert.Contains("server=node-A (через Auto)", c.Log.Single());
            // Nothing has changed, so the second call sends no PUT.
            Assert.Equal("same", yt.Sync("ZenneMex", false));
            c.Proxies["Auto"]["now"] = "node-B";
            // Once `Auto` moves to the unlisted node-B, `Group` goes back to ZenneMex, even though
            // the primary argument is empty here.
            Assert.Equal("switched", yt.Sync("", false));
            Assert.Equal("ZenneMex", c.Proxies[YoutubeServerRouting.Group]["now"]);
        }

        [Fact]
        public void ListIsCachedUntilAFreshSync()
        {
            var c = Core();
            c.Proxies["Auto"]["now"] = "node-B";
            var yt = Routing(c);
            // The resolved server node-B is not listed and `Group` already points at ZenneMex.
            Assert.Equal("same", yt.Sync("ZenneMex", false));
            c.Proxies[YoutubeServerRouting.ListGroup]["all"] = new List<string> { "node-B" };
            // The list now names node-B, but without the fresh flag the cached list is used.
            Assert.Equal("same", yt.Sync("ZenneMex", false));
            // A fresh sync rereads the list and finds node-B in it.
            Assert.Equal("switched", yt.Sync("ZenneMex", true));
        }

        [Fact]
        public void PrimaryOutsideTheGroupRestoresTheDefaultAndAFailedListReadIsRetried()
        {
            var c = Core();
            var yt = Routing(c);
            c.Proxies.Remove(YoutubeServerRouting.ListGroup);
            // The list group is missing, so the read returns null.
            Assert.Equal("no-list", yt.Sync("ZenneMex", false));
            c.Proxy(YoutubeServerRouting.ListGroup, "Selector", "node-A", "node-A");
            c.Proxy("Other", "Selector", "node-B", "node-B");
            c.Proxies[YoutubeServerRouting.Group]["now"] = YoutubeServerRouting.Separate;
            // The list is read again without the fresh flag, because the earlier read failed.
            // "Other" is not a member of `Group`, so the group is set back to ZenneMex.
            Assert.Equal("switched", yt.Sync("Other", false));
            Assert.Equal("ZenneMex", c.Proxies[YoutubeServerRouting.Group]["now"]);
            c.Proxy(YoutubeServerRouting.Group, "Selector", "x", YoutubeServerRouting.Separate, "Other");
            // "Third" has no proxy entry, so reading the primary returns null.
            Assert.Equal("no-primary", yt.Sync("Third", false));
        }
    }

    public class DiscordServerPinTests
    {
        /// <summary>
        /// `Group` is a fallback whose current leg is `backup`. c1 (tcp) and c2 (udp) run through
        /// it via `backup`. c3 already goes through ZenneMex. c4 bypasses the group.
        /// </summary>
        static FakeController Core()
        {
            var c = new FakeController();
            c.Proxy(DiscordServerPin.Group, "Fallback", "backup", "ZenneMex", "backup");
            c.Proxy("ZenneMex", "Selector", "node-A", "Auto", "node-A");
            c.Conn("c1", "tcp", "backup", DiscordServerPin.Group);
            c.Conn("c2", "udp", "backup", DiscordServerPin.Group);
            c.Conn("c3", "tcp", "node-A", "ZenneMex", DiscordServerPin.Group);
            c.Conn("c4", "tcp", "backup");
            return c;
        }

        static readonly Func<string, bool> IsAuto = name => name == "Auto";

        [Fact]
        public void PinsToTheChosenServerAndClosesUdpOnlyForANewTarget()
        {
            var c = Core();
            var dc = new DiscordServerPin(c.Get, c.Put, c.Delete, c.Log.Add);
            // The pin is a PUT of ZenneMex to `Group`.
            Assert.Equal("pinned", dc.Sync("ZenneMex", false, IsAuto));
            // c3 already goes through ZenneMex and c4 is not in `Group`, so only c1 and c2 are
            // closed.
            Assert.Equal(new[] { "/connections/c1", "/connections/c2" }, c.Deletes);
            Assert.Equal("same", dc.Sync("ZenneMex", false, IsAuto));
            // The fallback moved to its backup leg: reported, then re-pinned on a fresh sync
            // without dropping a running UDP call.
            c.Proxies[DiscordServerPin.Group]["now"] = "backup";
            Assert.Equal("backup", dc.Sync("ZenneMex", false, IsAuto));
            c.Deletes.Clear();
            // The target is the same as before, so this time only the TCP connection c1 is closed.
            Assert.Equal("pinned", dc.Sync("ZenneMex", true, IsAuto));
            Assert.Equal(new[] { "/connections/c1" }, c.Deletes);
            // An automatic pick hands the group back to the template order.
            c.Proxies["ZenneMex"]["now"] = "Auto";
            // `IsAuto` accepts "Auto", so the pin is released with a DELETE on the group's proxy
            // path.
            Assert.Equal("unpinned", dc.Sync("ZenneMex", false, IsAuto));
            Assert.Equal("/proxies/" + Uri.EscapeDataString(DiscordServerPin.Group), c.Deletes.Last());
            Assert.Equal("auto", dc.Sync("ZenneMex", false, IsAuto));
        }

        [Fact]
        public void APinThatDoesNotHoldWaitsForTheQuickRetry()
        {
            var c = Core();
            c.AcceptPut = false;
            var dc = new DiscordServerPin(c.Get, c.Put, c.Delete, c.Log.Add);
            // The PUT is refused, so the pin never holds.
            Assert.Equal("wait", dc.Sync("ZenneMex", false, IsAuto));
            // A repeat without the fresh flag does not send another PUT.
            Assert.Equal("wait", dc.Sync("ZenneMex", false, IsAuto));
            Assert.Single(c.Puts);
            // The fresh flag retries the PUT once.
            Assert.Equal("wait", dc.Sync("ZenneMex", true, IsAuto));
            Assert.Equal(2, c.Puts.Count);
            // Connections are closed only after a pin holds.
            Assert.Empty(c.Deletes);
            Assert.Equal("no-primary", dc.Sync("Other", false, IsAuto));
        }
    }

    public class CountryDatabaseTests
    {
        /// <summary>
        /// Builds a control byte. Types up to 7 go in the top three bits and the size in the low
        /// five, so `Ctl(2, 2)` is 0x42. Higher types use a leading byte with the size, then `type
        /// - 7`. The size is not range-checked, so these helpers only serve the short values used
        /// here.
        /// </summary>
        static byte[] Ctl(int type, int size) { return type <= 7 ? new[] { (byte)(type << 5 | size) } : new[] { (byte)size, (byte)(type - 7) }; }
        static byte[] Str(string s) { byte[] b = Encoding.UTF8.GetBytes(s); return Ctl(2, b.Length).Concat(b).ToArray(); }
        /// <summary>
        /// Type 5 with size 2, followed by the value's two bytes, high byte first.
        /// </summary>
        static byte[] U16(int v) { return new[] { (byte)(5 << 5 | 2), (byte)(v >> 8), (byte)v }; }
        /// <summary>
        /// Type 1 with the value's upper bits in the low bits of the first byte. The tests only use
        /// offset 0.
        /// </summary>
        static byte[] Ptr(int v) { return new[] { (byte)(1 << 5 | v >> 8), (byte)v }; }
        /// <summary>
        /// Arguments alternate between key strings and already-encoded values.
        /// </summary>
        static byte[] Map(params object[] kv)
        {
            var res = new List<byte>(Ctl(7, kv.Length / 2));
            for (int i = 0; i < kv.Length; i += 2) { res.AddRange(Str((string)kv[i])); res.AddRange((byte[])kv[i + 1]); }
            return res.ToArray();
        }
        static byte[] Iso(string code) { return Map("iso_code", Str(code)); }

        /// <summary>
        /// Lays out the search tree, 16 zero bytes, the data section, the marker and the metadata
        /// map. A GUID in the file name keeps each call's file separate.
        /// </summary>
        static string Write(byte[] tree, byte[] data, int nodes, int recordSize, int ipVersion)
        {
            byte[] marker = { 0xAB, 0xCD, 0xEF, 0x4D, 0x61, 0x78, 0x4D, 0x69, 0x6E, 0x64, 0x2E, 0x63, 0x6F, 0x6D };
            byte[] meta = Map("node_count", U16(nodes), "record_size", U16(recordSize), "ip_version", U16(ipVersion));
            string path = Path.Combine(Path.GetTempPath(), "country-" + Guid.NewGuid().ToString("N") + ".mmdb");
            File.WriteAllBytes(path, tree.Concat(new byte[16]).Concat(data).Concat(marker).Concat(meta).ToArray());
            return path;
        }

        /// <summary>
        /// `finally` deletes the file even when `Load` throws, so the failing-file test cleans up
        /// too.
        /// </summary>
        static string Country(string path, string ip)
        {
            try { return CountryDatabase.Load(path).CountryOf(IPAddress.Parse(ip)); }
            finally { File.Delete(path); }
        }

        [Fact]
        public void Ipv4TreeWith24BitRecordsGivesTheUpperCaseCountry()
        {
            // One node: the 0 branch points at data offset 0, the 1 branch is "no data".
            byte[] tree = { 0, 0, 17, 0, 0, 1 };
            byte[] data = Map("country", Iso("de"));
            // The left record is 17. Subtracting node count 1 and the 16-byte gap gives data
            // offset 0. An address starting with bit 0 takes that branch, and "de" comes back
            // upper-cased.
            Assert.Equal("DE", Country(Write(tree, data, 1, 24, 4), "10.1.2.3"));
            Assert.Equal("", Country(Write(tree, data, 1, 24, 4), "200.1.2.3"));
            // An IPv6 address looked up in an IPv4-only tree yields empty.
            Assert.Equal("", Country(Write(tree, data, 1, 24, 4), "::1"));
        }

        [Fact]
        public void Ipv6TreeWith28BitRecordsReachesIpv4AndFollowsPointers()
        {
            const int nodes = 97;
            byte[] shared = Iso("it");
            byte[] withCountry = Map("country", Iso("fr"));
            byte[] registeredOnly = Map("country", Map("names", Map()), "registered_country", Ptr(0));
            byte[] data = shared.Concat(withCountry).Concat(registeredOnly).ToArray();
            var tree = new List<byte>();
            // Packs two 28-bit records into 7 bytes. The high four bits of each record share the
            // middle byte, left record in the upper nibble.
            Action<int, int> node = (l, r) => tree.AddRange(new[] { (byte)(l >> 16), (byte)(l >> 8), (byte)l,
                (byte)(((l >> 24) & 0xF) << 4 | ((r >> 24) & 0xF)), (byte)(r >> 16), (byte)(r >> 8), (byte)r });
            // ::/96 is 96 zero bits, then node 96 splits IPv4 by its first bit.
            for (int i = 0; i < 96; i++) node(i + 1, nodes);
            // The left branch lands on `withCountry` and the right on `registeredOnly`. Each
            // offset is the node count plus 16 plus the preceding data length.
            node(nodes + 16 + shared.Length, nodes + 16 + shared.Length + withCountry.Length);
            Assert.Equal("FR", Country(Write(tree.ToArray(), data, nodes, 28, 6), "10.1.2.3"));
            // `registeredOnly` has a country map without an ISO code, so the lookup falls through
            // to `registered_country`. That is a pointer to offset 0, which holds "it".
            Assert.Equal("IT", Country(Write(tree.ToArray(), data, nodes, 28, 6), "200.1.2.3"));
        }

        [Fact]
        public void LoadRefusesFilesWithoutMetadataOrWithAnUnknownRecordSize()
        {
            string noMarker = Path.GetTempFileName();
            File.WriteAllBytes(noMarker, new byte[64]);
            Assert.Throws<InvalidDataException>(() => Country(noMarker, "10.0.0.1"));
            // A record size of 16 is rejected on load even though the marker and metadata are
            // present.
            Assert.Throws<InvalidDataException>(() => Country(Write(new byte[6], new byte[0], 1, 16, 4), "10.0.0.1"));
        }
    }
}
