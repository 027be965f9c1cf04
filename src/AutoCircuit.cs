/*
 * Pauses automatic switching by keeping a hold deadline that Held compares against the caller's
 * clock. The caller records each switch with Switched and asks TripOnSwitch whether the last hour
 * has reached the limit. Probe failures are reported per entry to TripOnHardFail, which trips once
 * enough distinct entries failed within an hour. While held, ReleaseOnHeldDead counts consecutive
 * polls that land on the same node and lifts the hold early. Ok clears the failure ledger and
 * dead-node counter; Reset clears all state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BraroLin
{
    /// 断路器（Android Circuit 同构）：切换太密或多个入口拨测失败就
    /// 停跳 CircuitHoldMin 分钟。
    internal sealed class AutoCircuit
    {
        /// <summary>
        /// One hour in milliseconds; entries older than this drop out of both ledgers.
        /// </summary>
        private const long HourMs = 3600000L;
        private long holdUntilMs;
        private int heldDeadCount;
        private string heldDeadId = "";
        private readonly List<long> switches = new List<long>();
        private readonly List<KeyValuePair<long, string>> hardFails = new List<KeyValuePair<long, string>>();

        internal bool Held(long now) { return holdUntilMs > now; }

        internal long HoldUntilMs { get { return holdUntilMs; } }

        internal int SwitchesLastHour(long now)
        {
            // Prunes in place, so every count also trims the list; a timestamp exactly one hour
            // old still counts.
            switches.RemoveAll(t => now - t > HourMs);
            return switches.Count;
        }

        /// 前置：返回 true 表示刚刚跳的那次换切才是第 max 次，必须撤销并停刷新。
        internal bool TripOnSwitch(long now, AutoParams p)
        {
            // An existing hold reports no new trip, so the deadline is not pushed out.
            if (Held(now)) return false;
            // This method never adds the switch itself; only what Switched recorded is counted.
            // E.g. CircuitMaxSwitchesH = 4 with four switches in the past hour gives 4, not below
            // the limit, so it trips.
            if (SwitchesLastHour(now) < p.CircuitMaxSwitchesH) return false;
            Trip(now, p);
            return true;
        }

        internal void Switched(long now) { switches.Add(now); }

        /// p.CircuitHardFails 个不同入口都拨测失败才停；成功清空账本。
        internal bool TripOnHardFail(string entry, long now, AutoParams p)
        {
            hardFails.RemoveAll(h => now - h.Key > HourMs);
            // The failure is recorded even while held; a null entry counts as the empty string.
            hardFails.Add(new KeyValuePair<long, string>(now, entry ?? ""));
            if (Held(now)) return false;
            // Repeated failures of one entry count once: with CircuitHardFails = 2, failures from
            // A, A, B trip, but A, A, A do not.
            if (hardFails.Select(h => h.Value).Distinct().Count() < p.CircuitHardFails) return false;
            Trip(now, p);
            return true;
        }

        internal void Ok()
        {
            hardFails.Clear();
            heldDeadId = "";
            heldDeadCount = 0;
        }

        /// 停跳期间轮询到底选的还是上次那台，累计达 CircuitDeadRelease 解掉
        internal bool ReleaseOnHeldDead(string nodeId, long now, AutoParams p)
        {
            // Outside a hold the run is cleared, so the next hold starts counting from zero.
            if (!Held(now)) { heldDeadId = ""; heldDeadCount = 0; return false; }
            // A different node restarts the run, so only consecutive polls of one node reach the
            // release count.
            if (heldDeadId != (nodeId ?? "")) { heldDeadId = nodeId ?? ""; heldDeadCount = 0; }
            heldDeadCount++;
            if (heldDeadCount < p.CircuitDeadRelease) return false;
            // Zeroing the deadline ends the hold at once; clearing both ledgers keeps old switches
            // from tripping again right away.
            holdUntilMs = 0;
            heldDeadId = "";
            heldDeadCount = 0;
            switches.Clear();
            hardFails.Clear();
            return true;
        }

        private void Trip(long now, AutoParams p)
        {
            // E.g. CircuitHoldMin = 15 at now = 0 holds until 900000 ms. Recorded switches are
            // kept and still count toward the next TripOnSwitch.
            holdUntilMs = now + p.CircuitHoldMin * 60000L;
            hardFails.Clear();
            heldDeadId = "";
            heldDeadCount = 0;
        }

        internal void Reset()
        {
            switches.Clear();
            hardFails.Clear();
            holdUntilMs = 0;
            heldDeadId = "";
            heldDeadCount = 0;
        }
    }
}
