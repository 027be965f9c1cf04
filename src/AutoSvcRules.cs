using System;
using System.Collections.Generic;
using System.Linq;

namespace BraroLin {
    // правила автоселектора без UI, потоков и сети
    internal static class AutoSvcRules {
        // How long a service keeps its per-step byte samples; Slow reads them, so its window
        // (yt_slow_window_s, at most 60 s) fits inside.
        internal const long RateHistoryMs = 60000;

        // Average bytes per second over the last RateHistoryMs; a step that went quiet decays as
        // its samples age out. 600,000 bytes in the window give 10,000.
        internal static long IntervalRate(IList<long[]> samples, long now) {
            if (samples == null) return 0;
            return samples.Where(s => s[0] > now - RateHistoryMs && s[0] <= now).Sum(s => s[1]) * 1000 / RateHistoryMs;
        }

        // ключ плеча сервиса
        internal static string Key(string svc, string leg) {
            // The service's length goes first, so a name that itself holds "|" cannot make two
            // different pairs give the same key.
            return svc.Length + ":" + svc + "|" + leg;
        }

        // ключ бана транспорта сервиса (kind is one of the fixed words slow, dislike, trial)
        internal static string HoldKey(string svc, string kind, string leg) {
            return Key(svc, kind + "|" + leg);
        }

        // ставит бан по лестнице и возвращает метку
        internal static AutoBadMark Hold(Dictionary<string, AutoBadMark> marks, string key, double[] steps, long now) {
            AutoBadMark mark;
            // A new mark starts at level -1 with LastMs 0, so the rule below always puts its first
            // ban on rung 0.
            if (!marks.TryGetValue(key, out mark)) marks[key] = mark = new AutoBadMark { Level = -1 };
            // A repeat within 24 hours climbs one rung, capped at the last step; a first ban or
            // one after a quiet day starts at rung 0. With steps {5, 30, 120}, three fails in a
            // day give 5, 30, then 120 minutes.
            mark.Level = mark.LastMs > 0 && now - mark.LastMs < 86400000 ? Math.Min(mark.Level + 1, steps.Length - 1) : 0;
            mark.LastMs = now;
            // Sets the end time from the chosen rung; LastMs keeps the time of this failure and is
            // used to tell whether the next one counts as a repeat.
            mark.UntilMs = now + AutoSelectorCore.Minutes(steps[mark.Level]);
            return mark;
        }

        // метка живая
        internal static bool Held(Dictionary<string, AutoBadMark> marks, string key, long now) {
            AutoBadMark mark;
            // A null dictionary or an unknown key counts as not banned.
            return marks != null && marks.TryGetValue(key, out mark) && mark.UntilMs > now;
        }

        // бан по ключу ещё действует
        internal static bool Held(Dictionary<string, long> holds, string key, long now) {
            long until;
            return holds != null && holds.TryGetValue(key, out until) && until > now;
        }

        // медленно, если в окне нет пропусков дольше gap и средняя скорость ниже порога
        internal static bool Slow(IList<long[]> samples, long now, AutoParams p, out double mbps) {
            mbps = -1;
            if (samples == null) return false;
            long window = p.YtSlowWindowS * 1000;
            long gap = p.YtSlowGapS * 1000;
            var cut = samples.Where(s => s[0] > now - window && s[0] <= now).ToList();
            var times = cut.Where(s => s[1] > 0).Select(s => s[0]).OrderBy(t => t).ToList();
            if (times.Count == 0) return false;
            // The gap is measured from the start of the window to the first sample and from the
            // last sample to now, as well as between samples.
            if (times[0] - (now - window) > gap || now - times[times.Count - 1] > gap) return false;
            for (int i = 1; i < times.Count; i++) if (times[i] - times[i - 1] > gap) return false;
            // Bytes in the window are averaged over the whole window. With a 10 s window and
            // 12,500,000 bytes the result is 100,000,000 bits / 10 s / 1e6 = 10 Mbps.
            mbps = cut.Sum(s => s[1]) * 8.0 / (window / 1000.0) / 1e6;
            return mbps < p.YtSlowMbps;
        }

        /// <summary>
        /// Returns the first step after from that skip does not reject, or null. If from is not in
        /// the list, IndexOf gives -1 and the search starts at the first step.
        /// </summary>
        internal static string NextStep(AutoService svc, string from, Func<string, bool> skip) {
            List<string> steps = svc.Steps();
            int start = steps.IndexOf(from);
            for (int i = start + 1; i < steps.Count; i++)
                if (skip == null || !skip(steps[i])) return steps[i];
            return null;
        }

        // выбор плеча: сначала udp, потом tcp и main
        internal static string DcChoose(AutoService svc, string first, Func<string, bool> skip,
            Func<string, AutoBurst> test, AutoParams p, Action<string, AutoBurst> seen) {
            List<string> steps = svc.Steps().Where(s => skip == null || !skip(s)).ToList();
            var udpFirst = steps.Where(s => s != "main" && svc.Leg(s).Udp).ToList();
            var tcpGroup = steps.Where(s => s == "main" || !svc.Leg(s).Udp).ToList();
            // The preferred leg goes to the front only if it is a UDP leg that was not skipped.
            if (!string.IsNullOrEmpty(first) && udpFirst.Remove(first)) udpFirst.Insert(0, first);
            var results = new Dictionary<string, AutoBurst>();
            Func<List<string>, string> sweep = delegate(List<string> group) {
                foreach (string s in group) {
                    AutoBurst r = test(s);
                    if (r == null) continue;
                    results[s] = r;
                    if (seen != null) seen(s, r);
                    // The first good result ends the group at once, so the legs after it are not
                    // tested.
                    if (r.Good(p)) return s;
                }
                // иначе берётся получивший ответы с наименьшими потерями
                return group.Where(s => results.ContainsKey(s) && results[s].Got > 0)
                    .OrderBy(s => results[s].LossPct).FirstOrDefault();
            };
            string pick = sweep(udpFirst);
            if (pick != null) return pick;
            pick = sweep(tcpGroup);
            if (pick != null) return pick;
            // If no leg answered, main is still returned whenever it was not skipped, even though
            // it was never confirmed.
            if (tcpGroup.Contains("main")) return "main";
            return null;
        }
    }
}
