using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Sockets;
using System.IO.Compression;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;

namespace BraroLin {
  sealed partial class LanvilinForm : Form {
    static int AutoSvcProbePort {
      // Two ports below the direct inlet.
      get { return DirectProxyPort - 2; }
    }
    AutoSvcState AutoSvcStateOf(string id) {
      lock (autoGate) {
        AutoSvcState state;
        if (!autoSvcStates.TryGetValue(id, out state)) {
          // The state is created on first access under autoGate, so concurrent callers get the
          // same instance.
          autoSvcStates[id] = state = new AutoSvcState();
        }
        return state;
      }
    }
    AutoNetMemory AutoSvcNet() {
      AutoNetMemory net = AutoNet(true);
      lock (autoGate) {
        // The maps are filled lazily under autoGate with ordinal keys, so existing memory without
        // them still works.
        if (net.SvcBad == null) net.SvcBad = new Dictionary<string, AutoBadMark>(StringComparer.Ordinal);
        if (net.SvcHold == null) net.SvcHold = new Dictionary<string, long>(StringComparer.Ordinal);
        if (net.SvcPick == null) net.SvcPick = new Dictionary<string, AutoSvcPick>(StringComparer.Ordinal);
      }
      return net;
    }
    // Logging only, no moves: the shadow flag, or auto_svc_shadow where it may apply.
    bool AutoSvcShadow(bool shadowable) {
      return autoShadow || (shadowable && autoParams.SvcShadow);
    }

    // Several nodes in a row through the local proxy, the country wave: the whole country at
    // once would turn the probe into an artificial load.
    AutoNode AutoCountryWaves(List<AutoNode> candidates, string why, Dictionary<string, object> proxies, AutoNetMemory net, long now) {
      int parallel = Math.Max(1, autoParams.ProbeParallel);
      for (int offset = 0; offset < candidates.Count; offset += parallel) {
        // Batches are ProbeParallel wide. For example, 7 candidates with parallel 3 are probed as
        // 3, 3 and 1.
        var batch = candidates.Skip(offset).Take(parallel).ToList();
        Dictionary<string, AutoCheck> checks = AutoCheckMany(batch, null, 0);
        foreach (AutoNode candidate in batch) {
          // Every result in the batch is recorded before any switch, so probes that are never used
          // still feed the node history.
          AutoRecord(candidate, checks[candidate.Id]);
        }
        foreach (AutoNode candidate in batch) {
          // The first node in ladder order that passes and switches wins. The remaining batches
          // are not probed.
          if (checks[candidate.Id].Passed && AutoSwitch(candidate, why, false, proxies, checks[candidate.Id].Name)) {
            lock (autoGate) {
              net.LastNode = candidate.Id;
              net.LastMs = now;
            }
            return candidate;
          }
        }
      }
      return null;
    }

    void AutoCountryBack(List<AutoNode> pool, Dictionary<string, object> proxies) {
      long now = AutoNow();
      autoLastCountryMs = now;
      ICollection<string> filter = AutoCountryFilter();
      // With no country filter there is nothing to return to, so the fallback state is cleared.
      if (filter == null) { autoCountryFallback = false; return; }
      AutoNetMemory net = AutoNet(true);
      var ladder = AutoSelectorCore.Ladder(pool, autoRank).Where(n => AutoSelectorCore.Usable(n, net, autoHints, filter, now)).ToList();
      // First the main nodes of the country, then the bridges.
      AutoNode next = ladder.FirstOrDefault(n => n.Tier == "main") ?? ladder.FirstOrDefault();
      if (next == null) return;
      AutoCheck check = AutoCheckNode(next);
      AutoRecord(next, check);
      if (!check.Passed || !AutoSwitch(next, "country_back", false, proxies, check.Name)) return;
      // The fallback is cleared only after a successful switch. A failed attempt keeps it for the
      // next try.
      autoCountryFallback = false;
      lock (autoGate) {
        net.LastNode = next.Id;
        net.LastMs = now;
      }
    }

