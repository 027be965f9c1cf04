/*
 * Drives the core commands end to end through the fixture's dispatcher. Each test builds a small
 * profile and sends it with the start, reload or subscription command. It then pushes real TCP
 * traffic through the core's mixed port, so the digest, traffic and torrent-match commands have
 * something to report. Loopback listeners act as both the node servers and an echo peer. The
 * collection runs its tests one at a time on one shared form, so the test that starts the core
 * stops it in finally and the later tests find it disconnected.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace BraroLin.Tests
{
    // The core-side jobs, each sent through the dispatcher as the page sends it, against the core
    // stand-in that the build puts beside the tests as the core.
    [Collection("Program")]
    public class ProgramCoreTests
    {
        // Node servers are 127.0.0.1 listeners: the stand-in measures a node's delay by a TCP connect.
        static string Profile(string group, int nodePort, bool secondNode)
        {
            // Builds a YAML profile with one select group, named by group, which the single MATCH
            // rule sends everything to; Node B differs from Node A only by password and
            // port-sharing, so with secondNode the group gains exactly one server.
            return "mixed-port: 7890\nmode: rule\nlog-level: info\nproxies:\n" +
                "- {name: Node A, type: ss, server: 127.0.0.1, port: " + nodePort + ", cipher: aes-128-gcm, password: x}\n" +
                (secondNode ? "- {name: Node B, type: ss, server: 127.0.0.1, port: " + nodePort + ", cipher: aes-128-gcm, password: y}\n" : "") +
                "proxy-groups:\n- name: " + group + "\n  type: select\n  proxies:\n  - Node A\n" + (secondNode ? "  - Node B\n" : "") +
                "rules:\n- MATCH," + group + "\n";
        }

        static Dictionary<string, object> CorePayload(string profile)
        {
            // Shared payload for the start, reload and subscription calls: tun and route-only off,
            // system proxy on, so only the profile changes between calls.
            return new Dictionary<string, object> { { "profile", profile }, { "tun", false }, { "routeOnly", false }, { "systemProxy", true } };
        }

        static Dictionary<string, object> Ok(string command, object payload = null)
        {
            // Fails the test with the reply's error when ok is false, otherwise returns the result
            // dictionary.
            return ProgramFixture.Result(ProgramFixture.Send(command, payload));
        }

        static TcpListener Listen()
        {
            // Port 0 lets the system choose a free loopback port, which PortOf reads back after
            // Start.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            return listener;
        }

        static int PortOf(TcpListener listener) { return ((IPEndPoint)listener.LocalEndpoint).Port; }

        // A peer that echoes what it gets, and a client that reaches it through the core's mixed port.
        static void Echo(TcpListener peer)
        {
            // The accept loop runs on a background thread and ends when Stop makes AcceptTcpClient
            // throw, which the empty catch absorbs; each accepted client gets its own thread that
            // writes back every chunk until the peer closes.
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var client = peer.AcceptTcpClient();
                        new Thread(() => { using (client) { var s = client.GetStream(); var b = new byte[4096]; int n; while ((n = s.Read(b, 0, b.Length)) > 0) s.Write(b, 0, n); } }) { IsBackground = true }.Start();
                    }
                }
                catch { }
            }) { IsBackground = true }.Start();
        }

        static TcpClient ThroughCore(int proxyPort, int peerPort, string text)
        {
            // Sends the CONNECT request and the text in one write, so the peer's echo follows the
            // 200 response in the same stream.
            var client = new TcpClient("127.0.0.1", proxyPort) { ReceiveTimeout = 5000 };
            var stream = client.GetStream();
            byte[] ask = Encoding.ASCII.GetBytes("CONNECT 127.0.0.1:" + peerPort + " HTTP/1.1\r\nHost: 127.0.0.1:" + peerPort + "\r\n\r\n" + text);
            stream.Write(ask, 0, ask.Length);
            string seen = "";
            var buffer = new byte[4096];
            // Loops because 3000 bytes of echo may arrive over several reads; a read of 0 means
            // the core closed the socket, and the test fails with what had arrived so far.
            while (!seen.EndsWith(text))
            {
                int n = stream.Read(buffer, 0, buffer.Length);
                Assert.True(n > 0, "the core closed the connection: " + seen);
                seen += Encoding.ASCII.GetString(buffer, 0, n);
            }
            // The tunnel's status line must come before the echoed text.
            Assert.StartsWith("HTTP/1.1 200", seen);
            // Returned open so the connection is still live while the digest and traffic calls
            // run; disposing it ends the connection.
            return client;
        }

        [Fact]
        public void ConnectServesEveryCoreJobUntilDisconnect()
        {
            var node = Listen();
            var peer = Listen();
            Echo(peer);
            int peerPort = PortOf(peer);
            // 3000 bytes each way per tunnel; two tunnels run here, which is where the 2 *
            // text.Length floors below come from.
            string text = new string('x', 3000);
            try
            {
                var started = Ok("start_mihomo", CorePayload(Profile("ZenneMex", PortOf(node), false)));
                Assert.True((bool)started["ok"], Convert.ToString(started["message"]));
                Assert.Equal("core started", started["message"]);

                var status = Ok("get_mihomo_status");
                Assert.True((bool)status["running"]);
                Assert.True((bool)status["controllerReady"]);
                Assert.Equal("stand-in-1.0", status["version"]);
                // Later connects use the port the status reports, not the mixed-port value written
                // in the profile.
                int proxyPort = (int)status["proxyPort"];

                // The program's own rules keep loopback direct in its profiles.
                using (ThroughCore(proxyPort, peerPort, text))
                {
                    var digest = Ok("connections_digest", new { limit = 8 });
                    Assert.True((bool)digest["ok"]);
                    // Under the first profile this loopback connection counts as direct and not as
                    // vpn.
                    Assert.Equal(1, (int)digest["direct"]);
                    Assert.Equal(0, (int)digest["vpn"]);
                }

                // A profile of another provider, reloaded into the running core, sends it through its group.
                var reloaded = Ok("reload_mihomo", CorePayload(Profile("Proxy", PortOf(node), false)));
                Assert.True((bool)reloaded["reloaded"]);
                using (ThroughCore(proxyPort, peerPort, text))
                {
                    var digest = Ok("connections_digest", new { limit = 8 });
                    // After the reload the same kind of connection counts as vpn.
                    Assert.Equal(1, (int)digest["vpn"]);
                    var totals = Ok("traffic_totals");
                    Assert.True((bool)totals["ok"]);
                    // Totals span both tunnels, so each direction needs at least 2 × 3000 = 6000
                    // bytes.
                    Assert.True(Convert.ToInt64(totals["up"]) >= 2 * text.Length && Convert.ToInt64(totals["down"]) >= 2 * text.Length);
                    var history = Ok("traffic_history");
                    // Each sample is a long array; slots 1 and 2 of the last one must hold at
                    // least one tunnel's 3000 bytes.
                    var last = (long[])((IList)history["samples"]).Cast<object>().Last();
                    Assert.True(last[1] >= text.Length && last[2] >= text.Length, "vpn bytes " + last[1] + "/" + last[2]);
                }

                // The core logged that tunnelled connection; a torrent event at the peer finds this program.
                Dictionary<string, object> match = null;
                // One event at the peer's address and port, stamped now in round-trip format, with
                // id 7 to check in the match.
                var events = new[] { new { id = 7, ts = DateTime.UtcNow.ToString("o"), dst = "127.0.0.1", port = peerPort } };
                // Up to 50 polls with a 100 ms sleep after each, about 5 seconds, since the core's
                // record of the connection may not be ready at once.
                for (int i = 0; i < 50 && match == null; i++, Thread.Sleep(100))
                    match = ((IList)Ok("match_torrent_events", new { events })["matches"]).Cast<Dictionary<string, object>>().FirstOrDefault();
                Assert.NotNull(match);
                Assert.Equal(7L, Convert.ToInt64(match["id"]));
                Assert.False(string.IsNullOrEmpty((string)match["exe"]));

                // A subscription that only adds a server is applied without a restart.
                var applied = Ok("apply_mihomo_subscription", CorePayload(Profile("Proxy", PortOf(node), true)));
                Assert.True((bool)applied["hot"], Convert.ToString(applied["message"]));
                Assert.True((bool)applied["changed"]);
                Assert.Empty((IEnumerable)applied["goneProxies"]);

                // Turned on while connected: the firewall rules fail here (no netsh), the setting holds.
                var kill = Ok("set_kill_switch", new { enabled = true });
                Assert.True((bool)kill["enabled"]);
                Assert.False((bool)kill["engaged"]);
                Assert.False((bool)Ok("set_kill_switch", new { enabled = false })["enabled"]);

                var probe = Ok("probe_latency", new { targets = new[] { new { name = "peer", host = "127.0.0.1", port = peerPort } } });
                Assert.True((bool)probe["coreRunning"]);

                Assert.Equal("core stopped", Ok("stop_mihomo", new { })["message"]);
                status = Ok("get_mihomo_status");
                Assert.False((bool)status["running"]);
                Assert.False((bool)status["processAlive"]);
            }
            finally
            {
                // Runs even when an assertion fails; the raw Send is used so this stop's reply is
                // not asserted.
                ProgramFixture.Send("stop_mihomo", new { });
                node.Stop();
                peer.Stop();
            }
        }
        [Fact]
        public void AutoSelectionTakesThePoolAndTheUsersChoices()
        {
            try
            {
                // Two pool nodes, each tying an id and country to the proxy names it covers.
                var nodes = new[]
                {
                    new { id = "nl-1", country = "nl", country_name = "Нидерланды", names = new[] { "Node A" } },
                    new { id = "de-1", country = "de", country_name = "Германия", names = new[] { "Node B" } }
                };
                // Preferences pick nl only; the reply still lists both countries as upper-case
                // codes in pool order, with allowOthers false.
                var state = Ok("auto_configure", new { mode = "server", autoGroup = "Auto", auto = new { rev = 3, nodes }, prefs = new { countries = new[] { "nl" } } });
                Assert.Equal("server", state["mode"]);
                Assert.Equal(new[] { "NL", "DE" }, ((IList)state["countries"]).Cast<Dictionary<string, object>>().Select(c => (string)c["code"]));
                Assert.False((bool)state["allowOthers"]);

                Assert.True((bool)Ok("auto_allow_other_countries")["allowOthers"]);
                // Nothing carried traffic, so the beat names no current node and no probes.
                var beat = Ok("auto_take_telemetry");
                Assert.Null(beat["cur"]);
                Assert.Empty((IEnumerable)beat["probes"]);
                // Disconnected, a return to the auto group needs no check.
                Assert.Equal(true, ProgramFixture.Send("auto_prepare_return", new { group = "ZenneMex", proxy = "Auto" })["result"]);
            }
            finally
            {
                // Turning auto mode off returns the shared form to its default for later tests.
                Assert.Equal("off", Ok("auto_configure", new { mode = "off", autoGroup = "" })["mode"]);
            }
        }

        [Fact]
        public void LatencyProbeWhileDisconnectedMeasuresEachNamedTarget()
        {
            var peer = Listen();
            try
            {
                // The second target has an empty name and is left out of the results, so peer is
                // the only key.
                var targets = new object[] { new { name = "peer", host = "127.0.0.1", port = PortOf(peer) }, new { name = "", host = "127.0.0.1", port = PortOf(peer) } };
                var probe = Ok("probe_latency", new { targets });
                Assert.False((bool)probe["coreRunning"]);
                var results = (Dictionary<string, object>)probe["results"];
                Assert.Equal(new[] { "peer" }, results.Keys);
                Assert.NotNull(results["peer"]);
            }
            finally
            {
                peer.Stop();
            }
        }

        [Theory]
        [InlineData("traffic_totals", "ok")]
        [InlineData("connections_digest", "ok")]
        [InlineData("reload_mihomo", "reloaded")]
        [InlineData("apply_mihomo_subscription", "hot")]
        public void WhileDisconnectedCoreJobsAnswerThatNothingRan(string command, string flag)
        {
            // Port 9 in the profile; with no core running, each job answers ok with its flag false
            // instead of refusing.
            Assert.False((bool)Ok(command, CorePayload(Profile("ZenneMex", 9, false)))[flag]);
        }

        [Theory]
        [InlineData("start_mihomo", "Empty core profile")]
        [InlineData("apply_mihomo_subscription", "Empty core profile")]
        [InlineData("auto_bad_press", "VPN не подключён")]
        public void RefusedCoreJobsAnswerAnError(string command, string error)
        {
            // A whitespace-only profile: start and subscription refuse it as empty, and the
            // bad-press command answers that the connection is not up.
            var reply = ProgramFixture.Send(command, CorePayload(" \n"));
            Assert.False((bool)reply["ok"]);
            Assert.Equal(error, reply["error"]);
        }
    }
}
