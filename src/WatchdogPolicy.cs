using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading;

namespace BraroLin
{
    /// <summary>
    /// The core watchdog's state and rules. The generation moves on at every stop and start, so a
    /// check, an exit event or a restart that belongs to an earlier core is recognised and ignored.
    /// The last accepted result decides fast mode (checks come more often until the core is healthy
    /// again); restarts back off while they follow each other closely.
    /// </summary>
    internal sealed class WatchdogPolicy
    {
        /// <summary>Consecutive failed checks after which a silent core is restarted.</summary>
        internal const int RestartAfterFailures = 3;
        private static readonly int[] RestartDelaysMs = { 1000, 3000, 10000, 30000 };
        private static readonly Regex DelayValue = new Regex("\"delay\"\\s*:\\s*(\\d+)", RegexOptions.CultureInvariant);

        private readonly object gate = new object();
        private readonly Func<long> clockMs;
        private int generation;
        private bool hasResult;
        private bool lastHealthy;
        private bool lastControllerReady;
        private bool fast;
        private int unhealthyStreak;
        private long lastResultMs;
        private int restartStreak;
        private long lastRestartMs;

        internal WatchdogPolicy() : this(null)
        {
        }

        /// <summary>clockMs: a millisecond clock; tests pass their own.</summary>
        internal WatchdogPolicy(Func<long> clockMs)
        {
            if (clockMs == null)
            {
                Stopwatch watch = Stopwatch.StartNew();
                clockMs = () => watch.ElapsedMilliseconds;
            }
            this.clockMs = clockMs;
        }

        internal int Generation { get { return Volatile.Read(ref generation); } }

        internal bool IsCurrent(int candidate) { return candidate == Generation; }

        /// <summary>Starts a new generation and forgets the results of the old one.</summary>
        internal int Advance()
        {
            lock (gate)
            {
                hasResult = false;
                fast = false;
                unhealthyStreak = 0;
                return Interlocked.Increment(ref generation);
            }
        }

        internal bool Fast { get { lock (gate) return fast; } }

        /// <summary>long.MaxValue while this generation has no result yet.</summary>
        internal long MsSinceLastResult
        {
            get { lock (gate) return hasResult ? clockMs() - lastResultMs : long.MaxValue; }
        }

        /// <summary>False, and nothing recorded, for a result of an earlier generation.</summary>
        internal bool Record(int resultGeneration, bool healthy, bool controllerReady)
        {
            lock (gate)
            {
                if (!IsCurrent(resultGeneration)) return false;
                hasResult = true;
                lastHealthy = healthy;
                lastControllerReady = controllerReady;
                unhealthyStreak = healthy ? 0 : unhealthyStreak + 1;
                fast = !healthy || !controllerReady;
                lastResultMs = clockMs();
                return true;
            }
        }

        /// <summary>The state the page is shown.</summary>
        internal object Snapshot()
        {
            lock (gate)
            {
                return new Dictionary<string, object>
                {
                    { "generation", Generation },
                    { "healthy", hasResult ? (object)lastHealthy : null },
                    { "controllerReady", hasResult ? (object)lastControllerReady : null },
                    { "fast", fast },
                    { "failures", unhealthyStreak },
                    { "lastResultAgoMs", hasResult ? clockMs() - lastResultMs : -1L },
                    { "restarts", restartStreak }
                };
            }
        }

        /// <summary>
        /// The wait before the next restart. A restart that comes streakResetMs or longer after the
        /// previous one starts the streak over at the shortest wait.
        /// </summary>
        internal int NextRestartDelayMs(long streakResetMs)
        {
            lock (gate)
            {
                long now = clockMs();
                if (restartStreak > 0 && now - lastRestartMs >= streakResetMs) restartStreak = 0;
                restartStreak++;
                lastRestartMs = now;
                return RestartDelayMs(restartStreak);
            }
        }

        internal void ResetRestartBackoff()
        {
            lock (gate) restartStreak = 0;
        }

        /// <summary>1 s, 3 s, 10 s, then 30 s for every later restart of a streak.</summary>
        internal static int RestartDelayMs(int streak)
        {
            int index = Math.Max(1, streak) - 1;
            return RestartDelaysMs[Math.Min(index, RestartDelaysMs.Length - 1)];
        }

        /// <summary>A core that burns CPU is busy, not hung, and is left to finish.</summary>
        internal static bool CoreNeedsRestart(int consecutiveFailures, bool coreBusy)
        {
            return !coreBusy && consecutiveFailures >= RestartAfterFailures;
        }

        /// <summary>
        /// The core's answer to a node delay query: true for a measured delay, false when the core
        /// says the node did not answer (503 test error, 504 or 408 timeout), null when there was no
        /// usable answer at all (no reply, unknown node, any other status).
        /// </summary>
        internal static bool? NodeDelayVerdict(int status, string body)
        {
            if (status >= 200 && status < 300)
            {
                Match delay = DelayValue.Match(body ?? "");
                int ms;
                if (delay.Success && int.TryParse(delay.Groups[1].Value, out ms) && ms > 0) return true;
                return null;
            }
            if (status == 503 || status == 504 || status == 408) return false;
            return null;
        }

        /// <summary>
        /// A line that tells why the core is going down: a fatal log entry, a Go panic or runtime
        /// fatal error, or a Windows exception report from the Go runtime.
        /// </summary>
        internal static bool IsCoreFatalLine(string line)
        {
            if (string.IsNullOrEmpty(line)) return false;
            string text = line.TrimStart();
            return text.IndexOf("level=fatal", StringComparison.OrdinalIgnoreCase) >= 0
                || text.StartsWith("panic:", StringComparison.Ordinal)
                || text.StartsWith("fatal error:", StringComparison.Ordinal)
                || text.StartsWith("Exception 0x", StringComparison.Ordinal);
        }
    }
}
