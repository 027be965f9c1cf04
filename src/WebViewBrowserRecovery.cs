using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

[assembly: AssemblyTitle("BraroLin")]
[assembly: AssemblyProduct("ZenneMex")]
[assembly: AssemblyVersion("0.4.105.0")]
[assembly: AssemblyFileVersion("0.4.105.0")]
namespace BraroLin
{
    /// <summary>
    /// Limits browser recreation to two attempts per window. The counter resets once the UI has
    /// stayed ready for a minute, or five minutes after the last attempt.
    /// </summary>
    internal sealed class BrowserRecoveryBudget
    {
        private DateTime readyAt = DateTime.MinValue;
        private DateTime lastAttempt = DateTime.MinValue;
        internal int Attempts { get; private set; }

        internal void MarkReady(DateTime now)
        {
            // Only the first ready signal after a reservation counts; later signals must not push
            // the stability window forward.
            if (readyAt == DateTime.MinValue) readyAt = now;
        }

        internal void Reset()
        {
            Attempts = 0;
            readyAt = DateTime.MinValue;
            lastAttempt = DateTime.MinValue;
        }

        internal bool TryReserve(DateTime now)
        {
            // The reset check runs before readyAt is cleared, so a minute of stable UI since the
            // last MarkReady restores the full budget. Example: ready at 10:00 and a crash at
            // 10:02 resets Attempts to 0.
            if (readyAt != DateTime.MinValue && now - readyAt >= TimeSpan.FromMinutes(1)
                || lastAttempt != DateTime.MinValue && now - lastAttempt >= TimeSpan.FromMinutes(5))
                Attempts = 0;
            // A crash ends the ready period, so the next stable minute must be measured from a
            // fresh MarkReady.
            readyAt = DateTime.MinValue;
            if (Attempts >= 2) return false;
            Attempts++;
            lastAttempt = now;
            return true;
        }
    }

    internal static class WebViewFailureDetails
    {
        /// <summary>
        /// Properties are read by reflection so that members missing from the installed WebView2
        /// runtime give "unavailable" instead of an exception. Line breaks are flattened to keep
        /// each log entry on one line.
        /// </summary>
        private static string Read(object value, string property)
        {
            try
            {
                PropertyInfo propertyInfo = value.GetType().GetProperty(property);
                if (propertyInfo == null) return "unavailable";
                return (Convert.ToString(propertyInfo.GetValue(value, null), CultureInfo.InvariantCulture) ?? "").Replace('\r', ' ').Replace('\n', ' ');
            }
            catch { return "unavailable"; }
        }

        internal static string Code(int code)
        {
            // Shows both forms, since exit codes are often HRESULTs. Example: -2147483645 becomes
            // "-2147483645 (0x80000003)".
            return code.ToString(CultureInfo.InvariantCulture) + " (0x" + ((uint)code).ToString("X8", CultureInfo.InvariantCulture) + ")";
        }

        internal static string Describe(object args)
        {
            string exitCode = Read(args, "ExitCode");
            int parsed;
            if (int.TryParse(exitCode, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed)) exitCode = Code(parsed);
            return "[webview2] process failure: " + Read(args, "ProcessFailedKind")
                + "; reason=" + Read(args, "Reason") + "; exitCode=" + exitCode
                + "; description=" + Read(args, "ProcessDescription")
                + "; module=" + Read(args, "FailureSourceModulePath");
        }
    }

    internal sealed class WebViewBrowserRecovery : IDisposable
    {
        internal sealed class Session
        {
            internal CoreWebView2Environment Environment;
            internal CoreWebView2 Core;
            internal EventHandler<CoreWebView2BrowserProcessExitedEventArgs> ExitHandler;
            internal EventHandler<CoreWebView2ProcessFailedEventArgs> FailureHandler;
            internal Process Browser;
            internal readonly TaskCompletionSource<bool> Exited = new TaskCompletionSource<bool>();
            internal bool Requested;
            internal int Generation;

