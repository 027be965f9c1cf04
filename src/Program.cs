/*
 * Starts the tray application: it handles helper command-line modes, keeps one running copy per
 * logon session, configures networking and runs the main form. Main parses flags first, and the
 * helper modes (--is-user and the three release modes) finish and exit before the single-instance
 * mutex is touched. A normal launch may first wait for a previous process (--after-pid), then
 * either claims the named mutex or hands off to the existing copy by signalling its show-window
 * event. The owning copy keeps the mutex and two named auto-reset events in static fields and
 * waits on the events from thread-pool callbacks that marshal each signal onto the form's UI
 * thread.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Diagnostics;

namespace BraroLin {
    static class Program {
        private const string SingleInstanceMutexName = @"Local\ZenneMex.SingleInstance";
        private const string ShowWindowEventName = @"Local\ZenneMex.ShowWindow";
        private const uint AsfwAny = 0xFFFFFFFF;
        private const int DpiAwarenessContextPerMonitorAwareV2 = -4;
        private const int ProcessPerMonitorDpiAware = 2;
        private const uint LabelSecurityInformation = 0x00000010;
        private const int SeKernelObject = 6;  // SE_KERNEL_OBJECT
        /// <summary>
        /// Set by --autostart or by a fresh restart-in-tray marker, and read later by the form to
        /// decide whether to open hidden.
        /// </summary>
        internal static bool StartInTray;
        /// <summary>Set when this copy was restarted into the tray (the restart-in-tray marker).</summary>
        internal static bool IsBackgroundRestart;
        /// <summary>When set, the first backend start asks for elevation; the form clears it.</summary>
        internal static bool PromptAdminOnLaunch;
        private const string QuitEventName = @"Local\ZenneMex.Quit";
        /// <summary>
        /// Held in a static field for the whole run so the owned mutex stays referenced while the
        /// form runs.
        /// </summary>
        private static Mutex singleInstanceMutex;
        private static EventWaitHandle showWindowEvent;
        private static EventWaitHandle quitEvent;
        [DllImport("user32.dll")]
        private static extern bool AllowSetForegroundWindow(uint dwProcessId);
        [DllImport("user32.dll")]
        private static extern bool SetProcessDpiAwarenessContext(IntPtr context);
        [DllImport("shcore.dll")]
        private static extern int SetProcessDpiAwareness(int awareness);
        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(string sddl, uint revision, out IntPtr securityDescriptor, out uint size);
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool GetSecurityDescriptorSacl(IntPtr securityDescriptor, out bool saclPresent, out IntPtr sacl, out bool saclDefaulted);
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern uint SetSecurityInfo(
            IntPtr handle, int objectType, uint securityInfo,
            IntPtr owner, IntPtr group, IntPtr dacl, IntPtr sacl);
        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr hMem);
        [DllImport("kernel32.dll")]
        private static extern ulong GetTickCount64();

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SetCurrentProcessExplicitAppUserModelID(string appID);

        /// <summary>
        /// Same path for writer and reader, so a mark made by one process is seen by the next
        /// process started as this user.
        /// </summary>
        private static string RestartInTrayPath() {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenneMex", "restart-in-tray.txt");
        }

        internal static void MarkRestartInTray() {
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(RestartInTrayPath()));
                // The file stores the UTC tick count, so ConsumeRestartInTray can reject marks
                // that are too old.
                File.WriteAllText(RestartInTrayPath(), DateTime.UtcNow.Ticks.ToString());
            } catch (Exception ex) {
                LanvilinForm.HostLog("restart-in-tray mark failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns true only for a mark written up to five minutes ago; for example, a mark two
        /// minutes old differs by 1.2e9 ticks, under the 3e9-tick limit, so it counts. A negative
        /// difference (clock moved back) or unparsable text gives false.
        /// </summary>
        private static bool ConsumeRestartInTray() {
            try {
                if (!File.Exists(RestartInTrayPath()))
                    return false;
                long ticks;
                bool marked = long.TryParse(File.ReadAllText(RestartInTrayPath()).Trim(), out ticks)
                    && DateTime.UtcNow.Ticks - ticks >= 0
                    && DateTime.UtcNow.Ticks - ticks < TimeSpan.FromMinutes(5).Ticks;
                // The file is deleted whatever the result, so each mark is used at most once; if
                // the read or delete throws, the catch reports no mark.
                File.Delete(RestartInTrayPath());
                return marked;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Tries the newest DPI API first and falls back to older ones when a call fails or the
        /// entry point is absent on an older Windows; each step's exception is swallowed so startup
        /// continues.
        /// </summary>
        private static void EnablePerMonitorDpi() {
            try {
                if (SetProcessDpiAwarenessContext(new IntPtr(DpiAwarenessContextPerMonitorAwareV2)))
                    return;
            } catch { }
            try {
                // SetProcessDpiAwareness returns an HRESULT, and 0 is S_OK.
                if (SetProcessDpiAwareness(ProcessPerMonitorDpiAware) == 0)
                    return;
            } catch { }
            try {
                SetProcessDPIAware();
            } catch { }
        }

        /// <summary>
        /// Gives the event a low mandatory label with no-write-up, so a process at a lower
        /// integrity level than the owner can still open and signal it. Any failure leaves the
        /// default label.
        /// </summary>
        private static void AllowMediumIntegritySignal(EventWaitHandle handle) {
            IntPtr sd = IntPtr.Zero;
            try {
                uint sdSize;
                if (!ConvertStringSecurityDescriptorToSecurityDescriptor(
                        "S:(ML;;NW;;;LW)", 1, out sd, out sdSize))
                    return;
                bool present, defaulted;
                IntPtr sacl;
                if (!GetSecurityDescriptorSacl(sd, out present, out sacl, out defaulted) || !present)
                    return;
                SetSecurityInfo(
                    handle.SafeWaitHandle.DangerousGetHandle(),
                    SeKernelObject, LabelSecurityInformation,
                    IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, sacl);
            } catch { }
            finally {
                // The descriptor from the SDDL conversion is allocated by Windows and must be
                // released with LocalFree, also when a later step returns early.
                if (sd != IntPtr.Zero) LocalFree(sd);
            }
        }

        [STAThread]
        static void Main() {
            string[] probeArgs = Environment.GetCommandLineArgs();
            // Helper probe mode: the exit code is 0 when this process runs as the named user and 3
            // otherwise; the user-name comparison ignores case.
            if (probeArgs.Length == 3 && probeArgs[1] == "--is-user") {
                Environment.Exit(string.Equals(Environment.UserName, probeArgs[2], StringComparison.OrdinalIgnoreCase) ? 0 : 3);
                return;
            }
            // Both handlers go through ReportFatalError, so UI-thread and other unhandled
            // exceptions are logged and shown the same way.
            Application.ThreadException += delegate(object sender, ThreadExceptionEventArgs threadArgs) {
                ReportFatalError(threadArgs.Exception);
            };
            AppDomain.CurrentDomain.UnhandledException += delegate(object sender, UnhandledExceptionEventArgs domainArgs) {
                ReportFatalError(domainArgs.ExceptionObject as Exception);
            };

            EnablePerMonitorDpi();

            string[] arguments = Environment.GetCommandLineArgs();
            // A rendering mode requested on the command line is saved before the form exists; a
            // failed save is only logged.
            bool? requestedMode = RenderingRecovery.RequestedMode(arguments);
            if (requestedMode.HasValue) {
                try {
                    RenderingRecovery.Save(requestedMode.Value);
                } catch (Exception ex) {
                    LanvilinForm.HostLog("rendering preference: " + ex.Message);
                }
            }
            bool releaseGuards = false;
            bool releaseOrphanedGuards = false;
            bool releaseOrphanedProxy = false;
            int afterPid = 0;
            for (int i = 1; i < arguments.Length; i++) {
                // The value after --after-pid is consumed here; an unparsable value leaves
                // afterPid at 0, which later means no waiting.
                if (string.Equals(arguments[i], "--after-pid", StringComparison.OrdinalIgnoreCase) && i + 1 < arguments.Length) {
                    int.TryParse(arguments[i + 1], out afterPid);
                    i++;
                } else if (string.Equals(arguments[i], "--autostart", StringComparison.OrdinalIgnoreCase)) {
                    StartInTray = true;
                } else if (string.Equals(arguments[i], "--release-guards", StringComparison.OrdinalIgnoreCase)) {
                    releaseGuards = true;
                } else if (string.Equals(arguments[i], "--release-orphaned-guards", StringComparison.OrdinalIgnoreCase)) {
                    releaseOrphanedGuards = true;
                } else if (string.Equals(arguments[i], "--release-orphaned-proxy", StringComparison.OrdinalIgnoreCase)) {
                    releaseOrphanedProxy = true;
                }
            }
            // Release modes skip the marker so a helper run does not use up a restart-in-tray
            // request meant for the real app.
            if (!releaseGuards && !releaseOrphanedGuards && !releaseOrphanedProxy && ConsumeRestartInTray())
                StartInTray = IsBackgroundRestart = true;

            // The release modes run and exit before ClaimSingleInstance, so they work while
            // another copy owns the mutex; two of them receive the mutex name.
            if (releaseOrphanedGuards) {
                LanvilinForm.ReleaseOrphanedGuards(SingleInstanceMutexName);
                return;
            }

            if (releaseOrphanedProxy) {
                LanvilinForm.ReleaseOrphanedProxy(SingleInstanceMutexName);
                return;
            }

            if (releaseGuards) {
                LanvilinForm.ReleaseGuardsStandalone();
                LanvilinForm.ReleaseProxyForUninstall();
                return;
            }

            LanvilinForm.HostLog("[start] " + LanvilinForm.DescribeProcessRights() + (StartInTray ? " tray" : "")
                + (afterPid > 0 ? " after-pid=" + afterPid : ""));
            LanvilinForm.HostLog("[start] " + LanvilinForm.DescribeLaunch(LanvilinForm.LaunchMarker(arguments, afterPid))
                + " device " + LanvilinForm.DescribeDeviceKey());

            // A restarted copy first waits for the old process to end, so the two do not overlap.
            if (afterPid > 0)
                WaitForPreviousCopy(afterPid);
            // After a restart the mutex may still be held briefly, so up to 20 s is allowed; a
            // normal launch gives up at once and hands off to the owner.
            if (!ClaimSingleInstance(afterPid > 0 ? 20000 : 0))
                return;

            ConfigureNetwork();
            // The explicit AppUserModelID groups this process's taskbar button and notifications
            // under one ID, separate from the executable path. Without shell32 (not Windows) the
            // process keeps the default grouping.
            try { SetCurrentProcessExplicitAppUserModelID("ZenneMex"); } catch (DllNotFoundException) { }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The listeners start after the form exists but before Application.Run; a signal that
            // arrives before the form's handle exists is dropped by the IsHandleCreated check.
            LanvilinForm form = new LanvilinForm();
            StartShowWindowListener(form);
            StartQuitListener(form);
            LanvilinForm.ScheduleUpdateInstallerCleanup();
            Application.Run(form);
        }

        private static void ReportFatalError(Exception error) {
            CrashReportFiles.RecordException(error, "main");
            // error is null when the unhandled object is not an Exception; a fixed fallback text
            // is then used.
            string detail = error == null ? "неизвестная ошибка" : (error.GetType().Name + ": " + error.Message);
            LanvilinForm.HostLog("[fatal] " + detail);
            if (error != null && !string.IsNullOrEmpty(error.StackTrace))
                LanvilinForm.HostLog("[fatal] " + error.StackTrace);
            // The dialog is best effort: if it cannot be shown, the log lines written above
            // remain.
            try {
                MessageBox.Show(
                    "ZenneMex не смог продолжить работу." + Environment.NewLine + Environment.NewLine +
                    detail + Environment.NewLine + Environment.NewLine +
                    "Подробности записаны в файл:" + Environment.NewLine + LanvilinForm.HostLogPath() + Environment.NewLine + Environment.NewLine +
                    "Пришлите этот файл в поддержку — по нему видно причину.",
                    "ZenneMex", MessageBoxButtons.OK, MessageBoxIcon.Error);
            } catch { }
        }

        private static void WaitForPreviousCopy(int pid) {
            // The 45 s deadline is fixed before the first attempt, so the polling fallback only
            // uses the time that remains.
            DateTime give_up = DateTime.UtcNow.AddSeconds(45);
            try {
                using (Process previous = Process.GetProcessById(pid)) {
                    if (!previous.WaitForExit(45000))
                        LanvilinForm.HostLog("[restart] previous copy " + pid + " still running after 45 s");
                    return;
                }
            } catch (ArgumentException) {
                return;
            } catch (Exception ex) {
                // Other failures, such as being unable to wait on the process, fall back to
                // checking every 250 ms whether the id still exists.
                LanvilinForm.HostLog("[restart] previous copy " + pid + " cannot be waited on (" + ex.GetType().Name + "), polling");
            }
            while (DateTime.UtcNow < give_up) {
                try {
                    using (Process.GetProcessById(pid)) { }
                } catch {
                    return;
                }
                Thread.Sleep(250);
            }
            LanvilinForm.HostLog("[restart] previous copy " + pid + " still running after 45 s");
        }

        // Only one copy of the app may run in a Windows session. Everyone else
        // asks the owner to show its window and exits. Local\ gives one copy per logon session.
        private static bool ClaimSingleInstance(int waitMs = 0) {
            try {
                bool firstInSession;
                // With initiallyOwned true, the call owns the mutex only when it also creates it;
                // firstInSession reports which case happened.
                singleInstanceMutex = new Mutex(true, SingleInstanceMutexName, out firstInSession);
                if (firstInSession)
                    return true;
                if (waitMs > 0) {
                    try {
                        if (singleInstanceMutex.WaitOne(waitMs))
                            return true;
                    } catch (AbandonedMutexException) {
                        return true;
                    }
                }
            } catch (Exception ex) {
                LanvilinForm.HostLog("single instance: mutex check failed (" + ex.GetType().Name + "), starting anyway");
                // If the mutex cannot be checked, the app starts anyway rather than exiting with
                // no copy running.
                return true;
            }
            LanvilinForm.HostLog("single instance: another copy owns the session" + (waitMs > 0 ? " after " + waitMs + " ms" : "") + ", asking it to show the window and exiting");
            try {
                EventWaitHandle owner;
                if (EventWaitHandle.TryOpenExisting(ShowWindowEventName, out owner)) {
                    // Allows any process to take the foreground, so the owner can bring its window
                    // to the front when signalled.
                    AllowSetForegroundWindow(AsfwAny);
                    owner.Set();
                }
            } catch { }
            return false;
        }

        // Second launches signal this event and the owner surfaces itself.
        private static void StartShowWindowListener(LanvilinForm form) {
            try {
                // AutoReset wakes one wait per Set; with executeOnlyOnce false, the registered
                // wait fires again for every later signal.
                showWindowEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowWindowEventName);
                AllowMediumIntegritySignal(showWindowEvent);
                ThreadPool.RegisterWaitForSingleObject(showWindowEvent, delegate {
                    try {
                        if (form.IsDisposed || !form.IsHandleCreated)
                            return;
                        // The callback runs on a thread-pool thread, so BeginInvoke moves the work
                        // onto the form's UI thread.
                        form.BeginInvoke((Action)form.SurfaceFromOtherInstance);
                    } catch { }
                }, null, Timeout.Infinite, false);
            } catch { }
        }

        // The installer signals this event to ask the running copy to close
        // through the normal exit path.
        private static void StartQuitListener(LanvilinForm form) {
            try {
                quitEvent = new EventWaitHandle(false, EventResetMode.AutoReset, QuitEventName);
                ThreadPool.RegisterWaitForSingleObject(quitEvent, delegate {
                    try {
                        if (form.IsDisposed || !form.IsHandleCreated)
                            return;
                        // Like the show-window listener, but this event keeps its default label,
                        // and the form runs its installer exit path.
                        form.BeginInvoke((Action)form.ExitForInstaller);
                    } catch { }
                }, null, Timeout.Infinite, false);
            } catch { }
        }

        private static void ConfigureNetwork() {
            // Turning off Expect100Continue sends request bodies at once instead of waiting for a
            // 100-Continue reply.
            ServicePointManager.Expect100Continue = false;
            // Allows up to 16 parallel connections per host for ServicePointManager-based
            // requests.
            ServicePointManager.DefaultConnectionLimit = 16;
            int workerMin, ioMin;
            ThreadPool.GetMinThreads(out workerMin, out ioMin);
            // Raises the pool minimums to at least 64 worker and 16 I/O threads, so bursts of
            // blocking work get threads without waiting for the pool to add them slowly; higher
            // existing minimums are kept.
            ThreadPool.SetMinThreads(Math.Max(workerMin, 64), Math.Max(ioMin, 16));
            ServicePointManager.DnsRefreshTimeout = 15000;
            try {
                // Setting a protocol value the runtime does not support throws
                // NotSupportedException, and the catch then falls back to TLS 1.0 to 1.2.
                ServicePointManager.SecurityProtocol =
                    (SecurityProtocolType)(
                        SecurityProtocolType.Tls
                        | SecurityProtocolType.Tls11
                        | SecurityProtocolType.Tls12
                        | (SecurityProtocolType)0x3000); // TLS 1.3 when the OS exposes it
            } catch (NotSupportedException) {
                ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            }
        }
    }
}
