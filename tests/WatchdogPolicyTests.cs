/*
 * Tests how WatchdogPolicy judges proxy-core delay answers and log lines, and its generation check
 * on health results. It also covers the restart backoff and restart rule, and how CoreLinePump
 * sheds detail lines when its writer falls behind. Time comes from an injected clock, so the tests
 * move it by hand.
 */
using System.Collections.Generic;
using System.Threading;
using Xunit;

namespace BraroLin.Tests
{
    public class WatchdogPolicyTests
    {
        /// <summary>
        /// A 200 with a positive delay is healthy, and 504, 503 and 408 are timeouts that count
        /// against the node. A zero delay, a 404 or no answer at all give null, meaning no verdict.
        /// </summary>
        [Theory]
        [InlineData(200, "{\"delay\":143}", true)]
        [InlineData(504, "{\"message\":\"Timeout\"}", false)]
        [InlineData(503, "{\"message\":\"An error occurred in the delay test\"}", false)]
        [InlineData(408, "", false)]
        [InlineData(200, "{\"delay\":0}", null)]
        [InlineData(404, "{\"message\":\"resource not found\"}", null)]
        [InlineData(0, null, null)]
        public void NodeDelayVerdictTellsATimeoutFromNoAnswer(int status, string body, bool? expected)
        {
            Assert.Equal(expected, WatchdogPolicy.NodeDelayVerdict(status, body));
        }

        /// <summary>
        /// Fatal-level messages, Go panics, Go fatal errors and Windows exception lines mark a dead
        /// core. Error-level lines and stack-trace headers do not.
        /// </summary>
        [Theory]
        [InlineData("time=\"2024-05-01T10:00:00+03:00\" level=fatal msg=\"Parse config error: proxy 0: missing type\"", true)]
        [InlineData("panic: runtime error: invalid memory address or nil pointer dereference", true)]
        [InlineData("fatal error: concurrent map writes", true)]
        [InlineData("Exception 0xc0000005 0x0 0x7ffb1c2a0000 0x7ff6f00d1234", true)]
        [InlineData("time=\"2024-05-01T10:00:00+03:00\" level=error msg=\"[TCP] dial failed\"", false)]
        [InlineData("goroutine 1 [running]:", false)]
        [InlineData("", false)]
        [InlineData(null, false)]
        public void CoreFatalLines(string line, bool fatal)
        {
            Assert.Equal(fatal, WatchdogPolicy.IsCoreFatalLine(line));
        }

        [Fact]
        public void ResultsOfAnEarlierGenerationAreRejectedAndUnhealthyMeansFast()
        {
            long now = 1000;
            var policy = new WatchdogPolicy(() => now);
            int old = policy.Generation;
            // Advance starts a new generation, so results tagged with the old one are dropped.
            // They touch neither Fast nor the time of the last result, which stays at
            // long.MaxValue until a result is accepted.
            int current = policy.Advance();

            Assert.False(policy.Record(old, false, false));
            Assert.False(policy.Fast);
            Assert.Equal(long.MaxValue, policy.MsSinceLastResult);

            Assert.True(policy.Record(current, false, true));
            Assert.True(policy.Fast);
            now += 2500;
            Assert.Equal(2500, policy.MsSinceLastResult);

            // A healthy result clears Fast and brings the failure count in Snapshot back to 0.
            Assert.True(policy.Record(current, true, true));
            Assert.False(policy.Fast);
            Assert.Equal(0, ((Dictionary<string, object>)policy.Snapshot())["failures"]);
        }

        [Fact]
        public void RestartsBackOffAndAStreakEndsAfterQuietTime()
        {
            long now = 0;
            var policy = new WatchdogPolicy(() => now);
            const long streakReset = 300000;

            var delays = new List<int>();
            // With calls one second apart, the delay climbs through 1 s, 3 s, 10 s and 30 s, then
            // stays at the 30 s cap.
            for (int i = 0; i < 5; i++) { delays.Add(policy.NextRestartDelayMs(streakReset)); now += 1000; }
            Assert.Equal(new[] { 1000, 3000, 10000, 30000, 30000 }, delays);

            // Once the streak-reset time passes with no restart, the sequence starts again at 1 s.
            // ResetRestartBackoff has the same effect at once.
            now += streakReset;
            Assert.Equal(1000, policy.NextRestartDelayMs(streakReset));
            Assert.Equal(3000, policy.NextRestartDelayMs(streakReset));

            policy.ResetRestartBackoff();
            Assert.Equal(1000, policy.NextRestartDelayMs(streakReset));
        }

        [Theory]
        [InlineData(2, false, false)]
        [InlineData(3, false, true)]
        [InlineData(6, true, false)]
        public void ASilentCoreIsRestartedOnlyWhenNotBusy(int failures, bool busy, bool restart)
        {
            // Three failures trigger a restart and two do not, while a busy core is not restarted
            // even at six.
            Assert.Equal(restart, WatchdogPolicy.CoreNeedsRestart(failures, busy));
        }

        [Fact]
        public void PumpShedsOnlyDetailLinesWhileBackedUpAndSaysHowMany()
        {
            var written = new List<string>();
            var entered = new ManualResetEventSlim(false);
            var release = new ManualResetEventSlim(false);
            // The writer blocks on the first line, so later lines queue up. Lines starting with
            // [TCP] are detail, and with the limit of 2 only two of them fit.
            var pump = new CoreLinePump(line =>
            {
                if (line == "first") { entered.Set(); release.Wait(5000); }
                lock (written) written.Add(line);
            }, line => line.StartsWith("[TCP]"), 2);

            pump.Add("first");
            Assert.True(entered.Wait(5000));
            pump.Add("[TCP] a");
            pump.Add("[TCP] b");
            pump.Add("[TCP] c");
            pump.Add("level=error kept");
            pump.Add(null);
            release.Set();

            for (int i = 0; i < 100 && written.Count < 5; i++) Thread.Sleep(20);
            lock (written)
            {
                Assert.Equal(5, written.Count);
                Assert.Equal("first", written[0]);
                Assert.Contains("1 connection line(s) dropped", written[1]);
                // [TCP] c is the line shed, and the error line is kept even though the queue was
                // full. The null is skipped, and the drop notice is written before the queued
                // lines.
                Assert.Equal(new[] { "[TCP] a", "[TCP] b", "level=error kept" }, written.GetRange(2, 3));
            }
        }
    }
}