    void AutoShedMove(List<AutoNode> pool, Dictionary<string, object> proxies, AutoNode current, AutoNetMemory net) {
      long now = AutoNow();
      autoLastShedMs = now;
      var ladder = AutoSelectorCore.Ladder(pool, autoRank)
        .Where(n => n.Id != current.Id && !n.Shed && AutoSelectorCore.Usable(n, net, autoHints, AutoCountryFilter(), now)).ToList();
      AutoNode target = AutoSelectorCore.NextMains(ladder, null, null, 1).FirstOrDefault();
      if (target == null) return;
      AutoCheck check = AutoCheckNode(target);
      AutoRecord(target, check);
      if (check.Passed && AutoSwitch(target, "shed", false, proxies, check.Name)) {
        lock (autoGate) {
          net.LastNode = target.Id;
          net.LastMs = now;
        }
      }
    }

    void AutoFlakyNote(List<AutoNode> pool, Dictionary<string, object> proxies, AutoNode current) {
      if (autoShadow || current == null) return;
      long now = AutoNow();
      lock (autoGate) {
        autoFlaky.Note(current.Id, now, autoParams);
      }
      if (autoFlaky.InTrial) {
        AutoFlakyTick(pool, proxies, current);  // watching the trial node
        return;
      }
      if (autoFlaky.TrialDue(current.Id, now, autoParams)) {
        AutoFlakyTrial(pool, proxies, current, now);
      }
    }

    void AutoFlakyTrial(List<AutoNode> pool, Dictionary<string, object> proxies, AutoNode current, long now) {
      int count = autoFlaky.Count(current.Id, now, autoParams);
      lock (autoGate) {
        // The trial window is spent before the circuit check, so a held circuit also uses up the
        // window.
        autoFlaky.Tried(now);  // the window is spent whether or not the move succeeds
      }
      if (autoCircuit.Held(now)) {
        HostLog("[auto] \"" + autoCurrentName + "\": " + count + " confirmed signals in " + autoParams.FlakyWindowMin
          + " min, but the circuit is held - no trial move");
        return;
      }
      AutoNetMemory net = AutoNet(true);
      var ladder = AutoSelectorCore.Ladder(pool, autoRank)
        .Where(n => n.Id != current.Id && AutoSelectorCore.Usable(n, net, autoHints, AutoCountryFilter(), now)).ToList();
      // Two candidates at most, and the current node's entry bridge goes last.
      var candidates = AutoSelectorCore.NextMains(ladder, null, new[] { AutoSelectorCore.EntryOf(current) }, 2);
      HostLog("[auto] \"" + autoCurrentName + "\": " + count + " signals passed the confirmation in " + autoParams.FlakyWindowMin
        + " min - trying another node (" + candidates.Count + " candidate(s))");
      Dictionary<string, AutoCheck> checks = AutoCheckMany(candidates, null, 0);
      foreach (AutoNode candidate in candidates) {
        AutoCheck check = checks[candidate.Id];
        AutoRecord(candidate, check);
        if (!check.Passed) continue;
        bool moved = AutoSwitch(candidate, "flaky_trial", false, proxies, check.Name);
        if (moved) {
          lock (autoGate) {
            autoFlaky.StartTrial(current.Id, candidate.Id, now, autoParams);
            // The gap state starts fresh on the trial node.
            autoGap.Reset();
            net.LastNode = candidate.Id;
            net.LastMs = now;
          }
          HostLog("[auto] trial on \"" + check.Name + "\" for " + autoParams.FlakyTrialMin + " min, back if "
            + autoFlaky.TrialLimit + " confirmed signals there");
          return;
        }
      }
      AutoEvent(current.Id, null, "flaky_stay", null, false);
      HostLog("[auto] no other node passed the probe - staying on \"" + autoCurrentName + "\"");
    }

