/*
 * Exercises the automatic selection pieces one at a time: confirmation runs over probe URLs, the
 * spacing between confirmations, the cut watch, and the stall meter fed with connection snapshots
 * and core log lines. It also covers the bounding of server-sent parameters, reading of probe
 * response heads, speed measurement and the network verdict. Time is passed in as plain
 * millisecond numbers, so each case is traced without waiting.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace BraroLin.Tests
{
    public class AutoDomainTests
    {
        [Fact]
        public void ConfirmRunStartsTheNextUrlWhenOneFailsAndReturnsTheFirstPass()
        {
            // The probe passes only for "b". "A" is never called, so Run skips a URL that repeats
            // an earlier one in other letter case, and it stops at the first pass.
            var calls = new ConcurrentQueue<string>();
            Func<string, int, AutoProbe> probe = (url, timeout) =>
            {
                calls.Enqueue(url);
                return url == "b" ? AutoProbe.Pass(50, "t") : AutoProbe.Failed(true, 120);
            };
            AutoProbe ok = AutoConfirm.Run(probe, new[] { "a", "A", "b" }, 5000, 3000);
            Assert.Equal(new object[] { true, 50, "t" }, new object[] { ok.Ok, ok.Rtt, ok.Tag });
            Assert.Equal(new[] { "a", "b" }, calls.ToArray());
            // With only a failing probe the result is answered but not OK, AllFast is true as the
            // single Failed(true, 120) reported, and Rtt carries that 120. A throwing probe or an
            // empty URL list gives an unanswered result.
            AutoProbe none = AutoConfirm.Run(probe, new[] { "a" }, 50, 3000);
            Assert.Equal(new object[] { false, true, true, 120 }, new object[] { none.Ok, none.Answered, none.AllFast, none.Rtt });
            Assert.False(AutoConfirm.Run((u, t) => { throw new IOException(); }, new[] { "a" }, 50, 3000).Answered);
            Assert.False(AutoConfirm.Run(probe, new string[0], 50, 3000).Answered);
        }

        [Fact]
        public void ConfirmBothNeedsTwoPassesAndSkipsTheSecondAfterAnEarlyFail()
        {
            var calls = new ConcurrentQueue<string>();
            // The queue is shared by both asserts, so the later DoesNotContain shows that "d" was
            // never probed once "c" had failed.
            Assert.True(AutoConfirm.Both((u, t) => { calls.Enqueue(u); return AutoProbe.Pass(5, ""); }, new[] { "a", "b" }, 20, 2000));
            Assert.Equal(new[] { "a", "b" }, calls.ToArray());
            Assert.False(AutoConfirm.Both((u, t) => { calls.Enqueue(u); return AutoProbe.Failed(true, 5); }, new[] { "c", "d" }, 2000, 2000));
            Assert.DoesNotContain("d", calls);
        }

        [Fact]
        public void GapGrowsAlongTheConfirmSteps()
        {
            // ConfirmGapMin is in minutes. After each Passed the next gap is 1, 5, then 15
            // minutes, and it stays at 15 once the steps run out.
            var p = new AutoParams { ConfirmGapMin = new double[] { 1, 5, 15 } };
            var gap = new AutoGap();
            var spaced = new List<long>();
            long now = 0;
            for (int i = 0; i < 4; i++) { gap.Passed(now, p); spaced.Add(gap.NextMs - now); now = gap.NextMs; }
            Assert.Equal(new[] { 60000L, 300000, 900000, 900000 }, spaced);
            Assert.False(gap.Allowed(now - 1));
        }

        [Fact]
        public void CutWatchRunsASeriesAfterThreeSignalsAndFiresOnTwoFails()
        {
            var w = new AutoCutWatch();
            w.Signal(0);
            w.Signal(100);
            // With t = WindowMs + 60 the signal at 0 has aged out while those at 100 and t - 10
            // remain. Two in-window signals are not enough, and the third, at t, starts a sample
            // series.
            long t = AutoCutWatch.WindowMs + 60;
            w.Signal(t - 10);   // the first signal has left the window
            Assert.False(w.SampleDue(t));
            w.Signal(t);
            Assert.True(w.SampleDue(t));
            // The first failed sample does not fire, and a second one SampleGapMs later does.
            // After firing, no further sample is due.
            Assert.False(w.Sample(false, t));
            Assert.True(w.Sample(false, t + AutoCutWatch.SampleGapMs));
            Assert.False(w.SampleDue(t + 60000));
        }

        [Theory]
        [InlineData(@"C:\Windows\System32\svchost.exe", true, false)]
        [InlineData("/usr/bin/Chrome.exe", false, true)]
        [InlineData("game.exe", false, false)]
        public void StallProcessKnowsBackgroundAndBrowsersByFileName(string process, bool background, bool browser)
        {
            // Only the file name decides: a full Windows path, a slash-separated path and a
            // capitalised name are all classified.
            Assert.Equal(background, AutoStallProcess.IsBackground(process));
            Assert.Equal(browser, AutoStallProcess.IsBrowser(process));
        }

        /// <summary>
        /// Every test connection sits on leaf "A", matching the Leaf array passed to Signal.
        /// </summary>
        static AutoConn Conn(string id, long start, long down, long up, string process = "")
        {
            return new AutoConn { Id = id, Leaf = "A", StartMs = start, Down = down, Up = up, Process = process };
        }

        static readonly string[] Leaf = { "A" };

        [Fact]
        public void StallMeterSignalsW1WhenSentDataGetsNoReply()
        {
            var m = new AutoStallMeter();
            var p = new AutoParams();
            // Upload rises from 100 to 200 at 101000 while download stays at 500. Nine seconds
            // later there is no signal, w1 appears at ten seconds, and the later download rise to
            // 900 clears it.
            m.Feed(100000, new[] { Conn("1", 100000, 500, 100) });
            m.Feed(101000, new[] { Conn("1", 100000, 500, 200) });
            m.Feed(110000, new[] { Conn("1", 100000, 500, 200) });
            Assert.Null(m.Signal(110000, Leaf, p));
            m.Feed(111000, new[] { Conn("1", 100000, 500, 200) });
            Assert.Equal("w1", m.Signal(111000, Leaf, p));
            m.Feed(112000, new[] { Conn("1", 100000, 900, 200) });
            Assert.Null(m.Signal(112000, Leaf, p));
        }

        [Theory]
        [InlineData("game.exe", "f3")]
        [InlineData("chrome.exe", null)]   // two browser connections are not a burst
        public void StallMeterSignalsF3OnceForABurstThatWentSilent(string process, string expected)
        {
            var m = new AutoStallMeter();
            var p = new AutoParams();
            // Two connections opened half a second apart each received 5000 bytes and then nothing
            // for 11 s. For a non-browser process this counts as a burst and gives f3.
            var conns = new[] { Conn("1", 99000, 5000, 10, process), Conn("2", 99500, 5000, 10, process) };
            m.Feed(100000, conns);
            m.Feed(111000, conns);
            Assert.Equal(expected, m.Signal(111000, Leaf, p));
            // Consumed marks the leaf's signal as used, so the same silent burst does not signal
            // again at 112000.
            m.Consumed(Leaf);
            Assert.Null(m.Signal(112000, Leaf, p));
        }

        // Fault: a fresh connection that had received nothing yet counted as a successful dial
        // and hid the dial errors.
        [Theory]
        [InlineData(0, "d")]
        [InlineData(500, null)]
        public void StallMeterSignalsDialErrorsUnlessAFreshConnectionGotAnswered(long down, string expected)
        {
            var m = new AutoStallMeter();
            var p = new AutoParams();
            // Leaf A is matched in log lines by its node name and by its host:port. Both error
            // lines name one of them, while the info line in between is not an error.
            var keys = new Dictionary<string, List<string>> { { "A", new List<string> { "nl-1", "nl-1.example:443" } } };
            m.Feed(100000, new AutoConn[0]);
            m.FeedLog(101000, "level=error msg=\"dial nl-1 failed\"", keys);
            m.FeedLog(101500, "level=info msg=\"nl-1 ok\"", keys);
            m.FeedLog(102000, "level=error msg=\"nl-1.example:443 timeout\"", keys);
            // The connection opened at 103000 comes after the errors. With 0 bytes down the errors
            // still give d, and with 500 bytes down they do not.
            m.Feed(103000, new[] { Conn("1", 103000, down, 50) });
            Assert.Equal(expected, m.Signal(103000, Leaf, p));
        }

        [Fact]
        public void ParamsFromKeepsServerValuesInTheirBounds()
        {
            // The JSON is written with single quotes, which are turned into double quotes before
            // deserializing. Its values are chosen to fall outside their accepted ranges or to
            // have the wrong shape.
            var raw = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(("{'probe_urls':['ftp://x','http://a/p204','https://b','https://c','https://d']," +
                "'control_url':'http://c','speed_url':'http://s','probe_timeout_ms':100,'probe_timeout_far_ms':3000,'probe_min_kb':100," +
                "'bad_hold_min':[5,0],'return_gap_min':['1','2.5'],'flaky_window_s':300,'bad_slow_ttl_s':5400,'flaky_signals':0," +
                "'stall_f3_hold_s':1.2,'probe_parallel':9,'shadow':'yes','probe_far_countries':[]}").Replace('\'', '"'));
            AutoParams p = AutoParams.From(raw);
            // The ftp URL is dropped and only three of the four remaining URLs are kept. LightUrl
            // is derived from the first of them, with p204 becoming g204.
            Assert.Equal(new[] { "http://a/p204", "https://b", "https://c" }, p.ProbeUrls);
            Assert.Equal("http://a/g204", p.LightUrl);
            Assert.True(p.HeadCheck && p.SpeedFromNode && p.NetChecksFromServer);
            // As traced: control_url falls back to the default and both timeouts end at 5000.
            // probe_min_kb 100 becomes 32, and bad_hold_min [5,0] is replaced by the default. The
            // string numbers in return_gap_min are parsed. The 300 s window becomes 10 minutes,
            // 5400 s becomes 2 hours, 1.2 s becomes 2 and parallel 9 becomes 3. The string "yes"
            // does not turn Shadow on.
            Assert.Equal(new AutoParams().ControlUrl, p.ControlUrl);
            Assert.Equal(new[] { 5000, 5000, 32 }, new[] { p.ProbeTimeoutMs, p.ProbeTimeoutFarMs, p.ProbeMinKb });
            Assert.Equal(new AutoParams().BadHoldMin, p.BadHoldMin);
            Assert.Equal(new[] { 1, 2.5 }, p.ReturnGapMin);
            Assert.Equal(new[] { 10, 2, 0, 2, 3 }, new[] { p.FlakyWindowMin, p.UserBadSlowHours, p.FlakySignals, p.StallF3HoldS, p.ProbeParallel });
            Assert.False(p.Shadow);
            Assert.Empty(p.ProbeFarCountries);
        }

        [Fact]
        public void HeadReadsStatusAndTagUpToTheBlankLine()
        {
            string head = "HTTP/1.1 204 No Content\r\nX-SM-P:  node-7 \r\n\r\n";
            bool complete; int status, bytes; string tag;
            AutoHead.Read(new MemoryStream(Encoding.ASCII.GetBytes(head + "body")), out complete, out status, out bytes, out tag);
            // Read stops at the blank line, so bytes equals the head length and the body stays
            // unread. The X-SM-P value is trimmed to node-7.
            Assert.Equal(new object[] { true, 204, head.Length, "node-7" }, new object[] { complete, status, bytes, tag });
            Assert.True(AutoHead.Outcome(complete, status, bytes, tag, 80, head.Length).Ok);
            // A 502 answers without success and keeps the given 80 as Rtt. An incomplete head is
            // not an answer and reports Rtt 0.
            Assert.Equal(new object[] { false, true, 80 }, Probe(AutoHead.Outcome(true, 502, 9999, "", 80, 1)));
            Assert.Equal(new object[] { false, false, 0 }, Probe(AutoHead.Outcome(false, 204, 9999, "", 80, 1)));
        }

        /// <summary>
        /// Packs Ok, Answered and Rtt in that order for one-line comparison.
        /// </summary>
        static object[] Probe(AutoProbe r) { return new object[] { r.Ok, r.Answered, r.Rtt }; }

        [Fact]
        public void SpeedMeterLeavesOutTheSkippedStart()
        {
            // The first Add, 1024 bytes at 100, is left out. The 1000000 bytes up to 900 are 8
            // Mbit over 0.8 s, which gives 10 Mbps.
            var meter = new AutoSpeedMeter(1);
            meter.Add(100, 1024);
            meter.Add(900, 1000000);
            Assert.Equal(10.0, meter.Mbps());
            var fast = new AutoSpeedMeter(1024);
            fast.Add(10, 1000);
            Assert.Equal(0.4, fast.Mbps());
            Assert.Equal("no x-sm-p", AutoSpeed.Head(200, false, true).Why);
        }

        [Fact]
        public void NetVerdictTellsNoInternetWhitelistAndDeadNode()
        {
            // With the third flag alone set the verdict is none. The first two set gives wl, and
            // only the first gives node.
            Assert.Equal(new[] { "none", "wl", "node" }, new[] { AutoNetRule.Verdict(false, false, true), AutoNetRule.Verdict(true, true, false), AutoNetRule.Verdict(true, false, false) });
        }
    }
}
