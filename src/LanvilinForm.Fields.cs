using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace BraroLin {
    /// <summary>
    /// The form's state, fields a to k. Fields assigned in the constructor have no initializer.
    /// </summary>
    internal sealed partial class LanvilinForm : Form {
        // Host log: one file for the whole process, every line written under one lock.
        static readonly string hostLogFilePath = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ZenneMex", "logs", "host.log");
        static readonly object hostLogLock = new object();

        // Shared helpers created by the constructor.
        HttpClient httpClient;
        HttpClient cabinetHttpClient;
        WebViewBrowserRecovery browserRecovery;
        readonly ConnectionJournal connectionJournal = new ConnectionJournal();
        // The support channel the recovery panel's report button sends large archives over.
        DirectChannel directChannel;

        // Window, close and tray-hiding state.
        bool allowApplicationExit;
        bool compactAppMode;
        bool hiddenInTray;
        bool highResTimerActive;
        bool backgroundRenderAllowed;
        Form activeOAuthDialog;
        DateTime adminPromptDeclinedUtc;

        // Hotkeys: registered ids and their actions, and the keys other programs hold.
        HotkeyMessageWindow hotkeyWindow;
        readonly Dictionary<int, string> hotkeyActions = new Dictionary<int, string>();
        readonly List<string> hotkeyFailed = new List<string>();

        // Cabinet (account site) inside the page: filters, mirror and direct windows.
        CoreWebView2 cabinetAllResourcesFilterOn;
        bool cabinetFrameOAuthActive;
        bool cabinetOldFilterApi;
        volatile string cabinetMirror;
        long cabinetMirrorUntilTicks;
        long cabinetDirectUntilTicks;
        long cabinetMainAnsweredTicks;

        // CDN channel: edges and key id loaded once and guarded by cdnGate; direct-path marks.
        static readonly object cdnGate = new object();
        static List<string> cdnEdges;
        static int cdnKid = 1;
        static long cdnDirectBadUntilTicks;
        static long cdnDirectOkUntilTicks;

        // Signed hosts list kept on disk, loaded once per process.
        static readonly object hostsGate = new object();
        static HostsFile hostsFile;
        static bool hostsLoaded;
        static long hostsSavedUnix;
        long hostsLastRefreshUnix;
        int hostsRefreshing;

        // Device identity.
        static string cachedStableHwid;
        static int deviceKeyCopyDone;

        // Core start: intent counter, start in progress and the core's captured output.
        int coreUserIntent;
        volatile bool coreStartInProgress;
        CoreLinePump coreLines;
        readonly List<string> coreFatalLines = new List<string>();
        string anonModeServer;
        int anonOutsideResetDone;

        // Per-process flood blocks: failed connections counted in a 30 s window, then a block.
        readonly object floodGate = new object();
        readonly Dictionary<string, DateTime> floodBlockedUntil = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, Queue<long>> floodFails = new Dictionary<string, Queue<long>>(StringComparer.OrdinalIgnoreCase);
        int floodApplyPending;

        // Country database for the bypass, reloaded when the file changes.
        CountryDatabase countryDatabase;
        DateTime countryDatabaseStamp;

        // DNS recovery after network changes and resume.
        System.Windows.Forms.Timer dnsRecoveryTimer;
        string dnsRecoveryReason;
        bool dnsRecoveryForced;
        bool dnsRecoveryPending;
        bool dnsRecoveryUnderlayLost;

        // IPv6 leak guard.
        readonly object ipv6Lock = new object();
        volatile bool ipv6Blocked;
        string ipv6GuardFailedFor;
        int ipv6RecheckScheduled;
        WfpGuard ipv6Wfp;

        // Kill switch: state under killSwitchLock, allow rules prepared under killSwitchArmLock,
        // rule work run in order on one chain.
        readonly object killSwitchLock = new object();
        readonly object killSwitchArmLock = new object();
        readonly object guardRecoveryTaskGate = new object();
        readonly object allowRulesChainLock = new object();
        Task allowRulesChain = Task.FromResult(0);
        volatile bool killSwitchEnabled;
        volatile bool killSwitchEngaged;
        bool killSwitchPlannedRestart;
        volatile bool killSwitchUserReleased;
        volatile bool killSwitchUpdateHold;
        bool killSwitchRulesArmed;
        bool killSwitchArmedAnon;
        string killSwitchArmedOutside = "";
        int killSwitchArmTicket;
        int killSwitchEpoch;
        WfpGuard killSwitchWfp;

        // Stall watch of the legacy selection: stalled nodes and the groups pinned away from them.
        readonly Queue<DateTime> autoStallEvents = new Queue<DateTime>();
        string autoStallProbeUrl;
        int autoStallSwitching;
        int autoStallReturning;
        volatile bool autoStallExhausted;
        readonly HashSet<string> autoStalledNodes = new HashSet<string>(StringComparer.Ordinal);
        readonly List<string> autoStallPinnedGroups = new List<string>();
        DateTime autoStallPinnedUtc = DateTime.MinValue;

        // Automatic server selection: settings sent by the page, guarded by autoGate.
        readonly object autoGate = new object();
        string autoMode = "off";
        string autoGroupName;
        string autoModeLog = "";
        AutoParams autoParams = new AutoParams();
        List<AutoService> autoServices = new List<AutoService>();
        List<AutoNode> autoServerPool = new List<AutoNode>();
        List<AutoNode> autoConfigPool = new List<AutoNode>();
        long autoRev;
        List<AutoHint> autoHints = new List<AutoHint>();
        List<string> autoRank = new List<string>();
        HashSet<string> autoCountries;
        Dictionary<string, string> autoTexts = new Dictionary<string, string>();
        bool autoFaster;
        bool autoAllowOthers;
        bool autoPrefsChanged;
        bool autoPoolChanged;
        volatile bool autoShadow;
        volatile bool autoNeedsProfile;
        AutoMemoryStore autoMemory;

        // Automatic selection: the engine's running state.
        System.Threading.Timer autoTimer;
        int autoBusy;
        int autoBadBusy;
        volatile bool autoWasActive;
        volatile bool autoNeedStart;
        string autoStartWhy = "start";
        string autoCurrentId = "";
        string autoCurrentName = "";
        string autoLegacyCur;
        string autoReconnectId = "";
        string autoSessionNet = "";
        string autoSignal;
        string autoTrigger = "";
        string autoPinWhy;
        bool autoPinned;
        bool autoFbOn;
        volatile bool autoWhitelist;
        volatile bool autoControlDead;
        bool autoIdleNow;
        int autoWlOkStreak;
        int autoBlockedRecheckMs = 5000;
        readonly Dictionary<string, AutoCheck> autoChecks = new Dictionary<string, AutoCheck>(StringComparer.Ordinal);
        Dictionary<string, object> autoLastBadPress;
        Dictionary<string, string> autoEndpoints = new Dictionary<string, string>(StringComparer.Ordinal);
        long autoEndpointsAtMs;
        string autoNetKey;
        long autoNetKeyAtMs;
        long autoNetChangeMs;
        long autoResumeMs;

        // Automatic selection: meters, breaker and pacing.
        readonly AutoStallMeter autoMeter = new AutoStallMeter();
        readonly AutoIdleTracker autoIdle = new AutoIdleTracker();
        readonly AutoCircuit autoCircuit = new AutoCircuit();
        readonly AutoFlaky autoFlaky = new AutoFlaky();
        readonly AutoGap autoGap = new AutoGap();
        readonly AutoCutWatch autoCut = new AutoCutWatch();
        readonly AutoTelemetry autoTelemetry = new AutoTelemetry();
        readonly object autoSpeedGate = new object();
        string autoCutNodeId;
        int autoCutUrlIndex;

        // Automatic selection: connect watchdog and country preference.
        long autoConnectMs;
        long autoConnectRetryAtMs;
        int autoConnectRetries;
        bool autoCountryFallback;
        bool autoCountryDown;
        bool autoCountrySwitching;
        string autoFallbackCountry;
        int autoCountryRetries;
        long autoCountryRetryAtMs;

        // Automatic selection: times of the last actions (ms since the epoch).
        long autoLastSwitchMs;
        long autoLastFullMs;
        long autoLastStartMs;
        long autoLastPinMs;
        long autoLastImproveMs;
        long autoLastShedMs;
        long autoLastCountryMs;
        long autoLastWlMs;
        long autoLastSaveMs;
        long autoLastSeenRxMs;
        long autoLastSkipLogMs;
        long autoLastPauseRetestMs;
        long autoMainSignalMs;
        long autoHeadSkipLogMs;
        long autoSpeedSkipLogMs;

        // Automatic selection: the core's log reader.
        volatile bool autoLogRun;
        Thread autoLogThread;

        // Automatic selection per service.
        readonly object autoSvcProbeGate = new object();
        readonly Dictionary<string, AutoSvcState> autoSvcStates = new Dictionary<string, AutoSvcState>(StringComparer.Ordinal);
        Dictionary<string, object> autoSvcProxies;
        int autoSvcWorkBusy;
        long autoSvcSkipLogMs;
    }
}