            internal async Task WaitForExitAsync(int milliseconds, Action<string> log)
            {
                // Waits for either the exit event or the timeout. After a timeout the browser is
                // killed and polled for up to 100 × 100 ms before a TimeoutException reports that
                // resources are still held.
                await Task.WhenAny(Exited.Task, Task.Delay(milliseconds));
                Process instance = Browser;
                if (!Exited.Task.IsCompleted)
                {
                    try
                    {
                        if (instance != null && !instance.HasExited)
                        {
                            log("[webview2] browser still running after " + milliseconds + " ms; terminating our browser pid=" + instance.Id);
                            instance.Kill();
                            for (int i = 0; i < 100 && !Exited.Task.IsCompleted && !instance.HasExited; i++)
                                await Task.Delay(100);
                        }
                        if (Exited.Task.IsCompleted || instance != null && instance.HasExited)
                            return;
                    }
                    catch (Exception ex)
                    {
                        log("[webview2] terminating the browser failed: " + ex.Message);
                        // Losing the kill race to a normal exit is not an error.
                        if (Exited.Task.IsCompleted) return;
                    }
                    throw new System.TimeoutException("WebView2 browser has not released its resources");
                }
            }

            internal void DisposeHandle()
            {
                if (Browser != null) { Browser.Dispose(); Browser = null; }
            }
        }

        private readonly Action<Action> defer;
        private readonly Func<Session, Task> recreate;
        private readonly Action preparing, failed;
        private readonly Action<string> log;
        private readonly Func<bool> stopping;
        private readonly Action<string> otherFailure;
        private readonly BrowserRecoveryBudget budget = new BrowserRecoveryBudget();
        private Session current, pending;
        private bool busy;
        private bool disposed;
        private int generation;
        internal bool AttemptedRecovery { get; private set; }
        /// <summary>
        /// This stays true from the moment a failure is noticed until the drain loop finishes,
        /// including the gap while the deferred drain is queued.
        /// </summary>
        internal bool RecoveryRequested { get { return busy || pending != null || current != null && current.Requested; } }
        internal bool CurrentFailed { get { return current != null && current.Requested; } }

        internal WebViewBrowserRecovery(Action<Action> defer, Func<Session, Task> recreate,
            Action preparing, Action failed, Action<string> log, Func<bool> stopping, Action<string> otherFailure)
        {
            this.defer = defer;
            this.recreate = recreate;
            this.preparing = preparing;
            this.failed = failed;
            this.log = log;
            this.stopping = stopping;
            this.otherFailure = otherFailure;
        }

        private bool Active(Session session)
        {
            // Events from a session that has been replaced, disposed or is stopping are ignored,
            // so late callbacks cannot trigger a second recreation.
            return !disposed && !stopping() && ReferenceEquals(current, session);
        }

        internal Session Track(CoreWebView2Environment environment)
        {
            // The previous session is unhooked first, so its exit event cannot request recovery
            // for the new one.
            Retire(current);
            // The generation only increases and tags log lines, so exits can be matched to the
            // session that produced them.
            Session created = new Session { Environment = environment, Generation = ++generation };
            current = created;
            created.ExitHandler = delegate(object sender, CoreWebView2BrowserProcessExitedEventArgs args)
            {
                string code = "unavailable";
                try { if (created.Browser != null && created.Browser.HasExited) code = WebViewFailureDetails.Code(created.Browser.ExitCode); }
                catch { }
                log("[webview2] browser exited: kind=" + args.BrowserProcessExitKind
                    + "; pid=" + args.BrowserProcessId + "; osExitCode=" + code
                    + "; generation=" + created.Generation);
                // The exit is signalled before the handle is disposed, so WaitForExitAsync never
                // waits on a handle that was already released.
                created.Exited.TrySetResult(true);
                created.DisposeHandle();
                // Only failed exits trigger recovery; normal shutdown exits do not.
                if (args.BrowserProcessExitKind.ToString() == "Failed") Request(created);
            };
            environment.BrowserProcessExited += created.ExitHandler;
            try { log("[webview2] runtime=" + environment.BrowserVersionString + "; crashReports=" + environment.FailureReportFolderPath); }
            catch { }
            return created;
        }

        internal void Bind(Session session, CoreWebView2 core)
        {
            if (!Active(session)) return;
            session.Core = core;
            try
            {
                session.Browser = Process.GetProcessById(checked((int)core.BrowserProcessId));
                // Opening the handle keeps the process object able to report ExitCode after the
                // browser has gone.
                IntPtr exitStatusHandle = session.Browser.Handle;
            }
            catch (Exception ex) { log("[webview2] cannot retain browser exit status: " + ex.Message); }
            session.FailureHandler = delegate(object sender, CoreWebView2ProcessFailedEventArgs args)
            {
                if (!Active(session)) return;
                log(WebViewFailureDetails.Describe(args));
                string kind = args.ProcessFailedKind.ToString();
                if (kind == "BrowserProcessExited") Request(session);
                else otherFailure(kind);
            };
            core.ProcessFailed += session.FailureHandler;
        }

