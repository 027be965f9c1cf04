/*
 * Keeps a short in-memory history of tunnelled connections, parsed from proxy log lines, so that
 * torrent events can be attributed to the local process that opened them. Observe parses a line,
 * stamps it with the caller's time, and appends it to a queue that is pruned by age and capped in
 * size. MatchEntries pairs each event with journal entries at the same address and port within
 * Window, then chooses one process per event. A separate cache maps process names to executable
 * paths. All shared state sits behind one lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace BraroLin
{
	internal sealed class ConnectionJournalEntry { internal DateTime At; internal string Address; internal int Port; internal string Process; }
	internal sealed class TorrentEventInput { internal long Id; internal DateTime At; internal string Address; internal int Port; }
	internal sealed class TorrentEventMatch { internal long Id; internal string Process; internal int Matched; }

	internal sealed class ConnectionJournal
	{
		internal static readonly TimeSpan Keep = TimeSpan.FromMinutes(10);
		internal static readonly TimeSpan Window = TimeSpan.FromMinutes(2);
		const int Capacity = 60000;
		const int PathCapacity = 512;
		static readonly Regex SourcePattern = new Regex(@"(?:^|\s)(?:\d{1,3}(?:\.\d{1,3}){3}|\[[0-9A-Fa-f:.%\w]+\]):\d+\((?<proc>.+)\)$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
		readonly object gate = new object();
		readonly Queue<ConnectionJournalEntry> entries = new Queue<ConnectionJournalEntry>();
		/// <summary>
		/// Maps each process name to the first spelling seen while the journal is non-empty, so
		/// differently cased names collapse to one string.
		/// </summary>
		readonly Dictionary<string, string> names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		readonly Dictionary<string, KeyValuePair<string, DateTime>> paths = new Dictionary<string, KeyValuePair<string, DateTime>>(StringComparer.OrdinalIgnoreCase);
		internal int Count { get { lock (gate) return entries.Count; } }

		/// <summary>
		/// Returns the canonical process name, or null when the line is not a tunnelled connection.
		/// Pruning runs before the capacity check, so the oldest entry is dropped only when 60000
		/// young entries remain.
		/// </summary>
		internal string Observe(string line, DateTime utcNow)
		{
			ConnectionJournalEntry entry;
			if (!TryParse(line, out entry)) return null;
			entry.At = utcNow;
			lock (gate)
			{
				string canonical;
				if (names.TryGetValue(entry.Process, out canonical)) entry.Process = canonical;
				else names[entry.Process] = entry.Process;
				Prune(utcNow);
				if (entries.Count >= Capacity) entries.Dequeue();
				entries.Enqueue(entry);
				return entry.Process;
			}
		}
		internal bool NeedsPath(string process, DateTime utcNow)
		{
			// A path is needed when none is cached or the cached one is older than Keep.
			lock (gate) { KeyValuePair<string, DateTime> value; return !paths.TryGetValue(process, out value) || utcNow - value.Value > Keep; }
		}
		internal void RememberPath(string process, string path, DateTime utcNow)
		{
			// When 512 paths are stored and a new process arrives, the whole cache is emptied
			// instead of evicting one entry. A null path is stored as empty.
			lock (gate) { if (paths.Count >= PathCapacity && !paths.ContainsKey(process)) paths.Clear(); paths[process] = new KeyValuePair<string, DateTime>(path ?? "", utcNow); }
		}
		internal string PathOf(string process)
		{
			lock (gate) { KeyValuePair<string, DateTime> value; return process != null && paths.TryGetValue(process, out value) ? value.Key : ""; }
		}

		void Prune(DateTime utcNow)
		{
			while (entries.Count > 0 && utcNow - entries.Peek().At > Keep) entries.Dequeue();
			if (entries.Count == 0) names.Clear();
		}
		internal static bool TryParse(string line, out ConnectionJournalEntry entry)
		{
			entry = null;
			if (string.IsNullOrEmpty(line)) return false;
			int opening = line.IndexOf("msg=\"[", StringComparison.Ordinal);
			if (opening < 0) return false;
			// Points at the opening bracket of "[TCP] " or "[UDP] ", which are both six characters
			// long.
			int protocol = opening + 5;
			if (string.CompareOrdinal(line, protocol, "[TCP] ", 0, 6) != 0 && string.CompareOrdinal(line, protocol, "[UDP] ", 0, 6) != 0) return false;
			string message = line.Substring(protocol + 6);
			if (message.EndsWith("\"", StringComparison.Ordinal)) message = message.Substring(0, message.Length - 1);
			int flow = message.IndexOf(" --> ", StringComparison.Ordinal);
			if (flow < 0) return false;
			string source = message.Substring(0, flow), destination = message.Substring(flow + 5);
			var id = SourcePattern.Match(source);
			if (!id.Success) return false;
			string process = id.Groups["proc"].Value;
			// Drops a trailing ", uid=" suffix inside the parentheses, leaving only the process
			// name.
			int uid = process.IndexOf(", uid=", StringComparison.Ordinal);
			if (uid >= 0) process = process.Substring(0, uid);
			process = process.Trim();
			if (process.Length == 0) return false;
			int routeSeparator = destination.IndexOf(' ');
			string target = routeSeparator < 0 ? destination : destination.Substring(0, routeSeparator);
			string route = routeSeparator < 0 ? "" : destination.Substring(routeSeparator + 1);
			string method;
			if (source.StartsWith("dial ", StringComparison.Ordinal))
			{
				method = source.Substring(5, Math.Max(0, id.Index - 5)).Trim();
				int match = method.IndexOf(" (match ", StringComparison.Ordinal);
				if (match >= 0) method = method.Substring(0, match);
			}
			else
			{
				int separator = route.LastIndexOf("using ", StringComparison.Ordinal);
				if (separator < 0) return false;
				method = route.Substring(separator + 6).Trim();
			}
			if (!ThroughTunnel(method)) return false;
			int split = target.LastIndexOf(':');
			if (split <= 0) return false;
			int port;
			if (!int.TryParse(target.Substring(split + 1), NumberStyles.None, CultureInfo.InvariantCulture, out port)) return false;
			string address = NormalizeAddress(target.Substring(0, split));
			if (address == null) return false;
			entry = new ConnectionJournalEntry { Address = address, Port = port, Process = process };
			return true;
		}

		/// <summary>
		/// Rejects exact DIRECT, REJECT, REJECT-DROP or PASS, and any name ending in one of them in
		/// brackets, such as "Group[DIRECT]".
		/// </summary>
		internal static bool ThroughTunnel(string route)
		{
			if (string.IsNullOrEmpty(route)) return false;
			foreach (var direct in new[] { "DIRECT", "REJECT", "REJECT-DROP", "PASS" })
				if (route.Equals(direct, StringComparison.Ordinal) || route.EndsWith("[" + direct + "]", StringComparison.Ordinal))
					return false;
			return true;
		}
		internal static string NormalizeAddress(string value)
		{
			if (string.IsNullOrWhiteSpace(value)) return null;
			IPAddress address;
			if (!IPAddress.TryParse(value.Trim().Trim('[', ']'), out address)) return null;
			// IPv4-mapped IPv6 addresses become plain IPv4, so both log forms produce the same
			// key.
			if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
			return address.ToString();
		}

		internal ConnectionJournalEntry[] Snapshot() { lock (gate) return entries.ToArray(); }
		internal List<TorrentEventMatch> Match(IList<TorrentEventInput> events) { return MatchEntries(Snapshot(), events); }
		/// <summary>
		/// Example: E1 sees p twice and q once within Window, and E2 sees only p. Then p scores 2
		/// and q scores 1, both events choose p, and each gets Matched 2. Ties are broken by hits
		/// within the event, then by the latest time.
		/// </summary>
		internal static List<TorrentEventMatch> MatchEntries(IList<ConnectionJournalEntry> journal, IList<TorrentEventInput> events)
		{
			var result = new List<TorrentEventMatch>();
			if (events == null || events.Count == 0 || journal == null || journal.Count == 0) return result;
			// Only journal entries whose address and port appear among the events are grouped,
			// which keeps the per-event loop small.
			var keys = new HashSet<string>(events.Select(item => Key(item.Address, item.Port)), StringComparer.Ordinal);
			var candidates = new Dictionary<string, List<ConnectionJournalEntry>>(StringComparer.Ordinal);
			foreach (var entry in journal)
			{
				string key = Key(entry.Address, entry.Port);
				if (!keys.Contains(key)) continue;
				List<ConnectionJournalEntry> bucket;
				if (!candidates.TryGetValue(key, out bucket)) candidates[key] = bucket = new List<ConnectionJournalEntry>();
				bucket.Add(entry);
			}
			var resolved = new List<KeyValuePair<TorrentEventInput, Dictionary<string, Tuple<int, DateTime>>>>();
			var score = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
			foreach (var item in events)
			{
				List<ConnectionJournalEntry> bucket;
				if (!candidates.TryGetValue(Key(item.Address, item.Port), out bucket)) continue;
				var local = new Dictionary<string, Tuple<int, DateTime>>(StringComparer.OrdinalIgnoreCase);
				foreach (var entry in bucket)
				{
					if ((entry.At - item.At).Duration() > Window) continue;
					Tuple<int, DateTime> info;
					local[entry.Process] = local.TryGetValue(entry.Process, out info)
						? Tuple.Create(info.Item1 + 1, entry.At > info.Item2 ? entry.At : info.Item2)
						: Tuple.Create(1, entry.At);
				}
				if (local.Count == 0) continue;
				resolved.Add(new KeyValuePair<TorrentEventInput, Dictionary<string, Tuple<int, DateTime>>>(item, local));
				// Score counts the events in which a process appears at least once, not its total
				// hits.
				foreach (var process in local.Keys) score[process] = score.TryGetValue(process, out int value) ? value + 1 : 1;
			}
			foreach (var item in resolved)
			{
				var local = item.Value;
				var process = local.OrderByDescending(kv => score[kv.Key]).ThenByDescending(kv => kv.Value.Item1).ThenByDescending(kv => kv.Value.Item2).First().Key;
				result.Add(new TorrentEventMatch { Id = item.Key.Id, Process = process });
			}
			// Matched is the number of results attributed to the same process, ignoring case.
			foreach (var match in result) match.Matched = result.Count(item => item.Process.Equals(match.Process, StringComparison.OrdinalIgnoreCase));
			return result;
		}
		static string Key(string address, int port) { return address + "|" + port.ToString(CultureInfo.InvariantCulture); }
	}
}
