/*
 * Holds the tuning settings for automatic probing and switching, with their defaults, and builds
 * them from a loosely typed settings dictionary. From starts from the defaults and replaces a
 * field only when its key holds a value that passes the matching reader, so absent, mistyped or
 * out-of-range input keeps the default without an error. The numeric readers parse the value's
 * invariant-culture text and reject bools, while flags accept only real bools. Derived properties
 * compute probe URLs and byte limits from the stored fields, and AutoCheck and AutoProbe carry the
 * result of a single probe.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace BraroLin
{
    /// <summary>
    /// Параметры авторежима: значения по умолчанию и их чтение из словаря настроек.
    /// </summary>
    internal sealed class AutoParams
    {
        /// <summary>
        /// From keeps at most three entries here and always leaves at least one, which ProbeUrl and
        /// LightUrl index directly.
        /// </summary>
        public List<string> ProbeUrls = new List<string> { "https://www.gstatic.com/generate_204" };
        internal string ProbeUrl { get { return ProbeUrls[0]; } }
        /// <summary>
        /// Converts kilobytes to bytes, so the default of 32 gives 32768.
        /// </summary>
        internal int ProbeMinBytes { get { return ProbeMinKb * 1024; } }
        internal bool SpeedFromNode { get { return SpeedUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase); } }
        internal bool HeadCheck { get { return ProbeUrls.Any(u => u.StartsWith("http://", StringComparison.OrdinalIgnoreCase)); } }
        internal string LightUrl
        {
            get
            {
                Uri uri;
                var first = ProbeUrls[0];
                if (first.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && Uri.TryCreate(first, UriKind.Absolute, out uri)
                    && uri.AbsolutePath.EndsWith("/p204", StringComparison.OrdinalIgnoreCase))
                    return uri.GetLeftPart(UriPartial.Authority) + uri.AbsolutePath.Substring(0, uri.AbsolutePath.Length - 4) + "g204";
                return ProbeUrlLight;
            }
        }
        public string ProbeUrlLight = "https://www.gstatic.com/generate_204";
        public string ControlUrl = "https://www.gstatic.com/generate_204";
        public string SpeedUrl = "https://speed.cloudflare.com/__down?bytes=1000000";
        public string SpeedUrlDirect = "";
        public List<string> WlOpen = new List<string> { "https://www.gstatic.com/generate_204", "https://cp.cloudflare.com/generate_204" };
        public List<string> WlAllowed = new List<string> { "https://ya.ru", "https://vk.com" };
        public List<string> EgressUrls = new List<string>();
        public bool NetChecksFromServer;
        public bool CountryStrict;
        public bool Shadow;
        public bool ImproveOn;
        public int ProbeTimeoutMs = 5000;
        public int ProbeTimeoutFarMs = 10000;
        /// <summary>
        /// Entries are compared case-insensitively, and From upper-cases the codes it reads from
        /// settings.
        /// </summary>
        public HashSet<string> ProbeFarCountries = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "JP", "US" };
        public int ProbeParallel = 3;
        public int StallSec = 10;
        public int StallW1MaxSentKb = 64;
        public bool SvcShadow = true;
        public int StallF3Sec = 10;
        public int StallF3WindowSec = 60;
        public int StallF3MinConns = 2;
        public int StallF3RxMinKb = 1;
        public int StallF3RxMaxKb = 24;
        public int StallF3HoldS = 30;
        public int DialStallSec = 3;
        public int DialStallMin = 2;
        public int ConfirmStaggerMs = 1500;
        /// <summary>
        /// From replaces each step array only with a complete valid list; see Steps.
        /// </summary>
        public double[] ConfirmGapMin = new double[] { 1, 2, 5, 15 };
        public double[] BadHoldMin = new double[] { 10, 30, 120 };
        public int BridgeAfterMains = 3;
        public double[] ReturnGapMin = new double[] { 10, 30, 120, 360 };
        public double WlHoldMin = 30;
        public int WlExitCheckSec = 300;
        public int IdleKbps = 50;
        public int IdleSec = 60;
        public double BadBetter = 1.5;
        public int UserBadSlowHours = 2;
        public int CountryRecheckMin = 5;
        public int CircuitHardFails = 3;
        public int CircuitMaxSwitchesH = 6;
        public int CircuitHoldMin = 60;
        public int CircuitDeadRelease = 3;
        public int FlakySignals = 4;
        public int FlakyWindowMin = 120;
        public int FlakyTrialMin = 60;
        public int FlakyGapMin = 180;
        public int LearnBytesPerMin = 1000000;
        public double ImproveSlowMbps = 2.0;
        public int ImproveRttMs = 300;
        public double ImproveGapMin = 30;
        public int ImproveProbes = 2;
        public int ImproveRttGainMs = 100;
        public double ImproveSpeedRatio = 2.0;
        public int ProbeMinKb = 32;
        public int SpeedMinKbSkip = 256;
        public int SpeedBodyStallS = 3;
        public double[] YtBadHoldMin = new double[] { 10, 30, 120 };
        public double YtSlowMbps = 1.5;
        public int YtSlowWindowS = 20;
        public int YtSlowGapS = 2;
        public int YtTrialS = 60;
        public double YtTrialRatio = 2.0;
        public double YtTrialGapMin = 30;
        public double YtSlowHoldMin = 120;
        public double SvcDislikeHoldMin = 120;
        public double SvcRecentMin = 5;
        public double DcMemoH = 6;
        public int DcBurstN = 20;
        public int DcBurstMs = 2000;
        public double DcMaxLoss = 5;
        public int DcMaxRttMs = 250;
        public int DcMaxJitterMs = 40;
        public int DcCallPps = 20;
        public int DcKeepaliveS = 60;
        public int DcKeepaliveN = 5;
        public double[] DcBadHoldMin = new double[] { 10, 30, 120 };

        internal List<string> NetCheckHosts()
        {
            var hosts = new List<string>();
            foreach (var url in new[] { ControlUrl }.Concat(WlAllowed).Concat(WlOpen))
            {
                Uri uri;
                if (Uri.TryCreate(url, UriKind.Absolute, out uri) && uri.HostNameType == UriHostNameType.Dns)
                {
                    var host = uri.Host.ToLowerInvariant();
                    if (!hosts.Contains(host)) hosts.Add(host);
                }
            }
            return hosts;
        }

        internal static AutoParams From(Dictionary<string, object> raw)
        {
            var p = new AutoParams();
            // A null dictionary yields the defaults unchanged.
            if (raw == null) return p;
            var pu = Urls(raw, "probe_urls", new List<string>())
                .Take(3).ToList();
            if (pu.Count == 0) pu.Add(Str(raw, "probe_url", p.ProbeUrls[0]));
            p.ProbeUrls = pu;
            p.ProbeUrlLight = Str(raw, "probe_url_light", p.ProbeUrlLight);
            // Set by the mere presence of any of these keys, even when their values are rejected
            // and the defaults remain.
            p.NetChecksFromServer = raw.ContainsKey("control_url") || raw.ContainsKey("wl_open") || raw.ContainsKey("wl_allowed");
            p.ControlUrl = Str(raw, "control_url", p.ControlUrl);
            p.SpeedUrl = HttpUrl(raw, "speed_url", p.SpeedUrl);
            p.SpeedUrlDirect = Str(raw, "speed_url_direct", p.SpeedUrlDirect);
            p.WlOpen = Urls(raw, "wl_open", p.WlOpen);
            p.WlAllowed = Urls(raw, "wl_allowed", p.WlAllowed);
            // Only the first three valid egress URLs are kept.
            p.EgressUrls = Urls(raw, "egress_urls", p.EgressUrls).Take(3).ToList();
            p.CountryStrict = Bool(raw, "country_strict", p.CountryStrict);
            p.Shadow = Bool(raw, "shadow", p.Shadow);
            // Timeouts below 5000 ms are raised to 5000. The far timeout is read afterwards so it
            // can be floored at the final normal timeout; for example, 8000 and 6000 give 8000 for
            // both.
            p.ProbeTimeoutMs = Math.Max(5000, Int(raw, "probe_timeout_ms", p.ProbeTimeoutMs));
            p.ProbeTimeoutFarMs = Math.Max(p.ProbeTimeoutMs, Int(raw, "probe_timeout_far_ms", p.ProbeTimeoutFarMs));
            // A list value replaces the default set even when it reduces to no entries, so an
            // empty list leaves no far countries. A missing key or a non-list value keeps JP and
            // US.
            var far = Strings(raw, "probe_far_countries");
            if (far != null) p.ProbeFarCountries = new HashSet<string>(far.Select(c => c.ToUpperInvariant()), StringComparer.OrdinalIgnoreCase);
            // Clamped into 1..3, so a value of 10 becomes 3.
            p.ProbeParallel = Clamp(Int(raw, "probe_parallel", p.ProbeParallel), 1, 3);
            p.StallSec = Int(raw, "stall_s", p.StallSec);
            p.StallW1MaxSentKb = Int(raw, "stall_w1_max_sent_kb", p.StallW1MaxSentKb);
            p.StallF3Sec = Int(raw, "stall_f3_s", p.StallF3Sec);
            p.StallF3WindowSec = Int(raw, "stall_f3_window_s", p.StallF3WindowSec);
            p.StallF3MinConns = Int(raw, "stall_f3_min_conns", p.StallF3MinConns);
            p.StallF3RxMinKb = Int(raw, "stall_f3_rx_min_kb", p.StallF3RxMinKb);
            p.StallF3RxMaxKb = Int(raw, "stall_f3_rx_max_kb", p.StallF3RxMaxKb);
            // HoldSec, unlike Int, accepts zero and caps the value at 120 seconds.
            p.StallF3HoldS = HoldSec(raw, "stall_f3_hold_s", p.StallF3HoldS);
            p.DialStallSec = Int(raw, "dial_stall_s", p.DialStallSec);
            p.DialStallMin = Int(raw, "dial_stall_min", p.DialStallMin);
            p.ConfirmStaggerMs = Int(raw, "confirm_stagger_ms", p.ConfirmStaggerMs);
            p.ConfirmGapMin = Steps(raw, "confirm_gap_min", p.ConfirmGapMin);
            p.BadHoldMin = Steps(raw, "bad_hold_min", p.BadHoldMin);
            // Clamped into 1..9.
            p.BridgeAfterMains = Clamp(Int(raw, "bridge_after_mains", p.BridgeAfterMains), 1, 9);
            p.ReturnGapMin = Steps(raw, "return_gap_min", p.ReturnGapMin);
            p.WlHoldMin = Dbl(raw, "wl_hold_min", p.WlHoldMin);
            // Values below 60 are raised to 60.
            p.WlExitCheckSec = Math.Max(60, Int(raw, "wl_exit_check_s", p.WlExitCheckSec));
            p.IdleKbps = Int(raw, "idle_kbps", p.IdleKbps);
            p.IdleSec = Int(raw, "idle_window_s", p.IdleSec);
            p.BadBetter = Dbl(raw, "bad_better_ratio", p.BadBetter);
            // The setting is given in seconds and stored as whole hours rounded up, so 5400 s
            // becomes 2 and 7200 s stays 2.
            p.UserBadSlowHours = Secs(raw, "bad_slow_ttl_s", p.UserBadSlowHours, 3600.0);
            // Converts seconds to whole minutes rounded up, with a minimum of 1, so 90 s gives 2.
            p.CountryRecheckMin = Math.Max(1, Secs(raw, "country_back_check_s", p.CountryRecheckMin, 60.0));
            p.CircuitMaxSwitchesH = Int(raw, "circuit_max_switches_h", p.CircuitMaxSwitchesH);
            p.CircuitHardFails = Int(raw, "circuit_hard_fails", p.CircuitHardFails);
            p.CircuitHoldMin = Int(raw, "circuit_hold_min", p.CircuitHoldMin);
            p.CircuitDeadRelease = Math.Max(1, Int(raw, "circuit_dead_release", p.CircuitDeadRelease));
            // Zero is legal here, unlike with Int; the input is rounded and capped at 100.
            p.FlakySignals = Count0(raw, "flaky_signals", p.FlakySignals, 100);
            // Seconds are converted to minutes before clamping, so a flaky_window_s of 90 gives 2
            // minutes and is then raised to 10.
            p.FlakyWindowMin = Clamp(Secs(raw, "flaky_window_s", p.FlakyWindowMin, 60.0), 10, 1440);
            p.FlakyTrialMin = Clamp(Secs(raw, "flaky_trial_s", p.FlakyTrialMin, 60.0), 5, 1440);
            p.FlakyGapMin = Clamp(Secs(raw, "flaky_gap_s", p.FlakyGapMin, 60.0), 10, 10080);
            p.LearnBytesPerMin = Int(raw, "learn_bytes_per_min", p.LearnBytesPerMin);
            p.ImproveOn = Bool(raw, "improve_on", p.ImproveOn);
            p.ImproveSlowMbps = Dbl(raw, "improve_slow_mbps", p.ImproveSlowMbps);
            p.ImproveRttMs = Int(raw, "improve_rtt_ms", p.ImproveRttMs);
            // Floored at 5 minutes.
            p.ImproveGapMin = Math.Max(5, Dbl(raw, "improve_gap_min", p.ImproveGapMin));
            p.ImproveProbes = Clamp(Int(raw, "improve_probes", p.ImproveProbes), 1, 2);
            p.ImproveRttGainMs = Int(raw, "improve_rtt_gain_ms", p.ImproveRttGainMs);
            p.ImproveSpeedRatio = Dbl(raw, "improve_speed_ratio", p.ImproveSpeedRatio);
            // Values outside 16..64 reset to 32 instead of being clamped, so 100 gives 32, not 64.
            int _pk = Int(raw, "probe_min_kb", p.ProbeMinKb); p.ProbeMinKb = (_pk >= 16 && _pk <= 64) ? _pk : 32;
            p.SpeedMinKbSkip = Clamp(Int(raw, "speed_min_kb_skip", p.SpeedMinKbSkip), 1, 900);
            p.SpeedBodyStallS = Clamp(Int(raw, "speed_body_stall_s", p.SpeedBodyStallS), 1, 30);
            p.SvcShadow = Bool(raw, "svc_shadow", p.SvcShadow);
            p.YtBadHoldMin = Steps(raw, "yt_bad_hold_min", p.YtBadHoldMin);
            p.YtSlowMbps = Dbl(raw, "yt_slow_mbps", p.YtSlowMbps);
            p.YtSlowWindowS = Clamp(Int(raw, "yt_slow_window_s", p.YtSlowWindowS), 5, 60);
            p.YtSlowGapS = Clamp(Int(raw, "yt_slow_gap_s", p.YtSlowGapS), 1, 10);
            p.YtTrialS = Clamp(Int(raw, "yt_trial_s", p.YtTrialS), 10, 600);
            p.YtTrialRatio = Dbl(raw, "yt_trial_ratio", p.YtTrialRatio);
            p.YtTrialGapMin = Dbl(raw, "yt_trial_gap_min", p.YtTrialGapMin);
            p.YtSlowHoldMin = Dbl(raw, "yt_slow_hold_min", p.YtSlowHoldMin);
            p.DcMemoH = Dbl(raw, "dc_memo_h", p.DcMemoH);
            p.DcBurstN = Clamp(Int(raw, "dc_burst_n", p.DcBurstN), 3, 100);
            p.DcBurstMs = Clamp(Int(raw, "dc_burst_ms", p.DcBurstMs), 200, 10000);
            p.DcMaxLoss = Dbl(raw, "dc_max_loss", p.DcMaxLoss);
            p.DcMaxRttMs = Int(raw, "dc_max_rtt_ms", p.DcMaxRttMs);
            p.DcMaxJitterMs = Int(raw, "dc_max_jitter_ms", p.DcMaxJitterMs);
            p.DcCallPps = Int(raw, "dc_call_pps", p.DcCallPps);
            p.DcKeepaliveS = Clamp(Int(raw, "dc_keepalive_s", p.DcKeepaliveS), 10, 3600);
            p.DcKeepaliveN = Clamp(Int(raw, "dc_keepalive_n", p.DcKeepaliveN), 3, 50);
            p.DcBadHoldMin = Steps(raw, "dc_bad_hold_min", p.DcBadHoldMin);
            p.SvcDislikeHoldMin = Dbl(raw, "svc_dislike_hold_min", p.SvcDislikeHoldMin);
            p.SvcRecentMin = Dbl(raw, "svc_recent_min", p.SvcRecentMin);
            return p;
        }

        /// <summary>
        /// Reads a positive seconds value through Dbl and converts it to whole units of
        /// unitSeconds, rounding up. Subtracting 1e-9 stops a quotient that lands a hair above a
        /// whole number from rounding up to the next unit. Missing, non-positive or unparsable
        /// input, and a result too large for int, return fallback; any other result is at least 1.
        /// </summary>
        private static int Secs(Dictionary<string, object> raw, string key, int fallback, double unitSeconds)
        {   // строка параметра в секундах, округление вверх до единиц
            var sec = Dbl(raw, key, -1);
            if (sec <= 0) return fallback;
            double ceilUnits = Math.Ceiling(sec / unitSeconds - 1e-9);
            return ceilUnits >= int.MaxValue ? fallback : (int)Math.Max(1, ceilUnits);
        }
        private static int Clamp(int value, int min, int max) { return Math.Max(min, Math.Min(max, value)); }

        /// <summary>
        /// NaN and infinity, which double.TryParse can produce from text, fall back as well. For
        /// example, 2.1 gives 3 and 500 gives 120.
        /// </summary>
        private static int HoldSec(Dictionary<string, object> raw, string key, int fallback)
        {   // только число (bool отбрасывается); 0..120 с, округление вверх
            object o; if (!raw.TryGetValue(key, out o) || o == null || o is bool) return fallback;
            double sec;
            if (!double.TryParse(Convert.ToString(o, CultureInfo.InvariantCulture), NumberStyles.Float,
                CultureInfo.InvariantCulture, out sec) || double.IsNaN(sec) || double.IsInfinity(sec) || sec < 0) return fallback;
            return (int)Math.Ceiling(Math.Min(sec, 120));
        }

        private static string Str(Dictionary<string, object> raw, string key, string fallback)
        {
            object o; var s = raw.TryGetValue(key, out o) ? Convert.ToString(o, CultureInfo.InvariantCulture) : null;
            return string.IsNullOrWhiteSpace(s) || !s.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? fallback : s.Trim();
        }

        private static string HttpUrl(Dictionary<string, object> raw, string key, string fallback)
        {
            object o; var s = raw.TryGetValue(key, out o) ? Convert.ToString(o, CultureInfo.InvariantCulture) : null;
            return string.IsNullOrWhiteSpace(s) || !Regex.IsMatch(s.Trim(), @"^https?://", RegexOptions.IgnoreCase) ? fallback : s.Trim();
        }

        /// <summary>
        /// Returns null when the key is absent or its value is not a collection, and a plain string
        /// is refused even though it enumerates characters. Items are converted with invariant
        /// culture and trimmed, and blank ones are dropped, so a list of only blanks yields an
        /// empty list rather than null.
        /// </summary>
        private static List<string> Strings(Dictionary<string, object> raw, string key)
        {
            object o;
            if (!raw.TryGetValue(key, out o) || !(o is System.Collections.IEnumerable) || o is string) return null;
            var r = new List<string>();
            foreach (var x in (System.Collections.IEnumerable)o)
            {
                var s = Convert.ToString(x, CultureInfo.InvariantCulture);
                if (!string.IsNullOrWhiteSpace(s)) r.Add(s.Trim());
            }
            return r;
        }

        private static List<string> Urls(Dictionary<string, object> raw, string key, List<string> fallback)
        {
            var v = (Strings(raw, key) ?? new List<string>())
                .Where(t => Regex.IsMatch(t, @"^https?://", RegexOptions.IgnoreCase)).ToList();
            return v.Count > 0 ? v : fallback;   // пустая/невалидная = фолбэк
        }

        /// <summary>
        /// For example, ["1","x"] and ["5","0"] both return the fallback, and so does an empty
        /// list. Entry order is kept, not sorted.
        /// </summary>
        private static double[] Steps(Dictionary<string, object> raw, string key, double[] fallback)
        {   // полный список валидных ступеней ИЛИ фолбэк ЦЕЛИКОМ
            var l = Strings(raw, key); if (l == null) return fallback;
            var r = new List<double>();
            foreach (var t in l)
            {
                double v;
                if (!double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out v) || v <= 0 || double.IsInfinity(v)) return fallback;
                r.Add(v);
            }
            return r.Count > 0 ? r.ToArray() : fallback;
        }

        /// <summary>
        /// Only a boxed bool counts; text such as "true", or a number, keeps the fallback.
        /// </summary>
        private static bool Bool(Dictionary<string, object> raw, string key, bool fallback)
        { object o; return raw.TryGetValue(key, out o) && o is bool ? (bool)o : fallback; }
        /// <summary>
        /// Positive values below int.MaxValue are truncated toward zero, so 2.9 gives 2 and 0.5
        /// gives 0. Zero, negatives, NaN and bools return fallback.
        /// </summary>
        private static int Int(Dictionary<string, object> raw, string key, int fallback)
        {
            object o; if (!raw.TryGetValue(key, out o) || o == null || o is bool) return fallback;
            double v;
            if (!double.TryParse(Convert.ToString(o, CultureInfo.InvariantCulture), NumberStyles.Float,
                CultureInfo.InvariantCulture, out v) || !(v > 0) || !(v < int.MaxValue)) return fallback;
            return (int)v;
        }
        /// <summary>
        /// Math.Round uses banker's rounding, so 2.5 gives 2 and 3.5 gives 4. Values above max
        /// become max.
        /// </summary>
        private static int Count0(Dictionary<string, object> raw, string key, int fallback, int max)
        {   // количество 0..max (0 легально = выкл)
            object o; if (!raw.TryGetValue(key, out o) || o == null || o is bool) return fallback;
            double v;
            if (!double.TryParse(Convert.ToString(o, CultureInfo.InvariantCulture), NumberStyles.Float,
                CultureInfo.InvariantCulture, out v) || v < 0 || double.IsNaN(v) || double.IsInfinity(v)) return fallback;
            return (int)Math.Min(max, Math.Round(v));
        }
        /// <summary>
        /// Returns positive finite values only; the negated comparison also sends NaN to fallback.
        /// </summary>
        private static double Dbl(Dictionary<string, object> raw, string key, double fallback)
        {
            object o; if (!raw.TryGetValue(key, out o) || o == null || o is bool) return fallback;
            double v;
            if (!double.TryParse(Convert.ToString(o, CultureInfo.InvariantCulture), NumberStyles.Float,
                CultureInfo.InvariantCulture, out v) || !(v > 0) || double.IsInfinity(v)) return fallback;
            return v;
        }
    }

    /// <summary>
    /// Holds one stored check result. Passed requires Ok and rejects any result flagged AllFast.
    /// </summary>
    internal sealed class AutoCheck
    {
        public string Name = "";
        public bool Ok;
        public int Rtt;
        public string Tag = "";
        public long AtMs;
        public long StartMs;
        public bool Curtain;
        public bool AllFast;
        internal bool Passed { get { return Ok && !AllFast; } }
    }

    internal sealed class AutoProbe
    {   // чистая классификация ответа пробы
        public bool Ok;
        public int Rtt;
        public string Tag = "";
        public bool Answered;
        public bool AllFast;
        /// <summary>
        /// Pass floors Rtt at 1, so a pass never reports zero. Failed keeps an Rtt of at least 1
        /// only when the server answered, leaving 0 to mean no answer.
        /// </summary>
        internal static AutoProbe Pass(int rtt, string tag) { return new AutoProbe { Ok = true, Rtt = Math.Max(1, rtt), Tag = tag ?? "" }; }
        internal static AutoProbe Failed(bool answered, int rtt = 0) { return new AutoProbe { Answered = answered, Rtt = answered ? Math.Max(1, rtt) : 0 }; }
    }

}
