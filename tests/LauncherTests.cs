/*
 * Integration tests that run ZenneMexLauncher.exe from the test output folder. `XDG_CONFIG_HOME`
 * is pointed at a fresh temp folder for each test, so the program's host log lands there. Each
 * test then polls the host log and the launcher's own log until the expected lines show up or a
 * timeout passes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace BraroLin.Tests
{
    // ZenneMexLauncher.exe beside the program, as RestartApplication and StartGuardWatcher start it.
    public class LauncherTests
    {
        static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;

        static Process Launch(string arguments, string data)
        {
            var start = new ProcessStartInfo(Path.Combine(Root, "ZenneMexLauncher.exe"), arguments) { UseShellExecute = false, WorkingDirectory = Root };
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = data;
            return Process.Start(start);
        }

        static string HostLog(string data)
        {
            string path = Path.Combine(data, "ZenneMex", "logs", "host.log");
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        /// <summary>
        /// Polls every 200 ms until the deadline, then checks once more, so a condition met right
        /// at the end still counts.
        /// </summary>
        static bool WaitFor(Func<bool> done, int ms)
        {
            for (var clock = Stopwatch.StartNew(); clock.ElapsedMilliseconds < ms; Thread.Sleep(200))
                if (done()) return true;
            return done();
        }

        static string NewData()
        {
            string data = Path.Combine(Path.GetTempPath(), "zm-launcher-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(data);
            return data;
        }

        [Fact]
        public void WaitPidStartsTheProgramOnceThatProcessHasEnded()
        {
            string data = NewData();
            // A short-lived process whose id the launcher is told to wait for.
            using (Process previous = Process.Start(new ProcessStartInfo("sleep", "2") { UseShellExecute = false }))
            using (Process launcher = Launch("--wait-pid " + previous.Id, data))
            {
                try
                {
                    // The launcher must end by itself once the waited-for process is gone.
                    Assert.True(launcher.WaitForExit(30000));
                    Assert.True(previous.HasExited);
                    Assert.Equal(0, launcher.ExitCode);
                    // The started program logs `after-pid=<id>`, which shows the pid was passed on
                    // to it.
                    Assert.True(WaitFor(() => HostLog(data).Contains("after-pid=" + previous.Id), 30000), HostLog(data));
                }
                finally
                {
                    // Ends the started program by matching its command line, so it does not
                    // outlive the test.
                    using (Process.Start(new ProcessStartInfo("pkill", "-f \"ZenneMex.exe --after-pid " + previous.Id + "\"") { UseShellExecute = false })) { }
                }
            }
        }

        [Fact]
        public void GuardWithNoProgramRunningRunsTheReleaseModes()
        {
            string data = NewData();
            using (Process guard = Launch("--guard", data))
            {
                try
                {
                    // Launcher log lines carry the guard's process id, so lines from other runs
                    // cannot satisfy the checks.
                    string mine = "[" + guard.Id + "] guard: ";
                    Func<string> launcherLog = () => File.Exists(Path.Combine(Root, "logs", "launcher.log")) ? File.ReadAllText(Path.Combine(Root, "logs", "launcher.log")) : "";
                    Assert.True(WaitFor(() => launcherLog().Contains(mine + "--release-orphaned-proxy exit 0"), 60000), launcherLog());
                    Assert.Contains(mine + "--release-orphaned-guards exit 0", launcherLog());
                    Assert.Contains("[boot-release] app is not running", HostLog(data));
                    // The guard keeps running after both release modes finish, which is why
                    // `finally` kills it.
                    Assert.False(guard.HasExited);
                }
                finally
                {
                    guard.Kill();
                }
            }
        }
    }
}
