/*
 * Runs network probes and paces the checks built on them. Run deduplicates the URLs, starts probes
 * one after another with a stagger, and returns the first Ok result. Both requires the first two
 * URLs to succeed. Every probe call goes through Safe, so exceptions and nulls become failed
 * results. AutoGap spaces confirmations with growing intervals, AutoCutWatch turns repeated
 * signals within a window into a timed sample series, and AutoStallProcess sorts a process path by
 * its file name.
 */
using System;
using System.Linq;

namespace BraroLin {
    internal static class AutoConfirm {
        // Запускаем пробы к нескольким URL со сдвигом (stagger) и берём первую,
        // ответившую OK; если такой нет — итог «без вердикта».
        internal static AutoProbe Run(Func<string, int, AutoProbe> probe, System.Collections.Generic.IList<string> urls,
                                      int staggerMs, int verdictMs, int graceMs = 300) {
            // Removes duplicate URLs without regard to case, keeping the order of first
            // occurrence.
            var list = new System.Collections.Generic.List<string>();
            foreach (string url in urls) {
                if (!list.Any(u => string.Equals(u, url, StringComparison.OrdinalIgnoreCase))) {
                    list.Add(url);
                }
            }
            var clock = System.Diagnostics.Stopwatch.StartNew();
            var started = new System.Collections.Generic.List<System.Threading.Tasks.Task<AutoProbe>>();
            var seen = new System.Collections.Generic.HashSet<System.Threading.Tasks.Task<AutoProbe>>();
            // Time of the most recent probe start, used to space the next start by staggerMs.
            long lastStartMs = 0;
            // First probe that answered without being Ok. Its Rtt is carried into the no-verdict
            // result.
            AutoProbe answered = null;
            Action launchNext = () => {
                // started.Count is the index of the next URL, so every caller first checks
                // started.Count < list.Count.
                string url = list[started.Count];
                // Бюджет пробы считается от старта рампы, а не от каждого URL: первый старт цел,
                // каждый следующий — остаток (но не меньше 500 мс).
                int timeout = started.Count == 0 ? verdictMs : Math.Max(500,
                                                                         verdictMs - (int)clock.ElapsedMilliseconds);
                // Recorded after the timeout is computed, so the stagger counts from this start.
                lastStartMs = clock.ElapsedMilliseconds;
                started.Add(System.Threading.Tasks.Task.Factory.StartNew(() => Safe(probe, url, timeout),
                    System.Threading.Tasks.TaskCreationOptions.LongRunning));
            };
            // No verdict, but an answered probe is remembered as Answered and AllFast with its
            // Rtt. Otherwise a default AutoProbe is returned.
            Func<AutoProbe> noVerdict = () => answered != null
                ? new AutoProbe { Answered = true, AllFast = true, Rtt = answered.Rtt }
                : new AutoProbe();
            if (list.Count == 0) {
                return noVerdict();
            }
            launchNext();
            while (true) {
                var seenNow = started;
                // Takes a ToList snapshot because launchNext appends to started while this loop
                // runs. The seen set makes sure each finished task is handled exactly once.
                foreach (var t in seenNow.Where(t => t.IsCompleted && !seen.Contains(t)).ToList()) {
                    seen.Add(t);
                    if (t.Result.Ok) {
                        return t.Result;
                    }
                    if (t.Result.Answered && answered == null) {
                        answered = t.Result;
                    }
                    // A failed probe starts the next URL at once, without waiting for the stagger,
                    // while the verdict budget lasts.
                    if (started.Count < list.Count && clock.ElapsedMilliseconds < verdictMs) {
                        launchNext();
                    }
                }
                // Otherwise the next URL starts only after staggerMs have passed since the last
                // start.
                if (started.Count < list.Count && clock.ElapsedMilliseconds < verdictMs
                    && clock.ElapsedMilliseconds - lastStartMs >= staggerMs) {
                    launchNext();
                }
                // Gives up once every started probe has finished and been handled, and either no
                // URLs remain or the budget is spent.
                if (started.All(t => t.IsCompleted) && started.All(seen.Contains)
                    && (started.Count >= list.Count || clock.ElapsedMilliseconds >= verdictMs)) {
                    return noVerdict();
                }
                // Probes still running get graceMs beyond the verdict. With verdictMs 3000 and
                // grace 300, the method returns by about 3300 ms.
                int remaining = verdictMs + graceMs - (int)clock.ElapsedMilliseconds;
                if (remaining <= 0) {
                    return noVerdict();
                }
                var pending = started.Where(t => !t.IsCompleted).Cast<System.Threading.Tasks.Task>().ToArray();
                // Waits at most 50 ms, so the stagger and deadline are checked again soon even if
                // no probe finishes.
                int poll = Math.Min(remaining, 50);
                if (pending.Length > 0) {
                    System.Threading.Tasks.Task.WaitAny(pending, poll);
                } else {
                    // Nothing is pending, for example while waiting out the stagger, so it yields
                    // briefly instead of spinning.
                    System.Threading.Thread.Sleep(1);
                }
            }
        }

