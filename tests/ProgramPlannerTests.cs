/*
 * Tests the two planners that turn profile rules into per-address decisions. Both read program
 * rules between the local-rules markers of the user profile. Both also take the fake-ip range, and
 * the bypass planner additionally takes IP rules from the full profile. `ProgramBypassPlanner`
 * plans from core connections or log lines, and also spots stalled connections.
 * `TunnelProgramPlanner` plans from TCP owner rows. Each planned entry has an address and a
 * refusal reason, which is empty when the address is accepted.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Xunit;

namespace BraroLin.Tests
{
    public class ProgramBypassPlannerTests
    {
        /// <summary>
        /// Only the rules between the markers count. The lower-case `direct` with a trailing
        /// comment still counts. The ZenneMex target and the empty name do not count, which leaves
        /// two programs.
        /// </summary>
        const string User = "- PROCESS-NAME,before.exe,DIRECT\n# LANVILIN-LOCAL-RULES-START\n- PROCESS-NAME,game.exe,DIRECT\n"
            + "- PROCESS-PATH,C:\\Apps\\bank.exe,direct # mine\n- PROCESS-NAME,proxy.exe,ZenneMex\n- PROCESS-NAME,,DIRECT\n"
            + "# LANVILIN-LOCAL-RULES-END\n- PROCESS-NAME,after.exe,DIRECT\n";
        const string Full = "fake-ip-range: \"44.0.0.1/16\"\nrules:\n  - IP-CIDR,203.0.113.0/24,ZenneMex,no-resolve\n  - IP-CIDR,198.51.100.0/24,DIRECT\n";

        /// <summary>
        /// With no chains given, the connection goes DIRECT.
        /// </summary>
        static Dictionary<string, object> Conn(string rule, string payload, string ip, string dnsMode = "normal", params string[] chains)
        {
            return new Dictionary<string, object> { { "rule", rule }, { "rulePayload", payload },
                { "chains", new ArrayList(chains.Length > 0 ? chains : new[] { "DIRECT" }) },
                { "metadata", new Dictionary<string, object> { { "destinationIP", ip }, { "dnsMode", dnsMode } } } };
        }

        [Fact]
        public void PlanExcludesOnlyPlainPublicAddressesOfListedPrograms()
        {
            var p = ProgramBypassPlanner.FromProfiles(User, Full);
            Assert.Equal(2, p.ProgramCount);
            Assert.False(p.Owns("before.exe") || p.Owns("after.exe") || p.Owns("proxy.exe"));
            // The log line and the next connection give the same address, which is planned only
            // once.
            var connections = new object[] {
                ProgramBypassPlanner.FromLogLine("time=\"x\" level=info msg=\"[TCP] 127.0.0.1:5(game.exe) --> 192.0.2.10:443 match ProcessName(game.exe) using DIRECT\""),
                Conn("ProcessName", "game.exe", "192.0.2.10"),
                Conn("ProcessName", "game.exe", "44.0.5.5"),
                Conn("ProcessName", "game.exe", "192.168.1.1"),
                Conn("ProcessName", "game.exe", "203.0.113.5"),
                Conn("ProcessName", "GAME.EXE", "192.0.2.20"),
                Conn("ProcessName", "game.exe", "8.8.8.8"),
                Conn("ProcessPath", "C:\\Apps\\bank.exe", "192.0.2.30", "mapping"),
                Conn("ProcessPath", "C:\\Apps\\bank.exe", "192.0.2.31", "mapping"),
                Conn("ProcessName", "C:\\Apps\\bank.exe", "192.0.2.32"),
                Conn("ProcessName", "proxy.exe", "192.0.2.33"),
                Conn("ProcessName", "game.exe", "192.0.2.40"),
                Conn("Match", "", "192.0.2.20", "normal", "node-1", "ZenneMex"),
                Conn("ProcessName", "game.exe", "192.0.2.34", "normal", "REJECT") };
            var taken = new HashSet<string>(Enumerable.Range(0, 254).Select(i => "t" + i)) { "192.0.2.40" };
            Func<IPAddress, string> country = ip => ip.ToString() == "192.0.2.31" ? "RU" : ip.ToString() == "192.0.2.30" ? "DE" : null;
            var plan = p.Plan(connections, country, taken);
            Assert.Equal(new[] {
                "192.0.2.10:", "44.0.5.5:fake-ip", "192.168.1.1:local address", "203.0.113.5:in an IP rule to the tunnel",
                "192.0.2.20:used through the tunnel by another program", "8.8.8.8:public DNS resolver",
                "192.0.2.30:not RU (DE), name resolved by the core", "192.0.2.31:limit of 256 addresses" },
                plan.Select(x => x.Address + ":" + x.Refused));
        }

        /// <summary>
        /// Only the first row is hung: 443/tcp, some upload, no download, 30 s old. At 5 s the
        /// connection only sets the waiting flag. Download, udp, port 80 or an unlisted program
        /// rules it out.
        /// </summary>
        [Theory]
        [InlineData("game.exe", "443", "tcp", 10, 0, 30, true, false)]
        [InlineData("game.exe", "443", "tcp", 10, 0, 5, false, true)]
        [InlineData("game.exe", "443", "tcp", 10, 1, 30, false, false)]
        [InlineData("game.exe", "443", "udp", 10, 0, 30, false, false)]
        [InlineData("game.exe", "80", "tcp", 10, 0, 30, false, false)]
        [InlineData("other.exe", "443", "tcp", 10, 0, 30, false, false)]
        public void HungMeansSentButNothingReceivedFor20Seconds(string payload, string port, string network, long up, long down, int age, bool hung, bool waiting)
        {
            var p = ProgramBypassPlanner.FromProfiles(User, "");
            DateTime now = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);
            var conn = Conn("ProcessName", payload, "192.0.2.10");
            conn["id"] = "c1"; conn["upload"] = up; conn["download"] = down;
            // Start times are written in round-trip format against a fixed UTC clock, so the
            // connection age is exact.
            conn["start"] = now.AddSeconds(-age).ToString("o");
            var meta = (Dictionary<string, object>)conn["metadata"];
            meta["destinationPort"] = port; meta["network"] = network;
            bool wait;
            Assert.Equal(hung, p.Hung(new[] { conn }, now, out wait).Count == 1);
            Assert.Equal(waiting, wait);
        }
    }

    public class TunnelProgramPlannerTests
    {
        static uint Ip(string text)
        {
            byte[] b = IPAddress.Parse(text).GetAddressBytes();
            return (uint)b[0] << 24 | (uint)b[1] << 16 | (uint)b[2] << 8 | b[3];
        }

        static TcpOwnerTable.Row Row(uint pid, string ip, uint state = 5)
        {
            // A null address becomes 0. The default state 5 is the one kept rows use.
            return new TcpOwnerTable.Row { Pid = pid, State = state, RemoteHostOrder = ip == null ? 0 : Ip(ip) };
        }

        [Fact]
        public void PlanPullsInDestinationsOfListedProgramsOnly()
        {
            // Three programs are counted: the two ZenneMex names and the `/tools/t.exe` path with
            // target `Proxy`. The REJECT and DIRECT programs do not count. The DIRECT IP rule
            // refuses 198.51.100.7.
            string user = "# LANVILIN-LOCAL-RULES-START\n- PROCESS-NAME,app.exe,ZenneMex\n- PROCESS-NAME,browser.exe,ZenneMex\n"
                + "- PROCESS-PATH,/tools/t.exe,Proxy\n- PROCESS-NAME,blocked.exe,REJECT\n- PROCESS-NAME,direct.exe,DIRECT\n"
                + "- IP-CIDR,198.51.100.0/24,DIRECT,no-resolve\n# LANVILIN-LOCAL-RULES-END\n";
            var p = TunnelProgramPlanner.FromProfiles(user, "fake-ip-range: 44.0.0.1/16\n");
            Assert.Equal(3, p.ProgramCount);
            var exe = new Dictionary<uint, string> { { 1, "/apps/app.exe" }, { 2, "/TOOLS/t.exe" }, { 3, "/apps/browser.exe" }, { 4, "/apps/direct.exe" }, { 5, "/apps/blocked.exe" } };
            var rows = new[] { Row(1, "192.0.2.10"), Row(1, "192.0.2.10"), Row(1, "192.0.2.11", 2), Row(1, null), Row(1, "192.0.2.50"),
                Row(2, "192.0.2.12"), Row(3, "192.0.2.60"), Row(1, "198.51.100.7"), Row(1, "10.0.0.1"), Row(1, "44.0.3.3"),
                Row(4, "192.0.2.13"), Row(5, "192.0.2.14") };
            var routed = new HashSet<string>(Enumerable.Range(0, 4094).Select(i => "r" + i)) { "192.0.2.50" };
            var seen = new List<string>();
            var plan = p.Plan(rows, pid => exe[pid], name => name == "browser.exe",
                ip => ip.ToString() == "192.0.2.60" ? "RU" : "NL", routed, seen);
            Assert.Equal(new[] {
                "app.exe 192.0.2.10 ", "/TOOLS/t.exe 192.0.2.12 limit of 4096 addresses", "browser.exe 192.0.2.60 RU address for a browser",
                "app.exe 198.51.100.7 excluded by a user rule", "app.exe 10.0.0.1 local address", "app.exe 44.0.3.3 fake-ip" },
                plan.Select(x => x.Program + " " + x.Address + " " + x.Refused));
            // Addresses that are already routed are still added to `seen`.
            Assert.Contains("192.0.2.50", seen);
        }
    }
}