    // The trial node's verdict: back or stay. True - a final verdict has been given.
    bool AutoFlakyTick(List<AutoNode> pool, Dictionary<string, object> proxies, AutoNode current) {
      long now = AutoNow();
      string verdict = autoFlaky.Verdict(current.Id, now, autoParams);
      if (verdict == null) return false;
      // Both ids are read before EndTrial, which ends the trial state.
      string from = autoFlaky.TrialFrom;
      string trialTo = autoFlaky.TrialTo;
      lock (autoGate) {
        autoFlaky.EndTrial();
      }
      // "gone" returns false: no verdict on the nodes is given.
      if (verdict == "gone") {
        HostLog("[auto] trial on \"" + trialTo + "\" ended: the node was changed by something else");
        return false;
      }
      if (verdict == "kept") {
        AutoEvent(trialTo, null, "flaky_kept", null, false);
        HostLog("[auto] trial on \"" + autoCurrentName + "\" passed - staying");
        return false;
      }
      AutoNetMemory net = AutoNet(true);
      // A node that has left the pool or is no longer usable is not returned to. The trial node
      // stays.
      AutoNode back = pool.FirstOrDefault(n => n.Id == from);
      if (back != null && AutoSelectorCore.Usable(back, net, autoHints, AutoCountryFilter(), now)) {
        AutoCheck check = AutoCheckNode(back);
        AutoRecord(back, check);
        if (check.Passed && AutoSwitch(back, "flaky_back", false, proxies, check.Name)) {
          lock (autoGate) {
            net.LastNode = back.Id;
            net.LastMs = now;
          }
          HostLog("[auto] trial node was no better - back on \"" + check.Name + "\"");
          return true;
        }
      }
      AutoEvent(trialTo, null, "flaky_stay", null, false);
      HostLog("[auto] trial node was no better, but \"" + from + "\" did not pass the probe - staying");
      return true;
    }

    // Background "is there better": runs only while there was input at the desktop within the
    // last 10 minutes and the current leaves carry traffic; a node is taken if its RTT is
    // clearly lower or, on heavy but slow traffic, its measured speed is clearly higher.
    void AutoImprove(List<AutoNode> pool, Dictionary<string, object> proxies, AutoNode current, AutoNetMemory net) {
      long now = AutoNow();
      autoLastImproveMs = now;
      // 600 s is the 10 minutes of desktop input.
      if (AutoInputIdleSeconds() > 600) return;
      long traffic;
      lock (autoGate) {
        List<string> leaves = AutoCurrentLeaves();
        traffic = leaves.Sum(l => autoMeter.ReceivedSince(l, now - 60000));
      }
      if (traffic <= 0) return;  // nobody is using the VPN - there is nothing to compare quality on
      bool heavy = traffic >= autoParams.LearnBytesPerMin;
      // This converts bytes received in the last minute to Mbit/s. For example, 45,000,000 bytes
      // gives 45e6 * 8 / 60 / 1e6 = 6 Mbit/s.
      double mbps = traffic * 8.0 / 60.0 / 1000000.0;
      AutoCheck currentCheck = AutoCheckNode(current);
      // A probe with no data returns before anything is recorded. A probe that has data but fails
      // is recorded first and then stops the search.
      if (!currentCheck.Ok) return;  // no data - no reason to move
      AutoRecord(current, currentCheck);
      if (!currentCheck.Passed) return;  // the node no longer passes the check
      bool worthSpeed = heavy && mbps < autoParams.ImproveSlowMbps;
      // The search goes on only for heavy, slow traffic or for an RTT above ImproveRttMs.
      if (!worthSpeed && currentCheck.Rtt <= autoParams.ImproveRttMs) return;
      var ladder = AutoSelectorCore.Ladder(pool, autoRank)
        .Where(n => n.Id != current.Id && AutoSelectorCore.Usable(n, net, autoHints, AutoCountryFilter(), now)).ToList();
      // The bridge the search started from is not compared with the current one - on a hop of
      // the same provider that is meaningless and the comparison lies.
      var candidates = AutoSelectorCore.NextMains(ladder, null, new[] { AutoSelectorCore.EntryOf(current) }, autoParams.ImproveProbes);
      Dictionary<string, AutoCheck> checks = AutoCheckMany(candidates, null, 0);
      foreach (AutoNode candidate in candidates) {
        AutoCheck check = checks[candidate.Id];
        AutoRecord(candidate, check);
        if (!check.Passed) continue;
        // This needs an absolute gain. For example, current 180 ms and candidate 120 ms give a 60
        // ms gain, which must reach ImproveRttGainMs.
        bool better = currentCheck.Rtt - check.Rtt >= autoParams.ImproveRttGainMs;
        if (!better && worthSpeed) {
          bool candDead;
          double candMbps = AutoMeasure(candidate, check.Name, CoreCheckTimeoutMs, out candDead);
          // A candidate whose speed measurement stalled never counts as faster. For example, with
          // 6 Mbit/s now and a ratio of 1.5, the candidate needs 9 Mbit/s.
          better = !candDead && candMbps > 0 && candMbps >= mbps * autoParams.ImproveSpeedRatio;
        }
        if (!better) continue;
        if (AutoSwitch(candidate, "better", false, proxies, check.Name)) {
          lock (autoGate) {
            net.LastNode = candidate.Id;
            net.LastMs = now;
          }
          return;  // one move per cycle, the next check on the next cycle
        }
      }
    }

