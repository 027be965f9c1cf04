/*
 * Chooses and maintains the active proxy node in automatic mode. It picks a start node, confirms
 * suspected failures of the current node, searches for a live replacement in waves, returns from
 * bridge-tier nodes to main-tier ones, handles a mobile-network whitelist state and enforces a
 * country preference. Candidates always come from a ranked ladder built from the pool and filtered
 * by a usability predicate. Probe results go to AutoRecord, and only results that are not Ok and
 * did not overlap sleep are marked bad in the per-network memory. Writes to that memory and to
 * autoCurrentName happen while holding autoGate; the taken flag makes the finally block release
 * only a lock that was actually acquired. In shadow mode the logic runs and logs events but does
 * not switch or pin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace BraroLin
{
    // Автовыбор узла: старт, подтверждение сигналов, отказ и поиск замены,
    // возврат с моста, whitelist mobile, страна из настроек.
    internal sealed partial class LanvilinForm
    {
        /// <summary>
        /// Starts a selection session by stamping the start time and network key, then picking a
        /// start node from the ladder and the per-network memory. If there is no current node, or
        /// the whitelist hold is active, it switches to the start node unchecked. Otherwise it
        /// switches only after the start node passes a probe. It then probes the current node
        /// together with up to two main-tier candidates when on a bridge. A current node that does
        /// not answer goes to AutoDeadFlow as a connect failure. When no start node is found the
        /// method returns without doing anything.
        /// </summary>
        private void AutoStartSelection(List<AutoNode> pool, Dictionary<string, object> proxies, string why)
        {
            long now = AutoNow();
            autoLastStartMs = now;
            autoSessionNet = AutoNetworkKey();
            AutoNetMemory net = AutoNet(true);
            // Captures now, net and the country filter once, so every usability test in this call
            // uses the same moment and memory.
            Func<AutoNode, bool> usable = n => AutoSelectorCore.Usable(n, net, autoHints, AutoCountryFilter(), now);
            List<AutoNode> ladder = AutoSelectorCore.Ladder(pool, autoRank);
            bool fromMemory;
            AutoNode start = AutoSelectorCore.StartNode(ladder, net, usable, out fromMemory);
            if (start == null) return;
            AutoNode current = pool.FirstOrDefault(n => n.Id == autoCurrentId);
            Dictionary<string, AutoCheck> checks = null;
            string refusedId = null;
            // Shadow mode only logs the switch that would have happened, then keeps the current
            // node as the effective start.
            if (autoShadow)
            {
                if (current != null && current.Id != start.Id) AutoEvent(current.Id, start.Id, why, null, false, null);
                if (current != null) start = current;
            }
            else if (start.Id != autoCurrentId)
            {
                // With no current node to fall back on, or while the whitelist hold runs, there is
                // nothing to compare against, so the switch is made without a probe.
                if (current == null || net.WlUntilMs > now) AutoSwitch(start, why, false, proxies, null, null);
                else
                {
                    checks = new Dictionary<string, AutoCheck>(StringComparer.Ordinal);
                    AutoCheck startCheck = AutoCheckNode(start);
                    checks[start.Id] = startCheck;
                    // Moving from a bridge-tier current node to a main-tier start node also
                    // requires AutoQuietCheck. If that fails, bridgeIn is true and no switch is
                    // attempted, even though the start node passed.
                    bool bridgeIn = startCheck.Passed && current.Tier == "bridge" && start.Tier == "main" && !AutoQuietCheck(start, startCheck.Name);
                    bool switched = startCheck.Passed && !bridgeIn && AutoSwitch(start, why, false, proxies, startCheck.Name, "connect_check");
                    // A start node that passed but was not switched to goes into refusedId, so the
                    // bridge-return candidates further down skip it.
                    if (startCheck.Passed && !switched) refusedId = start.Id;
                    if (!startCheck.Passed)
                    {
                        // The start node failed, so the current node is probed to decide whether
                        // staying is possible at all.
                        AutoCheck currentCheck = AutoCheckNode(current);
                        checks[current.Id] = currentCheck;
                        if (!currentCheck.Ok)
                        {
                            // Текущий флаг тоже не открывается - переход не жадничает
                            AutoDeadFlow(pool, proxies, current, null, checks,
                                null, false, true);
                            return;
                        }
                        // Ok is weaker than Passed: a check can be Ok yet not Passed when only
                        // fast_all answered. Only a not-Ok result is marked bad, and only if
                        // AutoSleepSpoiled says its probe did not overlap sleep.
                        if (!startCheck.Ok && !AutoSleepSpoiled(startCheck.StartMs))
                        {
                            bool got = false;
                            try
                            {
                                Monitor.Enter(autoGate, ref got);
                                AutoSelectorCore.MarkBad(net, start, autoParams, now);
                            }
                            finally { if (got) Monitor.Exit(autoGate); }
                        }
                        HostLog("[auto] start kept \"" + autoCurrentName + "\": \"" + startCheck.Name + "\" did not pass the check");
                        // Only when the current node is a bridge and the failed start node was
                        // main-tier are the next two usable main-tier nodes probed, one at a time.
                        // The first one that passes and is switched to ends the search.
                        if (current.Tier == "bridge" && start.Tier == "main")
                        {
                            // Стартовый прямой не прошёл, но следующие прямые в колодке могут быть живы
                            List<AutoNode> nextDirects = AutoSelectorCore.NextMains(
                                ladder.Where(usable).ToList(), new[] { start.Id }, null, 2);
                            HostLog("[auto] start on the bridge (" + why + "): next directs to check - "
                                + (nextDirects.Count == 0 ? "none usable (ladder " + ladder.Count
                                    + ", mains " + ladder.Count(n => n.Tier == "main") + ")" : string.Join(", ",
                                    nextDirects.Select(n => "\"" + n.Names[0] + "\"").ToArray())));
                            foreach (AutoNode nextDirect in nextDirects)
                            {
                                AutoCheck directCheck = AutoCheckNode(nextDirect);
                                checks[nextDirect.Id] = directCheck;
                                // A node that passes but whose switch is refused does not stop the
                                // loop; the next direct node is tried.
                                if (directCheck.Passed && AutoSwitch(nextDirect, why, false, proxies, directCheck.Name, "connect_check"))
                                {
                                    switched = true;
                                    HostLog("[auto] start: next direct \"" + directCheck.Name + "\" passed - leaving the bridge");
                                    break;
                                }
                                HostLog("[auto] start: next direct \"" + directCheck.Name + "\" " + (directCheck.Passed ? "passed, but the switch was refused"
                                    : directCheck.Ok ? "answered only fast_all" : "did not pass") + " in " + (directCheck.AtMs - directCheck.StartMs) + " ms"
                                    + (directCheck.Curtain ? " (light probe passed)" : ""));
                                // Uses the same marking rule as for the start node: not Ok and not
                                // spoiled by sleep.
                                if (!directCheck.Ok && !AutoSleepSpoiled(directCheck.StartMs))
                                {
                                    bool got = false;
                                    try
                                    {
                                        Monitor.Enter(autoGate, ref got);
                                        AutoSelectorCore.MarkBad(net, nextDirect, autoParams, now);
                                    }
                                    finally { if (got) Monitor.Exit(autoGate); }
                                }
                            }
                        }
                        else if (current.Tier != "main")
                            HostLog("[auto] start kept on \"" + autoCurrentName + "\" (tier " + current.Tier
                                + ", start tier " + start.Tier + ") - next directs not tried");
                    }
                    // If no switch happened and nothing is pinned yet, the current name is pinned
                    // when AutoPickTemplate allows it for these proxies.
                    if (!switched && !autoPinned && AutoPickTemplate(proxies)) AutoPin(autoCurrentName, proxies);
                }
            }
            else if (!autoPinned && AutoPickTemplate(proxies))
                AutoPin(autoCurrentName, proxies);

            // Re-reads the current node because AutoSwitch may have changed autoCurrentId. It
            // falls back to start when that id is not in the pool.
            current = pool.FirstOrDefault(n => n.Id == autoCurrentId) ?? start;
            // While the whitelist hold is active, the rest of the session is skipped. The mode is
            // turned on if needed and one exit check is run.
            if (net.WlUntilMs > now)
            {
                if (!autoWhitelist) AutoSetWhitelist(true, net);
                AutoWhitelistExitCheck();
                return;
            }
            // The hold has expired, so leaving whitelist mode lets the probes below judge the node
            // normally.
            if (autoWhitelist) AutoSetWhitelist(false, net);

            // Кандидаты возврата с моста
            List<AutoNode> next = ladder.Where(n => n.Id != current.Id && n.Id != refusedId && usable(n)).ToList();
            // Return candidates exist only on a bridge: up to two main-tier nodes from the usable
            // ladder, excluding the current and refused nodes. Elsewhere the list is empty and
            // only the current node is probed.
            List<AutoNode> mains = current.Tier == "bridge" ? AutoSelectorCore.NextMains(next, null, null, 2) : new List<AutoNode>();
            List<AutoNode> nodes = new List<AutoNode>(mains);
            // Probes the current node and the candidates together, handing over the earlier
            // checks. Any earlier result missing from the returned map is then copied in, so the
            // dead flow and the records below see every probe made in this call.
            Dictionary<string, AutoCheck> allChecks = AutoCheckMany(new[] { current }.Concat(nodes), checks, 0);
            if (checks != null) foreach (KeyValuePair<string, AutoCheck> kv in checks) if (!allChecks.ContainsKey(kv.Key)) allChecks[kv.Key] = kv.Value;
            AutoCheck currentResult = allChecks[current.Id];
            // A current node that does not answer goes to AutoDeadFlow as a connect failure. That
            // method discards sleep overlaps and client-network outages before marking anything.
            if (!currentResult.Ok)
            {
                // Текущий флаг не открывается: второе мнение, настоящая смерть - полный путь
                AutoDeadFlow(pool, proxies, current, null, allChecks, null, false, true);
                return;
            }
            // The start node's earlier check is recorded here only when start is neither the
            // current node nor one of the mains. Those are recorded in the loop below, so each
            // probe is recorded once.
            if (checks != null && checks.ContainsKey(start.Id) && start.Id != current.Id && !mains.Any(n => n.Id == start.Id))
                AutoRecord(start, checks[start.Id]);
            foreach (AutoNode n in new[] { current }.Concat(nodes))
            {
                AutoRecord(n, allChecks[n.Id]);
                // Example: a main candidate that returned not Ok, with no sleep overlap, is marked
                // bad for this network. One that answered only fast_all is Ok and stays unmarked.
                if (!allChecks[n.Id].Ok && !AutoSleepSpoiled(allChecks[n.Id].StartMs))
                {
                    bool got = false;
                    try
                    {
                        Monitor.Enter(autoGate, ref got);
                        AutoSelectorCore.MarkBad(net, n, autoParams, now);
                    }
                    finally { if (got) Monitor.Exit(autoGate); }
                }
            }
            // The probe can report a different member name than autoCurrentName. If pinning that
            // name succeeds, the stored name is updated to it under the gate.
            if (!autoShadow && currentResult.Name != autoCurrentName && AutoPin(currentResult.Name, proxies))
            {
                bool got = false;
                try
                {
                    Monitor.Enter(autoGate, ref got);
                    autoCurrentName = currentResult.Name;
                }
                finally { if (got) Monitor.Exit(autoGate); }
            }
            // LastNode and LastMs are skipped only when autoCurrentId is missing from the pool and
            // current fell back to start. This way the memory does not record a node that is not
            // in use, except in shadow mode.
            if (autoShadow || current.Id == autoCurrentId)
            {
                bool got = false;
                try
                {
                    Monitor.Enter(autoGate, ref got);
                    net.LastNode = current.Id; net.LastMs = now;
                }
                finally { if (got) Monitor.Exit(autoGate); }
            }
            // На мосту: первый рабочий прямой - наружу
            if (current.Tier != "bridge") { AutoSelectorCore.OffBridge(net); return; }
            // On a bridge, the first main candidate that passed and also passes the quiet check is
            // left to through AutoBridgeOut. Otherwise OnBridge is called with the network memory
            // and the current time.
            AutoNode back = mains.FirstOrDefault(n => allChecks[n.Id].Passed && AutoQuietCheck(n, allChecks[n.Id].Name));
            if (back != null) AutoBridgeOut(back, allChecks[back.Id].Name, net, proxies);
            else AutoSelectorCore.OnBridge(net, autoParams, now);
        }

        /// <summary>
        /// Schedules another connect check 5 seconds from now, at most 3 times; nothing in this
        /// method lowers autoConnectRetries. Example: the third call raises the count to 3 and logs
        /// 3/3. A fourth call logs that no retries are left and schedules nothing.
        /// </summary>
        private void AutoConnectRetryLater(string why)
        {
            if (autoConnectRetries >= 3) { HostLog("[auto] connect check: " + why + ", no retries left - staying"); return; }
            autoConnectRetries++;
            autoConnectRetryAtMs = AutoNow() + 5000L;
            HostLog("[auto] connect check: " + why + " - node not marked, checking again in "
                + 5 + " s (" + autoConnectRetries + "/" + 3 + ")");
        }

        // Повторная проверка коннекта; провал - в AutoDeadFlow
        private void AutoConnectRecheck(List<AutoNode> pool, Dictionary<string, object> proxies, AutoNode current)
        {
            HostLog("[auto] connect check again on \"" + autoCurrentName + "\"");
            // Probes the node again. A not-Ok result goes to AutoDeadFlow as a connect failure,
            // carrying only this check.
            AutoCheck recheck = AutoCheckNode(current);
            if (!recheck.Ok) { AutoDeadFlow(pool, proxies, current, null, new Dictionary<string, AutoCheck> { { current.Id, recheck } }, null, false, true); return; }
            // второй проход может вернуть иное имя: колодка и страна - по найденному, не по первому
            AutoRecord(current, recheck);
            if (!autoShadow && recheck.Name != autoCurrentName && AutoPin(recheck.Name, proxies))
            {
                bool got = false;
                try { Monitor.Enter(autoGate, ref got); autoCurrentName = recheck.Name; }
                finally { if (got) Monitor.Exit(autoGate); }
            }
        }

        // Сигнал на текущем узле - подозрение, не приговор: перепроба, провал - в AutoDeadFlow
        private void AutoConfirmCurrent(List<AutoNode> pool, Dictionary<string, object> proxies, AutoNode current, string kind)
        {
            HostLog("[auto] signal " + kind + " on \"" + autoCurrentName + "\" - confirming");
            // A signal only triggers a second probe. A not-Ok result goes to AutoDeadFlow with the
            // signal kind, so the dead flow may still pause and reprobe a node that was known
            // alive.
            AutoCheck second = AutoCheckNode(current);
            if (!second.Ok) { AutoDeadFlow(pool, proxies, current, kind, new Dictionary<string, AutoCheck> { { current.Id, second } }, null, false, false); return; }
            // Узел отвечает, но выхода в сеть через него нет - тоже отказ
            if ((kind == "w1" || kind == "f3" || kind == "d") && !AutoEgressCheck(second.Name, current))
            {
                // The egress failure is passed as whyOverride. In AutoDeadFlow this skips the
                // pause-and-reprobe step and becomes the reason handed to AutoSwitch.
                AutoDeadFlow(pool, proxies, current, kind, null, "egress", false, false);
                return;
            }
            long now = AutoNow();
            // Confirmation succeeded: autoGap.Passed moves the pacing forward and the circuit is
            // told of a good result. The log shows autoGap.NextMs in whole minutes using integer
            // division, so 90 s appears as 1.
            autoGap.Passed(now, autoParams);
            AutoRecord(current, second);
            autoCircuit.Ok();
            AutoEvent(current.Id, null, "confirm_ok", kind, second.AllFast, null);
            HostLog("[auto] \"" + second.Name + "\" passed the confirmation (" + second.Rtt + " ms) - staying, next not before " + ((autoGap.NextMs - now) / 60000) + " min");
            // If the name is unchanged, an fb signal with an allowed template runs AutoRetestAuto
            // instead of pinning.
            if (!autoShadow && second.Name != autoCurrentName && AutoPin(second.Name, proxies))
            {
                bool got = false;
                try
                {
                    Monitor.Enter(autoGate, ref got);
                    autoCurrentName = second.Name;
                }
                finally { if (got) Monitor.Exit(autoGate); }
            }
            else if (!autoShadow && kind == "fb" && AutoPickTemplate(proxies))
                AutoRetestAuto(proxies);
            // AutoFlakyNote runs on both confirmed-ok paths: here and after the reprobe in
            // AutoDeadFlow.
            AutoFlakyNote(pool, proxies, current);
        }

        // Подтверждённый отказ текущего узла: сон и сеть клиента не в счёт, иначе узел
        // метится и волнами ищется живой кандидат.
        // connect - провал при проверке коннекта; cutConfirmed - перепроба не нужна
        private void AutoDeadFlow(List<AutoNode> pool, Dictionary<string, object> proxies, AutoNode current, string kind,
            Dictionary<string, AutoCheck> checks, string whyOverride = null, bool cutConfirmed = false, bool connect = false)
        {
            long now = AutoNow();
            // The stamp is set on entry, before any early return, so failures that end up ignored
            // still update autoMainSignalMs.
            autoMainSignalMs = now;
            // If an earlier failed check of the current node overlapped sleep, the whole call does
            // nothing except possibly schedule a connect retry.
            if (checks != null && checks.TryGetValue(current.Id, out AutoCheck earlierCheck)
                && earlierCheck != null && !earlierCheck.Ok && AutoSleepSpoiled(earlierCheck.StartMs))
            {
                // Проба пересеклась со сном или первыми 10 с после него: провал не считается
                HostLog("[auto] \"" + autoCurrentName + "\" failed a probe that overlapped sleep or the first "
                    + "10 s after it - not a failure, nothing marked");
                if (connect) AutoConnectRetryLater("probe overlapped sleep");
                return;
            }
            // A verdict of "node" blames the node. Any other verdict ("wl" or "none" in these
            // logs) is treated as the client network, and nothing is marked.
            string verdict = AutoNetVerdict();
            if (verdict != "node")
            {
                // Вне туннеля нет сети или только белый список - сеть клиента, узел не виноват
                if (verdict == "wl" && !autoWhitelist) AutoSetWhitelist(true, AutoNet(true));
                // клиентская сеть - не жалоба на ноду: подтверждение растягивает темп
                autoGap.Passed(now, autoParams);
                HostLog("[auto] \"" + autoCurrentName + "\" failed the confirmation, but outside the tunnel it is "
                    + (verdict == "wl" ? "a whitelist" : "no internet") + " - client network, nothing marked");
                // Only a "none" verdict on a connect failure schedules a retry; a whitelist
                // verdict relies on whitelist mode instead.
                if (connect && verdict == "none") AutoConnectRetryLater("no internet outside the tunnel");
                return;
            }
            // The pause-and-reprobe step applies only when all of these hold: the failure came
            // from a signal (kind set), there is no override, cutConfirmed is false, and the node
            // was known alive. Connect failures carry a null kind and go straight to marking.
            if (!cutConfirmed && kind != null && whyOverride == null && current.Alive == true)
            {
                // Узел был жив: пауза и одна перепроба перед приговором
                Thread.Sleep(autoBlockedRecheckMs);
                // State may have changed during the pause. The failure is dropped if the core
                // should no longer run, a new start is pending, or a different node became
                // current.
                if (!mihomoShouldRun || autoNeedStart || autoCurrentId != current.Id) return;
                AutoCheck fresh = AutoCheckNode(current);
                now = AutoNow();
                // The reprobe answered, so this mirrors the success path of AutoConfirmCurrent
                // without its egress check.
                if (fresh.Ok)
                {
                    autoGap.Passed(now, autoParams);
                    AutoRecord(current, fresh);
                    autoCircuit.Ok();
                    AutoEvent(current.Id, null, "confirm_ok", kind, fresh.AllFast, null);
                    HostLog("[auto] \"" + fresh.Name + "\" answered the recheck (" + fresh.Rtt + " ms) - not marked, staying");
                    if (!autoShadow && fresh.Name != autoCurrentName && AutoPin(fresh.Name, proxies))
                    {
                        bool got = false;
                        try
                        {
                            Monitor.Enter(autoGate, ref got);
                            autoCurrentName = fresh.Name;
                        }
                        finally { if (got) Monitor.Exit(autoGate); }
                    }
                    else if (!autoShadow && kind == "fb" && AutoPickTemplate(proxies))
                        AutoRetestAuto(proxies);
                    AutoFlakyNote(pool, proxies, current);
                    return;
                }
                // The fresh failure replaces any earlier checks, so later lookups see only this
                // probe of the current node.
                checks = new Dictionary<string, AutoCheck> { { current.Id, fresh } };
            }
            AutoNetMemory net = AutoNet(true);
            if (checks != null && checks.TryGetValue(current.Id, out AutoCheck cur)) AutoRecord(current, cur);
            // A confirmed failure resets the pacing gap, whereas the not-guilty paths above call
            // Passed.
            autoGap.Reset();
            bool marked = false;
            try
            {
                Monitor.Enter(autoGate, ref marked);
                AutoSelectorCore.MarkBad(net, current, autoParams, now);
            }
            finally { if (marked) Monitor.Exit(autoGate); }
            // The reason for the switch is the override when given. Otherwise it is blocked_here
            // for a node known alive that failed from a signal, and hard_fail for connect failures
            // or nodes not known alive.
            string why = whyOverride ?? (current.Alive == true && !connect ? "blocked_here" : "hard_fail");
            // A hard failure counted per entry may trip the circuit, and the message names
            // CircuitHardFails failures on different entries. If it does not trip, a held circuit
            // may be released after repeated deaths of this node.
            if (!autoShadow && autoCircuit.TripOnHardFail(AutoSelectorCore.EntryOf(current), now, autoParams))
                AutoCircuitTripped(autoParams.CircuitHardFails + " hard failures in a row on different entries");
            else if (!autoShadow && autoCircuit.Held(now) && autoCircuit.ReleaseOnHeldDead(current.Id, now, autoParams))
            {
                HostLog("[auto] circuit_off (released): \"" + autoCurrentName + "\" confirmed dead "
                    + autoParams.CircuitDeadRelease + " times in a row while held (" + (kind ?? "connect") + ")");
                AutoEvent(current.Id, null, "circuit_off", kind, false, null);
            }
            // held is handed to Wave, which builds each batch, and is refreshed after a refused
            // switch.
            bool held = !autoShadow && autoCircuit.Held(now);
            List<AutoNode> ladder = AutoSelectorCore.Ladder(pool, autoRank);
            System.Collections.Generic.ICollection<string> filter = AutoCountryFilter();
            // Only nodes not in tried are offered to Wave. It also receives brokeEntries, which
            // starts with the failed node's entry, and maxMains, which starts at 1 for a main-tier
            // node, otherwise 0, and rises by one for each failed main candidate.
            HashSet<string> tried = new HashSet<string>(StringComparer.Ordinal) { current.Id };
            HashSet<string> brokeEntries = new HashSet<string>(StringComparer.Ordinal) { AutoSelectorCore.EntryOf(current) };
            int maxMains = current.Tier == "main" ? 1 : 0;
            // Сначала только страны из фильтра, потом - любая, если страна не строгая
            bool anyCountry = false;
            bool marking = false;
            AutoNode winner = null;
            HostLog("[auto] \"" + autoCurrentName + "\" confirmed dead (" + (kind ?? "connect")
                + (whyOverride != null ? ", " + whyOverride : "") + "), entry held " + AutoSelectorCore.EntryOf(current));
            // At most 5 waves, stopping once tried holds 9 ids. Example: with a non-strict filter
            // {"DE"} and no usable DE node, wave 0 yields an empty batch, anyCountry becomes true,
            // and wave 1 searches all countries.
            for (int wave = 0; wave < 5 && tried.Count < 9; wave++)
            {
                List<AutoNode> fresh = ladder.Where(n => !tried.Contains(n.Id) && AutoSelectorCore.Usable(
                    n, net, autoHints, anyCountry ? null : filter, now)).ToList();
                List<AutoNode> batch = AutoSelectorCore.Wave(fresh, tried, brokeEntries, maxMains, autoParams, held);
                if (batch.Count == 0)
                {
                    // The search gives up on an empty batch if it already widened, there is no
                    // filter to widen from, or the country is strict.
                    if (anyCountry || filter == null || autoParams.CountryStrict) break;
                    anyCountry = true;
                    continue;
                }
                // Before the first probe, a switch is made to the head of the batch, skipping
                // nodes whose earlier check is known to be not Ok. marking stays false until one
                // such switch succeeds, so the next wave tries again.
                if (!marking && !autoShadow)
                {
                    AutoNode head = batch.FirstOrDefault(n => checks == null || !checks.TryGetValue(n.Id, out AutoCheck seen) || seen == null || seen.Ok);
                    if (head != null)
                        marking = AutoSwitch(head, why, true, proxies, null, null);
                }
                Dictionary<string, AutoCheck> results = AutoCheckMany(batch, checks, 0);
                AutoNode w = batch.FirstOrDefault(n => results[n.Id].Ok);
                // A single failure in the wave that overlapped sleep voids the whole wave, and the
                // call returns without marking anything.
                if (batch.Any(n => !results[n.Id].Ok && AutoSleepSpoiled(results[n.Id].StartMs)))
                {
                    // Волна пересеклась со сном - её провалы не в счёт
                    HostLog("[auto] the wave overlapped sleep - its failures do not count, nothing marked");
                    if (connect) AutoConnectRetryLater("probe overlapped sleep");
                    return;
                }
                // If no node in the wave answered, the network outside the tunnel is judged again,
                // so a client outage does not mark the whole wave.
                if (w == null)
                {
                    // Вся волна не открылась: если вне туннеля сети нет - круг не рвём и не метим
                    string outage = AutoNetVerdict();
                    if (outage != "node")
                    {
                        if (outage == "wl" && !autoWhitelist) AutoSetWhitelist(true, net);
                        HostLog("[auto] the whole wave failed and outside the tunnel it is "
                            + (outage == "wl" ? "a whitelist" : "no internet") + " now - client network, nothing marked");
                        if (connect && outage == "none") AutoConnectRetryLater("no internet outside the tunnel");
                        return;
                    }
                }
                // Failed nodes are marked bad, their ids added to tried and their entries to
                // brokeEntries. Answering nodes that do not win stay out of tried and can appear
                // again in a later wave.
                foreach (AutoNode n in batch)
                {
                    AutoRecord(n, results[n.Id]);
                    if (!results[n.Id].Ok)
                    {
                        bool got = false;
                        try
                        {
                            Monitor.Enter(autoGate, ref got);
                            AutoSelectorCore.MarkBad(net, n, autoParams, now);
                        }
                        finally { if (got) Monitor.Exit(autoGate); }
                        tried.Add(n.Id);
                        brokeEntries.Add(AutoSelectorCore.EntryOf(n));
                        if (n.Tier == "main") maxMains++;
                    }
                }
                if (w != null)
                {
                    // No switch is needed when w is already current under the same name outside
                    // shadow mode. Otherwise a failed switch puts w into tried, refreshes held and
                    // moves on to the next wave.
                    if ((autoShadow || w.Id != autoCurrentId || results[w.Id].Name != autoCurrentName)
                        && !AutoSwitch(w, why, true, proxies, results[w.Id].Name, null))
                    {
                        // Переключение не удалось - к следующей волне
                        tried.Add(w.Id);
                        held = !autoShadow && autoCircuit.Held(AutoNow());
                        continue;
                    }
                    winner = w;
                    break;
                }
            }
            if (winner != null)
            {
                bool got = false;
                try
                {
                    Monitor.Enter(autoGate, ref got);
                    net.LastNode = winner.Id; net.LastMs = now;
                }
                finally { if (got) Monitor.Exit(autoGate); }
                // A bridge winner starts the bridge state, logging bridge_in only when leaving a
                // main-tier node; a main winner clears it.
                if (winner.Tier == "bridge")
                {
                    if (current.Tier == "main") AutoEvent(current.Id, winner.Id, "bridge_in", null, false, null);
                    AutoSelectorCore.OnBridge(net, autoParams, now);
                }
                else AutoSelectorCore.OffBridge(net);
                autoCountryDown = false;
                // A winner outside the filter sets autoCountryFallback. The fallback country and
                // its time are stamped only when entering fallback, not on each later fallback
                // switch. CountryName is used unless it is empty, in which case the country code
                // is used.
                bool need = filter != null && !filter.Contains(winner.Country);
                if (need && !autoCountryFallback)
                {
                    autoFallbackCountry = winner.CountryName.Length > 0 ? winner.CountryName : winner.Country;
                    autoLastCountryMs = now;
                }
                autoCountryFallback = need;
            }
            else
            {
                HostLog("[auto] no live candidate after \"" + current.Id + "\" - staying");
                // With no winner and a strict filter, the country is flagged as down.
                if (filter != null && autoParams.CountryStrict) autoCountryDown = true;
            }
            // Every signal-driven failure ends with a stall event carrying the winner id, or null
            // when no winner was found.
            if (kind != null) AutoEvent(current.Id, winner != null ? winner.Id : null, "stall", kind, false, null);
            AutoPostState();
        }

        // Возврат с моста: первый прошедший проверку прямой узел
        private void AutoReturnCheck(List<AutoNode> pool, Dictionary<string, object> proxies, AutoNode current,
            AutoNetMemory net)
        {
            long now = AutoNow();
            // While the circuit is held, the return is postponed via ReturnRefused up to
            // HoldUntilMs. The log reads the wait from net.BridgeNextMs in whole minutes.
            if (!autoShadow && autoCircuit.Held(now))
            {
                AutoSelectorCore.ReturnRefused(net, autoParams, now, autoCircuit.HoldUntilMs);
                HostLog("[auto] circuit held: return from the bridge postponed for "
                    + (net.BridgeNextMs - now) / 60000 + " min");
                return;
            }
            List<AutoNode> ladder = AutoSelectorCore.Ladder(pool, autoRank);
            // Up to two usable main-tier nodes other than the current one are probed together.
            List<AutoNode> nodes = AutoSelectorCore.NextMains(ladder.Where(n => n.Id != current.Id
                && AutoSelectorCore.Usable(n, net, autoHints, AutoCountryFilter(), now)).ToList(), null, null, 2);
            Dictionary<string, AutoCheck> checks = AutoCheckMany(nodes, null, 0);
            AutoNode back = nodes.FirstOrDefault(n => checks[n.Id].Passed && AutoQuietCheck(n, checks[n.Id].Name));
            // Only answering candidates are recorded; failures here are neither recorded nor
            // marked bad.
            foreach (AutoNode n in nodes) if (checks[n.Id].Ok) AutoRecord(n, checks[n.Id]);
            if (back != null)
            {
                AutoBridgeOut(back, checks[back.Id].Name, net, proxies);
                return;
            }
            // ReturnFailed is called, then the log reads the next check time from
            // net.BridgeNextMs.
            AutoSelectorCore.ReturnFailed(net, autoParams, now);
            HostLog("[auto] direct nodes still fail from the bridge, next check in "
                + (net.BridgeNextMs - now) / 60000 + " min");
        }

        // Уход с моста на прямой узел
        private void AutoBridgeOut(AutoNode back, string name, AutoNetMemory net, Dictionary<string, object> proxies)
        {
            // A refused switch keeps the bridge state and reschedules through ReturnRefused. It
            // passes the circuit's hold end only while the circuit is held, otherwise 0.
            if (!AutoSwitch(back, "bridge_out", false, proxies, name, null))
            {
                // Переключение не удалось - следующая попытка позже
                long t = AutoNow();
                AutoSelectorCore.ReturnRefused(net, autoParams, t, autoCircuit.Held(t) ? autoCircuit.HoldUntilMs : 0);
                HostLog("[auto] return from the bridge to \"" + name + "\" did not go through, next check in "
                    + (net.BridgeNextMs - t) / 60000 + " min");
                return;
            }
            // On success the bridge state is cleared; LastNode and LastMs are written only outside
            // shadow mode.
            AutoSelectorCore.OffBridge(net);
            if (!autoShadow)
            {
                bool got = false;
                try
                {
                    Monitor.Enter(autoGate, ref got);
                    net.LastNode = back.Id;
                    net.LastMs = AutoNow();
                }
                finally { if (got) Monitor.Exit(autoGate); }
            }
        }

        // Режим белого списка мобильной сети: переключаться некуда
        private void AutoSetWhitelist(bool on, AutoNetMemory net)
        {
            long now = AutoNow();
            autoWhitelist = on;
            // Switching the mode on or off resets the OK streak, so leaving it always needs two
            // fresh passes in a row.
            autoWlOkStreak = 0;
            autoLastWlMs = now;
            bool got = false;
            try
            {
                Monitor.Enter(autoGate, ref got);
                // When on, the hold lasts WlHoldMin minutes from now. When off it is 0, which
                // makes every WlUntilMs > now test in this file false.
                net.WlUntilMs = on ? now + AutoSelectorCore.Minutes(autoParams.WlHoldMin) : 0;
            }
            finally { if (got) Monitor.Exit(autoGate); }
            HostLog("[auto] whitelist mode " + (on ? "on (open checks dead, allowed sites answer) - nothing to switch to on a PC" : "over"));
            // The event uses the current id as both source and target because no switch happens.
            AutoEvent(autoCurrentId, autoCurrentId, on ? "whitelist" : "whitelist_off", null, false, null);
            AutoPostState();
        }

        // Выход из whitelist - после двух успешных контрольных проверок подряд, затем новый старт
        private void AutoWhitelistExitCheck()
        {
            AutoNetMemory net = AutoNet(true);
            autoLastWlMs = AutoNow();
            // A failed control check restarts the streak and extends the hold by another WlHoldMin
            // from now.
            if (!AutoControlCheck())
            {
                autoWlOkStreak = 0;
                bool got = false;
                try
                {
                    Monitor.Enter(autoGate, ref got);
                    net.WlUntilMs = AutoNow() + AutoSelectorCore.Minutes(autoParams.WlHoldMin);
                }
                finally { if (got) Monitor.Exit(autoGate); }
                return;
            }
            // Example: the first pass sets the streak to 1 and returns. The second sets it to 2,
            // whitelist mode ends, and autoNeedStart with reason whitelist_off requests a new
            // start selection.
            if (++autoWlOkStreak < 2) return;
            AutoSetWhitelist(false, net);
            autoNeedStart = true;
            autoStartWhy = "whitelist_off";
        }

        // Текущий узел не из выбранной в настройках страны - ищем кандидатов этой страны
        private void AutoPrefsCountry(List<AutoNode> pool, Dictionary<string, object> proxies, AutoNode current)
        {
            System.Collections.Generic.ICollection<string> filter = AutoCountryFilter();
            // With no filter, or a current node already in it, country fallback is cleared and the
            // retry state is reset.
            if (filter == null || filter.Contains(current.Country)) { autoCountryFallback = false; AutoCountrySettled(); return; }
            long now = AutoNow();
            AutoNetMemory net = AutoNet(true);
            // сообщение о смене страны - только если страна не признана недоступной
            autoCountrySwitching = !autoCountryDown;
            AutoPostState();
            // held means the node is on a bridge whose next return time has not come yet. It is
            // passed to CountryCandidates together with a cap of 6 candidates.
            bool held = current.Tier == "bridge" && net.BridgeNextMs > now;
            List<AutoNode> ladder = AutoSelectorCore.Ladder(pool, autoRank);
            List<AutoNode> fits = ladder.Where(n => n.Id != current.Id && AutoSelectorCore.Usable(n, net, autoHints, filter, now)).ToList();
            List<AutoNode> batch = AutoSelectorCore.CountryCandidates(fits, held, 6);
            // AutoCountryWaves probes the batch and switches with reason country_filter; a
            // non-null winner settles the country.
            AutoNode win = AutoCountryWaves(batch, "country_filter", proxies, net, now);
            if (win != null) { autoCountryFallback = false; AutoCountrySettled(); return; }
            // Повтор с растущей паузой: 15 с, 30 с, 60 с
            autoCountryRetries = Math.Min(autoCountryRetries + 1, 3);
            // The delay is 15000·2^(retries−1) ms: 1 gives 15000, 2 gives 30000, 3 gives 60000.
            // The Math.Min cap keeps every later failure at 60 s.
            autoCountryRetryAtMs = AutoNow() + 15000L * (1 << (autoCountryRetries - 1));
            autoCountrySwitching = false;
            // With autoCountryDown set, the next call of this method leaves autoCountrySwitching
            // false and shows no country-change message.
            autoCountryDown = true;
            HostLog("[auto] no candidate answered after the country change, next try in "
                + (autoCountryRetryAtMs - AutoNow()) / 1000 + " s");
            AutoPostState();
        }

        // Страна найдена - сброс повторов
        private void AutoCountrySettled()
        {
            // Clears every piece of country retry state and publishes it with AutoPostState.
            autoCountryDown = false;
            autoCountrySwitching = false;
            autoCountryRetryAtMs = 0;
            autoCountryRetries = 0;
            AutoPostState();
        }
    }
}
