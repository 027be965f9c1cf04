/*
 * Polls the local controller's connections endpoint and turns the answer into traffic totals, a
 * per-host connection digest and a recent traffic history. It also points the current user's
 * system proxy at the client's local proxy and later removes or restores it. Digest building runs
 * under VpnTrafficGate, the same lock the history read takes, because it updates the shared
 * per-connection byte map and the running totals of closed VPN connections. Enabling the proxy
 * saves a restore snapshot of the earlier proxy, auto-config URL and cleared per-connection flags
 * before it overwrites the registry. When the WinINet per-connection query worked, it also writes
 * the new settings there. Disabling hands the saved snapshot to RestoreProxySnapshot.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Runtime.InteropServices;
using WinForms = System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
using System.Web.Script.Serialization;

namespace BraroLin
{
    internal sealed partial class LanvilinForm : Form
    {
        /// <summary>
        /// Returns the recorded VPN traffic samples as a list of three-number arrays, together with
        /// the time used as the cutoff, so the caller can draw a recent-traffic graph.
        /// </summary>
        private object TrafficHistory()
        {
            // Makes sure the sampler exists before the first read, so the history can fill up even
            // when nothing has asked for a digest yet.
            EnsureVpnTrafficSampler();
            var samples = new List<object>();
            long now = AutoNow();
            // The history collection is shared with code that adds samples, so it is read and
            // copied only while VpnTrafficGate is held.
            lock (VpnTrafficGate)
            {
                foreach (var sample in VpnTrafficHistory)
                {
                    // Keeps samples whose timestamp is at most 130000 behind now, in the units
                    // AutoNow returns. Older entries are skipped here but stay in the collection.
                    if (now - sample[0] <= 130000L)
                    {
                        // Copies the first three values into a new array, so the caller's list
                        // never shares an array with the live history.
                        samples.Add(new long[] { sample[0], sample[1], sample[2] });
                    }
                }
            }
            return new Dictionary<string, object> { { "ok", true }, { "now", now }, { "samples", samples } };
        }

        /// <summary>
        /// Gets the controller's overall upload and download totals without parsing the whole
        /// connection list. It reads only the start of the reply and pulls the two numbers out by
        /// text search.
        /// </summary>
        private object TrafficTotals()
        {
            // Waits at most 2000 ms and keeps at most 4096 bytes. The prefix reader stops as soon
            // as both total keys, or the connections key, have shown up.
            var json = ReadControllerJsonPrefix(ControllerConnectionsUrl, 2000, 4096);
            if (string.IsNullOrEmpty(json))
            {
                // An empty or failed read yields ok false. A reply that lacks the keys still
                // yields ok true, with 0 for the missing values, because ExtractJsonLong returns
                // 0.
                return new Dictionary<string, object> { { "ok", false } };
            }
            long up = ExtractJsonLong(json, "uploadTotal");
            long down = ExtractJsonLong(json, "downloadTotal");
            return new Dictionary<string, object> { { "ok", true }, { "up", up }, { "down", down } };
        }

        /// <summary>
        /// Entry point for the connection digest request. It reads the options from the payload,
        /// fetches the full connection list and passes both to BuildConnectionsDigest.
        /// </summary>
        private object ConnectionsDigest(Dictionary<string, object> payload)
        {
            EnsureVpnTrafficSampler();
            // The limit is clamped to between 1 and 120 and defaults to 8. For example, 500
            // becomes 120 and 0 becomes 1.
            int limit = payload != null && payload.ContainsKey("limit")
                ? Math.Max(1, Math.Min(120, Convert.ToInt32(payload["limit"])))
                : 8;
            bool includeItems = true;
            if (payload != null && payload.ContainsKey("include_items"))
            {
                // An include_items value that cannot be converted falls back to true, so a bad
                // flag still returns rows.
                try { includeItems = Convert.ToBoolean(payload["include_items"]); }
                catch { includeItems = true; }
            }

            // The full body is needed here, unlike in TrafficTotals, because every connection is
            // deserialized and grouped.
            string body = ReadControllerJson(ControllerConnectionsUrl, 2000);
            if (string.IsNullOrEmpty(body))
            {
                return new Dictionary<string, object> { { "ok", false } };
            }

            string filter = ReadString(payload, "filter");
            string sort = ReadString(payload, "sort");
            // When items are turned off, the limit passed on is 0. The builder then makes no
            // per-host rows but still counts routes and updates the VPN byte totals.
            return BuildConnectionsDigest(body, includeItems ? limit : 0, filter, sort);
        }

        /// <summary>
        /// Takes VpnTrafficGate for the whole build, because the locked method changes
        /// VpnConnectionTraffic, the closed-connection totals and the remembered traffic.
        /// </summary>
        private object BuildConnectionsDigest(string body, int limit, string filter, string sort)
        {
            lock (VpnTrafficGate)
            {
                return BuildConnectionsDigestLocked(body, limit, filter, sort);
            }
        }

        /// <summary>
        /// Must be called with VpnTrafficGate held. In one pass it counts connections by route,
        /// updates the per-connection VPN byte map and, when limit is above 0, groups connections
        /// by host and route into rows. Afterwards it moves the bytes of vanished VPN connections
        /// into the closed totals, then filters, sorts and trims the rows.
        /// </summary>
        private object BuildConnectionsDigestLocked(string body, int limit, string filter, string sort)
        {
            // MaxJsonLength is raised to int.MaxValue so that a long connection list does not make
            // the deserializer throw.
            var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            var raw = serializer.Deserialize<Dictionary<string, object>>(body);
            if (raw == null)
            {
                return new Dictionary<string, object> { { "ok", false } };
            }
            object rawConnections;
            raw.TryGetValue("connections", out rawConnections);
            // A missing or non-list connections value leaves this null. The loop is then skipped,
            // and every connection id tracked before is treated as closed.
            var connections = rawConnections as System.Collections.IEnumerable;

            // The aggregate map exists only when rows were asked for. A null map is the signal
            // that skips every per-host step below.
            Dictionary<string, Dictionary<string, object>> aggregate = limit > 0 ? new Dictionary<string, Dictionary<string, object>>() : null;
            var currentConnectionIds = new HashSet<string>();
            long vpnUpBytes = 0;
            long vpnDownBytes = 0;
            int total = 0;
            int vpn = 0;
            int direct = 0;
            int rejected = 0;
            int unknown = 0;

            if (connections != null)
            {
                foreach (object rawConnection in connections)
                {
                    var connection = rawConnection as Dictionary<string, object>;
                    // Entries that are not objects are skipped and are not counted in total.
                    if (connection == null)
                    {
                        continue;
                    }

                    total++;
                    var metadata = ReadDictionary(connection, "metadata");
                    // The host falls back from host to sniffHost to destinationIP. ReadString
                    // returns "" rather than null, so an entry with none of them ends up with an
                    // empty host.
                    string host = ReadString(metadata, "host");
                    if (string.IsNullOrEmpty(host))
                    {
                        host = ReadString(metadata, "sniffHost");
                    }
                    if (string.IsNullOrEmpty(host))
                    {
                        host = ReadString(metadata, "destinationIP");
                    }
                    string chain = "";
                    var chains = ReadValue(connection, "chains") as System.Collections.IEnumerable;
                    var chainList = new List<string>();
                    if (chains != null)
                    {
                        // Empty chain names are dropped, so a chains list holding only empty
                        // strings counts as no chain at all.
                        foreach (object rawChain in chains)
                        {
                            string value = Convert.ToString(rawChain);
                            if (!string.IsNullOrEmpty(value))
                            {
                                chainList.Add(value);
                            }
                        }
                    }
                    if (chainList.Count > 0)
                    {
                        // The first chain entry is the one shown in the row.
                        chain = chainList[0];
                    }
                    // Reject markers win over DIRECT, and DIRECT wins over everything else. For
                    // example, ["DIRECT"] gives direct, an empty list gives unknown, and ["X",
                    // "REJECT"] gives rejected.
                    string route = chainList.Contains("REJECT") || chainList.Contains("REJECT-DROP")
                        ? "rejected"
                        : (chainList.Contains("DIRECT") ? "direct" : (chainList.Count == 0 ? "unknown" : "vpn"));
                    // Rejected and unknown connections count as direct rows here too, so they get
                    // no chain text and no per-id byte tracking.
                    bool directRow = route != "vpn";
                    // The youtube mark is set only for VPN rows whose chains include
                    // YoutubeServerRouting.Separate but not PrimaryGroupName. When
                    // watchdogPrimaryGroup is set, the chains must not include it either.
                    bool youtubeRow = !directRow && (chainList.Contains(YoutubeServerRouting.Separate) &&
                        !chainList.Contains(PrimaryGroupName) &&
                        (string.IsNullOrEmpty(watchdogPrimaryGroup) || !chainList.Contains(watchdogPrimaryGroup)));
                    if (route == "vpn")
                    {
                        vpn++;
                    }
                    else if (route == "direct")
                    {
                        direct++;
                    }
                    else if (route == "rejected")
                    {
                        rejected++;
                    }
                    else
                    {
                        unknown++;
                    }

                    // ReadLong clamps negative or unreadable byte counts to 0, so the sums below
                    // never go down.
                    long up = ReadLong(connection, "upload");
                    long down = ReadLong(connection, "download");
                    // Per-id bytes are tracked only for vpn connections. Direct, rejected and
                    // unknown traffic never enters the vpn totals.
                    if (!directRow)
                    {
                        string connectionId = ReadString(connection, "id");
                        if (!string.IsNullOrEmpty(connectionId))
                        {
                            currentConnectionIds.Add(connectionId);
                            // Stores the latest cumulative bytes for this id and overwrites the
                            // value from the last poll. VPN connections with no id are still added
                            // to the live sums but are never tracked as closed.
                            VpnConnectionTraffic[connectionId] = new long[] { up, down };
                        }
                        vpnUpBytes += up;
                        vpnDownBytes += down;
                    }

                    // Empty hosts, loopback and private IPv4 hosts get no row, although they are
                    // still counted above.
                    if (aggregate != null && !IsLocalHostAddress(host))
                    {
                        long connectionStart = 0;
                        string start = ReadString(connection, "start");
                        DateTime startUtc;
                        if (!string.IsNullOrEmpty(start) && DateTime.TryParse(start,
                            System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                            out startUtc))
                        {
                            // The start time is turned into milliseconds since the Unix epoch, in
                            // UTC. An unparsable start leaves 0.
                            connectionStart = (long)(startUtc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
                        }
                        // Keeps only the executable name. For example, a processPath ending in
                        // "app.exe" becomes "app", and a missing path gives "".
                        string process = Path.GetFileNameWithoutExtension(ReadString(metadata, "processPath") ?? "");

                        // The key joins host and route, so the same host reached both directly and
                        // through the VPN shows as two rows.
                        string key = host + "|" + route;
                        Dictionary<string, object> row;
                        if (!aggregate.TryGetValue(key, out row))
                        {
                            row = new Dictionary<string, object>
                            {
                                { "host", host },
                                { "process", process },
                                { "chain", directRow ? "" : chain },
                                { "direct", directRow },
                                { "route", route },
                                { "bytes", 0L },
                                { "count", 0 },
                                { "start", 0L },
                                { "youtube", false }
                            };
                            aggregate[key] = row;
                        }
                        if (youtubeRow)
                        {
                            // One marked connection is enough to flag the whole group. The flag is
                            // never cleared again within a build.
                            row["youtube"] = true;
                        }
                        row["bytes"] = Convert.ToInt64(row["bytes"]) + up + down;
                        row["count"] = Convert.ToInt32(row["count"]) + 1;
                        // The row keeps the newest start among its connections, and that value
                        // drives the default sort order.
                        if (connectionStart > Convert.ToInt64(row["start"]))
                        {
                            row["start"] = connectionStart;
                        }
                        if (string.IsNullOrEmpty(Convert.ToString(row["process"])) && !string.IsNullOrEmpty(process))
                        {
                            row["process"] = process;
                        }
                        else if (!string.IsNullOrEmpty(process) && Convert.ToString(row["process"]) != process)
                        {
                            // As soon as two different process names meet in one row, it gets a
                            // fixed label in place of a single name. An empty name never changes
                            // the row's process.
                            row["process"] = "Несколько приложений";
                        }
                    }
                }
            }

            // Ids are gathered first and removed afterwards, because removing from
            // VpnConnectionTraffic while enumerating it would throw.
            var closedConnectionIds = new List<string>();
            foreach (var pair in VpnConnectionTraffic)
            {
                if (!currentConnectionIds.Contains(pair.Key))
                {
                    closedConnectionIds.Add(pair.Key);
                }
            }
            foreach (string closedConnectionId in closedConnectionIds)
            {
                // The last seen bytes of a vanished connection move into the running closed
                // totals. For example, an id last seen at 100 up and 50 down adds 100 and 50, and
                // its entry is removed.
                vpnClosedUpload += VpnConnectionTraffic[closedConnectionId][0];
                vpnClosedDownload += VpnConnectionTraffic[closedConnectionId][1];
                VpnConnectionTraffic.Remove(closedConnectionId);
            }

            var outputRows = new List<Dictionary<string, object>>();
            int matchedRows = 0;
            if (aggregate != null)
            {
                outputRows = new List<Dictionary<string, object>>(aggregate.Values);
                // Only "vpn" and "direct" filter the rows. Any other value, including "", keeps
                // every route.
                if (filter == "vpn" || filter == "direct")
                {
                    outputRows = outputRows.FindAll(row => Convert.ToString(row["route"]) == filter);
                }
                // matchedRows counts the rows after filtering but before the limit cut, so the
                // caller can see how many rows were left out.
                matchedRows = outputRows.Count;
                // With sort "host", rows are ordered by host, case-insensitively. With sort
                // "traffic", they are ordered by bytes, largest first. Ties, and any other sort
                // value, fall through to newest start, then more bytes, then host, then route, so
                // the order is stable.
                outputRows.Sort((left, right) =>
                {
                    int hostCompare = StringComparer.OrdinalIgnoreCase.Compare(Convert.ToString(left["host"]), Convert.ToString(right["host"]));
                    if (sort == "host" && hostCompare != 0) return hostCompare;
                    long rightBytes = Convert.ToInt64(right["bytes"]);
                    long leftBytes = Convert.ToInt64(left["bytes"]);
                    int byteCompare = rightBytes.CompareTo(leftBytes);
                    if (sort == "traffic" && byteCompare != 0) return byteCompare;
                    int startCompare = Convert.ToInt64(right["start"]).CompareTo(Convert.ToInt64(left["start"]));
                    if (startCompare != 0) return startCompare;
                    if (byteCompare != 0) return byteCompare;
                    if (hostCompare != 0) return hostCompare;
                    return StringComparer.Ordinal.Compare(Convert.ToString(left["route"]), Convert.ToString(right["route"]));
                });
                if (outputRows.Count > limit)
                {
                    // Keeps the first limit rows after sorting.
                    outputRows = outputRows.GetRange(0, limit);
                }
            }

            // The closed totals are read once, so the value passed to RememberVpnTraffic and the
            // value returned are the same pair.
            long closedUploadSnapshot = vpnClosedUpload;
            long closedDownloadSnapshot = vpnClosedDownload;
            // Passes on total VPN bytes, meaning closed connections plus live ones. For example,
            // 1000 closed plus 250 live gives 1250.
            RememberVpnTraffic(closedUploadSnapshot + vpnUpBytes, closedDownloadSnapshot + vpnDownBytes);

            return new Dictionary<string, object>
            {
                { "ok", true },
                { "total", total },
                { "vpn", vpn },
                { "direct", direct },
                { "rejected", rejected },
                { "unknown", unknown },
                { "matchedRows", matchedRows },
                { "up", ReadLong(raw, "uploadTotal") },
                { "down", ReadLong(raw, "downloadTotal") },
                { "vpnUp", closedUploadSnapshot + vpnUpBytes },
                { "vpnDown", closedDownloadSnapshot + vpnDownBytes },
                { "items", outputRows }
            };
        }

        /// <summary>
        /// Tells the digest which hosts to hide. It treats an empty host, loopback addresses, and
        /// the private and link-local IPv4 ranges as local. Names that do not parse as an IP
        /// address, such as domain names, are never local.
        /// </summary>
        private static bool IsLocalHostAddress(string host)
        {
            if (string.IsNullOrEmpty(host))
            {
                return true;
            }
            IPAddress address;
            if (!IPAddress.TryParse(host, out address))
            {
                return false;
            }
            if (IPAddress.IsLoopback(address))
            {
                return true;
            }
            var bytes = address.GetAddressBytes();
            // Past the loopback check, IPv6 addresses are always treated as not local.
            if (bytes.Length != 4)
            {
                return false;
            }
            if (bytes[0] == 10)
            {
                return true;
            }
            if (bytes[0] == 192 && bytes[1] == 168)
            {
                return true;
            }
            if (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31)
            {
                return true;
            }
            if (bytes[0] == 169 && bytes[1] == 254)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Gives null both for a null dictionary and for a missing key, so chained reads through
        /// missing objects never throw.
        /// </summary>
        private static object ReadValue(Dictionary<string, object> source, string key)
        {
            object value;
            if (source == null || !source.TryGetValue(key, out value))
            {
                return null;
            }
            return value;
        }

        private static Dictionary<string, object> ReadDictionary(Dictionary<string, object> source, string key)
        {
            return ReadValue(source, key) as Dictionary<string, object>;
        }

        private static string ReadString(Dictionary<string, object> source, string key)
        {
            object value = ReadValue(source, key);
            // A missing value becomes "", so callers can use string methods on the result without
            // null checks.
            return value == null ? "" : Convert.ToString(value);
        }

        private static long ReadLong(Dictionary<string, object> source, string key)
        {
            object value = ReadValue(source, key);
            if (value == null)
            {
                return 0L;
            }
            try
            {
                // Negative numbers are clamped to 0, and values that cannot be converted or are
                // out of range give 0 through the catch.
                return Math.Max(0L, Convert.ToInt64(value));
            }
            catch
            {
                return 0L;
            }
        }

        /// <summary>
        /// Downloads only as much of a controller reply as is needed for the total keys. It returns
        /// the decoded prefix, or null on any error or timeout.
        /// </summary>
        private static string ReadControllerJsonPrefix(string url, int timeoutMs, int maxBytes)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";
                // With Proxy set to null the request goes straight to the controller, even while
                // the system proxy points at the local proxy.
                request.Proxy = null;
                request.KeepAlive = false;
                // The controller is reached with its secret as a bearer token.
                request.Headers[HttpRequestHeader.Authorization] = "Bearer " + MihomoControllerSecret;
                request.Timeout = timeoutMs;
                request.ReadWriteTimeout = timeoutMs;
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var responseStream = response.GetResponseStream())
                {
                    if (responseStream == null)
                    {
                        return null;
                    }
                    // The buffer is at least 256 bytes whatever maxBytes says. Reading stops when
                    // it is full, even if the keys were not found.
                    var buffer = new byte[Math.Max(256, maxBytes)];
                    int total = 0;
                    while (total < buffer.Length)
                    {
                        int read = responseStream.Read(buffer, total, buffer.Length - total);
                        if (read <= 0)
                        {
                            break;
                        }
                        total += read;
                        // The prefix read so far is decoded again after each chunk so the key
                        // checks see all of it. Finding the connections key also stops the read,
                        // because the totals may come after it.
                        string prefix = Encoding.UTF8.GetString(buffer, 0, total);
                        bool hasUpload = prefix.IndexOf("\"uploadTotal\"", StringComparison.Ordinal) >= 0;
                        bool hasDownload = prefix.IndexOf("\"downloadTotal\"", StringComparison.Ordinal) >= 0;
                        bool hasConnections = prefix.IndexOf("\"connections\"", StringComparison.Ordinal) >= 0;
                        if ((hasUpload && hasDownload) || hasConnections)
                        {
                            break;
                        }
                    }
                    // Aborting drops the rest of the reply instead of draining it. Any failure
                    // from the abort is ignored.
                    try { request.Abort(); } catch { }
                    return Encoding.UTF8.GetString(buffer, 0, total);
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads a whole-number value for key by text search, so it also works on a cut-off JSON
        /// prefix. For example, `"uploadTotal": 1234,` gives 1234. A missing key, a non-number such
        /// as null, an overflow or a negative value gives 0.
        /// </summary>
        private static long ExtractJsonLong(string json, string key)
        {
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key))
            {
                return 0L;
            }
            string needle = "\"" + key + "\"";
            // Only the first match of the quoted key counts. A nested object holding the same key
            // after it is not looked at.
            int keyIndex = json.IndexOf(needle, StringComparison.Ordinal);
            if (keyIndex < 0)
            {
                return 0L;
            }
            int colon = json.IndexOf(':', keyIndex + needle.Length);
            if (colon < 0)
            {
                return 0L;
            }
            int start = colon + 1;
            while (start < json.Length && char.IsWhiteSpace(json[start]))
            {
                start++;
            }
            int end = start;
            // One leading sign is allowed. A lone sign with no digits after it fails TryParse and
            // gives 0.
            if (end < json.Length && (json[end] == '-' || json[end] == '+'))
            {
                end++;
            }
            while (end < json.Length && char.IsDigit(json[end]))
            {
                end++;
            }
            if (start == end)
            {
                return 0L;
            }
            long value;
            if (!long.TryParse(json.Substring(start, end - start), out value))
            {
                return 0L;
            }
            return Math.Max(0L, value);
        }

        /// <summary>
        /// Reads the whole controller reply as UTF-8 text. It returns null on an HTTP error, a
        /// timeout or a missing stream.
        /// </summary>
        private static string ReadControllerJson(string url, int timeoutMs)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";
                request.Proxy = null;
                request.KeepAlive = false;
                request.Headers[HttpRequestHeader.Authorization] = "Bearer " + MihomoControllerSecret;
                request.Timeout = timeoutMs;
                request.ReadWriteTimeout = timeoutMs;
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var responseStream = response.GetResponseStream())
                {
                    if (responseStream == null)
                    {
                        return null;
                    }
                    using (var reader = new StreamReader(responseStream, Encoding.UTF8))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Tries the query with flags option id 10 first and, if that fails, with 1. Each attempt
        /// resets both outputs, so on overall failure flags is -1 and the URL is "".
        /// </summary>
        private static bool QueryProxyConnection(out int flags, out string autoConfigUrl)
        {
            return QueryProxyConnection(10, out flags, out autoConfigUrl)
                || QueryProxyConnection(1, out flags, out autoConfigUrl);
        }

        /// <summary>
        /// Asks WinINet for the default connection's flags under option flagsOption, together with
        /// option 4, which is read back as a string. Outside a 64-bit process it reports failure
        /// without calling WinINet.
        /// </summary>
        private static bool QueryProxyConnection(int flagsOption, out int flags, out string autoConfigUrl)
        {
            flags = -1;
            autoConfigUrl = "";
            if (IntPtr.Size != 8)
            {
                return false;
            }
            int optionSize = Marshal.SizeOf(typeof(InternetPerConnOption));
            // Room for two option structures placed back to back. The call fills in their value
            // fields.
            IntPtr arrayPtr = Marshal.AllocCoTaskMem(optionSize * 2);
            try
            {
                Marshal.StructureToPtr(new InternetPerConnOption { dwOption = flagsOption }, arrayPtr, false);
                Marshal.StructureToPtr(new InternetPerConnOption { dwOption = 4 }, arrayPtr + optionSize, false);
                var list = new InternetPerConnOptionList
                {
                    dwSize = Marshal.SizeOf(typeof(InternetPerConnOptionList)),
                    pszConnection = IntPtr.Zero,
                    dwOptionCount = 2,
                    pOptions = arrayPtr
                };
                int size = list.dwSize;
                if (!InternetQueryPerConnectionOption(IntPtr.Zero, InternetOptionPerConnectionOption, ref list, ref size))
                {
                    return false;
                }
                var flagsResult = (InternetPerConnOption)Marshal.PtrToStructure(arrayPtr, typeof(InternetPerConnOption));
                var urlOption = (InternetPerConnOption)Marshal.PtrToStructure(arrayPtr + optionSize, typeof(InternetPerConnOption));
                // Only the low 32 bits of the pointer-sized value hold the flags.
                flags = (int)(flagsResult.value.ToInt64() & 0xFFFFFFFFL);
                if (urlOption.value != IntPtr.Zero)
                {
                    autoConfigUrl = Marshal.PtrToStringUni(urlOption.value) ?? "";
                    // The returned string belongs to WinINet's allocator and is freed with the
                    // matching call once it has been copied.
                    GlobalFreeWinInetString(urlOption.value);
                }
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                // The option array is freed whether the call worked, failed or threw.
                Marshal.FreeCoTaskMem(arrayPtr);
            }
        }

        /// <summary>
        /// Writes the per-connection options, trying flags option id 10 first and 1 if that fails,
        /// like the query does.
        /// </summary>
        private static bool SetProxyConnection(int flags, string server, string bypass, string autoConfigUrl)
        {
            return SetProxyConnection(10, flags, server, bypass, autoConfigUrl)
                || SetProxyConnection(1, flags, server, bypass, autoConfigUrl);
        }

        /// <summary>
        /// Builds an option array with flags first, then the server, the bypass list and the
        /// auto-config URL. A null parameter leaves its option out of the array, while an empty
        /// string is sent as a value.
        /// </summary>
        private static bool SetProxyConnection(int flagsOption, int flags, string server, string bypass, string autoConfigUrl)
        {
            if (IntPtr.Size != 8)
            {
                return false;
            }
            var stringOptions = new List<KeyValuePair<int, string>>();
            if (server != null)
            {
                stringOptions.Add(new KeyValuePair<int, string>(2, server));
            }
            if (bypass != null)
            {
                stringOptions.Add(new KeyValuePair<int, string>(3, bypass));
            }
            if (autoConfigUrl != null)
            {
                stringOptions.Add(new KeyValuePair<int, string>(4, autoConfigUrl));
            }
            int optionSize = Marshal.SizeOf(typeof(InternetPerConnOption));
            // There is one slot for flags plus one for each string that was given. For example, a
            // server and a bypass list give three slots.
            IntPtr arrayPtr = Marshal.AllocCoTaskMem(optionSize * (1 + stringOptions.Count));
            var allocated = new List<IntPtr>();
            try
            {
                // The flags value goes in as the pointer-sized value field itself, not as a
                // pointer to it.
                Marshal.StructureToPtr(new InternetPerConnOption { dwOption = flagsOption, value = new IntPtr(flags) }, arrayPtr, false);
                for (int i = 0; i < stringOptions.Count; i++)
                {
                    // Each string is copied to unmanaged memory and remembered, so the finally
                    // block can free all of them after the call.
                    IntPtr stringPtr = Marshal.StringToHGlobalUni(stringOptions[i].Value);
                    allocated.Add(stringPtr);
                    Marshal.StructureToPtr(new InternetPerConnOption { dwOption = stringOptions[i].Key, value = stringPtr },
                        arrayPtr + optionSize * (i + 1), false);
                }
                var list = new InternetPerConnOptionList
                {
                    dwSize = Marshal.SizeOf(typeof(InternetPerConnOptionList)),
                    pszConnection = IntPtr.Zero,
                    dwOptionCount = 1 + stringOptions.Count,
                    pOptions = arrayPtr
                };
                return InternetSetPerConnectionOption(IntPtr.Zero, InternetOptionPerConnectionOption, ref list, list.dwSize);
            }
            catch
            {
                return false;
            }
            finally
            {
                foreach (IntPtr ptr in allocated)
                {
                    Marshal.FreeHGlobal(ptr);
                }
                Marshal.FreeCoTaskMem(arrayPtr);
            }
        }

        /// <summary>
        /// Rebuilds the per-connection flags on restore: keeps only the AutoProxyFlags bits of the current
        /// flags, adds back the AutoProxyFlags bits saved as cleared in the snapshot, and always sets bit 1.
        /// Bit 2 is set only when the restored proxy was enabled and points somewhere other than
        /// this client's own local proxy, so a snapshot of our own proxy never turns it back on.
        /// </summary>
        private static int RestoredConnectionFlags(Dictionary<string, object> snapshot, int currentFlags, int enable, string server)
        {
            int flags = currentFlags & AutoProxyFlags;
            if (snapshot.ContainsKey("ConnectionFlagsCleared"))
            {
                // Bits saved as cleared when the proxy was turned on are put back. Bits outside
                // AutoProxyFlags in the saved value are ignored.
                flags |= Convert.ToInt32(snapshot["ConnectionFlagsCleared"]) & AutoProxyFlags;
            }
            bool restoredProxy = enable == 1 && !string.IsNullOrEmpty(server) && !ProxyServerPointsToLocalProxy(server);
            return 1 | flags | (restoredProxy ? 2 : 0);
        }

        private static string ProxyRestorePath()
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Path.Combine(appData, "ZenneMex", "proxy-restore.json");
        }

        private static string OurProxyServer()
        {
            return "http=127.0.0.1:" + ProxyPort + ";https=127.0.0.1:" + ProxyPort;
        }

        /// <summary>
        /// Points the current user's proxy at the local proxy. Before that, it records what is
        /// needed to undo the change in proxy-restore.json under appData.
        /// </summary>
        private void EnableSystemProxy(string appData)
        {
            string restorePath = Path.Combine(appData, "proxy-restore.json");
            bool handledCurrentUserProxy = false;
            // A missing Internet Settings key ends the method without changing anything or sending
            // a change notice.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(InternetSettingsKeyPath, true))
            {
                if (key == null)
                {
                    return;
                }
                Dictionary<string, object> snapshot = null;
                bool saveSnapshot = false;
                // A snapshot is taken only when no restore file exists yet, so repeated enables
                // keep the settings from before the first one.
                if (!File.Exists(restorePath))
                {
                    // If the current proxy already points at this client, the snapshot records it
                    // as disabled with empty values, so a restore does not turn the local proxy
                    // back on.
                    bool clean = ProxyServerPointsToLocalProxy(Convert.ToString(key.GetValue("ProxyServer", "")));
                    snapshot = new Dictionary<string, object> {
                        { "ProxyEnable", clean ? 0 : Convert.ToInt32(key.GetValue("ProxyEnable", 0)) },
                        { "ProxyServer", clean ? "" : Convert.ToString(key.GetValue("ProxyServer", "")) },
                        { "ProxyOverride", clean ? "" : Convert.ToString(key.GetValue("ProxyOverride", "")) }
                    };
                    saveSnapshot = true;
                }
                else
                {
                    try
                    {
                        snapshot = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(restorePath, Encoding.UTF8));
                    }
                    catch (Exception ex)
                    {
                        // With an unreadable snapshot, the auto-config URL is neither saved nor
                        // deleted, and the per-connection options are skipped. The registry proxy
                        // values are still overwritten below.
                        HostLog("[proxy] restore snapshot unreadable, PAC left as is: " + ex.Message);
                        snapshot = null;
                    }
                }
                // The auto-config script is turned off for the proxy mode; its URL and the cleared
                // connection flags are kept in the snapshot so they can be put back later.
                string savedAutoProxyUrl = "";
                int savedConnectionFlags;
                string savedPerConnectionUrl;
                bool hadPerConnection = QueryProxyConnection(out savedConnectionFlags, out savedPerConnectionUrl);
                if (snapshot != null)
                {
                    savedAutoProxyUrl = Convert.ToString(key.GetValue("AutoConfigURL", ""));
                    // When the registry has no auto-config URL, the one reported by the
                    // per-connection query is used.
                    if (string.IsNullOrEmpty(savedAutoProxyUrl) && hadPerConnection)
                    {
                        savedAutoProxyUrl = savedPerConnectionUrl ?? "";
                    }
                    // The stored URL is replaced only when it is missing, or when a non-empty URL
                    // differs from it. A later enable that finds the URL already deleted therefore
                    // does not wipe the saved one.
                    if (!snapshot.ContainsKey("AutoConfigURL") || (!string.IsNullOrEmpty(savedAutoProxyUrl) && Convert.ToString(snapshot["AutoConfigURL"]) != savedAutoProxyUrl))
                    {
                        snapshot["AutoConfigURL"] = savedAutoProxyUrl;
                        saveSnapshot = true;
                    }
                    if (hadPerConnection)
                    {
                        // Only bits inside AutoProxyFlags are tracked as cleared. They are OR-ed into the
                        // saved value, so bits cleared in an earlier session are never lost, and
                        // the file is rewritten only when a new bit appears. For example, saved
                        // 0x4 and now 0x8 gives 0xC.
                        int clearedFlags = savedConnectionFlags & AutoProxyFlags;
                        int previousClearedFlags = snapshot.ContainsKey("ConnectionFlagsCleared") ? Convert.ToInt32(snapshot["ConnectionFlagsCleared"]) : 0;
                        if (!snapshot.ContainsKey("ConnectionFlagsCleared") || (previousClearedFlags | clearedFlags) != previousClearedFlags)
                        {
                            snapshot["ConnectionFlagsCleared"] = previousClearedFlags | clearedFlags;
                            saveSnapshot = true;
                        }
                    }
                }
                if (saveSnapshot)
                {
                    // The snapshot is written as UTF-8 without a byte order mark.
                    File.WriteAllText(restorePath, serializer.Serialize(snapshot), new UTF8Encoding(false));
                }
                // The per-connection options are written only when a snapshot exists and the
                // per-connection query worked, so restore has the cleared flags it needs.
                handledCurrentUserProxy = snapshot != null && hadPerConnection;
                if (!String.IsNullOrEmpty(savedAutoProxyUrl))
                {
                    // Deleting the auto-config URL is best effort. A failure is ignored and the
                    // proxy values are still written.
                    try { key.DeleteValue("AutoConfigURL", false); }
                    catch { }
                    HostLog("[proxy] PAC script turned off for the proxy mode (saved for restore)");
                }
                key.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
                key.SetValue("ProxyServer", OurProxyServer(), RegistryValueKind.String);
                key.SetValue("ProxyOverride", ProxyBypassList, RegistryValueKind.String);
            }
            // This passes flags 3, the local proxy server and the bypass list, and leaves out the
            // auto-config URL option. A failure is only logged.
            if (handledCurrentUserProxy && !SetProxyConnection(3, OurProxyServer(), ProxyBypassList, null))
            {
                HostLog("[proxy] per-connection proxy options were not applied (error " + Marshal.GetLastWin32Error() + ")");
            }
            // The change notice is sent even when only the registry values changed.
            NotifyProxyChanged();
        }

        /// <summary>
        /// Tells whether a proxy server string points at this client. It checks every port in
        /// LocalPortBases and then ProxyPort, and an empty string never matches.
        /// </summary>
        private static bool ProxyServerPointsToLocalProxy(string server)
        {
            if (string.IsNullOrEmpty(server))
            {
                return false;
            }
            foreach (int proxyPort in LocalPortBases)
            {
                if (ServerNamesLocalPort(server, proxyPort))
                {
                    return true;
                }
            }
            return ServerNamesLocalPort(server, ProxyPort);
        }

        private static bool ServerNamesLocalPort(string server, int port)
        {
            // The port must be the whole port: ":20815" must not also match inside "127.0.0.1:208159".
            return Regex.IsMatch(server, @"(?i)(127\.0\.0\.1|localhost):" + port + @"(?![0-9])");
        }

        /// <summary>
        /// True only when the proxy under userRoot is switched on and points at a local port. A
        /// missing key, or any error while reading it, gives false.
        /// </summary>
        private static bool LocalProxyConfiguredIn(RegistryKey userRoot)
        {
            try
            {
                using (RegistryKey key = userRoot.OpenSubKey(InternetSettingsKeyPath))
                {
                    if (key == null)
                    {
                        return false;
                    }
                    if (Convert.ToInt32(key.GetValue("ProxyEnable", 0)) != 1)
                    {
                        return false;
                    }
                    return ProxyServerPointsToLocalProxy(Convert.ToString(key.GetValue("ProxyServer", "")));
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reports the local proxy as active only when there is also no auto-config URL that could
        /// take priority over it.
        /// </summary>
        private static bool IsSystemProxyPointingToLocalProxy()
        {
            if (!LocalProxyConfiguredIn(Registry.CurrentUser))
            {
                return false;
            }
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(InternetSettingsKeyPath))
                {
                    return key == null || String.IsNullOrEmpty(Convert.ToString(key.GetValue("AutoConfigURL", "")));
                }
            }
            catch
            {
                // The first check already found the local proxy switched on, so a failure while
                // reading the URL still answers true.
                return true;
            }
        }

        /// <summary>
        /// Turns off the proxy under userRoot only if it points at this client, and returns whether
        /// it did. A proxy set by someone else is left alone and gives false.
        /// </summary>
        private static bool ClearLocalProxyIn(RegistryKey userRoot)
        {
            using (RegistryKey key = userRoot.OpenSubKey(InternetSettingsKeyPath, true))
            {
                if (key == null)
                {
                    return false;
                }
                if (!ProxyServerPointsToLocalProxy(Convert.ToString(key.GetValue("ProxyServer", ""))))
                {
                    return false;
                }
                key.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
                try { key.DeleteValue("ProxyServer", false); } catch { }
                // The bypass list is removed only if it exactly matches the one this client
                // writes, so a user's own list stays.
                if (String.Equals(Convert.ToString(key.GetValue("ProxyOverride", "")), ProxyBypassList, StringComparison.Ordinal))
                {
                    try { key.DeleteValue("ProxyOverride", false); } catch { }
                }
            }
            int connectionFlags;
            string autoConfigUrl;
            // The per-connection options are changed only for the current user's hive, because the
            // WinINet call acts on the current user.
            if (Object.ReferenceEquals(userRoot, Registry.CurrentUser) && QueryProxyConnection(out connectionFlags, out autoConfigUrl))
            {
                // Clears flag bit 2, sets bit 1, sends an empty server and leaves the bypass and
                // auto-config options out.
                SetProxyConnection((connectionFlags & ~2) | 1, "", null, null);
            }
            return true;
        }

        /// <summary>
        /// Removes a local proxy left pointing at this client. It notifies and logs only when
        /// something was actually cleared, and swallows any error.
        /// </summary>
        private void ClearOrphanedLocalProxy()
        {
            try
            {
                if (!ClearLocalProxyIn(Registry.CurrentUser))
                {
                    return;
                }
                NotifyProxyChanged();
                HostLog("[proxy] cleared orphaned Lanvilin system proxy");
            }
            catch { }
        }

        /// <summary>
        /// Undoes EnableSystemProxy by applying the snapshot at ProxyRestorePath through
        /// RestoreProxySnapshot. A change notice is sent only when that reports success, and any
        /// exception is swallowed.
        /// </summary>
        private void DisableSystemProxy()
        {
            try
            {
                if (RestoreProxySnapshot(Registry.CurrentUser, ProxyRestorePath()))
                {
                    NotifyProxyChanged();
                }
            }
            catch { }
        }
    }
}
