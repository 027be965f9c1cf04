/*
 * Tracks live connections across polls and derives per-node stall signals from them. Feed must run
 * once per poll with the full connection list: it diffs byte counters against the previous poll,
 * keeps a per-leaf receive window, a per-connection receive log, and sent/received totals for
 * connections born after the last Reset. FeedLog adds timestamps for log lines that mention error
 * and one of a leaf's key strings. Signal checks, in order, single-connection w1, the f3 burst, w1
 * on totals since Reset, then d on dial errors; Consumed clears the d errors and marks the f3
 * connections so each fires once.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BraroLin
{
    /// F3（大响应后流量暂停）与 W1（只发不回）的量表（Android AutoStallMeter 同构）。
    internal sealed class AutoStallMeter
    {
        /// <summary>
        /// Wider than the 120-second f3 window cap, so BigResponse sees every event inside that
        /// window.
        /// </summary>
        private const int RxLogKeepMs = 130000;
        private const int F3WindowCapSec = 120;
        /// <summary>
        /// Connections starting within this span of a burst's first connection form one burst in
        /// F3Stuck.
        /// </summary>
        internal const int F3BurstMs = 10000;
        /// <summary>
        /// Dial errors older than this are pruned in FeedLog and ignored in Signal.
        /// </summary>
        private const int DialWindowMs = 10000;
        private const int RxWindowKeepMs = 70000;
        private sealed class Track
        {
            public string Leaf;
            public string Process = ""; // 完整进程名，供 F3 筛浏览器量
            public bool Tcp;
            public long Down, Up;
            public long StartMs;
            public long LastRxMs;
            public long SendSinceRxMs; // 收到回应后的第一次上行时刻
            /// <summary>
            /// Up counter at the last receive; Signal subtracts it to get bytes sent since the last
            /// reply.
            /// </summary>
            public long UpAtRx;
            /// <summary>
            /// Set by Consumed so a connection takes part in at most one f3 signal.
            /// </summary>
            public bool F3Used;
        }
        private sealed class RxLog
        {
            public string Leaf = "";
            /// <summary>
            /// Each item is {timestamp, bytes received}.
            /// </summary>
            public readonly List<long[]> Items = new List<long[]>();
        }
        private readonly Dictionary<string, RxLog> rxLogs = new Dictionary<string, RxLog>(StringComparer.Ordinal);
        /// <summary>
        /// Burst from the latest f3 signal, held until Consumed marks it used.
        /// </summary>
        private List<Track> f3Fired = new List<Track>();
        /// <summary>
        /// Zero before the first Feed, so no connection in the first poll counts as fresh.
        /// </summary>
        private long lastPollMs;

        // 当前存活的连接（跨轮询）
        private readonly Dictionary<string, Track> conns = new Dictionary<string, Track>(StringComparer.Ordinal);
        /// <summary>
        /// Per-leaf {poll time, bytes received} samples, one per poll for each leaf with live or
        /// receiving connections.
        /// </summary>
        private readonly Dictionary<string, List<long[]>> rx = new Dictionary<string, List<long[]>>(StringComparer.Ordinal);
        private readonly Dictionary<string, long> lastRxMs = new Dictionary<string, long>(StringComparer.Ordinal);
        private readonly Dictionary<string, List<long>> dialErrors = new Dictionary<string, List<long>>(StringComparer.Ordinal);
        /// <summary>
        /// Last poll at which a fresh connection on the leaf had bytes at first sight; Signal uses
        /// it to cancel d.
        /// </summary>
        private readonly Dictionary<string, long> lastDialOkMs = new Dictionary<string, long>(StringComparer.Ordinal);

        // 重置时间戳（毫秒）：之后采样到的连接才进下面的量表（Stall.resetAt 同构）
        private long resetMs;
        /// <summary>
        /// sentSince and rxSince total bytes moved since Reset by connections born after it;
        /// firstSentMs holds the first poll with upload.
        /// </summary>
        private readonly Dictionary<string, long> sentSince = new Dictionary<string, long>(StringComparer.Ordinal);
        private readonly Dictionary<string, long> rxSince = new Dictionary<string, long>(StringComparer.Ordinal);
        private readonly Dictionary<string, long> firstSentMs = new Dictionary<string, long>(StringComparer.Ordinal);

        internal void Reset(long now)
        {
            // Only the per-reset ledgers are cleared; connections, receive windows and logs
            // persist, and comparisons against resetMs filter older connections out.
            resetMs = now;
            dialErrors.Clear();
            sentSince.Clear();
            rxSince.Clear();
            firstSentMs.Clear();
        }

        private void AddSince(string leaf, long down, long up, long now)
        {
            // The first upload after Reset stamps firstSentMs, which starts the starvation clock
            // in Signal.
            if (down > 0) Add(rxSince, leaf, down);
            if (up <= 0) return;
            Add(sentSince, leaf, up);
            if (!firstSentMs.ContainsKey(leaf)) firstSentMs[leaf] = now;
        }

        /// 把连接列表记进量表；必须在 Signal/ReceivedSince 之前调用。
        internal void Feed(long now, IList<AutoConn> list)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var rxSums = new Dictionary<string, long>(StringComparer.Ordinal);
            foreach (var c in list)
            {
                if (string.IsNullOrEmpty(c.Id) || string.IsNullOrEmpty(c.Leaf)) continue;
                seen.Add(c.Id);
                // A missing or future start time is clamped to now.
                var first = c.StartMs > 0 ? Math.Min(c.StartMs, now) : now;
                Track t;
                if (!conns.TryGetValue(c.Id, out t))
                {
                    // Fresh means it started no earlier than one second before the previous poll.
                    var fresh = lastPollMs > 0
                        && first > lastPollMs - 1000L;
                    t = new Track { Leaf = c.Leaf, Tcp = c.Tcp, Down = c.Down, Up = c.Up,
                        StartMs = first, UpAtRx = c.Up, Process = c.Process ?? "" };
                    // Bytes already present at first sight start the f3 silence clock now.
                    if (c.Down > 0) t.LastRxMs = now;
                    conns[c.Id] = t;
                    // 重置时间之后出生的连接的字节从零起算（全新连接；调度停机
                    // 后的补采不算）。
                    if (first >= resetMs) AddSince(c.Leaf, c.Down, c.Up, now);
                    // 这条连接刚出生就收过字节 = 新连接当场成功；出生更早的
                    // 连接第一次被采样，那些字节不能当成"新连接成功"
                    if (fresh)
                    {
                        Add(rxSums, c.Leaf, c.Down);
                        LogRx(c.Id, c.Leaf, now, c.Down);
                        if (first >= resetMs && c.Down > 0) lastDialOkMs[c.Leaf] = now;
                    }
                    continue;
                }
                var dDown = c.Down - t.Down;
                var dUp = c.Up - t.Up;
                // 在重置之前就开着的连接统统不算（含重置后收到的字节）
                if (t.StartMs >= resetMs) AddSince(t.Leaf, dDown, dUp, now);
                if (dDown > 0)
                {
                    t.LastRxMs = now;
                    t.UpAtRx = c.Up;
                    // A reply clears the pending send, so w1 only sees uploads after the latest
                    // reply.
                    t.SendSinceRxMs = 0;
                    Add(rxSums, t.Leaf, dDown);
                    LogRx(c.Id, t.Leaf, now, dDown);
                }
                // 连接活着但还没收到回应：记录首次上行时刻，供 W1 核实"已发送"——
                // 只有排空的积压（没有这个时刻）或回应届时不算 W1
                else if (dUp > 0 && t.SendSinceRxMs == 0) t.SendSinceRxMs = now;
                t.Down = c.Down;
                t.Up = c.Up;
            }
            // Connections absent from this poll are forgotten; their samples remain until they age
            // out.
            foreach (var id in conns.Keys.Where(k => !seen.Contains(k)).ToList()) conns.Remove(id);

            // 每台节点留 70 秒内的字节窗口
            foreach (var leaf in conns.Values.Select(t => t.Leaf).Concat(rxSums.Keys).Distinct().ToList())
            {
                long add;
                rxSums.TryGetValue(leaf, out add);
                List<long[]> win;
                if (!rx.TryGetValue(leaf, out win)) rx[leaf] = win = new List<long[]>();
                // A zero sample is added too, so leaves with open connections get an entry every
                // poll.
                win.Add(new[] { now, add });
                win.RemoveAll(s => now - s[0] > RxWindowKeepMs);
                if (add > 0) lastRxMs[leaf] = now;
            }
            foreach (var glo in rx.Keys.ToList())
            {
                var wg = rx[glo];
                wg.RemoveAll(s => now - s[0] > RxWindowKeepMs); // 断开的连接也留同样的窗
                if (wg.Count == 0) rx.Remove(glo);
            }
            // 事件日志按最宽窗口留
            foreach (var key in rxLogs.Keys.ToList())
            {
                var items = rxLogs[key].Items;
                items.RemoveAll(s => now - s[0] > RxLogKeepMs);
                if (rxLogs[key].Items.Count == 0) rxLogs.Remove(key);
            }
            lastPollMs = now;
        }

        private void LogRx(string id, string leaf, long now, long bytes)
        {
            if (bytes <= 0) return;
            RxLog log;
            if (!rxLogs.TryGetValue(id, out log)) rxLogs[id] = log = new RxLog { Leaf = leaf };
            log.Items.Add(new[] { now, bytes });
        }

        /// 安卓 F3 的"大响应"排除（窗口放宽到 120 秒）。
        private bool BigResponse(long now, ICollection<string> leaves, AutoParams p)
        {
            // Starts at the later of the capped window and just before resetMs, excluding events
            // before Reset; e.g. StallF3WindowSec 300 is capped to 120 s.
            var from = Math.Max(now - Math.Min(p.StallF3WindowSec, F3WindowCapSec) * 1000L,
                resetMs - 1);
            var limit = p.StallF3RxMaxKb * 1024L;
            // Sums per connection: one connection above StallF3RxMaxKb in the window suppresses f3
            // for all given leaves.
            return rxLogs.Values.Any(l =>
                leaves.Contains(l.Leaf)
                && l.Items.Where(s => s[0] > from).Sum(s => s[1]) > limit);
        }

        private List<Track> F3Stuck(long now, ICollection<string> leaves, AutoParams p)
        {
            var none = new List<Track>();
            // A StallF3MinConns of zero or less disables f3.
            if (p.StallF3MinConns <= 0 || BigResponse(now, leaves, p)) return none;
            var window = Math.Min(p.StallF3WindowSec, F3WindowCapSec) * 1000L;
            var lo = p.StallF3RxMinKb * 1024L;
            var hi = p.StallF3RxMaxKb * 1024L;
            var silent = p.StallF3Sec * 1000L;
            var counted = CountedFrom(p);
            // Candidates are on the leaves, unused, born after the counting start, within the
            // window of their birth, not background, holding lo to hi bytes in total, and silent
            // for StallF3Sec since their last receive.
            var stuck = conns.Values.Where(t =>
                    leaves.Contains(t.Leaf) && !t.F3Used && t.StartMs >= counted
                    && now - t.StartMs <= window && !AutoStallProcess.IsBackground(t.Process)
                    && t.Down >= lo && t.Down <= hi
                    && t.LastRxMs > 0 && now - t.LastRxMs >= silent)
                .OrderBy(t => t.StartMs).ToList();
            // 一串必须 10 秒内同一刻成批出生（一次点击没有几百毫秒）
            int first = 0;
            // Slides the burst start one connection at a time: starts 0, 4000, 12000, 13000 ms
            // give {0, 4000} then {4000, 12000, 13000}, so with need 3 the second is returned.
            while (first < stuck.Count)
            {
                var burst = stuck.Skip(first).TakeWhile(t =>
                        t.StartMs - stuck[first].StartMs <= F3BurstMs).ToList();
                // 浏览器一次加载就是成批资源；全是浏览器时阈值只抬到 3 条，
                // 不漏真卡死（安卓 F3Stuck 同款）
                var need = burst.All(t => AutoStallProcess.IsBrowser(t.Process))
                    ? Math.Max(p.StallF3MinConns, 3) : p.StallF3MinConns;
                // E.g. StallF3MinConns 2 needs 3 connections for an all-browser burst, but only 2
                // if any process is not a browser.
                if (burst.Count >= need) return burst;
                first++;
            }
            return none;
        }

        /// F3 的计数起点：只认重置之后出生的（再往后推 F3HoldS 秒）。
        private long CountedFrom(AutoParams p)
        {
            // E.g. Reset at 100000 ms with StallF3HoldS 5 counts only connections born at 105000
            // ms or later; Signal uses the same start for w1.
            return resetMs + p.StallF3HoldS * 1000L;
        }

        private static void Add(Dictionary<string, long> sums, string leaf, long value)
        {
            long cur;
            sums.TryGetValue(leaf, out cur);
            // Negative values add nothing, so a counter that went down never lowers a total.
            sums[leaf] = cur + Math.Max(0, value);
        }

        /// Android TrafficMonitor.onLine 同构：日志里含 error 才拆。
        internal void FeedLog(long now, string payload, IDictionary<string, List<string>> keys)
        {
            if (string.IsNullOrEmpty(payload)
                || payload.IndexOf("error", StringComparison.OrdinalIgnoreCase) < 0) return;
            // The first leaf whose keys match gets the timestamp and the scan stops, so a line
            // counts for one leaf.
            foreach (var pair in keys)
            {
                var k = pair.Value;
                if (!k.Any(s => !string.IsNullOrEmpty(s)
                        && payload.IndexOf(s, StringComparison.Ordinal) >= 0)) continue;
                List<long> list;
                if (!dialErrors.TryGetValue(pair.Key, out list))
                    dialErrors[pair.Key] = list = new List<long>();
                list.Add(now);
                list.RemoveAll(t => now - t > DialWindowMs);
                return;
            }
        }

        internal long ReceivedSince(string leaf, long sinceMs)
        {
            List<long[]> items;
            if (!rx.TryGetValue(leaf, out items)) return 0;
            // Strictly after sinceMs; rx keeps only 70 seconds, so longer spans are capped by what
            // remains.
            return items.Where(s => s[0] > sinceMs).Sum(s => s[1]);
        }

        internal bool ReceivedAfter(IEnumerable<string> leaves, long sinceMs)
        {
            foreach (var l in leaves)
            {
                long ms;
                if (lastRxMs.TryGetValue(l, out ms) && ms > sinceMs) return true;
            }
            return false;
        }

        /// 返回 "f3" / "w1" / "d" 或 null（重置之前的沉默不算）。
        internal string Signal(long now, ICollection<string> leaves, AutoParams p)
        {
            // Bytes received on the leaves over the last StallSec seconds; any byte blocks the
            // single-connection w1 case.
            var rxInStuck = leaves.Sum(l => ReceivedSince(l, now - p.StallSec * 1000L));
            var counted = CountedFrom(p);
            var conn = conns.Values.Where(t => leaves.Contains(t.Leaf) && t.StartMs >= counted).ToList();
            // A TCP connection qualifies if it has had a reply, then sent between 1 byte and
            // StallW1MaxSentKb since, with that first send at least StallSec ago.
            if (rxInStuck == 0
                && conn.Any(t => t.Tcp && t.LastRxMs > 0 && t.SendSinceRxMs > 0
                    && t.Up - t.UpAtRx > 0 && t.Up - t.UpAtRx <= p.StallW1MaxSentKb * 1024L
                    && now - t.SendSinceRxMs >= p.StallSec * 1000L))
                return "w1";
            var f3 = F3Stuck(now, leaves, p);
            if (f3.Count > 0)
            {
                // Kept so Consumed can mark exactly these connections.
                f3Fired = f3;
                return "f3";
            }
            // 重置之后的挨饿连接
            if (resetMs > 0 && now - resetMs >= p.StallSec * 1000L)
            {
                long up = 0, down = 0, first = long.MaxValue;
                foreach (var l in leaves)
                {
                    long v;
                    if (sentSince.TryGetValue(l, out v)) up += v;
                    if (rxSince.TryGetValue(l, out v)) down += v;
                    if (firstSentMs.TryGetValue(l, out v)) first = Math.Min(first, v);
                }
                // E.g. StallSec 10, first upload 12 s ago, 3 KB sent and nothing received gives
                // w1.
                if (up > 0 && down == 0 && now - first >= p.StallSec * 1000L) return "w1";
            }
            var buf = new List<long>();
            foreach (var l in leaves)
            {
                List<long> list;
                // Only errors from the last 10 seconds and after Reset are pooled.
                if (dialErrors.TryGetValue(l, out list))
                    buf.AddRange(list.Where(t => now - t <= DialWindowMs && t >= resetMs));
            }
            if (buf.Count >= p.DialStallMin)
            {
                var firstError = buf.Min();
                // A fresh connection on any leaf receiving at or after the earliest pooled error
                // cancels d.
                var ok = leaves.Any(l => { long ms; return lastDialOkMs.TryGetValue(l, out ms) && ms >= firstError; });
                if (!ok) return "d";
            }
            return null;
        }

        internal void Consumed(ICollection<string> leaves)
        {
            // Clearing the errors stops d from firing again on the same errors.
            foreach (var l in leaves) dialErrors.Remove(l);
            foreach (var t in f3Fired) if (leaves.Contains(t.Leaf)) t.F3Used = true;
            // Used connections leave the list; ones on other leaves stay for a later call.
            f3Fired = f3Fired.Where(t => !t.F3Used).ToList();
        }
    }
}
