using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace BraroLin
{
    internal sealed partial class LanvilinForm : Form
    {
        // ---- Window, page and tray ----

        /// <summary>The window title, and the main proxy group the core's profile selects.</summary>
        private const string PrimaryGroupName = YoutubeServerRouting.DefaultPrimary;
        /// <summary>Virtual host the bundled app/ folder is served under.</summary>
        private const string AppHost = "app.lanvilin.local";
        /// <summary>The bundled page; MainPageUrl appends "&amp;..." flags to its query.</summary>
        private const string AppUrl = "https://" + AppHost + "/index.html?desktop=1";
        private const string CurrentAppVersion = "0.4.105";
        private const string TrayStatusItemName = "trayStatus";
        private const string TrayPrimaryItemName = "trayPrimary";
        /// <summary>Written next to the executable by the installer; its write time is the install time.</summary>
        private const string InstallStampFileName = "install.stamp";
        /// <summary>The secure-store key under which the page keeps the device key.</summary>
        private const string DeviceSecureKey = "device_key";

        // Window messages, styles, hit-test codes and DWM attributes (winuser.h, dwmapi.h).
        private const int WmEndSession = 0x0016;
        private const int WmNcLButtonDown = 0x00A1;
        private const int WmHotkey = 0x0312;
        private const int WmDpiChanged = 0x02E0;
        /// <summary>The speed probe's read buffer.</summary>
        private const int SpeedProbeBufferBytes = 64 * 1024;
        /// <summary>The auto-proxy bits (4 and 8) of the per-connection flags.</summary>
        private const int AutoProxyFlags = 12;
        private const int DwmwaUseImmersiveDarkMode = 20;
        private const int DwmwaWindowCornerPreference = 33;
        private const int DwmwaBorderColor = 34;
        private const int DwmwaCaptionColor = 35;
        /// <summary>TokenElevationType of TOKEN_INFORMATION_CLASS.</summary>
        private const int TokenElevationType = 18;
        /// <summary>IP_UNICAST_IF.</summary>
        private const int IpUnicastIf = 31;

        // ---- Timings (ms unless the name says otherwise) ----

        /// <summary>1 s: the lead of full mirrors over page-only ones.</summary>
        private const int CabinetPageMirrorDelayMs = 1000;
        private const int CabinetMainCheckMs = 2000;
        /// <summary>5 s: cabinet requests through the tunnel.</summary>
        private const int CabinetApiTunnelTimeoutMs = 5000;
        /// <summary>5 s: delay probes, speed measurement, long controller writes.</summary>
        private const int CoreCheckTimeoutMs = 5000;
        private const int CabinetTunnelTimeoutMs = 8000;
        /// <summary>15 s: the tunnel-only cabinet fetch.</summary>
        private const int CabinetPlainTimeoutMs = 15000;
        /// <summary>60 s: how long an antivirus scan may hold the core.</summary>
        private const int CoreHeldByScanMaxMs = 60000;
        /// <summary>60: seconds a working direct path is trusted.</summary>
        private const int CdnDirectOkSeconds = 60;
        private const int WatchdogRestartStreakResetSeconds = 300;
        private const int WatchdogCoreBusyCpuMs = 250;
        private const int WatchdogLiveCoreBytes = 128 * 1024;
        /// <summary>200: failed dials per process in 30 s.</summary>
        private const int FloodFailThreshold = 200;
        private const int WebViewLowMemoryDelayMs = 30000;
        private const int UpdateHoldResumeSeconds = 120;
        private static readonly TimeSpan WebViewRetryWindow = TimeSpan.FromMinutes(10);
        private static readonly TimeSpan TunnelProgramIdle = TimeSpan.FromMinutes(30);
        private static readonly TimeSpan CabinetMirrorStagger = TimeSpan.FromMilliseconds(500);
        private static readonly TimeSpan HttpTimeout = TimeSpan.FromSeconds(20);

        // ---- Core (mihomo) ----

        private const string CoreFileName = "lanvilincore.exe";
        private const string LegacyCoreFileName = "mihomo.exe";
        private const string LegacyCoreProcessName = "mihomo";
        private const string CoreLogFileName = "core.log";
        /// <summary>Name of the core's TUN adapter (device: in the profile's tun section).</summary>
        private const string TunDeviceName = "ZenneMex";
        private const int ControllerPort = 19090;
        /// <summary>Our own core's controller secret; the profile patch writes it, every request sends it.</summary>
        private const string MihomoControllerSecret = "lanvilin-local-controller";
        private static readonly string ControllerConfigUrl = "http://127.0.0.1:" + ControllerPort + "/configs?force=true";
        private static readonly string ControllerConfigHotUrl = "http://127.0.0.1:" + ControllerPort + "/configs";
        private static readonly string ControllerConnectionsUrl = "http://127.0.0.1:" + ControllerPort + "/connections";
        private static readonly string ControllerDnsFlushUrl = "http://127.0.0.1:" + ControllerPort + "/cache/dns/flush";
        private static readonly string ControllerProxiesUrl = "http://127.0.0.1:" + ControllerPort + "/proxies";
        private static readonly string ControllerRulesUrl = "http://127.0.0.1:" + ControllerPort + "/rules";
        private static readonly string ControllerVersionUrl = "http://127.0.0.1:" + ControllerPort + "/version";

        /// <summary>
        /// Local listener ports. ProxyPort is the mixed port, the socks port is the next one and
        /// the direct (outside the tunnel) inlet sits four above, with the probe inlets just below
        /// it. EnsureLocalPortsAllowed may move ProxyPort to another of LocalPortBases when
        /// Windows reserves the default ones.
        /// </summary>
        private const int DefaultProxyPort = 20815;
        private static readonly int[] LocalPortBases = { DefaultProxyPort, 30815, 40815 };
        private static volatile int ProxyPort = DefaultProxyPort;
        private static int SocksPort { get { return ProxyPort + 1; } }
        private static int DirectProxyPort { get { return ProxyPort + 4; } }
        private const string LocalPortsForbiddenMessage =
            "Windows зарезервировала локальные порты, которые нужны VPN-ядру. Перезагрузите компьютер и подключитесь снова.";

        /// <summary>Groups the profile patch adds: the hidden probe group and the open-service probe group.</summary>
        private const string AutoProbeGroup = "__probe";
        private const string AutoSvcProbeGroup = "__probe_svc";
        /// <summary>The user-facing pick group of the auto template.</summary>
        private const string AutoPickGroup = "⚡ Выбор";
        /// <summary>The expected statuses for a delay check asked through DIRECT.</summary>
        private const string AutoAnyOk = "200-399";
        private const string BuiltinRulesStart = "# LANVILIN-BUILTIN-RULES-START";
        private const string BuiltinRulesEnd = "# LANVILIN-BUILTIN-RULES-END";
        /// <summary>Marks a DIRECT IP-CIDR rule whose addresses must be reached outside the tunnel.</summary>
        private const string OutsideTunnelMark = "outside-tunnel";
        /// <summary>Top-level sections a subscription may change without a reconnect.</summary>
        private static readonly string[] SubscriptionSections = { "proxies", "proxy-groups", "rules" };
        private static readonly string[] PaymentDomains = { "platega.io", "rollypay.io", "nspk.ru" };
        /// <summary>Outbounds the core has built in, by name and by type.</summary>
        private static readonly HashSet<string> WatchdogBuiltinOutbounds = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "DIRECT", "REJECT", "REJECT-DROP", "RejectDrop", "PASS", "COMPATIBLE", "GLOBAL", "Dns"
        };
        /// <summary>"[TCP] dial ... 127.0.0.1:50000(chrome.exe) --> host:443 error: ..." lines of the core.</summary>
        private static readonly Regex FloodFailLine = new Regex(
            @"\[TCP\] dial .*?(?:\d{1,3}(?:\.\d{1,3}){3}|\[[0-9A-Fa-f:.%\w]+\]):\d+\((?<proc>[^,)]+)[^)]*\) --> ",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>Per-connection lines of the core's log, which the line pump may thin out.</summary>
        private static bool IsCoreConnectionDetail(string line)
        {
            return line != null && line.IndexOf(" --> ", StringComparison.Ordinal) >= 0
                && (line.IndexOf("[TCP] ", StringComparison.Ordinal) >= 0 || line.IndexOf("[UDP] ", StringComparison.Ordinal) >= 0);
        }

        /// <summary>Switch reasons that go into the auto history.</summary>
        private static readonly HashSet<string> AutoHistoryWhys = new HashSet<string>(StringComparer.Ordinal)
        {
            "hard_fail", "blocked_here", "user_bad", "better", "country_back", "shed", "flaky_trial", "flaky_back", "bridge_out"
        };
        /// <summary>Notice texts for the emergency switches, unless the page sent its own "r_" text.</summary>
        private static readonly Dictionary<string, string> AutoReasonDefaults = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "hard_fail", "сервер перестал отвечать, VPN переключён на другой" },
            { "blocked_here", "сервер не открывает сайты в этой сети, VPN переключён на другой" }
        };

        // ---- Traffic counters (filled by the traffic sampler) ----

        private static readonly object VpnTrafficGate = new object();
        /// <summary>Last known {up, down} bytes of each open VPN connection, by connection id.</summary>
        private static readonly Dictionary<string, long[]> VpnConnectionTraffic = new Dictionary<string, long[]>(StringComparer.Ordinal);
        /// <summary>Samples {unix ms, up, down}, oldest first.</summary>
        private static readonly List<long[]> VpnTrafficHistory = new List<long[]>();

        // ---- Cabinet ----

        private const string CabinetRemoteHost = "cabinet.vpnservice.example";
        private const string CabinetApiProbeUrl = "https://" + CabinetRemoteHost + "/health/unified";
        /// <summary>A POST-only API endpoint, so a GET answers 405; the probe accepts 200 and 405.</summary>
        private const string FallbackApiProbeUrl = "https://service-main.example/api/support/diagnostics";
        /// <summary>The mirror that serves the desktop bootstrap page and its resources.</summary>
        private const string CabinetMirror = HostsList.CabinetPageOnlyMirror;
        /// <summary>Registry values (under the app's key) naming a dead mirror and extra good ones.</summary>
        private const string CabinetDeadOverride = "CabinetDeadMirror";
        private const string CabinetGoodOverride = "CabinetMirrors";
        /// <summary>Whether mirror hosts are resolved through DoH, for networks that tamper with DNS/TLS.</summary>
        private static readonly bool HostileTlsFallback = false;
        private static readonly SemaphoreSlim CabinetAsyncGate = new SemaphoreSlim(1, 1);

        // ---- Relay channel (CDN) ----

        private const string CdnHost = "relay.vpnservice.example";
        private const string CdnSni = CdnHost;
        private const string CdnPath = "/relay";
        /// <summary>No edge addresses are built in: they arrive only as hints in relay answers.</summary>
        private static readonly string[] CdnEdgesBuiltin = new string[0];
        /// <summary>
        /// The relay's public keys by key id, Base64Url. Only the maker holds them; none is in the
        /// source and none is invented, so the list is empty and the relay channel cannot seal a
        /// request (it fails closed and the direct paths are used).
        /// </summary>
        private static readonly Dictionary<int, string> CdnServerKeys = new Dictionary<int, string>();
        private static readonly HashSet<string> CdnAllowedHeaders = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "accept", "accept-language", "authorization", "content-type", "user-agent", "x-sm-device", "x-hwid"
        };

        // ---- Updates and WebView2 runtime ----

        /// <summary>
        /// RSA public key (modulus, exponent) that signs update manifests. Only the maker holds
        /// it; none is in the source and none is invented, so the values are empty and every
        /// manifest fails verification (no update installs).
        /// </summary>
        private const string UpdateSigningModulusB64 = "";
        private const string UpdateSigningExponentB64 = "";
        /// <summary>The Evergreen bootstrapper shipped next to the executable.</summary>
        private const string WebViewBootstrapperName = "MicrosoftEdgeWebview2Setup.exe";
        private const string WebViewRuntimeMirrorUrl = UpdateMirror.WebViewRuntimeUrl;
        private const string WebViewLegacyMirrorUrl = UpdateMirror.WebViewLegacyUrl;
        /// <summary>
        /// SHA-256 of the two installer files the maker's mirrors serve. They are not in the
        /// source; empty values make every download fail its check, so nothing unverified runs.
        /// </summary>
        private const string WebViewRuntimeMirrorSha256 = "";
        private const string WebViewLegacySha256 = "";
        /// <summary>Switches of the version 109 installer used on Windows 7 and 8.</summary>
        private const string WebViewLegacyArgs = "--msedgewebview --system-level --do-not-launch-msedge";

        // ---- Scheduled tasks and guards ----

        private const string LaunchTaskName = "ZenneMex Launch";
        /// <summary>The description BuildLaunchTaskXml writes; a task without it is rewritten.</summary>
        private const string LaunchTaskDescription = "Starts ZenneMex with the rights it needs, without a UAC prompt.";
        private const string GuardWatcherTaskName = "ZenneMex Guard";
        private const string GuardRecoveryTaskName = "ZenneMex KillSwitch Recovery";
        private const string UpdateHoldRecoveryTaskName = "ZenneMex Update Recovery";
        /// <summary>Held by the elevated guard watcher while it runs.</summary>
        private const string ElevatedGuardMutexName = @"Global\ZenneMex.Guard";

        // ---- Kill switch and firewall ----

        private const string KillSwitchRuleApp = "ZenneMex Kill Switch (app)";
        private const string KillSwitchRuleCore = "ZenneMex Kill Switch (core)";
        private const string KillSwitchRuleLan = "ZenneMex Kill Switch (LAN)";
        private const string KillSwitchRuleDhcp = "ZenneMex Kill Switch (DHCP)";
        private const string KillSwitchRuleLoopback = "ZenneMex Kill Switch (loopback)";
        private const string KillSwitchRuleDns = "ZenneMex Kill Switch (DNS)";
        private const string KillSwitchRuleOutside = "ZenneMex Kill Switch (outside tunnel)";
        /// <summary>netsh profile names, in the order of FirewallRegistryKeys.</summary>
        private static readonly string[] FirewallProfiles = { "domain", "private", "public" };
        private static readonly string[] FirewallRegistryKeys = { "DomainProfile", "StandardProfile", "PublicProfile" };
        private static readonly HashSet<string> AllowedFirewallPolicies = new HashSet<string>(StringComparer.Ordinal)
        {
            "blockinbound,allowoutbound", "blockinbound,blockoutbound", "allowinbound,allowoutbound", "allowinbound,blockoutbound"
        };

        // ---- System proxy ----

        private const string InternetSettingsKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
        private const string ProxyBypassList =
            "localhost;127.*;10.*;172.16.*;172.17.*;172.18.*;172.19.*;172.20.*;172.21.*;172.22.*;172.23.*;172.24.*;172.25.*;172.26.*;172.27.*;172.28.*;172.29.*;172.30.*;172.31.*;192.168.*;169.254.*;<local>";
        private const int InternetOptionRefresh = 37;
        private const int InternetOptionSettingsChanged = 39;
        private const int InternetOptionPerConnectionOption = 75;

        // ---- Other VPNs and adapters ----

        /// <summary>Process names (without .exe) of other VPN clients, with the name shown.</summary>
        private static readonly Dictionary<string, string> OtherVpnProcesses = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { LegacyCoreProcessName, "Clash / mihomo" }, { "clash", "Clash / mihomo" },
            { "clash-verge", "Clash Verge" }, { "verge-mihomo", "Clash Verge" },
            { "FlClash", "FlClash" }, { "FlClashX", "FlClashX" },
            { "v2rayN", "v2rayN" }, { "xray", "Xray" }, { "sing-box", "sing-box" },
            { "nekoray", "NekoRay" }, { "nekobox", "NekoBox" }, { "Hiddify", "Hiddify" },
            { "openvpn", "OpenVPN" }, { "openvpn-gui", "OpenVPN" }, { "wireguard", "WireGuard" },
            { "AmneziaVPN", "AmneziaVPN" }, { "Outline", "Outline" }
        };
        /// <summary>Adapter name or description parts that are never another VPN.</summary>
        private static readonly string[] NotVpnAdapterMarks = { "Hyper-V", "VirtualBox", "VMware", "WSL", "Bluetooth", "Loopback", "Npcap", "Teredo", "Kernel Debug" };
        private static readonly string[] VpnAdapterMarks = { "VPN", "WireGuard", "Wintun", "TAP-Windows", "OpenVPN", "AmneziaWG" };
    }

    /// <summary>
    /// One answer from the cabinet: the status line, the header block and body as the web view
    /// gets them, or, from a mirror race, the mirror that answered and its raw response.
    /// </summary>
    internal sealed class CabinetFetch
    {
        public int Status;
        public string Reason = "";
        public string Headers = "";
        public byte[] Body = new byte[0];
        public bool Ok;
        public string Mirror;
        public HttpResponse Response;
    }
}
