/*
 * Builds a plain-text support report that mixes values the UI sends in a payload with state the
 * host reads itself: registry, network adapters, system proxy, live path probes and the tails of
 * the core and host logs. The same file finds signs of other VPN software by checking running
 * processes, active adapters and the user's proxy setting, and returns that evidence both to the
 * UI and to the report. It also holds WebView2 helpers: running a runtime installer, reading the
 * runtime version, matching and killing browser processes that belong to this app's profile, and
 * deleting that profile at most once, guarded by a marker file. Finally, a form timer watches UI
 * startup; if the UI is still not ready after 20 s while the window is shown, it starts rendering
 * recovery.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Linq;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace BraroLin
{
    internal sealed partial class LanvilinForm : Form
    {
        /// <summary>
        /// The payload may be null or lack keys; any such field prints as an empty string. The core
        /// status is fetched once and used twice: its liveness decides whether network probes run,
        /// and it is serialized in full further down.
        /// </summary>
        private string BuildReportSummary(Dictionary<string, object> payload)
        {
            // Convert.ToString turns a null payload value into an empty string, so missing and
            // null entries look the same in the report.
            Func<string, string> field = key =>
                payload != null && payload.ContainsKey(key) ? Convert.ToString(payload[key]) : "";
            var sb = new StringBuilder();
            sb.AppendLine("ZenneMex — отчёт для поддержки");
            sb.AppendLine("Создан: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            // The host's own version and the version the UI reports are printed side by side, so a
            // mismatch between them shows up directly.
            sb.AppendLine("Версия приложения: " + CurrentAppVersion + " (UI сообщает " + field("appVersion") + ")");
            sb.AppendLine("Windows: " + DescribeWindows() + " (64-bit OS: " + Environment.Is64BitOperatingSystem + ")");
            sb.AppendLine("Права администратора: " + IsAdministrator());
            sb.AppendLine("Режим: " + field("mode"));
            sb.AppendLine("Состояние подключения (UI): " + field("connection"));
            sb.AppendLine("Kill Switch: включён=" + field("killSwitch") + ", блокировка активна=" + killSwitchEngaged);
            sb.AppendLine("Анонимный режим: " + (!string.IsNullOrEmpty(anonModeServer) ? "вкл, сервер: " + anonModeServer : "выкл"));
            sb.AppendLine("Автоподключение: " + field("autoConnect"));
            sb.AppendLine("Правил маршрутизации (ядро): " + DescribeRuleCount() + ", пользовательских профилей: " + field("profiles") + ", пользовательских правил: " + field("rules"));
            sb.AppendLine("Выбранный сервер: " + field("server"));
            sb.AppendLine("Горячих клавиш зарегистрировано: " + hotkeyActions.Count
                + (hotkeyFailed.Count > 0 ? ", заняты другими программами: " + string.Join(", ", hotkeyFailed.ToArray()) : ""));
            sb.AppendLine("Другие VPN: " + DescribeOtherVpns());
            sb.AppendLine("Гео-базы: " + DescribeGeoFiles());
            sb.AppendLine();
            sb.AppendLine("Сеть:");
            // If the status is not a dictionary, it becomes null, coreAlive is false and the path
            // probes are skipped.
            var status = GetMihomoStatus() as Dictionary<string, object>;
            // When status is a dictionary it must hold a processAlive entry, because this indexer
            // has no fallback.
            bool coreAlive = status != null && Convert.ToBoolean(status["processAlive"]);
            sb.Append(DescribeNetworkState(coreAlive));
            // An empty note means no adapter device failure was recorded, and it prints as "did
            // not happen".
            sb.AppendLine("  Адаптер VPN, код проблемы устройства при неудаче: " + (tunDeviceProblemNote == "" ? "не было" : tunDeviceProblemNote));
            sb.AppendLine("  " + TunDiagnostics.DescribeNetSetupService());
            // Where System.Core has no event log reader the type fails to load before the method's own
            // catch runs, so the line is read as a value that may fail.
            sb.AppendLine("  События Windows по адаптеру (400 поставлен, 410 запущен): " + SafeReportValue(() => TunDiagnostics.DescribeWintunPnpEvents(8)));
            sb.AppendLine("  Файл hosts: " + TunDiagnostics.DescribeHostsFile());
            // The spare-ports remark is added only when ProxyPort differs from DefaultProxyPort.
            sb.AppendLine("  Порты ядра (mixed/socks/наружу): " + ProxyPort + "/" + SocksPort + "/" + DirectProxyPort + (ProxyPort == DefaultProxyPort ? "" : " — запасные, обычные запрещены Windows"));
            sb.AppendLine("  Порты, зарезервированные Windows (TCP):");
            sb.Append(DescribeExcludedPortRanges());
            sb.AppendLine("  Определение адреса системой (" + CabinetRemoteHost + "): " + TunDiagnostics.DescribeSystemLookup(CabinetRemoteHost, 5000));
            sb.AppendLine();
            sb.AppendLine("Состояние ядра:");
            try
            {
                // If serialization throws, the error message is written instead, so the report
                // still finishes with the log sections.
                sb.AppendLine(serializer.Serialize(status));
            }
            catch (Exception error)
            {
                sb.AppendLine("недоступно: " + error.Message);
            }
            // Both log files are read from a logs folder under the roaming application data
            // directory.
            string logRoot = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ZenneMex", "logs");
            sb.AppendLine();
            sb.AppendLine("Последние ошибки ядра (core.log):");
            // The core log is filtered to failure lines, capped at 20 and sanitized. The host log
            // below is not filtered and is capped at 12 lines.
            sb.Append(SanitizeCoreLogText(DescribeLogTail(Path.Combine(logRoot, CoreLogFileName), 20, true)));
            sb.AppendLine();
            sb.AppendLine("Последние строки приложения (host.log):");
            sb.Append(DescribeLogTail(Path.Combine(logRoot, "host.log"), 12, false));
            return sb.ToString();
        }

        /// <summary>
        /// Reads no more than the last 256 KiB of the file and keeps a sliding window holding the
        /// last maxLines non-blank lines that pass the filter. Each returned line is indented by
        /// two spaces and ends with a newline. A missing file, an empty result or an exception each
        /// becomes a single indented status line.
        /// </summary>
        private static string DescribeLogTail(string path, int maxLines, bool errorsOnly)
        {
            const int TailBytes = 256 * 1024;
            string[] markers = { "error", "err=", "fail", "timeout", "timed out", "refused",
                "unreachable", "no such host", "denied", "panic", "warn", "exited" };
            try
            {
                if (!File.Exists(path)) return "  файл отсутствует\n";
                var kept = new List<string>();
                // FileShare.ReadWrite lets the file be opened while another writer still holds it
                // open.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite))
                {
                    // Example: for a 1,000,000-byte file, start is 1,000,000 − 262,144 = 737,856.
                    // For files of 256 KiB or less, start is 0 and the whole file is read.
                    long start = Math.Max(0, stream.Length - TailBytes);
                    if (start > 0) stream.Seek(start, SeekOrigin.Begin);
                    using (var reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            if (string.IsNullOrWhiteSpace(line)) continue;
                            if (errorsOnly && !IsFailureLine(line, markers)) continue;
                            // Example: a 300-character line becomes its first 120 characters, " …
                            // " and its last 120 characters, 243 characters in total.
                            if (line.Length > 260)
                                line = line.Substring(0, 120) + " … " + line.Substring(line.Length - 120);
                            kept.Add(line);
                            // The list never grows past maxLines: adding entry maxLines+1 drops
                            // the oldest, so the newest matches survive.
                            if (kept.Count > maxLines) kept.RemoveAt(0);
                        }
                    }
                }
                // Which empty message is shown depends on errorsOnly, so "no errors found" is only
                // printed for the filtered core log.
                if (kept.Count == 0) return errorsOnly ? "  ошибок не найдено\n" : "  пусто\n";
                var sb = new StringBuilder();
                foreach (var line in kept) sb.AppendLine("  " + line);
                return sb.ToString();
            }
            catch (Exception error)
            {
                return "  недоступно: " + error.Message + "\n";
            }
        }

        /// <summary>
        /// Lines that contain "level=" are judged only by their level: warning, error and fatal are
        /// kept. For example, "level=info msg=dial error" returns false even though it contains
        /// "error". Lines without a level match if any marker appears as a case-insensitive
        /// substring.
        /// </summary>
        private static bool IsFailureLine(string line, string[] markers)
        {
            if (line.IndexOf("level=", StringComparison.OrdinalIgnoreCase) >= 0)
                return line.IndexOf("level=warning", StringComparison.OrdinalIgnoreCase) >= 0
                    || line.IndexOf("level=error", StringComparison.OrdinalIgnoreCase) >= 0
                    || line.IndexOf("level=fatal", StringComparison.OrdinalIgnoreCase) >= 0;
            foreach (string marker in markers)
                if (line.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>
        /// Reports each of the three fixed database files in the application data root, with its
        /// size in bytes and local last-write time, or says it is missing. An error on one file is
        /// written into that file's entry and does not stop the others.
        /// </summary>
        private static string DescribeGeoFiles()
        {
            string root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZenneMex");
            var parts = new List<string>();
            foreach (string name in new[] { "country.mmdb", "GeoIP.dat", "GeoSite.dat" })
            {
                try
                {
                    var info = new FileInfo(Path.Combine(root, name));
                    parts.Add(info.Exists ? name + " " + info.Length + " Б от " + info.LastWriteTime.ToString("yyyy-MM-dd HH:mm") : name + " отсутствует");
                }
                catch (Exception error) { parts.Add(name + " — ошибка чтения: " + error.Message); }
            }
            return string.Join("; ", parts.ToArray());
        }

        /// <summary>
        /// Builds "product display build N.UBR" from the CurrentVersion key, using ReleaseId when
        /// DisplayVersion is empty. Any exception, a missing key or a blank result falls back to
        /// Environment.OSVersion.VersionString.
        /// </summary>
        private static string DescribeWindows()
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    if (key != null)
                    {
                        string product = Convert.ToString(key.GetValue("ProductName", "")).Trim();
                        string display = Convert.ToString(key.GetValue("DisplayVersion", "")).Trim();
                        if (string.IsNullOrEmpty(display)) display = Convert.ToString(key.GetValue("ReleaseId", "")).Trim();
                        int build = 0;
                        // If CurrentBuild does not parse, build stays 0; then neither the build
                        // suffix nor the product-name correction applies.
                        int.TryParse(Convert.ToString(key.GetValue("CurrentBuild", "")).Trim(), out build);
                        object ubr = key.GetValue("UBR");
                        // ProductName из реестра для Windows 11 до сих пор = "Windows 10" — лечим по номеру сборки.
                        if (build >= 22000 && product.IndexOf("Windows 10", StringComparison.OrdinalIgnoreCase) >= 0)
                            product = product.Replace("Windows 10", "Windows 11");
                        string result = product;
                        if (!string.IsNullOrEmpty(display)) result += " " + display;
                        // Example: build 22631 with UBR 100 appends " build 22631.100"; without a
                        // UBR value only " build 22631" is added.
                        if (build > 0) result += " build " + build + (ubr != null ? "." + ubr : "");
                        if (!string.IsNullOrWhiteSpace(result)) return result;
                    }
                }
            }
            catch { }
            return Environment.OSVersion.VersionString;
        }

        // Куда реально уходит внешний трафик и как там идёт проверка цепочки. Без этого
        // «не проходит через туннель» без логов ядра — пустой звук: любой чужой VPN,
        // фаервол или режим сна Windows выглядят одинаково.
        private static string DescribeNetworkState(bool coreAlive)
        {
            var sb = new StringBuilder();
            // Order of the section: best-route adapter, every non-loopback adapter, system proxy,
            // then the path probes only when the core is running.
            sb.AppendLine("  Внешний трафик уходит через: " + DescribeBestRouteInterface());
            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Only loopback is skipped, so adapters that are down are listed too, each showing
                // its operational status.
                if (adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                sb.AppendLine("  " + DescribeAdapter(adapter));
            }
            sb.AppendLine("  Системный прокси: " + DescribeSystemProxy());
            if (!coreAlive)
            {
                sb.AppendLine("  Проверка пути: ядро не запущено — пробы не выполнялись");
                return sb.ToString();
            }
            // The four probes run in parallel and share one wait of 8 s. The
            // wait's return value and any aggregated exceptions are ignored. Probes still running
            // afterwards are reported as "did not finish" rather than being waited for.
            var direct = Task.Run(() => ProbeDirectUrl("http://www.gstatic.com/generate_204"));
            var viaCore = Task.Run(() => ProbeLocalProxyUrl("http://www.gstatic.com/generate_204"));
            var node = Task.Run(() => ProbeProxyDelay(PrimaryGroupName));
            var dns = Task.Run(() => DescribeDnsProbe("www.gstatic.com"));
            try { Task.WaitAll(new Task[] { direct, viaCore, node, dns }, 8000); } catch { }
            sb.AppendLine("  Проверка пути:");
            // A probe that faulted, was canceled or was still running after the shared wait shows
            // the same "did not finish" text.
            sb.AppendLine("    напрямую через маршруты (так ходят приложения): " + DescribeProbe(direct));
            sb.AppendLine("    через локальный прокси ядра: " + DescribeProbe(viaCore));
            sb.AppendLine("    ядро → узел (delay-тест): " + DescribeNodeProbe(node));
            sb.AppendLine("    DNS: " + (dns.Status == TaskStatus.RanToCompletion ? dns.Result : "проба не завершилась"));
            return sb.ToString();
        }

        /// <summary>
        /// Lists only IPv4 unicast addresses, gateways and DNS servers. If the IP properties cannot
        /// be read at all, a short line with the error replaces the details.
        /// </summary>
        private static string DescribeAdapter(NetworkInterface adapter)
        {
            var ips = new List<string>();
            var gateways = new List<string>();
            var dns = new List<string>();
            string mtu = "?";
            try
            {
                var props = adapter.GetIPProperties();
                foreach (var address in props.UnicastAddresses)
                    if (address.Address.AddressFamily == AddressFamily.InterNetwork) ips.Add(address.Address.ToString());
                foreach (var gateway in props.GatewayAddresses)
                    if (gateway.Address.AddressFamily == AddressFamily.InterNetwork) gateways.Add(gateway.Address.ToString());
                foreach (var server in props.DnsAddresses)
                    if (server.AddressFamily == AddressFamily.InterNetwork) dns.Add(server.ToString());
                // The MTU is read in its own try, so when the IPv4 properties are unavailable the
                // MTU stays "?" and the addresses already collected are still reported.
                try { mtu = adapter.GetIPProperties().GetIPv4Properties().Mtu.ToString(); } catch { }
            }
            catch (Exception error) { return adapter.Name + " [" + adapter.Description + "] " + adapter.OperationalStatus + " — ошибка чтения: " + error.Message; }
            return adapter.Name + " [" + adapter.Description + "] " + adapter.OperationalStatus
                + ", MTU " + mtu + ", IPv4 " + DescribeList(ips) + ", шлюз " + DescribeList(gateways) + ", DNS " + DescribeList(dns);
        }

        /// <summary>
        /// Joins the values with spaces and returns an em dash for an empty list.
        /// </summary>
        private static string DescribeList(List<string> values)
        {
            return values.Count > 0 ? string.Join(" ", values.ToArray()) : "—";
        }

        /// <summary>
        /// Asks GetBestInterface which interface index would carry traffic to a fixed IPv4 address.
        /// It then matches that index against each adapter's IPv4 Index. A nonzero return code is
        /// reported with its value; adapters whose IPv4 properties throw are skipped during
        /// matching.
        /// </summary>
        private static string DescribeBestRouteInterface()
        {
            try
            {
                uint ifIndex;
                // The four bytes become a uint in machine byte order; because all four bytes are
                // equal, the byte order does not change the value.
                int rc = GetBestInterface(BitConverter.ToUInt32(new byte[] { 1, 1, 1, 1 }, 0), out ifIndex);
                if (rc != 0) return "маршрут не найден (код " + rc + ")";
                foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
                {
                    try
                    {
                        if (adapter.GetIPProperties().GetIPv4Properties().Index == (int)ifIndex)
                            return adapter.Name + " [" + adapter.Description + "]";
                    }
                    catch { }
                }
                return "ifIndex " + ifIndex + " — адаптер не найден";
            }
            catch (Exception error) { return "ошибка: " + error.Message; }
        }

        // Наш адаптер — их перечень нужен диагностике, но за чужой VPN он выдаётся не должен.
        private static bool IsOurAdapter(NetworkInterface adapter)
        {
            return LooksLikeOurTunAdapter(adapter.Name, adapter.Description);
        }

        /// <summary>
        /// A null text counts as empty; a match is any case-insensitive substring of any mark.
        /// </summary>
        private static bool HasMark(string text, string[] marks)
        {
            foreach (string mark in marks)
                if ((text ?? "").IndexOf(mark, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>
        /// The order of checks matters: this app's own adapter is excluded first, then the
        /// NotVpnAdapterMarks veto wins over everything else. Only after that does the Tunnel type,
        /// the PropVirtualInterfaceType value or a VPN mark count as evidence.
        /// </summary>
        private static bool LooksLikeForeignVpnAdapter(NetworkInterface adapter)
        {
            const int PropVirtualInterfaceType = 53;
            if (IsOurAdapter(adapter)) return false;
            string all = adapter.Name + " " + adapter.Description;
            if (HasMark(all, NotVpnAdapterMarks)) return false;
            return adapter.NetworkInterfaceType == NetworkInterfaceType.Tunnel
                || (int)adapter.NetworkInterfaceType == PropVirtualInterfaceType
                || HasMark(all, VpnAdapterMarks);
        }

        /// <summary>
        /// Returns both lists to the caller as "names" and "details" entries of a dictionary.
        /// </summary>
        private object DetectOtherVpnsCommand()
        {
            List<string> details;
            List<string> names = DetectOtherVpns(out details);
            // Только при ненулевом результате, чтобы не заливать лог.
            if (names.Count > 0) HostLog("[other-vpn] " + string.Join("; ", details.ToArray()));
            return new Dictionary<string, object> { { "names", names }, { "details", details } };
        }

        /// <summary>
        /// Collects evidence from three independent sources: processes, up adapters and the user's
        /// proxy setting. Each source has its own try, so a failure adds one details entry and the
        /// other sources still run. names is deduplicated, while details keeps every piece of
        /// evidence.
        /// </summary>
        private static List<string> DetectOtherVpns(out List<string> details)
        {
            var names = new List<string>();
            var found = new List<string>();
            // details and found are the same list, so entries from the add lambda and from the
            // catch blocks end up in one sequence.
            details = found;
            Action<string, string> add = (name, detail) =>
            {
                // Two processes of the same brand give one name and two detail entries.
                if (!names.Contains(name)) names.Add(name);
                found.Add(detail);
            };
            string ourDir = (AppDomain.CurrentDomain.BaseDirectory ?? "").TrimEnd('\\');
            try
            {
                // Every Process from GetProcesses is disposed in the finally block, including the
                // ones left by continue.
                foreach (Process process in Process.GetProcesses())
                {
                    try
                    {
                        string brand;
                        // Only processes whose name maps to a brand in OtherVpnProcesses are
                        // considered.
                        if (!OtherVpnProcesses.TryGetValue(process.ProcessName, out brand)) continue;
                        // Ядро с таким именем из нашей папки — не чужое.
                        bool coreName = process.ProcessName.Equals(LegacyCoreProcessName, StringComparison.OrdinalIgnoreCase)
                            || process.ProcessName.Equals("clash", StringComparison.OrdinalIgnoreCase);
                        if (coreName)
                        {
                            string exePath;
                            // If the executable path cannot be read, a core-named process is
                            // skipped instead of being reported.
                            try { exePath = process.MainModule.FileName ?? ""; }
                            catch { continue; }
                            // Appending the separator stops a sibling folder from matching by
                            // prefix: with ourDir "C:\App", a process under "C:\App2\" still
                            // counts as foreign.
                            if (exePath.Length == 0 || exePath.StartsWith(ourDir + "\\", StringComparison.OrdinalIgnoreCase)) continue;
                        }
                        add(brand, "process " + process.ProcessName + ".exe pid=" + process.Id);
                    }
                    catch { }
                    finally { process.Dispose(); }
                }
            }
            catch (Exception processError) { details.Add("processes: " + processError.Message); }

            // It stays -1 when the route lookup fails or throws; then throughDefaultRoute is never
            // true.
            int bestIndex = -1;
            try
            {
                uint ifIndex;
                if (GetBestInterface(BitConverter.ToUInt32(new byte[] { 1, 1, 1, 1 }, 0), out ifIndex) == 0)
                    bestIndex = (int)ifIndex;
            }
            catch { }
            try
            {
                foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
                {
                    try
                    {
                        // Only adapters that are Up and are not this app's own adapter are
                        // checked.
                        if (adapter.OperationalStatus != OperationalStatus.Up) continue;
                        if (IsOurAdapter(adapter)) continue;
                        int index = -1;
                        try { index = adapter.GetIPProperties().GetIPv4Properties().Index; } catch { }
                        // Example: bestIndex 12 and an adapter index of 12 give true. An index
                        // left at -1 by a failed read never matches.
                        bool throughDefaultRoute = bestIndex >= 0 && index == bestIndex;
                        string all = adapter.Name + " " + adapter.Description;
                        bool vpnAdapter = LooksLikeForeignVpnAdapter(adapter);
                        // Tailscale/ZeroTier держат адрес всегда — свидетельство только когда через них реально идёт трафик.
                        bool overlayAtWork = throughDefaultRoute
                            && (all.IndexOf("Tailscale", StringComparison.OrdinalIgnoreCase) >= 0
                                || all.IndexOf("ZeroTier", StringComparison.OrdinalIgnoreCase) >= 0);
                        // An adapter counts if it looks like a VPN adapter, or if it is an overlay
                        // adapter that carries the default route.
                        if (!vpnAdapter && !overlayAtWork) continue;
                        // Each matching adapter gets its own name entry. The detail records the
                        // numeric interface type and marks default-route adapters.
                        add("адаптер «" + adapter.Name + "»", "adapter " + adapter.Name + " [" + adapter.Description
                            + "] type=" + (int)adapter.NetworkInterfaceType + (throughDefaultRoute ? " default-route" : ""));
                    }
                    catch { }
                }
            }
            catch (Exception adapterError) { details.Add("adapters: " + adapterError.Message); }

            try
            {
                using (var internetSettings = Registry.CurrentUser.OpenSubKey(InternetSettingsKeyPath))
                {
                    // A proxy is reported only when ProxyEnable is 1, the proxy does not point at
                    // this app's local proxy, and ProxyServer names a loopback host. A proxy on a
                    // remote host is not counted here.
                    if (internetSettings != null
                        && Convert.ToInt32(internetSettings.GetValue("ProxyEnable", 0)) == 1
                        && !IsSystemProxyPointingToLocalProxy())
                    {
                        string server = Convert.ToString(internetSettings.GetValue("ProxyServer", "")) ?? "";
                        // These are substring checks, so a loopback host anywhere in the
                        // ProxyServer value matches.
                        if (server.IndexOf("127.0.0.1", StringComparison.OrdinalIgnoreCase) >= 0
                            || server.IndexOf("localhost", StringComparison.OrdinalIgnoreCase) >= 0
                            || server.IndexOf("[::1]", StringComparison.OrdinalIgnoreCase) >= 0)
                            add("системный прокси другой программы", "system proxy " + server);
                    }
                }
            }
            catch (Exception proxyError) { details.Add("proxy: " + proxyError.Message); }

            return names;
        }

        // Строка состояния в отчёте поддержки: те же имена, плюс что именно свидетельствует.
        private static string DescribeOtherVpns()
        {
            try
            {
                List<string> details;
                List<string> names = DetectOtherVpns(out details);
                // The names are followed by all the evidence in parentheses, in the order it was
                // found.
                if (names.Count == 0) return "не найдены";
                return string.Join(", ", names.ToArray()) + " (" + string.Join("; ", details.ToArray()) + ")";
            }
            catch (Exception error) { return "ошибка проверки: " + error.Message; }
        }

        /// <summary>
        /// Prints the raw ProxyEnable and ProxyServer values, AutoConfigURL only when it is set,
        /// and whether the proxy points at this app's local proxy.
        /// </summary>
        private static string DescribeSystemProxy()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(InternetSettingsKeyPath))
                {
                    if (key == null) return "ключ реестра недоступен";
                    object enable = key.GetValue("ProxyEnable", 0);
                    object server = key.GetValue("ProxyServer", "");
                    object pac = key.GetValue("AutoConfigURL");
                    string result = "ProxyEnable=" + enable + ", ProxyServer=" + server;
                    if (pac != null) result += ", AutoConfigURL=" + pac;
                    result += ", наш=" + IsSystemProxyPointingToLocalProxy();
                    return result;
                }
            }
            catch (Exception error) { return "ошибка чтения: " + error.Message; }
        }

        /// <summary>
        /// Only a task that completed shows its result as "ok" or "НЕ ПРОХОДИТ"; every other status
        /// counts as not finished.
        /// </summary>
        private static string DescribeProbe(Task<bool> probe)
        {
            if (probe.Status != TaskStatus.RanToCompletion) return "проба не завершилась";
            return probe.Result ? "ok" : "НЕ ПРОХОДИТ";
        }

        /// <summary>
        /// Maps the delay-test code: 200–399 means the node answers, 0 means the controller did not
        /// respond, 404 means the group is missing. Any other code, for example 503, prints as
        /// "HTTP 503 — узел недоступен".
        /// </summary>
        private static string DescribeNodeProbe(Task<int> probe)
        {
            if (probe.Status != TaskStatus.RanToCompletion) return "проба не завершилась";
            int code = probe.Result;
            if (code >= 200 && code < 400) return "ok (узел отвечает)";
            if (code == 0) return "контроллер ядра не ответил";
            if (code == 404) return "группа не найдена в профиле";
            return "HTTP " + code + " — узел недоступен";
        }

        /// <summary>
        /// Resolves the name with the system resolver and labels the address as the core's fake-ip,
        /// a router's fake-ip or a real address. The elapsed milliseconds are included in every
        /// outcome, including errors.
        /// </summary>
        private static string DescribeDnsProbe(string host)
        {
            var timer = Stopwatch.StartNew();
            try
            {
                var addresses = Dns.GetHostAddresses(host);
                if (addresses.Length == 0) return host + " — пусто (" + timer.ElapsedMilliseconds + " мс)";
                IPAddress chosen = null;
                foreach (var item in addresses)
                    if (item.AddressFamily == AddressFamily.InterNetwork) { chosen = item; break; }
                // When there is no IPv4 address, the first address returned is used.
                IPAddress value = chosen ?? addresses[0];
                byte[] bytes = value.GetAddressBytes();
                string kind = IsOurFakeIp(bytes) ? " (fake-ip ядра)"
                    : IsRouterFakeIp(bytes) ? " (fake-ip роутера)" : " (реальный адрес)";
                return host + " → " + value + kind + ", " + timer.ElapsedMilliseconds + " мс";
            }
            catch (Exception error)
            {
                return host + " — ошибка: " + error.Message + " (" + timer.ElapsedMilliseconds + " мс)";
            }
        }

        /// <summary>
        /// Returns null on success and a message otherwise: a timeout, a nonzero exit code or an
        /// exception text. It runs the installer without a shell or window and waits up to 600,000
        /// ms before killing it.
        /// </summary>
        private static string RunRuntimeInstaller(string path, string arguments)
        {
            try
            {
                var startInfo = new ProcessStartInfo(path, arguments)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using (var process = Process.Start(startInfo))
                {
                    if (!process.WaitForExit(600000))
                    {
                        try { process.Kill(); } catch { }
                        return "установщик не завершился за 10 минут";
                    }
                    if (process.ExitCode != 0) return "установщик вернул код " + process.ExitCode;
                }
                return null;
            }
            catch (Exception error)
            {
                return error.Message;
            }
        }

        private static string AvailableWebViewRuntimeVersion()
        {
            return AvailableWebViewRuntimeVersion(true);
        }

        /// <summary>
        /// Passing null arguments asks for the installed runtime rather than a given folder. Any
        /// exception gives null, and log=false leaves the host log untouched.
        /// </summary>
        private static string AvailableWebViewRuntimeVersion(bool log)
        {
            try
            {
                return CoreWebView2Environment.GetAvailableBrowserVersionString(null, null);
            }
            catch (Exception error)
            {
                if (log) HostLog("[webview2] version probe failed: " + error.Message);
                return null;
            }
        }

        /// <summary>
        /// Walks the whole InnerException chain and returns true if any level carries the fixed
        /// HResult value.
        /// </summary>
        internal static bool IsWebViewFolderBusy(Exception error)
        {
            for (Exception current = error; current != null; current = current.InnerException)
                if (current.HResult == -2147024726) return true;
            return false;
        }

        /// <summary>
        /// Takes the --user-data-dir value in quoted or unquoted form, trims trailing backslashes
        /// on both sides and compares without case. Example: --user-data-dir="C:\Data\Profile\"
        /// matches C:\Data\Profile. A command line without the switch returns false.
        /// </summary>
        internal static bool IsWebViewProcessOfProfile(string commandLine, string profileFolder)
        {
            if (string.IsNullOrEmpty(commandLine) || string.IsNullOrEmpty(profileFolder)) return false;
            var match = Regex.Match(commandLine, @"--user-data-dir=(?:""(?<dir>[^""]+)""|(?<dir>\S+))",
                RegexOptions.IgnoreCase);
            if (!match.Success) return false;
            string folder = match.Groups["dir"].Value.TrimEnd('\\');
            return string.Equals(folder, profileFolder.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
        }

        // Браузерные процессы конкретного профиля — только они. Чужие WebView2-приложения трогать нельзя.
        private static int CloseWebViewProcessesOfProfile(string profileFolder)
        {
            // Uses WMI to find WebView2 browser processes, filters them by profile folder, kills
            // each one and waits up to 2 s for it to exit. The count includes every kill that did
            // not throw, whether or not the wait ended in time. If the query fails, the error type
            // is logged and the count so far is returned.
            int closed = 0;
            try
            {
                using (var searcher = new ManagementObjectSearcher(
                    "SELECT ProcessId, CommandLine FROM Win32_Process WHERE Name = 'msedgewebview2.exe'"))
                using (var processes = searcher.Get())
                    foreach (ManagementBaseObject process in processes)
                        using (process)
                        {
                            if (!IsWebViewProcessOfProfile(Convert.ToString(process["CommandLine"]), profileFolder)) continue;
                            try
                            {
                                using (var target = Process.GetProcessById(Convert.ToInt32(process["ProcessId"])))
                                {
                                    target.Kill();
                                    target.WaitForExit(2000);
                                    closed++;
                                }
                            }
                            catch { }
                        }
            }
            catch (Exception error)
            {
                HostLog("[webview2] old processes not closed: " + error.GetType().Name);
            }
            return closed;
        }

        // Сброс только собственного профиля. Одна попытка.
        private string WebViewResetMarkerPath()
        {
            // The marker sits in the parent folder of the user-data folder, so deleting the
            // profile does not delete the marker.
            return Path.Combine(Path.GetDirectoryName(webViewUserDataFolder), "webview2-profile-reset");
        }

        /// <summary>
        /// Returns false if the marker already exists or if anything fails. The marker is written
        /// only after the folder is deleted, so a failed delete leaves no marker and a later call
        /// can try again.
        /// </summary>
        private bool TryResetWebViewProfileOnce()
        {
            try
            {
                if (File.Exists(WebViewResetMarkerPath())) return false;
                string folder = webViewUserDataFolder;
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
                File.WriteAllText(WebViewResetMarkerPath(), DateTime.Now.ToString("s"));
                HostLog("[webview2] user-data profile dropped");
                return true;
            }
            catch (Exception error)
            {
                HostLog("[webview2] profile reset failed: " + error.Message);
                return false;
            }
        }

        private void ClearWebViewResetMarker()
        {
            // Deleting the marker re-enables the one-time reset; errors are ignored.
            try { if (File.Exists(WebViewResetMarkerPath())) File.Delete(WebViewResetMarkerPath()); }
            catch { }
        }

        private void StopRenderingStartupWatch()
        {
            // The null check makes repeated calls harmless, and setting the field to null lets the
            // tick handler and the start method share this method.
            if (renderingStartupTimer == null) return;
            renderingStartupTimer.Stop();
            renderingStartupTimer.Dispose();
            renderingStartupTimer = null;
        }

        private void StartRenderingStartupWatch()
        {
            // Any earlier watch is stopped first, so only one timer exists at a time.
            StopRenderingStartupWatch();
            // A WinForms timer ticks on the UI thread, so the handler can touch the form directly;
            // it ticks every 20 s until stopped.
            renderingStartupTimer = new System.Windows.Forms.Timer { Interval = 20000 };
            renderingStartupTimer.Tick += (s, a) =>
            {
                // Once the UI is ready, the form is shutting down or it is disposed, the watch
                // stops without doing anything else.
                if (uiReady || shutdownStarted || IsDisposed)
                {
                    StopRenderingStartupWatch();
                    return;
                }
                // Пока окно скрыто или свёрнуто, такт пропускается.
                if (!Visible || WindowState == FormWindowState.Minimized) return;
                // The timer is stopped before any recovery step, so each start acts at most once.
                StopRenderingStartupWatch();
                HostLog("[webview2] UI readiness timeout; software=" + softwareRenderingActive);
                // If recovery was already attempted, the recovery screen is shown. Otherwise, when
                // the software retry is allowed, the rendering mode changes. In every other case,
                // the recovery screen is shown.
                if (browserRecovery.AttemptedRecovery)
                {
                    ShowRenderingRecovery();
                    return;
                }
                // Software mode and lite mode are passed together as one flag.
                if (RenderingRecovery.ShouldRetrySoftware(softwareRenderingActive || liteModeActive, uiReady, shutdownStarted))
                {
                    ChangeRenderingMode(true, "UI readiness timeout");
                    return;
                }
                ShowRenderingRecovery();
            };
            renderingStartupTimer.Start();
        }
    }
}
