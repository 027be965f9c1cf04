/*
 * Records per-node stall marks in a sliding window of FlakyWindowMin minutes and runs at most one
 * trial at a time. TrialDue asks whether a node has gathered FlakySignals marks and the
 * FlakyGapMin gap since the last trial has passed. StartTrial then stores the from/to pair, sets a
 * hit limit and drops the target's earlier marks. Verdict is polled with the current node until it
 * returns a result, after which EndTrial clears the trial but keeps the gap clock.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BraroLin
{
    /// 节点忽好忽坏的记账与尝试期（Android FlakyRing + FlakyTrial 同构）。
    /// 记账：窗口内停顿次数。尝试期：把可疑的优质节点临时用几分钟，
    /// 期内又停顿就立刻退，不等刷新轮。
    internal sealed class AutoFlaky
    {
        private readonly Dictionary<string, List<long>> marks = new Dictionary<string, List<long>>(StringComparer.Ordinal);
        /// <summary>
        /// Starts far in the past so the first gap check passes; halving keeps now minus it from
        /// overflowing.
        /// </summary>
        private long lastTrialMs = long.MinValue / 2;
        internal string TrialFrom { get; private set; }
        internal string TrialTo { get; private set; }
        internal long TrialStartMs { get; private set; }
        internal int TrialLimit { get; private set; }
        internal bool InTrial { get { return TrialTo != null; } }

        internal void Note(string node, long now, AutoParams p)
        {
            List<long> list;
            // Null node names share the empty-string key.
            if (!marks.TryGetValue(node ?? "", out list)) marks[node ?? ""] = list = new List<long>();
            list.Add(now);
            Prune(list, now, p);
        }

        internal int Count(string node, long now, AutoParams p)
        {
            List<long> list;
            if (!marks.TryGetValue(node ?? "", out list)) return 0;
            Prune(list, now, p);
            return list.Count;
        }

        private static void Prune(List<long> list, long now, AutoParams p)
        {
            var window = AutoSelectorCore.Minutes(p.FlakyWindowMin);
            // A mark exactly one window old is already dropped.
            list.RemoveAll(t => now - t >= window);
        }

        internal bool TrialDue(string node, long now, AutoParams p)
        {
            // A FlakySignals of zero or less turns trials off.
            if (InTrial || p.FlakySignals <= 0) return false;
            if (Count(node, now, p) < p.FlakySignals) return false;
            return now - lastTrialMs >= AutoSelectorCore.Minutes(p.FlakyGapMin);
        }

        /// <summary>
        /// Restarts the gap clock without opening a trial.
        /// </summary>
        internal void Tried(long now) { lastTrialMs = now; }

        internal void StartTrial(string from, string to, long now, AutoParams p)
        {
            var count = Math.Max(p.FlakySignals, Count(from, now, p));
            TrialFrom = from;
            TrialTo = to;
            TrialStartMs = now;
            // Scales the node's mark rate to the trial length, never below 2: 6 marks,
            // FlakyTrialMin 5, FlakyWindowMin 10 gives 6 * 5 / 10 = 3.0; subtracting the epsilon
            // keeps an exact whole like 3.0 from rounding up to 4.
            TrialLimit = Math.Max(2, (int)Math.Ceiling(
                count * (double)p.FlakyTrialMin / Math.Max(1, p.FlakyWindowMin) - 1e-9));
            lastTrialMs = now;
            // Clears the target's earlier marks, so hits seen in Verdict come only from this
            // trial.
            marks.Remove(to ?? "");
        }

        /// 判定：back / kept / gone，或还没定 null。
        internal string Verdict(string current, long now, AutoParams p)
        {
            if (!InTrial) return null;
            // Any node other than the trial target ends it as gone.
            if (current != TrialTo) return "gone";
            List<long> list;
            // Only marks at or after the trial start count; marks are pruned only when Note or
            // Count touch this node.
            var hits = marks.TryGetValue(TrialTo, out list)
                ? list.Count(t => t >= TrialStartMs) : 0;
            // Reaching the limit is checked before the time check, so enough stalls send the node
            // back even at the deadline.
            if (hits >= TrialLimit) return "back";
            if (now - TrialStartMs >= AutoSelectorCore.Minutes(p.FlakyTrialMin)) return "kept";
            return null;
        }

        /// <summary>
        /// lastTrialMs is left alone, so the FlakyGapMin gap still runs from the trial start.
        /// </summary>
        internal void EndTrial() { TrialFrom = TrialTo = null; TrialStartMs = 0; TrialLimit = 0; }

        internal void Reset() { marks.Clear(); EndTrial(); }
    }
}
