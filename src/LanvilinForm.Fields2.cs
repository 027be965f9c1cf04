using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace BraroLin {
    internal sealed partial class LanvilinForm : Form {
        // Page bridge: one serializer for every message posted to the page (set in the constructor).
        JavaScriptSerializer serializer;

        // Main view: the WebView2 control, its environment and profile folder, and the page state.
        Microsoft.Web.WebView2.WinForms.WebView2 webView;
        CoreWebView2Environment webViewEnvironment;
        /// <summary>
        /// The WebView2 profile is kept under the local application data folder, while the host log
        /// and other files go under the roaming one.
        /// </summary>
        readonly string webViewUserDataFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenneMex", "WebView2");
        volatile bool uiReady;
        volatile bool shutdownStarted;
        bool shutdownCleanupDone;
        readonly object shutdownCleanupLock = new object();
        Exception pendingWebViewFailure;
        Label startupStatusLabel;

        // Rendering: lite and software modes, renderer reloads and the recovery panel.
        bool liteMode;
        bool liteModeActive;
        bool softwareRenderingActive;
        bool renderingRestartPending;
        Panel renderingRecoveryPanel;
        System.Windows.Forms.Timer renderingStartupTimer;
        bool rendererReloadAttempted;
        DateTime lastRendererReloadAt = DateTime.MinValue;
        System.Windows.Forms.Timer rendererReloadTimer;
        bool webViewRenderPaused;
        bool webViewRenderSuspended;
        DateTime webViewMinimizedAt = DateTime.MinValue;
        System.Windows.Forms.Timer webViewLowMemoryTimer;
        System.Windows.Forms.Timer renderPauseTimer;
        System.Windows.Forms.Timer renderCoverTimer;

        // Window geometry, DPI, scale and the animations between login and main modes.
        bool loginWindowMode = true;
        Size loginWindowSize;
        bool mainWindowMaximized;
        Rectangle restoredMainBounds;
        /// <summary>
        /// 96 DPI is the Windows baseline for 100 % scale, so these two defaults agree until real
        /// values are read.
        /// </summary>
        int windowDpi = 96;
        int uiScalePercent = 100;
        double lastMainFitScale;
        volatile bool windowAnimationActive;
        volatile int windowAnimationGeneration;
        System.Windows.Forms.Timer windowEffectTimer;
        System.Windows.Forms.Timer windowResizeTimer;
        System.Windows.Forms.Timer windowTransitionTimer;
        PictureBox snapshotBox;
        System.Windows.Forms.Timer snapshotClearTimer;

        // Tray: icon, menu and panel, and the state last pushed by the page.
        NotifyIcon trayIcon;
        Icon trayStateIcon;
        string trayIconState;
        ContextMenuStrip trayMenu;
        LanvilinTrayMenuRenderer trayMenuRenderer;
        ToolStripMenuItem trayStatusItem;
        ToolStripMenuItem trayToggleVpnItem;
        ToolStripMenuItem trayServersItem;
        ToolStripMenuItem trayModeItem;
        ToolStripMenuItem trayModeTunItem;
        ToolStripMenuItem trayModeRulesItem;
        ToolStripMenuItem trayProfilesItem;
        ToolStripMenuItem traySubscriptionItem;
        readonly List<ToolStripItem> trayFlatProfileItems = new List<ToolStripItem>();
        TrayPanelForm trayPanel;
        string trayBalloonTag;
        bool trayHintShown;
        /// <summary>
        /// These start in the disconnected, off state before the page pushes anything.
        /// </summary>
        string trayConnectionState = "disconnected";
        string trayVisualState = "off";
        string trayServerName = "";
        string trayServerLabel = "";
        string trayServerCode = "";
        string trayMode = "";
        string trayTraffic = "";
        string trayTimeLeft = "";
        /// <summary>
        /// Starts at -1, a value no real ping or day count can take.
        /// </summary>
        int trayPing = -1;
        int trayDaysLeft = -1;
        bool trayKillSwitch;
        bool trayServersLocked;
        DateTime? trayConnectedSince;
        string traySpeed = "";
        System.Windows.Forms.Timer traySpeedTimer;
        int traySpeedBusy;
        long traySpeedLastAt;
        /// <summary>
        /// Starts at -1, a value no real byte counter can take.
        /// </summary>
        long traySpeedLastDown = -1;
        long traySpeedLastUp = -1;
        /// <summary>
        /// Keys that differ only in case share one cached entry.
        /// </summary>
        readonly Dictionary<string, string> processIconCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Core process: the running mihomo, its log and the profile and mode it was started with.
        readonly object mihomoGate = new object();
        Process mihomoProcess;
        TextWriter mihomoLogWriter;
        volatile bool mihomoShouldRun;
        bool mihomoProducedOutput;
        int mihomoControllerFailures;
        int mihomoProxyFailures;
        int runningCoreIntent;
        string lastMihomoProfile;
        string lastMihomoRawProfile;
        volatile bool lastMihomoSystemProxy;
        volatile bool lastMihomoTun;
        volatile bool lastMihomoRouteOnly;
        string lastMihomoTunStack;
        string tunStackThisStart;
        bool modeSwitchKeepProxy;
        bool modeSwitchBlockHeld;
        /// <summary>
        /// Static, so it applies to every form in the process and lasts until the process exits.
        /// </summary>
        static bool splitTunnelDisabledForSession;
        bool updateRecoveryTaskPending;
        /// <summary>
        /// Created unsignalled, so anything waiting on it blocks until Set is called.
        /// </summary>
        readonly ManualResetEvent startupGuardsReleased = new ManualResetEvent(false);
        int tunStartTimeouts;
        int tunDeviceProblem;
        string tunDeviceProblemNote = "";
        bool tunDriverStuck;

        // Watchdog: health policy, the stall sampler and the timers that drive them.
        readonly WatchdogPolicy watchdogPolicy = new WatchdogPolicy();
        /// <summary>
        /// Starts as PrimaryGroupName until some other group is chosen.
        /// </summary>
        string watchdogPrimaryGroup = PrimaryGroupName;
        System.Windows.Forms.Timer mihomoWatchdogTimer;
        volatile bool mihomoWatchdogBusy;
        volatile bool watchdogImmediatePending;
        System.Windows.Forms.Timer watchdogNetworkTimer;
        string watchdogNetworkSnapshot = "";
        int watchdogNetworkMoved;
        readonly WatchdogStallSampler watchdogStallSampler = new WatchdogStallSampler();
        System.Threading.Timer watchdogStallTimer;
        readonly object watchdogStallTimerLock = new object();
        int watchdogStallBusy;
        bool probeWindowVisible;
        System.Threading.Timer routingTimer;

        // Network changes, DNS recovery and power state.
        string networkSnapshot = "";
        bool networkSnapshotTaken;
        string networkSnapshotDiff = "";
        DateTime lastDnsRecoveryFlushUtc = DateTime.MinValue;
        /// <summary>
        /// Static, so the flag is shared by the whole process, not held per form.
        /// </summary>
        static bool resolverCacheDirty;
        volatile bool netSwitchSoftReset;
        DateTime powerSuspendedAt = DateTime.MinValue;

        // Programs routed outside the tunnel («Мимо VPN»).
        readonly object outsideTunnelNativeLock = new object();
        readonly List<string> outsideTunnelOsDestinations = new List<string>();
        /// <summary>
        /// Keys here are compared exactly, unlike processIconCache and tunnelProgramQuicBlocked,
        /// which ignore case.
        /// </summary>
        readonly Dictionary<string, string> programBypass = new Dictionary<string, string>(StringComparer.Ordinal);
        volatile bool programBypassActive;
        ProgramBypassPlanner programBypassPlanner;
        string programBypassUserSource;
        string programBypassFullSource;
        readonly HashSet<string> programBypassRefused = new HashSet<string>(StringComparer.Ordinal);
        readonly List<object> programBypassSeen = new List<object>();
        int programBypassScheduled;
        int programBypassRecheckScheduled;
        int programBypassHungLogged;

        // Programs routed into the tunnel in narrow-routes mode (via VPN).
        readonly object tunnelProgramLock = new object();
        System.Threading.Timer tunnelProgramTimer;
        volatile bool tunnelProgramActive;
        int tunnelProgramBusy;
        int tunnelProgramGeneration;
        TunnelProgramPlanner tunnelProgramPlanner;
        string tunnelProgramUserSource;
        string tunnelProgramFullSource;
        readonly Dictionary<string, DateTime> tunnelProgramRoutes = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        readonly Dictionary<string, string> tunnelProgramOwner = new Dictionary<string, string>(StringComparer.Ordinal);
        readonly HashSet<string> tunnelProgramRefused = new HashSet<string>(StringComparer.Ordinal);
        readonly HashSet<string> tunnelProgramQuicBlocked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by a 32-bit unsigned id. tunnelProgramExeCacheAt records when the cache was
        /// filled.
        /// </summary>
        readonly Dictionary<uint, string> tunnelProgramExeCache = new Dictionary<uint, string>();
        DateTime tunnelProgramExeCacheAt = DateTime.MinValue;
        /// <summary>
        /// Starts at -1, which no real interface index takes.
        /// </summary>
        int tunnelProgramTunIndex = -1;

        // Kill switch and WFP: last known firewall state and whether WFP filters can be used.
        bool? lastReportedFirewallOff;
        /// <summary>
        /// Static, so every form in the process shares these two values.
        /// </summary>
        static int wfpUsableState;
        static long wfpLastFailureTicks;

        // Traffic totals of connections that have closed.
        long vpnClosedUpload;
        long vpnClosedDownload;

        // Notices, links opened in the system browser and updates.
        DateTime lastServerSwitchNoticeUtc = DateTime.MinValue;
        string lastSystemBrowserUrl;
        DateTime lastSystemBrowserAt = DateTime.MinValue;
        readonly object updateDownloadLock = new object();
    }
}
