using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.IO.Compression;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace BraroLin
{
    internal sealed partial class LanvilinForm : Form
    {
        object InstallUpdate(Dictionary<string, object> payload)
        {
            string url = payload != null && payload.ContainsKey("url") ? Convert.ToString(payload["url"]) : "";
            string sha256 = payload != null && payload.ContainsKey("sha256") ? Convert.ToString(payload["sha256"]) : "";
            string version = payload != null && payload.ContainsKey("version") ? Convert.ToString(payload["version"]) : "";
            string fileName = payload != null && payload.ContainsKey("fileName") ? Convert.ToString(payload["fileName"]) : "";
            string signature = payload != null && payload.ContainsKey("signature") ? Convert.ToString(payload["signature"]) : "";
            bool prefetchOnly = payload != null && payload.ContainsKey("prefetch") && Convert.ToBoolean(payload["prefetch"]);
            long size = 0;
            if (payload != null && payload.ContainsKey("size"))
            {
                long.TryParse(Convert.ToString(payload["size"]), out size);
            }

            EnsureUpdateUrl(url);
            // Fewer than 32 characters cannot be a hex SHA-256 (64 characters); a longer wrong
            // value still fails the download hash check.
            if (string.IsNullOrWhiteSpace(sha256) || sha256.Length < 32)
            {
                throw new InvalidOperationException("Update manifest does not contain SHA256");
            }

            // Trust is the signature from the control plane, not the URL we were
            // asked to open. Without a valid signature nothing is downloaded.
            VerifyUpdateSignature(version, url, sha256, signature);

            // A manifest can never talk the app into an older build: the signature
            // proves the control plane produced this file, not that updating to it
            // is the safe answer when something is wrong.
            if (!IsUpdateVersionNewer(version, CurrentAppVersion))
            {
                throw new InvalidOperationException("Версия обновления не новее установленной — установка отменена");
            }

            if (string.IsNullOrWhiteSpace(fileName))
            {
                // Only reached when the manifest gives no name; the URL was already checked by
                // EnsureUpdateUrl, so new Uri does not throw here.
                fileName = Path.GetFileName(new Uri(url).LocalPath);
            }
            // Strips any directory part and requires .exe, so the installer cannot be written
            // outside the updates folder.
            fileName = SafeUpdateFileName(fileName);

            string updatesDir = UpdatesDirectory();
            Directory.CreateDirectory(updatesDir);
            string installerPath = Path.Combine(updatesDir, fileName);
            string tempPath = installerPath + ".download";
            // Spaces are removed for the file comparisons; the signature payload uses the trimmed,
            // lowercased original, so both forms must come from the same manifest string.
            string expectedSha256 = sha256.Replace(" ", "");
            string installerSha256 = null;

            // Reuse an installer that was downloaded in advance and still matches
            // the signed hash: a second of I/O instead of minutes of downloading.
            bool reuseExisting = false;
            // Holds the lock across the reuse check, download and rename so a prefetch and an
            // install cannot write the same .download or installer file at once.
            lock (updateDownloadLock)
            {
                try
                {
                    if (File.Exists(installerPath))
                    {
                        string existing = ComputeFileSha256(installerPath);
                        if (existing.Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
                        {
                            installerSha256 = existing;
                            reuseExisting = true;
                            HostLog("[update] " + version + " already downloaded in advance");
                        }
                    }
                }
                catch (Exception cacheError)
                {
                    HostLog("[update] downloaded installer not reusable: " + cacheError.Message);
                }

                if (!reuseExisting)
                {
                // A leftover partial file from an earlier interrupted run is removed before the
                // routes write to it.
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }

                HostLog("[update] " + (prefetchOnly ? "downloading in advance " : "downloading ") + version + " (" + size + " bytes) to " + updatesDir);
                Stopwatch downloadTimer = Stopwatch.StartNew();
                // The first route is always a direct connection; the tunnel and the
                // server mirror follow when they are available.
                List<UpdateRoute> routes = UpdateInstallerRoutes(url, fileName);
                installerSha256 = UpdateInstallerDownload.RunRoutes(
                    routes,
                    tempPath,
                    size,
                    expectedSha256,
                    delegate (long received, long total, int attempt)
                    {
                        if (!prefetchOnly)
                        {
                            PostUpdateProgress("download", received, total, attempt);
                        }
                    },
                    delegate (string line) { HostLog("[update] " + line); },
                    HostLog,
                    delegate
                    {
                        if (!prefetchOnly)
                        {
                            PostUpdateProgress("verify", 0, 0, 1);
                        }
                    },
                    15000,
                    800);
                HostLog("[update] downloaded in " + downloadTimer.ElapsedMilliseconds + " ms");

                // File.Move fails if the target exists, so the old installer is deleted first.
                if (File.Exists(installerPath))
                {
                    File.Delete(installerPath);
                }
                File.Move(tempPath, installerPath);
                }
            }

            if (prefetchOnly)
            {
                // Nothing more to do now: the file is on disk and already matches
                // the signed hash.
                UpdateInstallerTrust.VerifySignature(installerPath);
                HostLog("[update] " + version + " ready to install");
                return new Dictionary<string, object> { { "ok", true }, { "prefetched", true }, { "version", version } };
            }

            PostUpdateProgress("verify", 0, 0, 1);
            // The installer stays open for reading until it has been started, so it
            // cannot be replaced between the checks and the launch.
            using (FileStream installerStream = new FileStream(installerPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                using (SHA256 sha = SHA256.Create())
                {
                    string actual = BitConverter.ToString(sha.ComputeHash(installerStream)).Replace("-", "");
                    // installerSha256 comes from the earlier check or the download; hashing the
                    // open stream again ties the launched file to that value.
                    if (!actual.Equals(installerSha256, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException("Downloaded update was changed before launch");
                    }
                }

                // The name inside the installer is not proof of identity.
                // Reject any executable that is not signed by the expected vendor.
                try
                {
                    UpdateInstallerTrust.VerifySignature(installerPath);
                }
                catch (Exception trustError)
                {
                    HostLog("[update] installer rejected: " + trustError.Message);
                    throw;
                }

                PostUpdateProgress("install", 0, 0, 1);
                bool heldKillSwitch = false;
                try
                {
                    // A failed hold only logs: the install goes ahead without it, and
                    // heldKillSwitch stays false so no end is sent.
                    heldKillSwitch = BeginKillSwitchUpdateHold();
                }
                catch (Exception holdError)
                {
                    HostLog("[update] kill switch hold failed: " + holdError.Message);
                }

                // Stop the tunnel before the installer replaces its files.
                try { StopMihomo(); } catch (Exception stopError) { HostLog("[update] stop before install failed: " + stopError.Message); }

                // Ask the UI thread whether the window is hidden to the tray, so the
                // restarted app comes back the same way.
                bool hiddenToTray = false;
                // Invoke runs on the UI thread because Visible must be read there; any failure
                // leaves hiddenToTray false.
                try { hiddenToTray = IsHandleCreated && (bool)Invoke(new Func<bool>(() => !Visible)); } catch { }
                if (hiddenToTray)
                {
                    Program.MarkRestartInTray();
                }

                try
                {
                    StartUpdateInstaller(installerPath, updatesDir);
                }
                catch
                {
                    // The hold is released only when the installer did not start; after a start it
                    // stays held across the restart.
                    if (heldKillSwitch)
                    {
                        EndKillSwitchUpdateHold("installer did not start");
                    }
                    throw;
                }
                HostLog("[update] installer started, idle " + InputIdleSeconds() + " s");
            }

            Task.Run(delegate
            {
                // The short delay lets this method return its result to the page before the window
                // begins closing.
                Thread.Sleep(150);
                try
                {
                    BeginInvoke(new Action(delegate
                    {
                        // Set before Close so the close is treated as a real exit rather than
                        // hiding to the tray.
                        allowApplicationExit = true;
                        BeginApplicationShutdown();
                        Close();
                    }));
                }
                catch
                {
                }
            });
            return new Dictionary<string, object> { { "ok", true }, { "version", version }, { "path", installerPath } };
        }

        // The routes for the signed installer URL, in the order to try them.
        // The URL itself is one of them, so installing never depends on either the
        // tunnel or our server mirror alone.
        List<UpdateRoute> UpdateInstallerRoutes(string url, string fileName)
        {
            var routes = new List<UpdateRoute>();
            // The direct route is added first and unconditionally, so the list is never empty.
            routes.Add(new UpdateRoute { Name = "direct", Url = url });

            // Through the tunnel, when it is running and its local port answers.
            if (mihomoShouldRun && IsLocalTcpEndpointReachable(ProxyPort))
            {
                routes.Add(new UpdateRoute
                {
                    Name = "tunnel",
                    Url = url,
                    Proxy = new WebProxy("http://127.0.0.1:" + ProxyPort),
                });
            }

            // A null result means the mirror could not be derived for this file name, and the
            // route is left out.
            string mirror = UpdateMirror.InstallerUrl(url, fileName);
            if (mirror != null)
            {
                // The mirror is tried last.
                routes.Add(new UpdateRoute { Name = "mirror", Url = mirror, Strict = true });
            }
            else
            {
                HostLog("[update] mirror not used: the file name does not match the signed url");
            }
            return routes;
        }

        // Seconds since the last keyboard or mouse event, or -1 if unknown.
        static long InputIdleSeconds()
        {
            try
            {
                LastInputInfo info = new LastInputInfo();
                info.cbSize = (uint)Marshal.SizeOf(typeof(LastInputInfo));
                if (GetLastInputInfo(ref info))
                {
                    // Environment.TickCount wraps about every 49.7 days; subtracting as uint in
                    // unchecked context keeps the difference right across the wrap, e.g. TickCount
                    // 0x00000010 and dwTime 0xFFFFFFF0 give 32 ms.
                    uint elapsed = unchecked((uint)Environment.TickCount - info.dwTime);
                    return elapsed / 1000;
                }
            }
            catch
            {
            }
            return -1;
        }

        // Whether this PC can be updated quietly: how long there was no input,
        // whether a window fills the screen, and whether a device is in use.
        object UpdateIdleState()
        {
            long idleSeconds = InputIdleSeconds();
            bool fullscreen = false;
            try { fullscreen = ForegroundWindowIsFullscreen(); } catch { }
            bool mediaInUse = DeviceInUse("microphone") || DeviceInUse("webcam");
            return new Dictionary<string, object>
            {
                { "idleSeconds", idleSeconds },
                { "fullscreen", fullscreen },
                { "mediaInUse", mediaInUse },
            };
        }

        // Fullscreen video, a game, a presentation.
        bool ForegroundWindowIsFullscreen()
        {
            IntPtr window = GetForegroundWindow();
            // The shell and desktop windows fill the screen but are not user activity.
            if (window == IntPtr.Zero || window == GetShellWindow() || window == GetDesktopWindow())
            {
                return false;
            }
            // This app's own window never counts as a fullscreen reason to wait.
            if (IsHandleCreated && window == Handle)
            {
                return false;
            }
            StringBuilder className = new StringBuilder(64);
            GetClassName(window, className, className.Capacity);
            string cls = className.ToString();
            // The desktop itself fills the screen and is not a user's window.
            if (cls == "WorkerW" || cls == "Progman")
            {
                return false;
            }
            NativeRect rect;
            if (!GetWindowRect(window, out rect))
            {
                return false;
            }
            Rectangle screen = Screen.FromHandle(window).Bounds;
            // Covering the whole monitor, including windows larger than it, counts as fullscreen;
            // a maximized window below the taskbar does not.
            return rect.Left <= screen.Left && rect.Top <= screen.Top && rect.Right >= screen.Right && rect.Bottom >= screen.Bottom;
        }

        // Windows writes ConsentStore\<capability>\LastUsedTimeStop = 0 while a
        // process holds the device, so a 0 next to a non-zero Start is "in use now".
        // Packaged apps sit one level down, hence the bounded recursion.
        static bool DeviceInUse(string capability)
        {
            try
            {
                using (RegistryKey root = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\" + capability))
                {
                    return root != null && KeyHasActiveUse(root, 0);
                }
            }
            catch
            {
                return false;
            }
        }

        static bool KeyHasActiveUse(RegistryKey key, int depth)
        {
            object stop = key.GetValue("LastUsedTimeStop");
            object start = key.GetValue("LastUsedTimeStart");
            // Registry QWORD values come back as long; a DWORD or missing value fails the type
            // test and counts as not in use.
            if (stop is long && start is long && (long)stop == 0 && (long)start != 0)
            {
                return true;
            }
            // Depth 0 is the capability key, 1 a packaged app or the NonPackaged key, 2 a desktop
            // app under it; deeper keys are not searched.
            if (depth >= 2)
            {
                return false;
            }
            foreach (string sub in key.GetSubKeyNames())
            {
                using (RegistryKey child = key.OpenSubKey(sub))
                {
                    if (child != null && KeyHasActiveUse(child, depth + 1))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        // Progress, forwarded verbatim to the window. `stage` is one of
        // download | verify | install; `total` is 0 while the server did not say
        // the size.
        void PostUpdateProgress(string stage, long received, long total, int attempt)
        {
            try
            {
                // WebView2 must be used on the UI thread, so calls from download threads are
                // re-posted there.
                if (InvokeRequired)
                {
                    BeginInvoke(new Action(delegate { PostUpdateProgress(stage, received, total, attempt); }));
                    return;
                }
                // Before the WebView is ready, progress is dropped rather than queued.
                if (webView == null || webView.CoreWebView2 == null)
                {
                    return;
                }
                var message = new Dictionary<string, object>
                {
                    { "event", "update_progress" },
                    { "stage", stage },
                    { "received", received },
                    { "total", total },
                    { "attempt", attempt },
                };
                webView.CoreWebView2.PostWebMessageAsJson(new JavaScriptSerializer().Serialize(message));
            }
            catch
            {
            }
        }

        // The folder in which an installer is downloaded, verified and started.
        // An elevated run uses a protected machine-wide folder; otherwise, or when
        // that folder cannot be prepared, the user's own folder is used.
        static string UpdatesDirectory()
        {
            // When elevated but the protected folder cannot be prepared, the user folder is used
            // and the run continues.
            if (IsAdministrator())
            {
                try
                {
                    return UpdateInstallerTrust.PrepareProtectedFolder(ProtectedUpdatesRoot());
                }
                catch (Exception error)
                {
                    HostLog("[update] protected folder unavailable: " + error.Message);
                }
            }
            return UserUpdatesDirectory();
        }

        static string ProtectedUpdatesRoot()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZenneMex");
        }

        static string UserUpdatesDirectory()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenneMex", "updates");
        }

        // Installers accumulate, a new one every version. A minute after start the
        // old ones are removed.
        internal static void ScheduleUpdateInstallerCleanup()
        {
            Task.Run(delegate
            {
                // The delay keeps the cleanup off the startup path.
                Thread.Sleep(TimeSpan.FromMinutes(1));
                // Both places updates go: an elevated run writes into the machine-wide
                // folder, a user run into their own.
                string[] folders =
                {
                    Path.Combine(ProtectedUpdatesRoot(), "updates"),
                    UserUpdatesDirectory(),
                };
                foreach (string folder in folders)
                {
                    try
                    {
                        int removed = UpdateInstallerCleanup.Run(folder,
                            delegate (string version) { return IsUpdateVersionNewer(version, CurrentAppVersion); });
                        if (removed > 0)
                        {
                            HostLog("[update] removed old installers: " + removed);
                        }
                    }
                    catch (UnauthorizedAccessException)
                    {
                        // Another administrator's leftovers - leave them alone.
                    }
                    catch (Exception cleanupError)
                    {
                        HostLog("[update] installer cleanup failed: " + cleanupError.Message);
                    }
                }
            });
        }

        static void StartUpdateInstaller(string installerPath, string workingDirectory)
        {
            // A silent install that does not restart the machine, closes running
            // copies of the app and waits for this process to exit.
            ProcessStartInfo psi = new ProcessStartInfo(
                installerPath,
                "/SILENT /NOCANCEL /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /FORCECLOSEAPPLICATIONS /WAITPID=" +
                Process.GetCurrentProcess().Id);
            // ShellExecute is needed so Windows can show the elevation prompt the installer may
            // ask for.
            psi.UseShellExecute = true;
            psi.WorkingDirectory = workingDirectory;
            try
            {
                if (Process.Start(psi) == null)
                {
                    throw new InvalidOperationException("Failed to start update installer");
                }
            }
            catch (Win32Exception blocked)
            {
                // 5 = access denied; 225/226 = the file was flagged or removed as a virus.
                if (blocked.NativeErrorCode == 5 || blocked.NativeErrorCode == 225 || blocked.NativeErrorCode == 226)
                {
                    HostLog("[update] installer launch blocked (code " + blocked.NativeErrorCode + "): " + blocked.Message);
                    throw new InvalidOperationException("[update-blocked-by-antivirus] " + blocked.Message);
                }
                // 1223 = the elevation prompt was declined.
                if (blocked.NativeErrorCode == 1223)
                {
                    throw new InvalidOperationException("Установка обновления отменена: Windows не получила разрешение");
                }
                throw;
            }
        }

        static void EnsureUpdateUrl(string url)
        {
            Uri uri;
            // Host and /dl/ prefix are fixed, so a signed manifest still cannot point downloads
            // elsewhere.
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) ||
                !uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase) ||
                !uri.Host.Equals("downloads.vendor.example", StringComparison.OrdinalIgnoreCase) ||
                !uri.AbsolutePath.StartsWith("/dl/", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Blocked non-Lanvilin update URL");
            }
        }

        static void EnsureUpdateManifestUrl(string url)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) ||
                !uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase) ||
                !uri.Host.Equals("downloads.vendor.example", StringComparison.OrdinalIgnoreCase) ||
                !(uri.AbsolutePath.Equals("/dl/lanvilin_win_latest.json", StringComparison.OrdinalIgnoreCase) ||
                  uri.AbsolutePath.Equals("/dl/lanvilin_win7_latest.json", StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException("Blocked non-Lanvilin update manifest URL");
            }
        }

        // Windows before 10 reads its own manifest.
        static string UpdateManifestUrlForThisWindows(string url)
        {
            if (Environment.OSVersion.Version.Major >= 10)
            {
                return url;
            }
            // A null URL becomes empty and then fails EnsureUpdateManifestUrl.
            return (url ?? "").Replace(
                "/dl/lanvilin_win_latest.json",
                "/dl/lanvilin_win7_latest.json");
        }

        static string BuildUpdateSignaturePayload(string version, string url, string sha256)
        {
            // Fields are joined with newlines in a fixed order; the control plane must sign
            // exactly this text, and the hash is trimmed and lowercased, so "AB.." and "ab.."
            // verify alike.
            return string.Join("\n", new string[]
            {
                "LANVILIN-UPDATE-MANIFEST-V1",
                "version=" + (version ?? ""),
                "url=" + (url ?? ""),
                "sha256=" + (sha256 ?? "").Trim().ToLowerInvariant()
            });
        }

        // Compare dotted versions numerically: "0.4.95.0" must not look newer
        // than "0.4.100.0" just because it is shorter.
        static int[] ParseVersion(string version)
        {
            string[] parts = (version ?? "").Trim().Split('.');
            int[] result = new int[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                int value;
                // Non-numeric parts count as 0, so "1.x" compares like "1.0".
                result[i] = int.TryParse(parts[i], out value) ? value : 0;
            }
            return result;
        }

        static bool IsUpdateVersionNewer(string candidate, string current)
        {
            int[] a = ParseVersion(candidate);
            int[] b = ParseVersion(current);
            int length = Math.Max(a.Length, b.Length);
            for (int i = 0; i < length; i++)
            {
                // Missing trailing parts count as 0, so "1.2" and "1.2.0" are equal and neither is
                // newer.
                int x = i < a.Length ? a[i] : 0;
                int y = i < b.Length ? b[i] : 0;
                if (x != y)
                {
                    return x > y;
                }
            }
            // Equal versions return false, so reinstalling the current build is refused.
            return false;
        }

        // The manifest names a URL, a hash and a version to run as this user.
        // It is accepted only with a valid RSA signature from the control plane;
        // an unsigned manifest is refused.
        static void VerifyUpdateSignature(string version, string url, string sha256, string signatureB64)
        {
            if (string.IsNullOrWhiteSpace(signatureB64))
            {
                throw new InvalidOperationException("Обновление не подписано — установка отменена");
            }

            byte[] signature;
            try
            {
                // Whitespace around the Base64 text is trimmed; malformed text is reported as a
                // damaged signature.
                signature = Convert.FromBase64String(signatureB64.Trim());
            }
            catch
            {
                throw new InvalidOperationException("Подпись обновления повреждена");
            }

            byte[] message = Encoding.UTF8.GetBytes(BuildUpdateSignaturePayload(version, url, sha256));
            bool valid;
            try
            {
                RSAParameters pub = new RSAParameters
                {
                    Modulus = Convert.FromBase64String(UpdateSigningModulusB64),
                    Exponent = Convert.FromBase64String(UpdateSigningExponentB64),
                };
                using (RSA rsa = RSA.Create())
                {
                    rsa.ImportParameters(pub);
                    // PKCS#1 v1.5 over SHA-256 of the UTF-8 payload; any change in version, URL or
                    // hash makes the check fail.
                    valid = rsa.VerifyData(message, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch (Exception verifyError)
            {
                throw new InvalidOperationException("Не удалось проверить подпись обновления: " + verifyError.Message);
            }

            if (!valid)
            {
                throw new InvalidOperationException("Подпись обновления недействительна — установка отменена");
            }
        }

        static string SecureStorePath(string key)
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZenneMex", "secure");
            Directory.CreateDirectory(dir);
            using (SHA256 sha = SHA256.Create())
            {
                // The file name is the SHA-256 of the key, so any key string maps to a fixed
                // 64-character name with no path characters.
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(key ?? ""));
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return Path.Combine(dir, sb.ToString() + ".bin");
            }
        }

        object SecureStoreSet(Dictionary<string, object> payload)
        {
            string key = payload != null && payload.ContainsKey("key") ? Convert.ToString(payload["key"]) : "";
            string value = payload != null && payload.ContainsKey("value") ? Convert.ToString(payload["value"]) : "";
            if (string.IsNullOrEmpty(key)) throw new InvalidOperationException("Empty secure-store key");
            byte[] plain = Encoding.UTF8.GetBytes(value ?? "");
            byte[] protectedBytes = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
            string path = SecureStorePath(key);
            SecureStoreFiles.Write(path, protectedBytes, key == DeviceSecureKey,
                bytes => ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser));
            if (key == DeviceSecureKey)
            {
                // A newly saved device key clears the mark that it was forgotten.
                try
                {
                    if (File.Exists(path + ".nocopy"))
                    {
                        File.Delete(path + ".nocopy");
                    }
                }
                catch
                {
                }
                // Resetting the claim lets the newly saved key replace the machine copy even if
                // one was written earlier in this process.
                Interlocked.Exchange(ref deviceKeyCopyDone, 0);
                KeepDeviceKeyCopy(path, plain);
            }
            return new Dictionary<string, object> { { "ok", true } };
        }

        object SecureStoreGet(Dictionary<string, object> payload)
        {
            string key = payload != null && payload.ContainsKey("key") ? Convert.ToString(payload["key"]) : "";
            if (string.IsNullOrEmpty(key)) throw new InvalidOperationException("Empty secure-store key");
            string path = SecureStorePath(key);
            bool isDeviceKey = key == DeviceSecureKey;
            byte[] plain = null;
            Exception profileError = null;
            try
            {
                plain = SecureStoreFiles.Read(path, isDeviceKey,
                    bytes => ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser));
            }
            catch (Exception readError)
            {
                // Only the device key has a second place to look. For the token this
                // is normal: nobody is signed in, and that is not an error.
                if (!isDeviceKey)
                {
                    throw;
                }
                profileError = readError;
            }
            // plain stays null both when the profile read failed and when no profile file exists,
            // so either case reaches the machine copy.
            if (isDeviceKey && plain == null)
            {
                // No device key in the profile: fall back to the machine copy and
                // write it back into the profile.
                plain = ReadDeviceKeyCopy(path);
                if (plain != null)
                {
                    HostLog("[device-key] restored from the machine copy");
                    try
                    {
                        SecureStoreFiles.Write(path,
                            ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser),
                            true,
                            bytes => ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser));
                    }
                    catch (Exception restoreError)
                    {
                        // The restored key is still returned.
                        HostLog("[device-key] profile copy not restored: " + restoreError.GetType().Name);
                    }
                }
                else if (profileError != null)
                {
                    // The profile error is rethrown only when the machine copy gave nothing
                    // either; a plain absence returns a null value.
                    throw profileError;
                }
            }
            // Keep the machine copy of a device key that was read.
            if (isDeviceKey && plain != null)
            {
                // This runs for a key read from the profile as well, so the machine copy is kept
                // current once per process.
                KeepDeviceKeyCopy(path, plain);
            }
            return new Dictionary<string, object> { { "value", plain == null ? null : Encoding.UTF8.GetString(plain) } };
        }

        // The copy is bound to this machine and this account: it is worthless on
        // another PC or to another user.
        static byte[] DeviceKeyEntropy()
        {
            // The user SID in the entropy ties the LocalMachine-scope blob to one account; another
            // account on the same PC cannot unprotect it without the same entropy.
            return Encoding.UTF8.GetBytes(
                "lanvilin-device-copy:" + WindowsIdentity.GetCurrent().User.Value);
        }

        // The machine copy lives in the protected folder, one file per Windows account.
        static string DeviceKeyCopyPath()
        {
            string dir = Path.Combine(ProtectedUpdatesRoot(), "keys");
            // The protected root may already exist; prepare it before the key
            // folder is used.
            UpdateInstallerTrust.PrepareProtectedFolder(ProtectedUpdatesRoot());
            Directory.CreateDirectory(dir);
            // One file per SID, so several accounts on one PC keep separate copies.
            return Path.Combine(dir, WindowsIdentity.GetCurrent().User.Value + ".bin");
        }

        static byte[] ReadDeviceKeyCopy(string profilePath)
        {
            // The machine copy sits in the protected folder, so a non-elevated run does not try to
            // read it.
            if (!IsAdministrator())
            {
                return null;
            }
            try
            {
                byte[] entropy = DeviceKeyEntropy();
                return DeviceKeyCopy.Read(DeviceKeyCopyPath(), profilePath + ".nocopy", delegate(byte[] bytes)
                {
                    return ProtectedData.Unprotect(bytes, entropy, DataProtectionScope.LocalMachine);
                });
            }
            catch (Exception error)
            {
                HostLog("[device-key] machine copy unavailable: " + error.GetType().Name);
                return null;
            }
        }

        // Attempted once per process, and never for a key that was forgotten and
        // is no longer in the profile.
        static void KeepDeviceKeyCopy(string profilePath, byte[] plain)
        {
            // A .nocopy mark with no profile file means the key was forgotten, so no machine copy
            // is recreated from a stale value.
            if (!IsAdministrator() || File.Exists(profilePath + ".nocopy") && !File.Exists(profilePath))
            {
                return;
            }
            // The exchange claims the single attempt for this process; a concurrent caller sees 1
            // and returns without writing.
            if (Interlocked.Exchange(ref deviceKeyCopyDone, 1) != 0)
            {
                return;
            }
            try
            {
                byte[] entropy = DeviceKeyEntropy();
                DeviceKeyCopy.Write(DeviceKeyCopyPath(), profilePath + ".nocopy", plain,
                    delegate(byte[] bytes)
                    {
                        return ProtectedData.Protect(bytes, entropy, DataProtectionScope.LocalMachine);
                    });
            }
            catch (Exception error)
            {
                // Releasing the claim after a failure lets a later read or save try the machine
                // copy again.
                Interlocked.Exchange(ref deviceKeyCopyDone, 0);
                HostLog("[device-key] machine copy not written: " + error.GetType().Name);
            }
        }

        // What kind of process started this run, judged by its name.
        internal static string LaunchKind(string parent)
        {
            string name = (parent ?? "").ToLowerInvariant();
            // svchost, taskeng and taskhostw are the hosts that start scheduled tasks.
            if (name == "svchost" || name == "taskeng" || name == "taskhostw")
            {
                return "task";
            }
            if (name == "unknown" || name == "exited" || name.Length == 0)
            {
                return "unknown";
            }
            return "direct";
        }

        internal static string LaunchMarker(string[] args, int afterPid)
        {
            // A positive pid to wait for marks a restart and takes precedence over command-line
            // flags.
            if (afterPid > 0)
            {
                return "restart";
            }
            if (args == null)
            {
                return null;
            }
            if (args.Contains("--from-installer", StringComparer.OrdinalIgnoreCase))
            {
                return "installer";
            }
            if (args.Contains("--from-launcher", StringComparer.OrdinalIgnoreCase))
            {
                return "launcher";
            }
            return null;
        }

        // One line for the log: how this run was started (the marker, or else the
        // kind of parent process) and the name of the parent process.
        internal static string DescribeLaunch(string marker)
        {
            string parent = "unknown";
            try
            {
                ProcessBasicInformation info = new ProcessBasicInformation();
                int returned;
                Process current = Process.GetCurrentProcess();
                try
                {
                    int status = NtQueryInformationProcess(
                        current.Handle, 0, ref info,
                        Marshal.SizeOf<ProcessBasicInformation>(info), out returned);
                    if (status == 0)
                    {
                        parent = "exited";
                        // The parent pid may have exited; GetProcessById then throws
                        // ArgumentException and parent stays "exited".
                        using (Process p = Process.GetProcessById(info.InheritedFromUniqueProcessId.ToInt32()))
                        {
                            // A recycled pid points at an unrelated process that
                            // started later - the old image must exist first.
                            bool same = true;
                            // If StartTime cannot be read, the process is assumed to be the real
                            // parent.
                            try { same = p.StartTime <= current.StartTime; } catch { }
                            if (same)
                            {
                                parent = p.ProcessName;
                            }
                        }
                    }
                }
                finally
                {
                    if (current != null)
                    {
                        current.Dispose();
                    }
                }
            }
            catch (ArgumentException)
            {
                // The parent process is no longer running.
            }
            catch
            {
                // Diagnostics only, never a reason to stop the window.
                parent = "unknown";
            }
            return "launch=" + (marker ?? LaunchKind(parent)) + " parent=" + parent;
        }

        // One line describing where the device key is stored and whether it can
        // be decrypted, for diagnostics.
        internal static string DescribeDeviceKey()
        {
            try
            {
                string path = SecureStorePath(DeviceSecureKey);
                string dpapi = "none";
                // The backup is tried only when the main file is missing or fails to decrypt; "ok"
                // means one of them decrypts.
                foreach (string candidate in new[] { path, path + ".bak" })
                {
                    if (!File.Exists(candidate))
                    {
                        continue;
                    }
                    try
                    {
                        ProtectedData.Unprotect(File.ReadAllBytes(candidate), null, DataProtectionScope.CurrentUser);
                        dpapi = "ok";
                        break;
                    }
                    catch
                    {
                        dpapi = "failed";
                    }
                }
                bool machineCopy = false;
                if (IsAdministrator())
                {
                    // Only the presence of the machine copy is reported.
                    try
                    {
                        machineCopy = File.Exists(Path.Combine(ProtectedUpdatesRoot(), "keys",
                            WindowsIdentity.GetCurrent().User.Value + ".bin"));
                    }
                    catch
                    {
                    }
                }
                return "key=" + (File.Exists(path) ? "yes" : "no")
                    + " backup=" + (File.Exists(path + ".bak") ? "yes" : "no")
                    + " dpapi=" + dpapi
                    + " machineCopy=" + (IsAdministrator() ? (machineCopy ? "yes" : "no") : "unknown")
                    + " forgotten=" + (File.Exists(path + ".deleted") || File.Exists(path + ".nocopy") ? "yes" : "no")
                    + " appdata=" + Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)
                    + " user=" + Environment.UserName;
            }
            catch (Exception error)
            {
                return "unavailable: " + error.GetType().Name;
            }
        }

        object SecureStoreDelete(Dictionary<string, object> payload)
        {
            string key = payload != null && payload.ContainsKey("key") ? Convert.ToString(payload["key"]) : "";
            // An empty key deletes nothing but still reports ok.
            if (!string.IsNullOrEmpty(key))
            {
                string path = SecureStorePath(key);
                if (key == DeviceSecureKey)
                {
                    string target = "";
                    if (IsAdministrator())
                    {
                        try { target = DeviceKeyCopyPath(); } catch { }
                    }
                    // Forget the machine copy too, so signing out does not leave the
                    // key alive in it.
                    DeviceKeyCopy.Forget(target.Length > 0 ? target : path + ".nocopy-target", path + ".nocopy");
                    Interlocked.Exchange(ref deviceKeyCopyDone, 0);
                }
                // The profile file is deleted after the machine copy is forgotten, so
                // KeepDeviceKeyCopy sees the mark and no profile file and writes nothing back.
                SecureStoreFiles.Delete(path);
            }
            return new Dictionary<string, object> { { "ok", true } };
        }

        static string SafeUpdateFileName(string fileName)
        {
            string name = Path.GetFileName(fileName);
            if (string.IsNullOrWhiteSpace(name) || !name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
                name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                throw new InvalidOperationException("Invalid update file name");
            }
            return name;
        }

        static string ComputeFileSha256(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
            }
        }
        object MinimizeWindow()
        {
            int ms = 320;
            // The form fades almost out, is minimized, then opacity is set back to 1 so it shows
            // normally when restored.
            FadeWindowTo(0.04, ms, delegate()
            {
                WindowState = FormWindowState.Minimized;
                Opacity = 1;
            });
            // `duration` lets the page time its own animation to the fade.
            return new Dictionary<string, object> { { "ok", true }, { "duration", ms } };
        }
    }
}