    // UDP flows in the controller connection table.
    static bool AutoHasUdpFlows() {
      string body = ReadControllerJson(ControllerConnectionsUrl, 3000);
      // This is a plain text search in the controller JSON. An empty or failed read counts as no
      // UDP flows.
      return !string.IsNullOrEmpty(body) && body.IndexOf("\"network\":\"udp\"", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    // A return to the auto group may come from the UI while an auto cycle runs: the
    // exclusivity is waited for no longer than 3 s, otherwise the check is skipped.
    object AutoPrepareReturn(Dictionary<string, object> payload) {
      if (!AutoModeOn() || autoShadow || !mihomoShouldRun || coreStartInProgress
        || string.IsNullOrEmpty(autoGroupName)) return true;
      if (Get(payload, "group") != watchdogPrimaryGroup || Get(payload, "proxy") != autoGroupName) return true;
      bool acquired = false;
      try {
        var gateWatch = Stopwatch.StartNew();
        // Spin on autoBusy in 50 ms steps for at most 3 s. acquired is true only when this call
        // moved the flag from 0 to 1, so the finally block releases only a flag this call took.
        while (!(acquired = Interlocked.CompareExchange(ref autoBusy, 1, 0) == 0) && gateWatch.ElapsedMilliseconds < 3000) {
          Thread.Sleep(50);
        }
        if (acquired) {
          AutoPrepareReturnCore();
        }
      } catch (Exception error) {
        // The whole point is to never fail mode selection, a plain return is still possible.
        HostLog("[auto] return check failed: " + error.Message);
      } finally {
        if (acquired) {
          Interlocked.Exchange(ref autoBusy, 0);
        }
      }
      return true;
    }

    // The body of the return check, run only under the exclusivity (AutoTick or
    // AutoPrepareReturn) - through autoBusy, not while holding autoGate (it is taken briefly
    // only for the shared net memory and the current node).
    void AutoPrepareReturnCore() {
      Dictionary<string, object> proxies = ReadControllerProxies();
      if (proxies == null || AutoPrimarySelected(proxies) == autoGroupName || !AutoProfileReady(proxies)) return;
      List<AutoNode> pool = AutoUsablePool(proxies);
      if (pool.Count == 0) return;
      long now = AutoNow();
      AutoNetMemory net = AutoNet(true);
      // No return check runs while now is before WlUntilMs.
      if (net.WlUntilMs > now) return;
      Func<AutoNode, bool> usable = n => AutoSelectorCore.Usable(n, net, autoHints, AutoCountryFilter(), now);
      List<AutoNode> ladder = AutoSelectorCore.Ladder(pool, autoRank);
      bool fromMemory;
      AutoNode candidate = AutoSelectorCore.StartNode(ladder, net, usable, out fromMemory);
      if (candidate == null) return;
      AutoCheck check = AutoCheckNode(candidate);
      if (!check.Passed) {
        string refused = candidate.Id;
        // A node is marked bad only when its probe gave no data and the network verdict blames the
        // node.
        if (!check.Ok && AutoNetVerdict() == "node") {
          lock (autoGate) {
            AutoSelectorCore.MarkBad(net, candidate, autoParams, now);
          }
        }
        List<AutoNode> fallback = ladder.Where(n => n.Id != refused && usable(n)).ToList();
        // Up to three mains and one bridge, no more than four probes.
        var batch = fallback.Where(n => n.Tier != "bridge").Take(3)
          .Concat(fallback.Where(n => n.Tier == "bridge").Take(1)).ToList();
        Dictionary<string, AutoCheck> checks = AutoCheckMany(batch, null, 0);
        candidate = batch.FirstOrDefault(n => checks[n.Id].Passed);
        if (candidate == null) {
          HostLog("[auto] return to \"" + autoGroupName + "\": \"" + refused + "\" and the next nodes did not pass the check");
          return;
        }
        check = checks[candidate.Id];
      }
      // If pinning fails, the current-node state and net memory are left unchanged.
      if (!AutoPin(check.Name, proxies)) return;
      lock (autoGate) {
        autoCurrentId = candidate.Id;
        autoCurrentName = check.Name;
        net.LastNode = candidate.Id;
        net.LastMs = now;
      }
      HostLog("[auto] return to \"" + autoGroupName + "\": \"" + check.Name + "\" passed the check (" + check.Rtt + " ms)");
    }

    object AutoBadPress(Dictionary<string, object> payload) {
      // The second press: a clean rejection, not a second queued pass. The page waits for
      // the current result (short polling), nothing is lost.
      if (Interlocked.CompareExchange(ref autoBadBusy, 1, 0) != 0) {
        throw new InvalidOperationException("busy");
      }
      bool acquired = false;
      try {
        var busyWatch = Stopwatch.StartNew();
        // This press waits up to 20 s for an auto cycle or a return check to finish. If the wait
        // runs out it reports busy instead of running unguarded.
        while (!(acquired = Interlocked.CompareExchange(ref autoBusy, 1, 0) == 0) && busyWatch.ElapsedMilliseconds < 20000) {
          Thread.Sleep(50);
        }
        if (!acquired) {
          throw new InvalidOperationException("busy");
        }
        return AutoBadPressCore(payload);
      } finally {
        if (acquired) {
          Interlocked.Exchange(ref autoBusy, 0);
        }
        // This always clears the press flag, even when autoBusy was never acquired, so a timed-out
        // press does not block later presses.
        Interlocked.Exchange(ref autoBadBusy, 0);
      }
    }

    // The body of a manual bad press, under the shared exclusivity (the second press is
    // rejected earlier with busy).
    object AutoBadPressCore(Dictionary<string, object> payload) {
      var watch = Stopwatch.StartNew();
      long now = AutoNow();
      Dictionary<string, object> proxies = ReadControllerProxies();
      if (proxies == null || !mihomoShouldRun) {
        throw new InvalidOperationException("VPN не подключён");
      }
      // If the user picked a node by hand the press is about the pick, not the auto group.
      string primary = watchdogPrimaryGroup;
      // Dictionary.ContainsKey throws on a null key, hence the ?? "".
      Dictionary<string, object> primaryProxy = proxies.ContainsKey(primary ?? "") ? proxies[primary] as Dictionary<string, object> : null;
      bool manual = primaryProxy == null
        || Convert.ToString(primaryProxy.ContainsKey("now") ? primaryProxy["now"] : "") != autoGroupName;
      List<AutoNode> pool = AutoUsablePool(proxies);
      // The leaf is looked up under the hand-picked group or the auto group, depending on which
      // one the press is about.
      string leaf = FindWatchdogLeaf(proxies, manual ? primary : autoGroupName);
      AutoNode current = pool.FirstOrDefault(n => n.Names.Contains(leaf))
        ?? pool.FirstOrDefault(n => n.Id == autoCurrentId);
      AutoNetMemory net = AutoNet(true);
      List<AutoNode> ladder = AutoSelectorCore.Ladder(pool, autoRank)
        .Where(n => (current == null || n.Id != current.Id) && AutoSelectorCore.Usable(n, net, autoHints, AutoCountryFilter(), now)).ToList();
      // The bridge the current node was left from is last across mains and bridges, so the
      // move does not bounce back.
      AutoNode target = current != null
        ? AutoSelectorCore.NextMains(ladder, null, new[] { AutoSelectorCore.EntryOf(current) }, 1).FirstOrDefault()
        : null;
      // This falls back first to any main, then to the first usable node, bridges included.
      target = target ?? (AutoSelectorCore.NextMains(ladder, null, null, 1).FirstOrDefault() ?? ladder.FirstOrDefault());
      List<object> services = manual ? new List<object>() : AutoSvcBadPress();
      AutoNode switched = null;
      if (!manual && target != null && current != null) {
        // A bad press marks the current node slow for a while.
        lock (autoGate) {
          // The cast to long happens before the multiplications, so the millisecond count cannot
          // overflow int. For example, 2 hours gives now + 7,200,000.
          net.Slow[current.Id] = now + (long)autoParams.UserBadSlowHours * 3600 * 1000;
        }
        // Switching is forced (true). In shadow mode the switch is logged, but switched stays
        // null.
        if (AutoSwitch(target, "user_bad", true, proxies, null) && !autoShadow) {
          switched = target;
        }
      }
      bool direct = AutoControlCheck();
      double directMbps = !direct ? 0
        : autoParams.SpeedUrlDirect.Length > 0
          ? AutoDownloadMbps(IsLocalTcpEndpointReachable(DirectProxyPort) ? DirectProxyPort : 0, 3000, autoParams.SpeedUrlDirect)
          : -1;
      // The probe batch: the current node, the target, then the ladder, eight nodes at most.
      var probeBatch = new List<AutoNode>();
      if (current != null) probeBatch.Add(current);
      if (target != null) probeBatch.Add(target);
      foreach (AutoNode n in ladder) {
        if (probeBatch.Count >= 8) break;
        // Contains compares node references, so current and target are not added twice.
        if (!probeBatch.Contains(n)) probeBatch.Add(n);
      }
      Dictionary<string, AutoCheck> checks = AutoCheckMany(probeBatch, null, autoParams.ProbeParallel);
      foreach (AutoNode n in probeBatch) {
        AutoRecord(n, checks[n.Id]);
      }
      // A node counts as alive only if it was probed in this press and its check is Ok.
      Func<AutoNode, bool> alive = n => checks.ContainsKey(n.Id) && checks[n.Id].Ok;
      AutoNode aliveBest = probeBatch.Where(n => n != current && alive(n)).OrderBy(n => checks[n.Id].Rtt).FirstOrDefault();
      // Speed of the current node, the target and the best alive node, while 15 s are not
      // spent. Only plausible numbers go into the comparison.
      Dictionary<string, double> speed = new Dictionary<string, double>();
      var speedBatch = new List<AutoNode>();
      foreach (AutoNode n in new[] { current, switched ?? target, aliveBest }) {
        if (n != null && !speedBatch.Contains(n)) speedBatch.Add(n);
      }
      foreach (AutoNode n in speedBatch) {
        // The 15 s budget is checked only before each measurement starts, so the last measurement
        // can run past it.
        if (watch.ElapsedMilliseconds > 15000) break;
        if (!alive(n)) {
          speed[n.Id] = 0;
          continue;
        }
        bool dead;
        double mbps = AutoMeasure(n, checks[n.Id].Name, CoreCheckTimeoutMs, out dead);
        if (dead) {
          // A stalled measurement counts the node as not alive.
          checks[n.Id] = new AutoCheck { Name = checks[n.Id].Name, AtMs = AutoNow() };
          speed[n.Id] = 0;
        } else if (mbps >= 0) {
          speed[n.Id] = mbps;
        }
      }
      // This is recomputed because the speed loop may have marked nodes as not alive since the
      // first ranking.
      aliveBest = probeBatch.Where(n => n != current && alive(n)).OrderBy(n => checks[n.Id].Rtt).FirstOrDefault();
      // If the switched node is not alive, switch once more to the best alive candidate.
      if (switched != null && !alive(switched) && aliveBest != null && aliveBest != switched
        && AutoSwitch(aliveBest, "user_bad", true, proxies, checks[aliveBest.Id].Name)) {
        switched = aliveBest;
      }
      var candidateOut = new List<object>();
      foreach (AutoNode n in probeBatch) {
        AutoCheck ch = checks[n.Id];
        var entry = new Dictionary<string, object> {
          { "node", n.Id }, { "ok", ch.Ok }, { "rtt", ch.Ok && ch.Rtt > 0 ? (object)ch.Rtt : null }
        };
        // mbps appears only for nodes that had a plausible measurement.
        if (speed.ContainsKey(n.Id)) entry["mbps"] = speed[n.Id];
        candidateOut.Add(entry);
      }
      double currentMbps = current != null && speed.ContainsKey(current.Id) ? speed[current.Id] : -1;
      AutoNode better = switched;
      if (manual) {
        bool currentOk = current != null && alive(current);
        better = speedBatch
          .Where(n => n != current && speed.ContainsKey(n.Id) && speed[n.Id] > 0
            && (!currentOk || currentMbps <= 0 || speed[n.Id] >= currentMbps * autoParams.BadBetter))
          .OrderByDescending(n => speed[n.Id]).FirstOrDefault()
          ?? (!currentOk ? aliveBest : null);
      }
      double betterMbps = better != null && speed.ContainsKey(better.Id) ? speed[better.Id] : -1;
      string verdict;
      // directMbps of -1 means no direct speed URL was set, so the speed was not measured. Only a
      // dead direct line or a measured rate below 1 Mbit/s gives "network".
      if (!direct || (directMbps >= 0 && directMbps < 1)) verdict = "network";
      else if (manual) verdict = better != null ? "manual_better" : "best";
      else verdict = switched != null ? "switched" : "best";
      var badPressLog = new Dictionary<string, object> {
        { "t", now / 1000 }, { "direct_ok", direct },
        { "current", current != null ? (object)current.Id : null }, { "manual", manual },
        { "nodes", candidateOut }, { "switched_to", switched != null ? (object)switched.Id : null }
      };
      // direct_mbps is logged only when it was measured.
      if (directMbps >= 0) badPressLog["direct_mbps"] = directMbps;
      if (services.Count > 0) badPressLog["services"] = services;
      autoLastBadPress = new Dictionary<string, object> {
        { "verdict", verdict }, { "badPress", badPressLog }
      };
      HostLog("[auto] bad press: " + verdict + " in " + watch.ElapsedMilliseconds + " ms (direct "
        + (direct ? directMbps + " Mbit/s" : "dead") + ")");
      return new Dictionary<string, object> {
        { "verdict", verdict }, { "badPress", badPressLog },
        { "services", services },
        { "oldMbps", currentMbps >= 0 ? (object)currentMbps : null },
        { "newMbps", betterMbps >= 0 ? (object)betterMbps : null },
        { "better", better == null ? null : new Dictionary<string, object> {
          { "id", better.Id }, { "name", better.Names[0] }, { "country", better.Country }, { "countryName", better.CountryName }
        } }
      };
    }
  }
}
