/*
 * Tests the connection journal: log lines of tunnelled connections are parsed and stored, then
 * matched to torrent events by address, port and time. Entries older than 10 minutes are pruned,
 * and a path cache expires and clears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace BraroLin.Tests
{
    public class ConnectionJournalTests
    {
        static readonly DateTime T0 = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);

        static string Line(string message)
        {
            return "time=\"2024-05-01T12:00:00Z\" level=info msg=\"" + message + "\"";
        }

        [Fact]
        public void ObservedTunnelledConnectionsMatchTorrentEvents()
        {
            var journal = new ConnectionJournal();
            // A proxied connection is stored and returns its process; DIRECT returns null and is
            // not stored.
            Assert.Equal("qbittorrent.exe", journal.Observe(Line("[TCP] 127.0.0.1:50000(qbittorrent.exe) --> 203.0.113.7:6881 match ProcessName(qbittorrent.exe) using Torrents[node-1]"), T0));
            Assert.Null(journal.Observe(Line("[TCP] 127.0.0.1:50001(chrome.exe) --> 203.0.113.8:443 match Match using DIRECT"), T0));
            var matches = journal.Match(new[] {
                new TorrentEventInput { Id = 1, At = T0.AddMinutes(1), Address = "203.0.113.7", Port = 6881 },
                new TorrentEventInput { Id = 2, At = T0.AddMinutes(1), Address = "203.0.113.8", Port = 443 } });
            var m = Assert.Single(matches);
            Assert.Equal(1, m.Id);
            Assert.Equal("qbittorrent.exe", m.Process);
            Assert.Equal(1, m.Matched);
            // Entries older than 10 minutes go with the next observation.
            journal.Observe(Line("[UDP] 127.0.0.1:50002(tixati.exe) --> 203.0.113.9:6881 match Match using Proxy"), T0.AddMinutes(11));
            Assert.Equal(1, journal.Count);
        }

        /// <summary>
        /// Proxy dial errors are kept; DIRECT, Group[DIRECT], host names and empty processes are
        /// dropped. Brackets, a uid suffix and an IPv4-mapped prefix are stripped.
        /// </summary>
        [Theory]
        [InlineData("[TCP] dial Proxy (match ProcessName/a.exe) 127.0.0.1:1(a.exe) --> 203.0.113.7:80 error: timeout", "a.exe", "203.0.113.7")]
        [InlineData("[TCP] dial DIRECT (match Match/) 127.0.0.1:1(a.exe) --> 203.0.113.7:80 error: timeout", null, null)]
        [InlineData("[TCP] 127.0.0.1:1(a.exe) --> 203.0.113.7:80 match Match using Group[DIRECT]", null, null)]
        [InlineData("[TCP] 127.0.0.1:1(a.exe) --> tracker.example:80 match Match using Proxy", null, null)]
        [InlineData("[TCP] [::1]:1(a b.exe, uid=0) --> [::ffff:203.0.113.7]:80 match Match using Proxy", "a b.exe", "203.0.113.7")]
        [InlineData("[TCP] 127.0.0.1:1() --> 203.0.113.7:80 match Match using Proxy", null, null)]
        public void TryParseKeepsOnlyTunnelledIpConnectionsWithAProcess(string message, string process, string address)
        {
            ConnectionJournalEntry entry;
            Assert.Equal(process != null, ConnectionJournal.TryParse(Line(message), out entry));
            if (process == null) return;
            Assert.Equal(process, entry.Process);
            Assert.Equal(address, entry.Address);
            Assert.Equal(80, entry.Port);
        }

        [Fact]
        public void MatchPrefersTheProcessSeenInMostEventsThenMostHits()
        {
            Func<string, string, int, ConnectionJournalEntry> e = (p, a, port) => new ConnectionJournalEntry { At = T0, Process = p, Address = a, Port = port };
            var journal = new[] { e("x.exe", "1.1.1.1", 1), e("y.exe", "1.1.1.1", 1), e("y.exe", "1.1.1.1", 1), e("X.EXE", "2.2.2.2", 2),
                e("p.exe", "3.3.3.3", 3), e("q.exe", "3.3.3.3", 3), e("q.exe", "3.3.3.3", 3) };
            var events = new[] {
                new TorrentEventInput { Id = 1, At = T0, Address = "1.1.1.1", Port = 1 },
                new TorrentEventInput { Id = 2, At = T0.AddSeconds(-100), Address = "2.2.2.2", Port = 2 },
                new TorrentEventInput { Id = 3, At = T0.AddMinutes(3), Address = "1.1.1.1", Port = 1 },
                new TorrentEventInput { Id = 4, At = T0, Address = "3.3.3.3", Port = 3 } };
            // x appears in events 1 and 2 (X.EXE by case), y only in event 1, so x wins despite
            // fewer hits; event 3, three minutes off, finds nothing, while event 2, 100 s before,
            // matches.
            var result = ConnectionJournal.MatchEntries(journal, events);
            Assert.Equal(new long[] { 1, 2, 4 }, result.Select(r => r.Id));
            Assert.Equal("x.exe", result[0].Process, StringComparer.OrdinalIgnoreCase);
            // Matched counts the events in which the chosen process appears.
            Assert.Equal(new[] { 2, 2, 1 }, result.Select(r => r.Matched));
            // p and q share event 4, so q wins on hits.
            Assert.Equal("q.exe", result[2].Process);
        }

        [Fact]
        public void PathCacheExpiresAfterTenMinutesAndClearsWhenFull()
        {
            var journal = new ConnectionJournal();
            journal.RememberPath("a.exe", @"C:\a.exe", T0);
            // A path stays fresh through exactly 10 min; names ignore case.
            Assert.False(journal.NeedsPath("A.EXE", T0.AddMinutes(10)));
            Assert.True(journal.NeedsPath("a.exe", T0.AddMinutes(11)));
            Assert.True(journal.NeedsPath("b.exe", T0));
            for (int i = 0; i < 511; i++) journal.RememberPath("p" + i, "x", T0);
            // With 512 stored, a is still kept.
            Assert.Equal(@"C:\a.exe", journal.PathOf("a.exe"));
            journal.RememberPath("one-more.exe", "y", T0);
            // The next name clears the whole cache; a missing name gives "".
            Assert.Equal("", journal.PathOf("a.exe"));
            Assert.Equal("y", journal.PathOf("one-more.exe"));
        }
    }
}