        internal void MarkReady()
        {
            // Ready signals that arrive during a pending recovery do not count as stability.
            if (current != null && !current.Requested) budget.MarkReady(DateTime.UtcNow);
        }

        internal void ObserveBrowserExit()
        {
            try { if (current != null && current.Browser != null && current.Browser.HasExited) Request(current); }
            catch { }
        }

        private void Request(Session session)
        {
            // Each session is requested at most once; repeated failure events collapse into one
            // recovery.
            if (!Active(session) || session.Requested) return;
            session.Requested = true;
            pending = session;
            Schedule();
        }

        internal void RequestRecreate()
        {
            if (current != null) Request(current);
        }

        internal void Retry()
        {
            if (disposed || stopping() || current == null || busy) return;
            // A manual retry grants a fresh budget and requests recovery even if the session had
            // already been requested.
            budget.Reset();
            current.Requested = true;
            pending = current;
            Schedule();
        }

        private void Schedule()
        {
            // Only one drain loop runs at a time. New requests just set pending, and the running
            // loop picks them up.
            if (busy) return;
            busy = true;
            try { defer(delegate { DrainAsync(); }); }
            catch { busy = false; if (!stopping() && !disposed) throw; }
        }

        private async void DrainAsync()
        {
            try
            {
                // Recreation can raise new failures, which set pending again. The loop keeps going
                // until no request is left or the budget runs out.
                while (pending != null && !disposed && !stopping())
                {
                    Session requested = pending;
                    pending = null;
                    preparing();
                    bool retry;
                    if (!budget.TryReserve(DateTime.UtcNow))
                    {
                        log("[webview2] browser recovery limit reached; native recovery remains available");
                        failed();
                        break;
                    }
                    AttemptedRecovery = true;
                    log("[webview2] recreating browser UI; attempt=" + budget.Attempts);
                    retry = false;
                    try { await recreate(requested); }
                    catch (Exception ex)
                    {
                        log("[webview2] browser recovery failed: " + ex.GetType().Name + ": " + ex.Message);
                        // A failed recreate may be caused by the browser having died; this may
                        // queue a newer request, and that request takes priority over the retry.
                        ObserveBrowserExit();
                        if (pending == null && !disposed && !stopping())
                        {
                            // After the second attempt fails, recovery stops instead of using its
                            // delay on a retry that the budget would refuse anyway.
                            if (budget.Attempts >= 2) { failed(); break; }
                            retry = true;
                        }
                    }
                    if (retry)
                    {
                        log("[webview2] retrying browser recovery in 3 s");
                        await Task.Delay(3000);
                        // A request that arrives during the 3 s delay replaces the retry of the
                        // old session.
                        if (pending == null) pending = requested;
                    }
                }
            }
            catch (Exception ex)
            {
                log("[webview2] browser recovery aborted: " + ex.Message);
                if (!disposed && !stopping()) failed();
            }
            finally { busy = false; }
        }

        private static void Retire(Session session)
        {
            if (session == null) return;
            try { if (session.Core != null && session.FailureHandler != null) session.Core.ProcessFailed -= session.FailureHandler; }
            catch { }
            try { if (session.ExitHandler != null) session.Environment.BrowserProcessExited -= session.ExitHandler; }
            catch { }
            session.DisposeHandle();
        }
        public void Dispose()
        {
            // Set before retiring, so callbacks that are still in flight see Active as false.
            disposed = true;
            pending = null;
            Retire(current);
            current = null;
        }
    }

    internal static class DeviceFingerprint
    {
        private static readonly Lazy<Task<Dictionary<string, object>>> cached = new Lazy<Task<Dictionary<string, object>>>(delegate
        {
            return Task.Run(delegate { return Collect(); });
        });

        internal static Dictionary<string, object> Get()
        {
            // Collection starts once per process and is shared. A caller waits at most 4.5 s and
            // then gets only the version, while the background collection keeps running for later
            // callers.
            try { if (cached.Value.Wait(4500)) return cached.Value.Result; }
            catch { }
            return new Dictionary<string, object> { { "version", 2 } };
        }

