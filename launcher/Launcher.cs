using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace BraroLin.Launcher
{
    /// <summary>
    /// ZenneMexLauncher.exe, started from the program's own folder:
    /// --wait-pid PID waits for that copy of ZenneMex to end, then starts the program again;
    /// --guard (logon task) and --guard-spawn (started by the program) hold the guard mutex while
    /// they watch the program and, once it is gone, run it with --release-orphaned-guards and
    /// --release-orphaned-proxy, which give the network back if it was closed abnormally (after a
    /// clean exit they find nothing to release).
    /// </summary>
    internal static class Launcher
    {
        // The same names as Program.SingleInstanceMutexName and LanvilinForm.ElevatedGuardMutexName.
        private const string SingleInstanceMutexName = @"Local\ZenneMex.SingleInstance";
        private const string ElevatedGuardMutexName = @"Global\ZenneMex.Guard";
        private static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;

        private static int Main(string[] args)
        {
            try
            {
                if (args.Length == 2 && args[0] == "--wait-pid")
                {
                    int pid;
                    if (!int.TryParse(args[1], out pid)) return 2;
                    return Restart(pid);
                }
                if (args.Length == 1 && (args[0] == "--guard" || args[0] == "--guard-spawn")) return Guard(args[0] == "--guard-spawn");
                Log("unknown arguments: " + string.Join(" ", args));
                return 2;
            }
            catch (Exception ex)
            {
                Log("failed: " + ex);
                return 1;
            }
        }

        /// <summary>
        /// Waits up to 60 s for the old copy to go (polled: the process is not this one's child),
        /// then starts the program; it waits for the pid too if it is still there.
        /// </summary>
        private static int Restart(int pid)
        {
            for (Stopwatch clock = Stopwatch.StartNew(); ; Thread.Sleep(250))
            {
                try { using (Process.GetProcessById(pid)) { } }
                catch (ArgumentException) { break; }
                if (clock.ElapsedMilliseconds > 60000)
                {
                    Log("restart: " + pid + " still running after 60 s");
                    break;
                }
            }
            Log("restart: " + pid + " ended, starting ZenneMex");
            using (Process.Start(new ProcessStartInfo(Path.Combine(Root, "ZenneMex.exe"), "--after-pid " + pid) { UseShellExecute = false, WorkingDirectory = Root })) { }
            return 0;
        }

        /// <summary>
        /// One watcher at a time: a second one finds the mutex taken and ends. The logon task
        /// releases at once when the program is not running; both release each time a running
        /// program disappears. A spawned watcher ends after that, or when it never sees the program
        /// within 30 s.
        /// </summary>
        private static int Guard(bool spawned)
        {
            bool first;
            using (var guard = new Mutex(true, ElevatedGuardMutexName, out first))
            {
                if (!first)
                {
                    Log("guard: another watcher is running");
                    return 0;
                }
                Log("guard: watching" + (spawned ? " (spawned)" : ""));
                bool running = AppRunning();
                if (!running && !spawned) Release("not running when the guard started");
                Stopwatch clock = Stopwatch.StartNew();
                bool seen = running;
                while (true)
                {
                    Thread.Sleep(1000);
                    bool now = AppRunning();
                    if (running && !now)
                    {
                        Release("ZenneMex is gone");
                        if (spawned) return 0;
                    }
                    seen |= now;
                    if (spawned && !seen && clock.ElapsedMilliseconds > 30000)
                    {
                        Log("guard: ZenneMex never appeared, watcher ends");
                        return 0;
                    }
                    running = now;
                }
            }
        }

        private static bool AppRunning()
        {
            try
            {
                using (Mutex.OpenExisting(SingleInstanceMutexName)) return true;
            }
            catch (WaitHandleCannotBeOpenedException) { return false; }
            catch (UnauthorizedAccessException) { return true; }
        }

        private static void Release(string why)
        {
            Log("guard: " + why + ", releasing");
            foreach (string mode in new[] { "--release-orphaned-guards", "--release-orphaned-proxy" })
            {
                try
                {
                    using (Process release = Process.Start(new ProcessStartInfo(Path.Combine(Root, "ZenneMex.exe"), mode) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Root }))
                    {
                        if (!release.WaitForExit(60000)) Log("guard: " + mode + " still running after 60 s");
                        else Log("guard: " + mode + " exit " + release.ExitCode);
                    }
                }
                catch (Exception ex) { Log("guard: " + mode + " failed: " + ex.Message); }
            }
        }

        private static void Log(string line)
        {
            try
            {
                string dir = Path.Combine(Root, "logs");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "launcher.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + Process.GetCurrentProcess().Id + "] " + line + Environment.NewLine);
            }
            catch { }
        }
    }
}
