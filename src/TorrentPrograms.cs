/*
 * Decides whether an executable is a torrent client, a game launcher or something else. It uses
 * built-in name lists, names pulled from a profile's process rules, and version-info text.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace BraroLin
{
	internal static class TorrentPrograms
	{
		static readonly HashSet<string> Clients = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			"qbittorrent.exe","utorrent.exe","utorrentie.exe","bittorrent.exe","bittorrentie.exe","transmission-qt.exe","transmission-daemon.exe","transmission.exe","deluge.exe","deluged.exe","tixati.exe","biglybt.exe","vuze.exe","azureus.exe","frostwire.exe","mediaget.exe","bitcomet.exe","bitlord.exe","picotorrent.exe","motrix.exe","aria2c.exe","halite.exe","zona.exe","fdm.exe","webtorrent.exe","torrserver.exe","flud.exe"
		};
		static readonly HashSet<string> Launchers = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "lgc.exe","lgc_api.exe","wgc.exe","wgc_api.exe","launcher.exe","gaijin.net agent.exe","gjagent.exe" };
		/// <summary>
		/// Matches list items such as "- PROCESS-NAME,value,target", capturing the value and the
		/// following field.
		/// </summary>
		static readonly Regex SubscriptionRule = new Regex(@"(?m)^\s*-\s*PROCESS-(?:NAME|PATH),([^,\r\n]+),([^,\r\n]+)", RegexOptions.Compiled | RegexOptions.CultureInvariant);

		internal static HashSet<string> FromProfile(string profile)
		{
			var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			if (string.IsNullOrEmpty(profile)) return result;
			foreach (Match match in SubscriptionRule.Matches(profile))
			{
				var comment = match.Groups[2].Value;
				// Only rules whose second captured field contains the magnet emoji or "orrent", in
				// Latin or Cyrillic letters, are kept.
				if (comment.IndexOf("🧲", StringComparison.Ordinal) < 0 && comment.IndexOf("orrent", StringComparison.OrdinalIgnoreCase) < 0 && comment.IndexOf("оррент", StringComparison.OrdinalIgnoreCase) < 0) continue;
				// Quotes are stripped and forward slashes are turned into backslashes, so
				// "C:/Apps/client.exe" is reduced to "client.exe".
				var value = match.Groups[1].Value.Trim().Trim('"', '\'').Replace('/', '\\');
				var index = value.LastIndexOf('\\');
				result.Add(index >= 0 ? value.Substring(index + 1) : value);
			}
			return result;
		}

		/// <summary>
		/// The checks run in order: exact names, then torrent words in the description or product,
		/// then launcher names, words and companies. A launcher whose description mentions torrent
		/// is therefore classed as torrent.
		/// </summary>
		internal static string Classify(string exe, string description, string product, string company, ICollection<string> subscriptionClients)
		{
			exe = exe ?? "";
			if ((subscriptionClients != null && subscriptionClients.Contains(exe)) || Clients.Contains(exe)) return "torrent";
			// Description and product are joined with a space and lower-cased, so the checks below
			// are case-insensitive substring tests.
			var identity = ((description ?? "") + " " + (product ?? "")).ToLowerInvariant();
			if (identity.Contains("torrent") || identity.Contains("торрент")) return "torrent";
			var owner = (company ?? "").ToLowerInvariant();
			if (Launchers.Contains(exe) || identity.Contains("launcher") || identity.Contains("лаунчер") || identity.Contains("game center") || identity.Contains("game centre") || owner.Contains("gaijin") || owner.Contains("lesta") || owner.Contains("wargaming")) return "launcher";
			return "other";
		}
	}
}