        // Never hash a default/unknown value: that would turn a failed
        // identifier read into a false match.
        internal static string HashComponent(string kind, string value)
        {
            // Whitespace and case are removed so the same identifier from different sources hashes
            // identically.
            string normalized = Regex.Replace((value ?? "").Trim().ToUpperInvariant(), @"\s+", "");
            if (normalized.Length < 4 || normalized.Length > 256) return null;
            string comparable = Regex.Replace(normalized, @"[^A-Z0-9]", "");
            // Identifiers made only of 0s or Fs are placeholder values and are treated as unknown.
            if (comparable.Length == 0 || Regex.IsMatch(comparable, @"^(0+|F+)$")) return null;
            string[] markers = { "UNKNOWN", "NONE", "DEFAULTSTRING", "TOBEFILLEDBYOEM", "SYSTEMSERIALNUMBER", "BASEBOARDSERIALNUMBER", "NOTAPPLICABLE", "NOTSPECIFIED", "INVALID" };
            if (Array.IndexOf(markers, comparable) >= 0) return null;
            Guid uuid;
            if (kind == "system")
            {
                // System UUIDs are accepted only in a parseable, non-empty form, and are
                // canonicalised so brace or dash differences give the same hash.
                if (!Guid.TryParse(normalized, out uuid) || uuid == Guid.Empty) return null;
                normalized = uuid.ToString("D").ToUpperInvariant();
            }
            using (SHA256 sha = SHA256.Create())
            {
                // The kind and a version prefix are hashed together, so equal raw values from
                // different sources never produce the same hash.
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes("lanvilin/device-fingerprint/v2/" + kind + "/" + normalized));
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }

        private static string ReadFirst(string query, string property)
        {
            using (ManagementObjectSearcher search = new ManagementObjectSearcher(query))
            {
                search.Options.Timeout = TimeSpan.FromSeconds(2);
                using (ManagementObjectCollection results = search.Get())
                    foreach (ManagementObject row in results)
                        using (row) return Convert.ToString(row[property]);
            }
            return null;
        }

        private static string ReadSystemDisk()
        {
            string root = Path.GetPathRoot(Environment.SystemDirectory).TrimEnd('\\');
            // Only a plain drive letter is put into the WQL query, which keeps the path text out
            // of the query syntax.
            if (!Regex.IsMatch(root, @"^[A-Za-z]:$")) return null;
            ManagementObjectSearcher search = new ManagementObjectSearcher(
                "ASSOCIATORS OF {Win32_LogicalDisk.DeviceID='" + root + "'} WHERE AssocClass=Win32_LogicalDiskToPartition");
            try
            {
                search.Options.Timeout = TimeSpan.FromSeconds(2);
                using (ManagementObjectCollection partitions = search.Get())
                    foreach (ManagementObject partition in partitions)
                    {
                        using (partition)
                        {
                            ManagementObjectCollection disks = partition.GetRelated("Win32_DiskDrive");
                            try { foreach (ManagementObject disk in disks) using (disk) return Convert.ToString(disk["SerialNumber"]); }
                            finally { if (disks != null) disks.Dispose(); }
                        }
                    }
            }
            finally { if (search != null) search.Dispose(); }
            return null;
        }

        private static Dictionary<string, object> Collect()
        {
            Dictionary<string, object> result = new Dictionary<string, object> { { "version", 2 } };
            string[] order = { "system", "board", "disk" };
            foreach (string kind in order)
            {
                try
                {
                    string raw = kind == "system" ? ReadFirst("SELECT UUID FROM Win32_ComputerSystemProduct", "UUID")
                        : kind == "board" ? ReadFirst("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber") : ReadSystemDisk();
                    string hash = HashComponent(kind, raw);
                    // A source that is unreadable or a placeholder is left out rather than stored
                    // as null.
                    if (hash != null) result[kind] = hash;
                }
                catch
                {
                    // Retain the remaining sources when one query fails.
                }
            }
            return result;
        }
    }

    internal static class DeviceKeyCopy
    {
        internal static byte[] Read(string copyPath, string forgottenMarker, Func<byte[], byte[]> unprotect)
        {
            try
            {
                // A forget marker takes priority over any remaining copy, so a copy whose deletion
                // failed is never read back.
                if (File.Exists(forgottenMarker) || !File.Exists(copyPath)) return null;
                return unprotect(File.ReadAllBytes(copyPath));
            }
            catch { return null; }
        }