        // Двухпробное «оба OK»: успешно должны ответить и первый, и второй URL.
        internal static bool Both(Func<string, int, AutoProbe> probe, System.Collections.Generic.IList<string> urls,
                                  int staggerMs, int verdictMs, int graceMs = 300) {
            var list = new System.Collections.Generic.List<string>();
            foreach (string url in urls) {
                if (!list.Any(u => string.Equals(u, url, StringComparison.OrdinalIgnoreCase))) {
                    list.Add(url);
                }
            }
            if (list.Count == 0) {
                return false;
            }
            // With a single URL, that same URL is probed twice.
            string second = list.Count > 1 ? list[1] : list[0];
            var clock = System.Diagnostics.Stopwatch.StartNew();
            var first = System.Threading.Tasks.Task.Factory.StartNew(() => Safe(probe, list[0], verdictMs), System.Threading.Tasks.TaskCreationOptions.LongRunning);
            // If the first probe fails within the stagger, the method returns false without
            // starting the second. A timed-out wait just moves on.
            if (first.Wait(Math.Max(0, staggerMs)) && !first.Result.Ok) {
                return false;
            }
            // Sleeps out the rest of the stagger, so the second probe starts staggerMs after the
            // first even when the first finished early.
            int remaining = staggerMs - (int)clock.ElapsedMilliseconds;
            if (remaining > 0) {
                System.Threading.Thread.Sleep(remaining);
            }
            var second2 = System.Threading.Tasks.Task.Factory.StartNew(() => Safe(probe, second, verdictMs), System.Threading.Tasks.TaskCreationOptions.LongRunning);
            // Each wait allows verdictMs + graceMs from its own call, so the total time can exceed
            // that sum.
            if (!first.Wait(verdictMs + graceMs) || !first.Result.Ok) {
                return false;
            }
            return second2.Wait(verdictMs + graceMs) && second2.Result.Ok;
        }

        /// <summary>
        /// Turns a thrown exception or a null result into AutoProbe.Failed(false, 0), so callers
        /// can always read .Result fields.
        /// </summary>
        private static AutoProbe Safe(Func<string, int, AutoProbe> probe, string url, int timeoutMs) {
            try {
                return probe(url, timeoutMs) ?? AutoProbe.Failed(false, 0);
            } catch {
                return AutoProbe.Failed(false, 0);
            }
        }
    }

    // Нарастающий интервал между подтверждениями: ступени берутся из ConfirmGapMin.
    internal sealed class AutoGap {
        /// <summary>
        /// Index into ConfirmGapMin. It stops at the last entry, so the final interval repeats
        /// forever.
        /// </summary>
        private int level;
        private long nextMs;

        /// <summary>
        /// nextMs starts at 0, so the first confirmation is allowed immediately.
        /// </summary>
        internal bool Allowed(long now) => now >= nextMs;
        internal long NextMs => nextMs;

        internal void Passed(long now, AutoParams p) {
            // ConfirmGapMin must be non-empty. With {1, 5, 15}, successive passes schedule gaps of
            // 1, 5, 15, 15… minutes, each converted through AutoSelectorCore.Minutes.
            nextMs = now + AutoSelectorCore.Minutes(p.ConfirmGapMin[Math.Min(level, p.ConfirmGapMin.Length - 1)]);
            level = Math.Min(level + 1, p.ConfirmGapMin.Length - 1);
        }

        internal void Reset() {
            level = 0;
            nextMs = 0;
        }
    }

    internal sealed class AutoCutWatch {
        internal const int SignalsNeeded = 3;
        internal const int Samples = 5;
        internal const int FailsNeeded = 2;
        internal const int HistorySamples = 10;
        internal const long WindowMs = 300000;      // 5 минут
        internal const long SampleGapMs = 6000;     // 0→6→12 с

        /// <summary>
        /// Timestamps of recent signals, trimmed to the last WindowMs.
        /// </summary>
        private readonly System.Collections.Generic.Queue<long> signals = new System.Collections.Generic.Queue<long>();
        /// <summary>
        /// (time, ok) sample results, limited to HistorySamples and to the window. They survive
        /// between series.
        /// </summary>
        private readonly System.Collections.Generic.Queue<System.Collections.Generic.KeyValuePair<long, bool>> history =
            new System.Collections.Generic.Queue<System.Collections.Generic.KeyValuePair<long, bool>>();
        private bool running;
        private int done;
        private long nextMs;

