/*
 * Restores or clears the Windows proxy settings this app changed, keeps the geo database files
 * usable, and holds helpers for core-process logging, replies to the web view and the automatic
 * server selection state. Proxy release runs from ReleaseOrphanedProxy or ReleaseProxyForUninstall
 * into ReleaseLocalProxyIn, which restores a saved JSON snapshot and then clears the local proxy
 * in the chosen registry hive. Geo files go through EnsureGeoDatabase, which checks each file with
 * a format-specific validator and falls back to the bundled copy or to deletion. AutoConfigure
 * updates the shared auto-selection fields under autoGate and leaves flags that later calls such
 * as AutoProfileGate and AutoFlushModeLog act on.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

namespace BraroLin
{
    internal sealed partial class LanvilinForm : Form
    {
        /// <summary>Put back the settings captured before this process proxied. Any single value that would point at LanviLin's own
        /// (about to be dead) proxy is dropped instead — deleting it leaves the machine with no proxy at all, which is correct, where
        /// restoring it would leave everything pointed at a closed port.</summary>
        private static bool RestoreProxySnapshot(RegistryKey userRoot, string restorePath)
        {
            // A missing snapshot returns false without touching the registry, and callers still go
            // on to clear the proxy.
            if (!File.Exists(restorePath)) return false;
            // Missing keys fall back to 0 or an empty string, so a snapshot without them restores
            // a disabled proxy with the strings removed. Malformed JSON throws from here and
            // reaches the caller.
            var data = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(restorePath, Encoding.UTF8));
            int enabled = Convert.ToInt32(data.ContainsKey("ProxyEnable") ? data["ProxyEnable"] : 0);
            string server = data.ContainsKey("ProxyServer") ? Convert.ToString(data["ProxyServer"]) : "";
            string bypass = data.ContainsKey("ProxyOverride") ? Convert.ToString(data["ProxyOverride"]) : "";
            string autoConfigUrl = data.ContainsKey("AutoConfigURL") ? Convert.ToString(data["AutoConfigURL"]) : "";
            using (RegistryKey ie = userRoot.OpenSubKey(InternetSettingsKeyPath, true))
            {
                // If the Internet Settings key is absent, the method returns false and the
                // snapshot file stays on disk.
                if (ie == null) return false;
                // All three values are reset together, so the result is a disabled proxy with
                // ProxyServer and ProxyOverride deleted rather than a partly restored one.
                if (ProxyServerPointsToLocalProxy(server)) { enabled = 0; server = ""; bypass = ""; }
                ie.SetValue("ProxyEnable", enabled, RegistryValueKind.DWord);
                SetOrDeleteRegistryValue(ie, "ProxyServer", server);
                SetOrDeleteRegistryValue(ie, "ProxyOverride", bypass);
                // AutoConfigURL is only ever written here and never deleted, so an empty snapshot
                // value leaves whatever script URL the key already holds.
                if (!string.IsNullOrEmpty(autoConfigUrl)) ie.SetValue("AutoConfigURL", autoConfigUrl, RegistryValueKind.String);
            }
            // Also restore the per-connection block of the current user from the same snapshot, after the registry strings are in place.
            if (object.ReferenceEquals(userRoot, Registry.CurrentUser) && QueryProxyConnection(out int connectionFlags, out string pacUrl))
            {
                // Receives enabled and server as they stand after the local-proxy reset above, not
                // the raw snapshot values.
                int restoredFlags = RestoredConnectionFlags(data, connectionFlags, enabled, server);
                // Prefers the snapshot's script URL. When that is empty, the URL currently
                // reported for the connection is kept, and a null one becomes "".
                string restoredPac = string.IsNullOrEmpty(autoConfigUrl) ? pacUrl ?? "" : autoConfigUrl;
                // A failed per-connection write is only logged. The method still deletes the
                // snapshot and returns true, because the registry strings are already restored.
                if (!SetProxyConnection(restoredFlags, server, bypass, restoredPac))
                    HostLog("[proxy] per-connection restore failed (error " + Marshal.GetLastWin32Error() + "), registry strings restored");
            }
            // The snapshot is deleted only after the restore got this far, so a throw anywhere
            // above leaves the file on disk.
            File.Delete(restorePath);
            return true;
        }

        /// <summary>Restore the snapshot and clear the proxy in one hive, but only when it still points at our own port — nothing else is touched.</summary>
        private static bool ReleaseLocalProxyIn(RegistryKey userRoot, string restorePath, string who)
        {
            // Does nothing and returns false when the hive's proxy does not point at the local
            // proxy, so a hive with any other proxy setting is not touched.
            if (!LocalProxyConfiguredIn(userRoot)) return false;
            // Restore and clear are guarded separately, so a failed restore (for example,
            // unreadable JSON) still lets the clear run. An empty restorePath makes the restore
            // return false at once, and only the clear takes effect.
            try { RestoreProxySnapshot(userRoot, restorePath); }
            catch (Exception e) { HostLog("[proxy] " + who + ": snapshot restore failed: " + e.Message); }
            try { ClearLocalProxyIn(userRoot); }
            catch (Exception e) { HostLog("[proxy] " + who + ": clear failed: " + e.Message); }
            // Returns true even when both steps failed and were logged, so callers still send the
            // settings-changed notification.
            HostLog("[proxy] " + who + ": system proxy pointed at a dead LanviLin port — restored");
            return true;
        }

        /// <summary>True while some instance of this app owns the given single-instance mutex.</summary>
        private static bool AppInstanceRunning(string singleInstanceMutexName)
        {
            // Only the existence of the mutex matters, so the opened handle is disposed at once. A
            // mutex that exists but denies access (UnauthorizedAccessException) still counts as
            // running, while a missing name or any other error counts as not running.
            try { using (Mutex.OpenExisting(singleInstanceMutexName)) { return true; } }
            catch (WaitHandleCannotBeOpenedException) { return false; }
            catch (UnauthorizedAccessException) { return true; }
            catch { return false; }
        }

        /// <summary>Run by the guard helper when the app that armed it may be gone: gives the connection back unless the app is running again,
        /// in which case the proxy is left to it.</summary>
        internal static void ReleaseOrphanedProxy(string singleInstanceMutexName)
        {
            // Checked first, so an app that started again keeps its proxy. The current user's
            // proxy is released only when no instance holds the mutex.
            if (AppInstanceRunning(singleInstanceMutexName))
            {
                HostLog("[guard] app is running again, proxy left to it");
                return;
            }
            // NotifyProxyChanged runs only when something was released in the current user's hive.
            if (ReleaseLocalProxyIn(Registry.CurrentUser, ProxyRestorePath(), "guard")) NotifyProxyChanged();
        }

        /// <summary>Run from the uninstaller: releases the proxy of the current account and, when the interactive session belongs to a different
        /// account, the proxy of that session's user as well.</summary>
        internal static void ReleaseProxyForUninstall()
        {
            try
            {
                // The current account is handled first. Its failure is logged and does not stop
                // the session-user step below.
                if (ReleaseLocalProxyIn(Registry.CurrentUser, ProxyRestorePath(), "uninstall")) NotifyProxyChanged();
            }
            catch (Exception e) { HostLog("[proxy] uninstall: " + e.Message); }
            try
            {
                string sid = InteractiveSessionUserSid();
                var current = WindowsIdentity.GetCurrent();
                // Nothing more is done when the session user can't be resolved or is the same
                // account already handled above, for example when the uninstaller runs as the
                // logged-on user.
                if (string.IsNullOrEmpty(sid) || current.User == null || string.Equals(sid, current.User.Value, StringComparison.OrdinalIgnoreCase)) return;
                // HKEY_USERS lists a SID only while that user's hive is loaded, so a user whose
                // hive is not loaded gives null and is skipped.
                using (RegistryKey hive = Registry.Users.OpenSubKey(sid, true))
                {
                    if (hive == null) return;
                    // That user's APPDATA is read from the volatile environment of its loaded hive.
                    string appData = null;
                    using (RegistryKey environment = hive.OpenSubKey("Volatile Environment", false))
                        if (environment != null) appData = Convert.ToString(environment.GetValue("APPDATA", ""));
                    // Without an APPDATA value the path is empty, so no snapshot is restored and
                    // only the clear happens in that hive.
                    string restorePath = string.IsNullOrEmpty(appData) ? "" : Path.Combine(appData, "ZenneMex", "proxy-restore.json");
                    ReleaseLocalProxyIn(hive, restorePath, "uninstall (session user)");
                }
            }
            catch (Exception e) { HostLog("[proxy] uninstall (session user): " + e.Message); }
        }

        private static string QueryCurrentSessionString(int infoClass)
        {
            // IntPtr.Zero and -1 select the current server and the calling process's session. A
            // failed query returns null.
            if (!WtsQuerySessionInformation(IntPtr.Zero, -1, infoClass, out IntPtr buffer, out int bytesReturned)) return null;
            // The buffer from WTSQuerySessionInformation is freed in finally, even when the string
            // conversion throws.
            try { return Marshal.PtrToStringUni(buffer); }
            finally { WtsFreeMemory(buffer); }
        }

        /// <summary>SID of the user bound to the current Windows session, or null when it cannot be determined.</summary>
        private static string InteractiveSessionUserSid()
        {
            try
            {
                string user = QueryCurrentSessionString(5);   // WTSUserName
                string domain = QueryCurrentSessionString(7); // WTSDomainName
                if (string.IsNullOrEmpty(user)) return null;
                // A session with no domain name is looked up by the bare user name. Translate
                // throws for an account it cannot map, and the catch turns that into null.
                var account = string.IsNullOrEmpty(domain) ? new NTAccount(user) : new NTAccount(domain, user);
                return ((SecurityIdentifier)account.Translate(typeof(SecurityIdentifier))).Value;
            }
            catch { return null; }
        }

        private static void SetOrDeleteRegistryValue(RegistryKey key, string name, string value)
        {
            // Null or empty values delete the named value. Deletion does not throw when the value
            // is absent, and any other delete error is ignored, while SetValue errors propagate to
            // the caller.
            if (string.IsNullOrEmpty(value))
            {
                try { key.DeleteValue(name, false); }
                catch { }
            }
            else
            {
                key.SetValue(name, value, RegistryValueKind.String);
            }
        }

        private static void NotifyProxyChanged()
        {
            // Sends the settings-changed option first and the refresh option second through
            // InternetSetOption with a null handle, so WinINet rereads the proxy values just
            // written to the registry.
            InternetSetOption(IntPtr.Zero, InternetOptionSettingsChanged, IntPtr.Zero, 0);
            InternetSetOption(IntPtr.Zero, InternetOptionRefresh, IntPtr.Zero, 0);
        }

        /// <summary>Keeps the core's first fatal output line and the few lines that follow it.</summary>
        private void NoteCoreFatal(string line)
        {
            if (line == null) return;
            // coreFatalLines is shared with LogCoreExitLater, which copies it under the same lock.
            lock (coreFatalLines)
            {
                // The first line kept must pass WatchdogPolicy.IsCoreFatalLine. After that, every
                // following line is taken regardless of content until eight are held. Example: the
                // lines "a", fatal "F", "b" keep F and then b. After the eighth line everything is
                // ignored.
                if (coreFatalLines.Count == 0 ? !WatchdogPolicy.IsCoreFatalLine(line) : coreFatalLines.Count >= 8) return;
                // Each kept line is cut to 200 characters.
                coreFatalLines.Add(line.Length > 200 ? line.Substring(0, 200) : line);
            }
        }

        private void LogCoreExitLater(Process process)
        {
            // These defaults are used when the process object no longer gives exit data: code -1,
            // printed as 0xffffffff, and "?" seconds.
            int code = -1;
            string ran = "?";
            try
            {
                code = process.ExitCode;
                // Run time is truncated to whole seconds, so 12.9 s prints as 12.
                ran = ((int)(process.ExitTime - process.StartTime).TotalSeconds).ToString(CultureInfo.InvariantCulture);
            }
            catch { }
            // The exit code and run time were captured before the wait. The fatal lines are copied
            // only after 800 ms, so lines the output handler still delivers after the exit can be
            // included.
            Task.Delay(800).ContinueWith(_ =>
            {
                string[] lines;
                lock (coreFatalLines) lines = coreFatalLines.ToArray();
                // The x8 format prints the code as eight lowercase hex digits, so a negative code
                // shows in two's complement. Each kept line is sanitized before being joined with
                // " | ".
                HostLog("[core] process exited: code 0x" + code.ToString("x8", CultureInfo.InvariantCulture) + ", ran " + ran + " s, "
                    + (lines.Length > 0 ? "output: " + string.Join(" | ", lines.Select(l => SanitizeCoreLogLine(l))) : "no fatal line in its output"));
            });
        }

        private static void RecordCoreCrashLater(Process process, string logPath)
        {
            int exitCode = -1;
            try { exitCode = process.ExitCode; }
            catch { }
            // ExitCode is read before the delay. After 1200 ms, the last 64 KiB of the log file is
            // split into lines and passed to CrashReportFiles.RecordCoreExit.
            Task.Delay(1200).ContinueWith(_ =>
            {
                CrashReportFiles.RecordCoreExit(exitCode, ReadLogTailLines(logPath, 64 * 1024));
            });
        }

        private static string[] ReadLogTailLines(string path, int maxBytes)
        {
            try
            {
                // The share flags let the file be read while another handle still writes to it or
                // deletes it.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                {
                    // Example: a 100,000-byte file with maxBytes 65,536 starts at 34,464 and reads
                    // the last 65,536 bytes, while a smaller file is read whole. The first
                    // returned line may begin in the middle of a line.
                    long start = Math.Max(0L, stream.Length - maxBytes);
                    stream.Seek(start, SeekOrigin.Begin);
                    var buffer = new byte[stream.Length - start];
                    int total = 0;
                    // Read may return fewer bytes than asked, so the loop repeats until the buffer
                    // is full or the stream ends.
                    while (total < buffer.Length)
                    {
                        int read = stream.Read(buffer, total, buffer.Length - total);
                        if (read <= 0) break;
                        total += read;
                    }
                    // Splitting on both CRLF and LF handles either line ending without leaving a
                    // stray carriage return. A trailing newline produces an empty last element,
                    // and any error returns an empty array.
                    return Encoding.UTF8.GetString(buffer, 0, total).Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
                }
            }
            catch { return new string[0]; }
        }

        private static string TailText(string path)
        {
            try
            {
                if (!File.Exists(path)) return "";
                string text = File.ReadAllText(path, Encoding.UTF8);
                // Keeps only the last 1600 characters. A missing or unreadable file gives "".
                return text.Length <= 1600 ? text : text.Substring(text.Length - 1600);
            }
            catch { return ""; }
        }

        private static string ResolveMihomoBinary()
        {
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            string[] candidates =
            {
                Path.Combine(baseDirectory, CoreFileName),
                Path.Combine(baseDirectory, "core", CoreFileName),
                Path.Combine(baseDirectory, LegacyCoreFileName)
            };
            // Candidates are tried in order: the core file next to the executable, then in a core
            // subfolder, then the legacy file name next to the executable. The first one that
            // exists wins.
            foreach (string candidate in candidates)
                if (File.Exists(candidate)) return candidate;
            throw new FileNotFoundException("Не нашли файл ядра ZenneMex — скорее всего, его удалил антивирус. Добавьте папку ZenneMex в исключения антивируса и переустановите программу.");
        }

        private static void EnsureGeoDatabase(string appData)
        {
            // The thresholds differ per file. country.mmdb must pass the tail-marker check,
            // GeoSite.dat needs at least 500 records, and GeoIP.dat needs at least 200 records,
            // one of them coded RU.
            EnsureGeoFile(appData, "country.mmdb", ValidateMmdb);
            EnsureGeoFile(appData, "GeoSite.dat", path => ValidateGeoDat(path, null, 500));
            EnsureGeoFile(appData, "GeoIP.dat", path => ValidateGeoDat(path, "RU", 200));
        }

        /// <summary>Keeps a healthy copy as it is; otherwise restores the bundled one, or deletes a broken copy so the core downloads it again.</summary>
        private static void EnsureGeoFile(string appData, string name, Func<string, bool> isHealthy)
        {
            string target = Path.Combine(appData, name);
            bool existed = File.Exists(target);
            if (existed)
            {
                bool healthy;
                // A validator that throws is treated as reporting an unhealthy file, and the
                // reason is logged.
                try { healthy = isHealthy(target); }
                catch (Exception e)
                {
                    healthy = false;
                    HostLog("[geo] " + name + " check failed: " + e.Message);
                }
                if (healthy) return;
            }
            string bundled = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
            // The outcomes are: a healthy copy is kept; with no bundle and no copy, nothing
            // happens; with no bundle and a broken copy, the copy is deleted; with a bundle
            // present, it is copied over whatever is there.
            if (!File.Exists(bundled))
            {
                if (!existed) return;
                try
                {
                    File.Delete(target);
                    HostLog("[geo] " + name + " is broken and not bundled: deleted, core will re-download");
                }
                catch (Exception e) { HostLog("[geo] cannot delete broken " + name + ": " + e.Message); }
                return;
            }
            try
            {
                // Overwrite is on, so a broken copy is replaced in place. A failed copy is only
                // logged and leaves the old file as it was.
                File.Copy(bundled, target, true);
                HostLog("[geo] " + name + " restored from bundle, " + new FileInfo(target).Length + " bytes"
                    + (existed ? " (previous copy failed validation)" : " (was missing)"));
            }
            catch (Exception e) { HostLog("[geo] cannot restore " + name + " from bundle: " + e.Message); }
        }

        /// <summary>A complete MaxMind database ends with its metadata marker; a truncated download does not.</summary>
        private static bool ValidateMmdb(string path)
        {
            string name = Path.GetFileName(path);
            // The marker is 14 bytes: three fixed bytes followed by the 11 ASCII characters
            // written from index 3.
            var marker = new byte[14];
            marker[0] = 0xAB;
            marker[1] = 0xCD;
            marker[2] = 0xEF;
            Encoding.ASCII.GetBytes("MaxMind.com", 0, 11, marker, 3);
            try
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    long length = stream.Length;
                    // Files under 1,000,000 bytes are rejected before anything else is read.
                    if (length < 1000000L)
                    {
                        HostLog("[geo] " + name + " rejected: only " + length + " bytes");
                        return false;
                    }
                    // Since length is at least 1,000,000 here, the tail is always 131,072 bytes,
                    // read from the end of the file.
                    int tailLength = (int)Math.Min(length, 128 * 1024);
                    var tail = new byte[tailLength];
                    stream.Position = length - tailLength;
                    int total = 0;
                    while (total < tailLength)
                    {
                        int read = stream.Read(tail, total, tailLength - total);
                        if (read <= 0) break;
                        total += read;
                    }
                    // Only the bytes actually read are searched, and the marker may sit anywhere
                    // in that tail.
                    if (IndexOfBytes(tail, total, marker) < 0)
                    {
                        HostLog("[geo] " + name + " rejected: MaxMind metadata marker missing (truncated download)");
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                HostLog("[geo] " + name + " rejected: " + e.Message);
                return false;
            }
            HostLog("[geo] " + name + " ok");
            return true;
        }

        private static int IndexOfBytes(byte[] haystack, int length, byte[] needle)
        {
            // A plain scan that returns the first offset where needle fully matches inside the
            // first length bytes, or -1. Example: needle {1,2} in {0,1,2} returns 1 with length 3,
            // but -1 with length 2, because the match would end past the limit.
            for (int start = 0; start + needle.Length <= length; start++)
            {
                int matched = 0;
                while (matched < needle.Length && haystack[start + matched] == needle[matched]) matched++;
                if (matched == needle.Length) return start;
            }
            return -1;
        }

        /// <summary>Walks the length-delimited records of a .dat geo file, checking that none runs past the end, that there are enough
        /// of them and, when asked, that the required country code is among them.</summary>
        private static bool ValidateGeoDat(string path, string requiredCode, int minRecords)
        {
            string name = Path.GetFileName(path);
            int records = 0;
            try
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    long length = stream.Length;
                    // Files under 500,000 bytes are rejected before parsing.
                    if (length < 500000L)
                    {
                        HostLog("[geo] " + name + " rejected: only " + length + " bytes");
                        return false;
                    }
                    // With no required code, the country check counts as passed from the start.
                    bool found = string.IsNullOrEmpty(requiredCode);
                    // Only the first 64 bytes of each record are read. That covers the tag, the
                    // length and, when it is short enough, the first inner field.
                    var header = new byte[64];
                    long offset = 0L;
                    while (offset < length)
                    {
                        // Each pass seeks to the next record start, so the file is walked by
                        // jumping over record bodies rather than reading them.
                        stream.Position = offset;
                        int got = stream.Read(header, 0, header.Length);
                        if (got < 2)
                        {
                            HostLog("[geo] " + name + " rejected: cut off at offset " + offset);
                            return false;
                        }
                        // Byte 10 is the protobuf key for field 1 with the length-delimited wire
                        // type. Any other first byte stops validation.
                        if (header[0] != 10)
                        {
                            HostLog("[geo] " + name + " rejected: unexpected tag 0x" + header[0].ToString("X2") + " at offset " + offset);
                            return false;
                        }
                        int pos = 1;
                        int size = 0;
                        int shift = 0;
                        byte current;
                        // Decodes a protobuf varint, seven bits per byte, low bits first, while
                        // the high bit is set. Example: 0x96 0x01 gives 0x16 + (1 << 7) = 150 and
                        // leaves pos at 3. At most five bytes are taken (shift up to 28).
                        do
                        {
                            if (pos >= got || shift > 28)
                            {
                                HostLog("[geo] " + name + " rejected: bad record length at offset " + offset);
                                return false;
                            }
                            current = header[pos++];
                            size |= (current & 0x7F) << shift;
                            shift += 7;
                        } while ((current & 0x80) != 0);
                        long body = offset + pos;
                        // Fails a zero length, a length made negative by the fifth varint byte,
                        // and a body ending past the end of the file.
                        if (size <= 0 || body + size > length)
                        {
                            HostLog("[geo] " + name + " rejected: record " + records + " runs past end of file (truncated download)");
                            return false;
                        }
                        // The body's first field is read as the entry's code when it is also
                        // tagged 10. Its one-byte length follows, and the code must fit within the
                        // 64 bytes read. Codes compare case-insensitively, so "ru" matches "RU".
                        if (!found && pos + 1 < got && header[pos] == 10)
                        {
                            int codeLength = header[pos + 1];
                            if (codeLength > 0 && pos + 2 + codeLength <= got)
                            {
                                string code = Encoding.ASCII.GetString(header, pos + 2, codeLength);
                                if (string.Equals(code, requiredCode, StringComparison.OrdinalIgnoreCase)) found = true;
                            }
                        }
                        // The next record starts right after this body, and a body ending exactly
                        // at the file length ends the loop.
                        offset = body + size;
                        records++;
                    }
                    // The missing code is checked before the record count, so a file failing both
                    // logs only the missing code.
                    if (!found)
                    {
                        HostLog("[geo] " + name + " rejected: " + requiredCode + " missing among " + records + " records");
                        return false;
                    }
                    if (records < minRecords)
                    {
                        HostLog("[geo] " + name + " rejected: only " + records + " records");
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                HostLog("[geo] " + name + " rejected: " + e.Message);
                return false;
            }
            HostLog("[geo] " + name + " ok, " + records + " records");
            return true;
        }

        private static void RepairGeoDatabases(string appData)
        {
            // Only the two .dat files are deleted here. country.mmdb stays and is only revalidated
            // by the call below.
            foreach (string name in new[] { "GeoIP.dat", "GeoSite.dat" })
            {
                string target = Path.Combine(appData, name);
                if (!File.Exists(target)) continue;
                try
                {
                    File.Delete(target);
                    HostLog("[geo] deleted " + name + " for repair");
                }
                catch (Exception e) { HostLog("[geo] cannot delete " + name + ": " + e.Message); }
            }
            // The deleted files now count as missing, so EnsureGeoDatabase restores them from the
            // bundle when one exists. Otherwise they stay missing.
            EnsureGeoDatabase(appData);
        }

        private static string CachedStableHwid()
        {
            // The value is computed once per process and reused. A failure caches "", so it is not
            // retried, and two first calls at the same time may both build the same value.
            string hwid = cachedStableHwid;
            if (hwid != null) return hwid;
            try { hwid = BuildStableHwid(); }
            catch { hwid = ""; }
            cachedStableHwid = hwid;
            return hwid;
        }

        private static string BuildStableHwid()
        {
            // Without a readable MachineGuid, the machine name is used on both sides, as
            // "NAME|NAME".
            string source = ReadMachineGuid() + "|" + Environment.MachineName;
            byte[] bytes = Encoding.UTF8.GetBytes(source);
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(bytes);
                var builder = new StringBuilder();
                // Two hex characters are added per byte until there are 32 characters. Only the
                // first 16 of the 32 SHA-256 bytes are used, and the result is 32 uppercase hex
                // characters.
                for (int i = 0; i < hash.Length && builder.Length < 32; i++) builder.Append(hash[i].ToString("X2"));
                return builder.ToString();
            }
        }

        private static string ReadMachineGuid()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    object value = key != null ? key.GetValue("MachineGuid") : null;
                    string guid = value != null ? Convert.ToString(value) : "";
                    // A missing or whitespace-only value falls through to the machine name, as do
                    // registry errors.
                    if (!string.IsNullOrWhiteSpace(guid)) return guid;
                }
            }
            catch { }
            return Environment.MachineName;
        }

        private void SendNativeResponse(string id, bool ok, object result, string error)
        {
            // Nothing is sent for an empty id, or before the web view's core exists.
            if (string.IsNullOrEmpty(id) || webView.CoreWebView2 == null) return;
            var message = new Dictionary<string, object>();
            message["id"] = id;
            message["ok"] = ok;
            // The message carries id and ok, plus either result or error but never both, and is
            // serialized with the form's serializer field.
            if (ok) message["result"] = result;
            else message["error"] = error;
            webView.CoreWebView2.PostWebMessageAsJson(serializer.Serialize(message));
        }

        private void SendNativeResponseSafe(string id, bool ok, object result, string error)
        {
            try
            {
                // Off the UI thread, the send is queued with BeginInvoke and the method returns
                // without waiting. Exceptions raised in this method are swallowed.
                if (InvokeRequired)
                {
                    BeginInvoke(new Action(() => SendNativeResponse(id, ok, result, error)));
                    return;
                }
                SendNativeResponse(id, ok, result, error);
            }
            catch { }
        }

        private static void CopyHeader(CoreWebView2HttpRequestHeaders headers, HttpRequestMessage request, string name)
        {
            string value = GetHeader(headers, name);
            // Empty or absent values are not copied. TryAddWithoutValidation skips header-format
            // checks and returns false instead of throwing when the value is refused.
            if (!string.IsNullOrEmpty(value)) request.Headers.TryAddWithoutValidation(name, value);
        }

        private static string GetHeader(CoreWebView2HttpRequestHeaders headers, string name)
        {
            try
            {
                // Any exception from the header collection yields "", the same as an absent
                // header.
                if (headers.Contains(name)) return headers.GetHeader(name);
            }
            catch { }
            return "";
        }

        private static string BuildResponseHeaders(HttpResponseMessage response)
        {
            var builder = new StringBuilder();
            AppendHeaders(builder, response.Headers);
            // Response headers come before content headers in the result.
            AppendHeaders(builder, response.Content.Headers);
            return builder.ToString();
        }

        private static void AppendHeaders(StringBuilder builder, IEnumerable<KeyValuePair<string, IEnumerable<string>>> headers)
        {
            foreach (KeyValuePair<string, IEnumerable<string>> header in headers)
            {
                string name = header.Key;
                // These three headers are dropped, so the block passed on states no transfer
                // framing, content encoding or length for the body. Each remaining value becomes
                // its own "Name: value\r\n" line, so a multi-valued header repeats its name.
                if (name.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("Content-Encoding", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)) continue;
                foreach (string value in header.Value)
                    builder.Append(name).Append(": ").Append(value).Append("\r\n");
            }
        }

        private static string EscapeJson(string value)
        {
            // Backslashes are doubled before quotes are escaped. Doing it the other way round
            // would double the backslashes just added for quotes. Example: a"b\ becomes a\"b\\.
            // Control characters are left as they are.
            return value.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>The most telling message of an exception chain: a timeout anywhere wins, a cancellation becomes a plain retry hint.</summary>
        private static string DeepErrorMessage(Exception error)
        {
            // A null exception yields a fixed Russian "unknown error" text.
            if (error == null) return "неизвестная ошибка";
            // Any TimeoutException in the chain returns its own message first, however deep it
            // sits.
            for (Exception e = error; e != null; e = e.InnerException)
                if (e is TimeoutException) return e.Message;
            Exception innermost = error;
            // Walks inward but stops just above a cancellation exception, so the wrapping
            // exception's message is used. Example: an HttpRequestException wrapping a
            // TaskCanceledException keeps the HttpRequestException.
            while (innermost.InnerException != null
                && !(innermost.InnerException is TaskCanceledException)
                && !(innermost.InnerException is OperationCanceledException))
                innermost = innermost.InnerException;
            string message = innermost.Message ?? "";
            // Returns the fixed Russian retry text in two cases: the chosen exception is itself a
            // cancellation, or its message contains "canceled", "cancelled" or the Russian word
            // for it.
            if (innermost is TaskCanceledException || innermost is OperationCanceledException
                || message.IndexOf("canceled", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("cancelled", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("отменена", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Не дождались ответа сервера. Попробуйте ещё раз.";
            return message;
        }

        private static long AutoNow()
        {
            // Milliseconds since the Unix epoch, in UTC.
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }

        private static string AutoMemoryPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZenneMex", "auto-memory.json");
        }

        private AutoMemoryStore AutoStore()
        {
            // Loaded from disk on first use and kept in autoMemory afterwards. AutoNet and
            // AutoConfigure call this while holding autoGate.
            if (autoMemory == null) autoMemory = AutoMemoryStore.Load(AutoMemoryPath());
            return autoMemory;
        }

        private AutoNetMemory AutoNet(bool create)
        {
            lock (autoGate)
                return AutoStore().Net(AutoNetworkKey(), create, AutoNow());
        }

        private bool AutoEngineOn()
        {
            // The engine counts as on only when all of these hold: an auto mode is set, auto has
            // been active, the core should run, and anonModeServer is empty.
            return AutoModeOn() && autoWasActive && mihomoShouldRun && string.IsNullOrEmpty(anonModeServer);
        }

        private bool AutoReplacesLegacy()
        {
            // Auto replaces the legacy path only outside shadow mode and while no profile is
            // awaited.
            return AutoModeOn() && !autoShadow && !autoNeedsProfile;
        }

        private bool AutoModeOn()
        {
            // Any other mode string, including "off", means the automatic mode is off.
            return autoMode == "server" || autoMode == "config";
        }

        /// <summary>Takes the automatic-selection settings sent by the web interface: mode, server pool, hints, ranking and user preferences.</summary>
        private object AutoConfigure(Dictionary<string, object> payload)
        {
            lock (autoGate)
            {
                // A missing payload, a missing mode or any unknown value becomes "off".
                string mode = payload != null && payload.ContainsKey("mode") ? Convert.ToString(payload["mode"]) : "off";
                if (mode != "server" && mode != "config") mode = "off";
                bool modeChanged = mode != autoMode;
                autoMode = mode;
                autoGroupName = Get(payload, "autoGroup");

                var auto = payload != null && payload.ContainsKey("auto") ? payload["auto"] as Dictionary<string, object> : null;
                var parameters = auto != null && auto.ContainsKey("params") ? auto["params"] as Dictionary<string, object> : null;
                // AutoParams.From receives null when no params are sent.
                autoParams = AutoParams.From(parameters);

                List<AutoService> services = auto != null && auto.ContainsKey("services")
                    ? AutoService.Parse(auto["services"] as IEnumerable)
                    : new List<AutoService>();
                // The service list is logged only when its size changes, not when its content
                // changes at the same size.
                if (services.Count != autoServices.Count)
                    HostLog("[svc] services from the server: " + (services.Count == 0 ? "none" : string.Join(", ", services.Select(s => s.Id).ToArray())));
                autoServices = services;
                // Shadow is honoured only in server mode.
                autoShadow = autoParams.Shadow && mode == "server";

                long rev = 0L;
                // A missing or unparsable rev stays 0.
                if (auto != null && auto.ContainsKey("rev"))
                    long.TryParse(Convert.ToString(auto["rev"], CultureInfo.InvariantCulture), out rev);
                List<AutoNode> pool = auto != null && auto.ContainsKey("nodes")
                    ? AutoSelectorCore.ServerPool(auto["nodes"] as IEnumerable)
                    : new List<AutoNode>();
                // The pool counts as changed when the rev differs or the node count differs.
                bool poolChanged = rev != autoRev || pool.Count != autoServerPool.Count;

                // A node whose entry address changed is a different server to the network memory.
                foreach (AutoNode node in pool)
                {
                    // Each node is compared with the previous pool, before autoServerPool is
                    // replaced below. Nodes new to the pool, or whose old entry had no address,
                    // are skipped.
                    AutoNode previous = autoServerPool.FirstOrDefault(n => n.Id == node.Id);
                    if (previous == null || string.IsNullOrEmpty(previous.Ep) || previous.Ep == node.Ep) continue;
                    // ForgetNode receives every stored network and the previous node. The node's
                    // check state is then dropped, and autoReconnectId is set if it is the current
                    // node.
                    AutoSelectorCore.ForgetNode(AutoStore().Networks.Values, previous);
                    autoChecks.Remove(node.Id);
                    if (node.Id == autoCurrentId) autoReconnectId = node.Id;
                    HostLog("[auto] " + node.Id + ": entry address changed, its network memory starts over" + (node.Id == autoCurrentId ? ", reconnecting" : ""));
                }
                autoRev = rev;
                autoServerPool = pool;

                autoHints = auto != null && auto.ContainsKey("hints")
                    ? AutoSelectorCore.Hints(auto["hints"] as IEnumerable)
                    : new List<AutoHint>();
                autoRank = new List<string>();
                // Ids are added as strings in their sent order. A rank value that is not a list
                // leaves the rank empty.
                if (auto != null && auto.ContainsKey("rank") && auto["rank"] is IEnumerable)
                    foreach (object id in (IEnumerable)auto["rank"]) autoRank.Add(Convert.ToString(id));

                var prefs = payload != null && payload.ContainsKey("prefs") ? payload["prefs"] as Dictionary<string, object> : null;
                // Only a boxed boolean true turns on faster; a string "true" does not.
                autoFaster = prefs != null && prefs.ContainsKey("faster") && object.Equals(prefs["faster"], true);
                HashSet<string> countries = null;
                // A string is excluded because it is itself IEnumerable. Codes are uppercased, and
                // an empty list becomes null, meaning no country preference.
                if (prefs != null && prefs.ContainsKey("countries") && prefs["countries"] is IEnumerable && !(prefs["countries"] is string))
                {
                    countries = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (object country in (IEnumerable)prefs["countries"]) countries.Add(Convert.ToString(country).ToUpperInvariant());
                    if (countries.Count == 0) countries = null;
                }
                // Compared with the previous set before it is replaced. A change raises
                // autoPrefsChanged below.
                bool countriesChanged = !SameSet(countries, autoCountries);
                autoCountries = countries;

                var texts = payload != null && payload.ContainsKey("texts") ? payload["texts"] as Dictionary<string, object> : null;
                // Rebuilt from scratch on each call, so texts that are not sent are dropped.
                autoTexts = new Dictionary<string, string>();
                if (texts != null)
                    foreach (KeyValuePair<string, object> text in texts) autoTexts[text.Key] = Convert.ToString(text.Value);

                if (countriesChanged) autoPrefsChanged = true;
                // A pool change is flagged only if auto was already active.
                if (poolChanged && autoWasActive) autoPoolChanged = true;
                // A mode change requests a start and parks the mode log line in autoModeLog.
                // AutoFlushModeLog writes it when AutoProfileGate accepts the profile.
                if (modeChanged)
                {
                    autoNeedStart = true;
                    autoStartWhy = "start";
                    autoModeLog = "[auto] mode " + mode + (autoShadow ? " (shadow)" : "") + ", pool "
                        + (mode == "server" ? pool.Count + " node(s), rev " + rev : "from the profile");
                }
                // Leaving server mode clears any wait for the profile.
                if (mode != "server") autoNeedsProfile = false;
            }
            // These calls run after the lock is released, and the state snapshot is returned to
            // the caller.
            AutoProfileOnConfigure();
            EnsureAutoTimer();
            return AutoStateSnapshot();
        }

        private bool AutoProfileReady(Dictionary<string, object> proxies)
        {
            // Non-server modes and shadow server mode accept any profile. Plain server mode needs
            // AutoPickTemplate to succeed and the proxies to contain AutoProbeGroup.
            return autoMode != "server" || autoShadow || (AutoPickTemplate(proxies) && proxies.ContainsKey(AutoProbeGroup));
        }

        /// <summary>True when the loaded profile suits the automatic mode; otherwise notes once that the profile is awaited.</summary>
        private bool AutoProfileGate(Dictionary<string, object> proxies)
        {
            if (AutoProfileReady(proxies))
            {
                // On acceptance, the pending mode log is flushed, and state is posted only if the
                // gate was waiting before.
                bool wasWaiting = autoNeedsProfile;
                autoNeedsProfile = false;
                AutoFlushModeLog();
                if (wasWaiting) AutoPostState();
                return true;
            }
            // Logs and posts state only on the first refusal. Later refusals stay silent until a
            // ready profile resets the flag.
            if (!autoNeedsProfile)
            {
                autoNeedsProfile = true;
                HostLog("[auto] profile is not the auto template - waiting for the profile");
                AutoPostState();
            }
            return false;
        }

        private void AutoFlushModeLog()
        {
            string pending;
            // The pending line is taken and cleared under autoGate, then logged outside the lock,
            // so it is written at most once.
            lock (autoGate)
            {
                pending = autoModeLog;
                autoModeLog = "";
            }
            if (!string.IsNullOrEmpty(pending)) HostLog(pending);
        }
    }
}