        internal static void Write(string copyPath, string forgottenMarker, byte[] plain, Func<byte[], byte[]> protect)
        {
            string temp = copyPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllBytes(temp, protect(plain));
                // The copy is written to a temporary file first and then swapped in, so a crash
                // leaves either the old copy or the new one, never a partial file.
                if (File.Exists(copyPath)) File.Replace(temp, copyPath, null);
                else File.Move(temp, copyPath);
                // The marker is removed only after a new copy is in place.
                if (File.Exists(forgottenMarker)) File.Delete(forgottenMarker);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        internal static void Forget(string copyPath, string forgottenMarker)
        {
            // The marker is written first, and its failure propagates. Once it exists, the key
            // counts as forgotten even if deleting the copy fails.
            File.WriteAllBytes(forgottenMarker, new byte[0]);
            try { if (File.Exists(copyPath)) File.Delete(copyPath); } catch { }
        }
    }

    internal static class SecureStoreFiles
    {
        private static readonly object gate = new object();
        internal static byte[] Read(string path, bool backup, Func<byte[], byte[]> decrypt)
        {
            lock (gate)
            {
                // A deletion marker means a delete was started, so leftover key files are ignored.
                if (File.Exists(path + ".deleted")) return null;
                Exception first = null;
                foreach (string candidate in backup ? new[] { path, path + ".bak" } : new[] { path })
                {
                    if (!File.Exists(candidate)) continue;
                    try
                    {
                        byte[] encrypted = File.ReadAllBytes(candidate);
                        byte[] plain = decrypt(encrypted);
                        // A readable primary that has no backup is copied as the backup. Write is
                        // called re-entrantly, which works because Monitor locks are reentrant.
                        if (backup && candidate == path && !File.Exists(path + ".bak"))
                        { try { Write(path, encrypted, true, decrypt); } catch { } }
                        return plain;
                    }
                    catch (Exception ex) { first = ex; }
                }
                // Unreadable files are kept in place for recovery rather than deleted.
                if (first != null) throw new IOException("Не удалось прочитать защищённый ключ. Сохранённые файлы оставлены для восстановления.", first);
                return null;
            }
        }

        // One local lock makes verify-before-replace and marker cleanup atomic.
        internal static void Write(string path, byte[] encrypted, bool backup, Func<byte[], byte[]> decrypt)
        {
            lock (gate)
            {
                string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    // CreateNew together with a GUID name guarantees this write never touches an
                    // existing file. Flush(true) forces the data to disk before it is verified.
                    using (FileStream output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    { output.Write(encrypted, 0, encrypted.Length); output.Flush(true); }
                    // The new data must decrypt before it may replace anything; an exception here
                    // leaves the existing file as it was.
                    decrypt(File.ReadAllBytes(temp));
                    if (File.Exists(path))
                    {
                        bool keepPreviousAsBackup = false;
                        if (backup && !File.Exists(path + ".deleted"))
                        {
                            // The previous file becomes the backup only if it still decrypts, so a
                            // corrupt file never overwrites a good backup.
                            try { decrypt(File.ReadAllBytes(path)); keepPreviousAsBackup = true; }
                            catch { }
                        }
                        File.Replace(temp, path, keepPreviousAsBackup ? path + ".bak" : null);
                    }
                    else File.Move(temp, path);
                    // After an interrupted delete, the stale backup is overwritten with the new
                    // key.
                    if (backup && (!File.Exists(path + ".bak") || File.Exists(path + ".deleted"))) File.Copy(path, path + ".bak", true);
                    if (File.Exists(path + ".deleted")) File.Delete(path + ".deleted");
                }
                finally { if (File.Exists(temp)) File.Delete(temp); }
            }
        }

        internal static void Delete(string path)
        {
            lock (gate)
            {
                // The marker is made durable first. If the process stops partway through the
                // deletes, readers still treat the key as deleted.
                using (FileStream marker = new FileStream(path + ".deleted", FileMode.Create, FileAccess.Write, FileShare.None))
                { marker.Flush(true); }
                File.Delete(path);
                File.Delete(path + ".bak");
                File.Delete(path + ".deleted");
            }
        }
    }
}