        // 3 сигнала за окно → серия из 5 замеров; 2+ фейла в истории окна → true.
        internal void Signal(long now) {
            signals.Enqueue(now);
            // The just-added signal has age 0, so Peek never runs on an empty queue.
            while (now - signals.Peek() >= WindowMs) {
                signals.Dequeue();
            }
            // During a series, signals only accumulate and do not restart it.
            if (running || signals.Count < SignalsNeeded) {
                return;
            }
            running = true;
            done = 0;
            // The first sample is due at once.
            nextMs = now;
        }

        internal bool SampleDue(long now) => running && now >= nextMs;

        /// <summary>
        /// Meant to be called when SampleDue is true. It returns true when failures in history
        /// reach FailsNeeded.
        /// </summary>
        internal bool Sample(bool ok, long now) {
            done++;
            history.Enqueue(new System.Collections.Generic.KeyValuePair<long, bool>(now, ok));
            // Drops entries beyond ten or older than five minutes. The new entry stays because its
            // age is zero.
            while (history.Count > HistorySamples || now - history.Peek().Key >= WindowMs) {
                history.Dequeue();
            }
            nextMs = now + SampleGapMs;
            // Failures count across series within the window. For example, fail at 0 s, ok at 6 s,
            // fail at 12 s returns true on the third sample and clears everything.
            if (history.Count(item => !item.Value) >= FailsNeeded) {
                Reset();
                return true;
            }
            // After five samples without enough failures, the series ends. The signals are
            // cleared, so three new signals are needed.
            if (done >= Samples) {
                EndSeries();
            }
            return false;
        }

        private void EndSeries() {
            signals.Clear();
            running = false;
            done = 0;
            nextMs = 0;
        }

        /// <summary>
        /// Unlike EndSeries, also forgets past sample results.
        /// </summary>
        internal void Reset() {
            EndSeries();
            history.Clear();
        }
    }

    /// <summary>
    /// Mutable record of one connection. Strings and the list default to non-null empty values.
    /// </summary>
    internal sealed class AutoConn {
        public string Id = "";
        public string Leaf = "";
        public bool Tcp = true;
        public long Down;
        public long Up;
        public long StartMs;
        public System.Collections.Generic.List<string> Chains = new System.Collections.Generic.List<string>();
        public string Process = "";
    }

    internal static class AutoStallProcess {
        internal const int BrowserMinConns = 3;

        // Системные и фоновые процессы.
        private static readonly System.Collections.Generic.HashSet<string> Background =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase) {
                "system", "svchost.exe", "lsass.exe", "services.exe", "wininit.exe", "explorer.exe",
                "dllhost.exe", "taskhostw.exe", "runtimebroker.exe", "backgroundtaskhost.exe",
                "searchhost.exe", "searchapp.exe", "searchui.exe", "searchindexer.exe",
                "startmenuexperiencehost.exe", "shellexperiencehost.exe", "textinputhost.exe",
                "widgets.exe", "widgetservice.exe", "phoneexperiencehost.exe", "yourphone.exe",
                "msmpeng.exe", "nissrv.exe", "mpcmdrun.exe", "mpdefendercoreservice.exe", "smartscreen.exe",
                "securityhealthservice.exe", "securityhealthsystray.exe", "sgrmbroker.exe",
                "compattelrunner.exe", "devicecensus.exe", "wermgr.exe", "werfault.exe",
                "wuauclt.exe", "usoclient.exe", "usocoreworker.exe", "musnotification.exe",
                "tiworker.exe", "trustedinstaller.exe", "wmiprvse.exe", "onedrive.exe",
                "onedrivestandaloneupdater.exe", "filecoauth.exe", "officeclicktorun.exe",
                "microsoftedgeupdate.exe", "googleupdate.exe", "msedgewebview2.exe",
                "zennemex.exe", "lanvilincore.exe", "zennemexlauncher.exe",
            };

        // Известные браузеры.
        private static readonly System.Collections.Generic.HashSet<string> Browsers =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase) {
                "chrome.exe", "msedge.exe", "firefox.exe", "opera.exe", "brave.exe", "vivaldi.exe",
                "browser.exe", "iexplore.exe", "arc.exe", "chromium.exe",
            };

        /// <summary>
        /// Strips everything up to the last backslash or slash, so "C:\\x\\chrome.exe" becomes
        /// "chrome.exe". Null or empty input gives "", which is in neither set.
        /// </summary>
        private static string FileOf(string process) {
            if (string.IsNullOrEmpty(process)) {
                return "";
            }
            int slash = process.LastIndexOfAny(new[] { '\\', '/' });
            return slash >= 0 ? process.Substring(slash + 1) : process;
        }

        /// <summary>
        /// Matching ignores case because both sets use OrdinalIgnoreCase.
        /// </summary>
        internal static bool IsBackground(string process) => Background.Contains(FileOf(process));
        internal static bool IsBrowser(string process) => Browsers.Contains(FileOf(process));
    }
}
