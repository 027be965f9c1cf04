/*
 * Plain mutable records with no logic of their own: a timed bad mark with an escalation level, a
 * per-network memory of marks and holds, and one history entry.
 */
using System;
using System.Collections.Generic;

namespace BraroLin
{
    internal sealed class AutoBadMark { public long UntilMs; public int Level; public long LastMs; }

    internal sealed class AutoNetMemory
    {
        public long LastMs;
        public long WlUntilMs, BridgeNextMs;
        public int BridgeLevel;
        /// <summary>
        /// Ordinal comparers make every key in these maps case-sensitive and culture-independent,
        /// so "A" and "a" are separate entries.
        /// </summary>
        public Dictionary<string, AutoBadMark> Bad = new Dictionary<string, AutoBadMark>(StringComparer.Ordinal);
        public Dictionary<string, long> Slow = new Dictionary<string, long>(StringComparer.Ordinal);
        public long SeenMs;
        public string LastNode = "";
        public Dictionary<string, AutoBadMark> SvcBad = new Dictionary<string, AutoBadMark>(StringComparer.Ordinal);
        public Dictionary<string, long> SvcHold = new Dictionary<string, long>(StringComparer.Ordinal);
        public Dictionary<string, AutoSvcPick> SvcPick = new Dictionary<string, AutoSvcPick>(StringComparer.Ordinal);
    }

    internal sealed class AutoHistoryItem
    {
        public long T;
        public bool Shadow;
        /// <summary>
        /// The string fields start empty rather than null.
        /// </summary>
        public string From = "", FromCountry = "", To = "", ToCountry = "", Why = "";
    }
}
