using System;
using System.Collections.Generic;
using System.Globalization;

namespace BraroLin
{
    /// <summary>Pure reasoning behind the tray's balloons and speed readout
    /// (docs/TZ_TRAY_UX.md): country name out of a server name, the accusative
    /// of those names, and the server-switch / path-change rules. No UI, no
    /// state.</summary>
    internal static class AppNotices
    {
        internal const int ServerSwitchGapMinutes = 10;

        /// <summary>"🇵🇱 Польша · SPEED" → "Польша": the server name carries its
        /// country as prose. A name whose letters are not Cyrillic → null.</summary>
        internal static string Country(string serverName)
        {
            if (string.IsNullOrWhiteSpace(serverName)) return null;
            string b = serverName.Trim();
            int i = 0;
            while (i < b.Length && !char.IsLetter(b, i)) i += char.IsSurrogatePair(b, i) ? 2 : 1;
            if (i >= b.Length) return null;
            b = b.Substring(i);
            foreach (string end in new[] { " ·", " [", " (", " |", " -", ",", " ⚡" })
            {
                int cut = b.IndexOf(end, StringComparison.Ordinal);
                // cut > 0 ignores a separator at position 0, so the name is never cut to empty.
                if (cut > 0) b = b.Substring(0, cut);
            }
            string[] w = b.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return null;
            // An adjective ending in -ая/-ие joins the next word, e.g. "Южная Корея" stays two
            // words.
            bool compound = w.Length > 1 && (w[0].EndsWith("ая", StringComparison.Ordinal) || w[0].EndsWith("ие", StringComparison.Ordinal));
            string name = compound ? w[0] + " " + w[1] : w[0];
            foreach (char c in name)
            {
                // Any letter outside А-я, Ё or ё rejects the name, so Latin names give null.
                if (char.IsLetter(c) && !((c >= '\u0410' && c <= '\u044f') || c == '\u0401' || c == '\u0451')) return null;
            }
            return name;
        }

        /// <summary>"Польша" → "Польшу": an accusative declension of the country
        /// names in use (any other ending is left as it is).</summary>
        internal static string Accusative(string name)
        {
            string[] words = name.Split(' ');
            for (int i = 0; i < words.Length; ++i)
            {
                string w = words[i];
                // Only a non-last word becomes -ую: "Южная Корея" gives "Южную Корею".
                if (i < words.Length - 1 && w.EndsWith("ая", StringComparison.Ordinal)) words[i] = w.Substring(0, w.Length - 2) + "ую";
                else if (w.EndsWith("ия", StringComparison.Ordinal)) words[i] = w.Substring(0, w.Length - 1) + "ю";
                else if (w.EndsWith("а", StringComparison.Ordinal)) words[i] = w.Substring(0, w.Length - 1) + "у";
                else if (w.EndsWith("я", StringComparison.Ordinal)) words[i] = w.Substring(0, w.Length - 1) + "ю";
            }
            return string.Join(" ", words);
        }

        /// <summary>Body for the server-switch balloon, one verb per country
        /// name: acronyms and -ы/-и names plural, -а/-я names feminine, the
        /// rest masculine.</summary>
        internal static string Stopped(string name)
        {
            bool acronym = true;
            foreach (char c in name)
            {
                if (char.IsLetter(c) && !char.IsUpper(c)) { acronym = false; break; }
            }
            string verb = name.EndsWith("ы", StringComparison.Ordinal) || name.EndsWith("и", StringComparison.Ordinal) || acronym ? "перестали"
                        : name.EndsWith("а", StringComparison.Ordinal) || name.EndsWith("я", StringComparison.Ordinal) ? "перестала"
                        : "перестал";
            return name + " " + verb + " отвечать";
        }

        internal static void ServerSwitchText(string fromServer, string toServer, out string title, out string body)
        {
            string fromCountry = Country(fromServer);
            string toCountry = Country(toServer);
            // The country goes in the title only when it is known and differs from the old one;
            // the same country on both ends gives the plain title.
            title = toCountry != null && toCountry != fromCountry ? "Сервер сменён на " + Accusative(toCountry) : "Сервер сменён";
            body = fromCountry != null && fromCountry != toCountry ? Stopped(fromCountry) : "Прежний сервер перестал отвечать";
        }

        internal static bool ServerSwitchAllowed(DateTime lastShownUtc, DateTime nowUtc)
        {
            // MinValue means no notice shown yet, so the first switch is always allowed.
            return lastShownUtc == DateTime.MinValue || (nowUtc - lastShownUtc).TotalMinutes >= ServerSwitchGapMinutes;
        }

        /// <summary>Speed readout: whole KB/s while under one MB/s, MB/s with
        /// one decimal after.</summary>
        internal static string Speed(long downPerSec, long upPerSec)
        {
            return "↓ " + Rate(downPerSec) + "  ↑ " + Rate(upPerSec);
        }

        internal static string Rate(long bytesPerSec)
        {
            if (bytesPerSec < 0) bytesPerSec = 0;
            // Whole kilobytes by integer shift: 1536 B/s gives "1 КБ/с"; negative input counts as
            // 0.
            if (bytesPerSec < (long)(1 << 20)) return (bytesPerSec >> 10).ToString(CultureInfo.InvariantCulture) + " КБ/с";
            // Rounded to one decimal with a comma as separator: 1572864 B/s gives "1,5 МБ/с".
            return (bytesPerSec / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture).Replace('.', ',') + " МБ/с";
        }

        /// <summary>Did a refresh cost the physical underlay its default route?
        /// Compares `ProbeUplinkRoute`-format snapshots ("if idx=12 gw=0.0.0.0"
        /// == no route): true when any entry that HAD a next hop is absent
        /// afterwards. Gains (the underlay coming back) are not loss.</summary>
        internal static bool UnderlayLost(string before, string after)
        {
            if (string.IsNullOrEmpty(before)) return false;
            HashSet<string> left = new HashSet<string>(Entries(after), StringComparer.Ordinal);
            foreach (string entry in Entries(before))
            {
                // Entries are compared as whole strings, so a changed gateway or index counts as a
                // loss too.
                if (HasGateway(entry) && !left.Contains(entry)) return true;
            }
            return false;
        }

        private static IEnumerable<string> Entries(string snapshot)
        {
            return (snapshot == null ? "" : snapshot).Split(new[] { "; " }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static bool HasGateway(string entry)
        {
            int g = entry.IndexOf(" gw=", StringComparison.Ordinal);
            if (g < 0) return false;
            int end = entry.IndexOf(' ', g + 4);
            string gw = end < 0 ? entry.Substring(g + 4) : entry.Substring(g + 4, end - g - 4);
            return gw.Length > 0 && gw != "0.0.0.0";
        }
    }
}
