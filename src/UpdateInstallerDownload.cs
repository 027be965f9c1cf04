/*
 * Downloads update installers and manifests from one mirror and checks them, and it also collects
 * Windows network diagnostics for a tunnel adapter. UpdateMirror accepts only listed file names
 * under a single origin. Its FirstVerified tries check attempts in order until one passes a
 * verifier supplied by the caller. UpdateInstallerDownload.RunRoutes goes through download routes
 * in order; within each route, Run and Fetch resume the file through HTTP range requests, and then
 * the file's SHA-256 is compared with the expected hash. UpdateInstallerTrust restricts the update
 * folder to Administrators and LocalSystem and checks an installer's Authenticode signature and
 * signer name. TunDiagnostics turns device, service, event log, hosts file and DNS state into
 * short Russian text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Management;
using System.Management.Instrumentation;
using System.Collections;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ServiceProcess;
using System.Security.AccessControl;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace BraroLin {
    /// <summary>
    /// Locks the update folder and checks installer signatures with WinVerifyTrust from
    /// wintrust.dll, using only platform APIs.
    /// </summary>
    static class UpdateInstallerTrust {
        /// <summary>
        /// These values go into the WintrustData fields set in VerifyEmbeddedSignature: the UI
        /// choice, the revocation field, the union selector for a file path, and the provider
        /// flags.
        /// </summary>
        const uint WtdUiNone = 2;
        const uint WtdRevokeNone = 0;
        const uint WtdChoiceFile = 1;
        const uint WtdRevocationCheckNone = 0x00000010;
        /// <summary>
        /// These are the accepted signer simple names, compared exactly and case-sensitively by
        /// Array.IndexOf.
        /// </summary>
        static readonly string[] Publishers = { "Example Software Publisher" };
        /// <summary>
        /// This action identifier is passed unchanged on every WinVerifyTrust call.
        /// </summary>
        static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        /// <summary>
        /// VerifySignature treats a return of 0 as a trusted signature and any other value as
        /// failure.
        /// </summary>
        [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, ref WintrustData pWVTData);

        [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
        struct WintrustFileInfo {
            public uint cbStruct;
            [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct WintrustData {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        internal static string PrepareProtectedFolder(string root) {
            string updates = Path.Combine(root, "updates");
            LockFolder(root);
            LockFolder(updates);
            return updates;
        }

        /// <summary>
        /// Builds one rule set with full control for Administrators and LocalSystem only. A missing
        /// folder is created with that set. An existing folder is rejected if it is a reparse point
        /// or owned by anyone else. In every accepted case the rule set then replaces the folder's
        /// rules.
        /// </summary>
        static void LockFolder(string path) {
            var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            var localSystem = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            var access = new DirectorySecurity();
            // Blocks inheritance and discards the inherited entries, so the two explicit rules are
            // the whole access list.
            access.SetAccessRuleProtection(true, false);
            foreach (var sid in new[] { administrators, localSystem }) {
                // The inherit flags pass both rules down to every subfolder and file created
                // inside.
                access.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None, AccessControlType.Allow));
            }
            // Creating the folder with its security in one call means it never exists, even
            // briefly, with default permissions.
            if (!Directory.Exists(path)) {
                access.SetOwner(administrators);
                Directory.CreateDirectory(path, access);
            }
            var found = new DirectoryInfo(path);
            // A junction or symbolic link is refused, so later rule changes and writes cannot land
            // in another folder.
            if ((found.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new InvalidOperationException("Папка обновлений подменена ссылкой: " + path);
            // The owner is read as a SID so it can be compared with the two well-known identities.
            // A folder created beforehand by another account fails here.
            var owner = found.GetAccessControl(AccessControlSections.Owner)
                .GetOwner(typeof(SecurityIdentifier));
            if (!administrators.Equals(owner) && !localSystem.Equals(owner))
                throw new InvalidOperationException("Папку обновлений создал посторонний: " + path);
            // This runs for new and existing folders alike, overwriting any rules added after
            // creation.
            found.SetAccessControl(access);
        }

        /// <summary>
        /// Runs two checks in order: the embedded signature must verify with status 0, and then the
        /// signing certificate's simple name must be in Publishers. A nonzero status is shown as
        /// eight hex digits, so negative codes appear in two's-complement form.
        /// </summary>
        internal static void VerifySignature(string path) {
            int status = VerifyEmbeddedSignature(path);
            if (status != 0)
                throw new InvalidOperationException(
                    "У установщика обновления нет действующей цифровой подписи (0x" + status.ToString("X8") + ")");
            // Takes the certificate of the file's embedded signature and wraps it as
            // X509Certificate2 so its name can be read. The using block disposes it.
            using (var signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(path))) {
                // The false argument selects the subject name, not the issuer's.
                string publisher = signer.GetNameInfo(X509NameType.SimpleName, false);
                if (Array.IndexOf(Publishers, publisher) < 0)
                    throw new InvalidOperationException(
                        "Установщик обновления подписан другим издателем: " + publisher);
            }
        }

        /// <summary>
        /// The file information is copied into unmanaged memory because WintrustData holds only a
        /// pointer to it. The inner finally frees the marshaled path string before the outer
        /// finally frees the block. If StructureToPtr throws, only the block is freed.
        /// </summary>
        static int VerifyEmbeddedSignature(string path) {
            var file = new WintrustFileInfo { cbStruct = (uint)Marshal.SizeOf(typeof(WintrustFileInfo)), pcwszFilePath = path };
            IntPtr filePtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WintrustFileInfo)));
            try {
                // The block was just allocated, so there is no earlier content to release.
                Marshal.StructureToPtr(file, filePtr, false);
                try {
                var data = new WintrustData {
                    cbStruct = (uint)Marshal.SizeOf(typeof(WintrustData)),
                    dwUIChoice = WtdUiNone,
                    fdwRevocationChecks = WtdRevokeNone,
                    dwUnionChoice = WtdChoiceFile,
                    pFile = filePtr,
                    dwProvFlags = WtdRevocationCheckNone
                };
                // A zero window handle and the no-UI choice keep the check silent.
                return WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, ref data);
                } finally { Marshal.DestroyStructure(filePtr, typeof(WintrustFileInfo)); }
            } finally { Marshal.FreeHGlobal(filePtr); }
        }
    }

    /// <summary>
    /// One download source for RunRoutes. Name labels its log lines. Proxy is assigned to each
    /// request. Strict turns off redirects and accepts only 200 or 206 responses.
    /// </summary>
    sealed class UpdateRoute {
        public string Name = "";
        public string Url = "";
        public IWebProxy Proxy;
        public bool Strict;
    }

    /// <summary>
    /// One source for FirstVerified. Route labels log lines and the timed-out list, and Fetch
    /// returns the candidate text that is passed to the verifier.
    /// </summary>
    sealed class UpdateCheckAttempt {
        public string Route = "";
        public Func<string> Fetch;
        // When set and false at its turn, the attempt is skipped.
        public Func<bool> Condition;
        // When set, the failure text logged for this route instead of the exception's result.
        public Func<Exception, string> Failure;
    }

    /// <summary>
    /// Carries the HTTP status of a refused or unexpected response. Its message, such as "HTTP
    /// 404", also matches the text pattern in ResultOf.
    /// </summary>
    sealed class UpdateHttpException : IOException {
        public readonly int Status;
        public UpdateHttpException(int status, Exception inner = null) : base("HTTP " + status, inner) { Status = status; }
    }

    /// <summary>
    /// Fetch throws this when the body would exceed its size limit. RunRoutes logs it as
    /// verify_fail, and Run lets it through without retrying.
    /// </summary>
    sealed class UpdateSizeException : InvalidOperationException {
        public UpdateSizeException() : base("Downloaded update size does not match manifest") { }
    }

    static class UpdateMirror {
        internal const string Host = "updates.mirror.example";
        const string Origin = "https://" + Host;
        internal const int BeforeMirrorMs = 10000;
        internal const int MirrorMs = 12000;
        internal const int CheckBudgetMs = 62000;
        /// <summary>
        /// Both installer URLs end in names listed in FixedNames, so IsAllowed accepts them.
        /// </summary>
        internal const string WebViewRuntimeUrl = Origin + "/dl/MicrosoftEdgeWebView2RuntimeInstallerX64.exe";
        internal const string WebViewLegacyUrl = Origin + "/dl/MicrosoftEdgeWebView2_109.0.1518.140_x64.exe";

        // The update mirrors the launcher also uses: this mirror's origin.
        internal static string[] LauncherMirrors() {
            // Returns a new array on each call, so callers cannot change a shared list.
            return new[] { Origin };
        }
        /// <summary>
        /// For example, lanvilin_win_1.2.3.exe matches, while lanvilin_win_1..2.exe and
        /// lanvilin_win_1.exe/x do not. The \z anchor also rejects a trailing newline, which $
        /// would allow.
        /// </summary>
        internal static readonly Regex InstallerName = new Regex(@"^lanvilin_win_[0-9]+(\.[0-9]+)*\.exe\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// Exact names allowed besides those matching the installer pattern.
        /// </summary>
        static readonly string[] FixedNames = {
            "lanvilin_win_latest.json",
            "lanvilin_win7_latest.json",
            "MicrosoftEdgeWebView2RuntimeInstallerX64.exe",
            "MicrosoftEdgeWebView2_109.0.1518.140_x64.exe"
        };

        /// <summary>
        /// The URL must start with the origin's /dl/ prefix, compared ordinally. The rest must be a
        /// listed name or match InstallerName. A slash, query or fragment in the rest therefore
        /// fails. Null and empty URLs are rejected.
        /// </summary>
        internal static bool IsAllowed(string url) {
            string prefix = Origin + "/dl/";
            if (string.IsNullOrEmpty(url) || !url.StartsWith(prefix, StringComparison.Ordinal)) return false;
            string name = url.Substring(prefix.Length);
            return Array.IndexOf(FixedNames, name) >= 0 || InstallerName.IsMatch(name);
        }

        internal static string ManifestUrl(string originUrl) {
            Uri uri;
            if (!Uri.TryCreate(originUrl, UriKind.Absolute, out uri)) return null;
            string path = uri.AbsolutePath.ToLowerInvariant();
            string candidate =
                path == "/dl/lanvilin_win7_latest.json" ? Origin + "/dl/lanvilin_win7_latest.json" :
                path == "/dl/lanvilin_win_latest.json" ? Origin + "/dl/lanvilin_win_latest.json" :
                null;
            if (!IsAllowed(candidate)) return null;
            return candidate;
        }

        /// <summary>
        /// Rebuilds an installer URL on the mirror origin from the path of a signed URL. It rejects
        /// URLs with a query or fragment, paths outside /dl/, names that fail the pattern, and
        /// names that differ from a non-empty fileName.
        /// </summary>
        internal static string InstallerUrl(string signedUrl, string fileName) {
            Uri uri;
            if (!Uri.TryCreate(signedUrl, UriKind.Absolute, out uri) || uri.Query.Length > 0 || uri.Fragment.Length > 0)
                return null;
            if (!uri.AbsolutePath.StartsWith("/dl/", StringComparison.Ordinal)) return null;
            string name = uri.AbsolutePath.Substring(4);
            if (!InstallerName.IsMatch(name)) return null;
            if (!string.IsNullOrEmpty(fileName) && !string.Equals(fileName, name, StringComparison.Ordinal))
                return null;
            string candidate = Origin + "/dl/" + name;
            return IsAllowed(candidate) ? candidate : null;
        }

        /// <summary>
        /// For example, Line("update_check", "mirror", "ok", 120) gives "update_check route=mirror
        /// result=ok ms=120".
        /// </summary>
        internal static string Line(string kind, string route, string result, long ms) {
            return kind + " route=" + route + " result=" + result + " ms=" + ms;
        }

        /// <summary>
        /// Walks the exception and its inner exceptions from the outermost in, and the first match
        /// wins. For example, Run's IOException wrapping an UpdateHttpException(404) yields
        /// http_404. A chain with no HTTP status or timeout yields conn_fail.
        /// </summary>
        internal static string ResultOf(Exception error) {
            for (Exception item = error; item != null; item = item.InnerException) {
                var http = item as UpdateHttpException;
                if (http != null) return "http_" + http.Status;
                if (item is OperationCanceledException) return "timeout";
                var web = item as WebException;
                if (web != null && web.Status == WebExceptionStatus.Timeout) return "timeout";
                var socket = item as SocketException;
                if (socket != null && socket.SocketErrorCode == SocketError.TimedOut) return "timeout";
                // Catches other exceptions whose message begins with a three-digit HTTP status.
                Match match = Regex.Match(item.Message ?? "", @"^HTTP ([0-9]{3})");
                if (match.Success) return "http_" + match.Groups[1].Value;
            }
            return "conn_fail";
        }

        /// <summary>
        /// Tries attempts in order. Attempts whose Condition returns false are skipped. The first
        /// candidate that both fetches and passes verify is returned, and null is returned if none
        /// does. Only the first fetch error and the first verify error are stored, and only when
        /// the caller's variables are still null. Routes that time out are added to timedOut.
        /// </summary>
        internal static string FirstVerified(IEnumerable<UpdateCheckAttempt> attempts, Action<string> verify,
            Action<string> log, ref Exception netError, ref Exception verifyError,
            ICollection<string> timedOut = null) {
            foreach (UpdateCheckAttempt attempt in attempts) {
                if (attempt.Condition != null && !attempt.Condition()) continue;
                // Each logged duration covers both the fetch and the verification.
                var sw = Stopwatch.StartNew();
                string candidate;
                try {
                    candidate = attempt.Fetch();
                } catch (Exception e) {
                    string result = ResultOf(e);
                    log(Line("update_check", attempt.Route, result, sw.ElapsedMilliseconds)
                        + (attempt.Failure != null ? " error=" + attempt.Failure(e) : ""));
                    if (result == "timeout" && timedOut != null) timedOut.Add(attempt.Route);
                    if (netError == null) netError = e;
                    continue;
                }
                try {
                    verify(candidate);
                } catch (Exception e) {
                    log(Line("update_check", attempt.Route, "verify_fail", sw.ElapsedMilliseconds));
                    if (verifyError == null) verifyError = e;
                    continue;
                }
                log(Line("update_check", attempt.Route, "ok", sw.ElapsedMilliseconds));
                return candidate;
            }
            return null;
        }
    }

    /// <summary>
    /// Downloads an installer over one or more routes, resuming within each route and checking size
    /// and hash.
    /// </summary>
    static class UpdateInstallerDownload {
        /// <summary>
        /// Run gives up after 3 attempts in a row that add no bytes, or after 20 attempts in total.
        /// </summary>
        const int MaxEmptyFailures = 3;
        const int MaxAttempts = 20;
        /// <summary>
        /// Size cap used when the expected size is unknown: 268435456 bytes (256 MiB).
        /// </summary>
        const long SizeLimitWithoutManifest = 256L * 1024 * 1024;
        const string FailedText = "Не удалось скачать обновление: соединение обрывается. " +
            "Проверьте интернет и попробуйте ещё раз.";

        /// <summary>
        /// received is the file length so far. total is expectedSize, which is 0 or less when
        /// unknown. attempt counts from 1 within one Run.
        /// </summary>
        internal delegate void Progress(long received, long total, int attempt);

        /// <summary>
        /// Each route starts from an empty file. Network, I/O and size failures move on to the next
        /// route, and other exceptions propagate. A finished file is hashed, and a mismatched file
        /// is deleted before the next route is tried. Every route except the last is allowed to end
        /// early on refusals and connection failures. The hex hash is returned on the first match.
        /// </summary>
        internal static string RunRoutes(IList<UpdateRoute> routes, string path, long expectedSize, string expectedSha256,
            Progress progress, Action<string> log, Action<string> routeLog, Action verifying,
            int stallMs = 15000, int retryDelayMs = 800) {
            Exception lastNet = null;
            bool anyMismatch = false;
            for (int i = 0; i < routes.Count; i++) {
                UpdateRoute route = routes[i];
                var sw = Stopwatch.StartNew();
                // Removes any leftover from a previous route or an earlier run before this route
                // starts.
                if (File.Exists(path)) File.Delete(path);
                try {
                    Run(route.Url, path, expectedSize, progress, log, stallMs, retryDelayMs,
                        route.Proxy, route.Strict, true, i < routes.Count - 1);
                } catch (Exception e) {
                    // Run wraps its retry failures in IOException, but UpdateSizeException leaves
                    // Run unwrapped. That is why it is listed here separately.
                    if (!(e is WebException) && !(e is IOException) && !(e is UpdateSizeException)) throw;
                    if (File.Exists(path)) File.Delete(path);
                    routeLog(UpdateMirror.Line("update_download", route.Name,
                        e is UpdateSizeException ? "verify_fail" : UpdateMirror.ResultOf(e), sw.ElapsedMilliseconds));
                    lastNet = e;
                    continue;
                }
                // Called before hashing, which can take a while on a large file.
                if (verifying != null) verifying();
                string actual;
                using (SHA256 hash = SHA256.Create())
                using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                    // BitConverter gives pairs joined by dashes, so removing the dashes leaves 64
                    // hex characters. The comparison below ignores case.
                    actual = BitConverter.ToString(hash.ComputeHash(file)).Replace("-", "");
                }
                if (actual.Equals(expectedSha256, StringComparison.OrdinalIgnoreCase)) {
                    routeLog(UpdateMirror.Line("update_download", route.Name, "ok", sw.ElapsedMilliseconds));
                    return actual;
                }
                // The mismatched file is removed so it cannot be opened as the update.
                File.Delete(path);
                anyMismatch = true;
                routeLog(UpdateMirror.Line("update_download", route.Name, "verify_fail", sw.ElapsedMilliseconds));
            }
            // A hash mismatch on any route takes precedence over network errors on other routes.
            if (anyMismatch) throw new InvalidOperationException("Downloaded update SHA256 does not match manifest");
            // With an empty route list, lastNet stays null and the generic failure text is thrown.
            throw lastNet ?? new IOException(FailedText);
        }

        /// <summary>
        /// Decides whether Run should stop retrying this route. A 3xx or 4xx status stops it when
        /// stopOnRefusal is set, while 5xx keeps retrying. For example, 404 stops and 503 does not.
        /// With moveOn set, resolution, connection, TLS and timeout failures stop it only while the
        /// file is still empty.
        /// </summary>
        static bool RouteIsDone(Exception error, long received, bool stopOnRefusal, bool moveOn) {
            var http = error as UpdateHttpException;
            if (http != null) return stopOnRefusal && http.Status >= 300 && http.Status < 500;
            var web = error as WebException;
            return moveOn && received == 0 && web != null && (
                web.Status == WebExceptionStatus.NameResolutionFailure ||
                web.Status == WebExceptionStatus.ProxyNameResolutionFailure ||
                web.Status == WebExceptionStatus.ConnectFailure ||
                web.Status == WebExceptionStatus.SecureChannelFailure ||
                web.Status == WebExceptionStatus.TrustFailure ||
                web.Status == WebExceptionStatus.Timeout);
        }

        /// <summary>
        /// Keeps one file handle open across attempts, so each Fetch resumes at the current length.
        /// Web and I/O failures are retried until one of the limits or RouteIsDone ends the route,
        /// and then they are wrapped in IOException. Any other exception propagates unchanged.
        /// </summary>
        internal static void Run(string url, string path, long expectedSize, Progress progress, Action<string> log, int stallMs = 15000, int retryDelayMs = 800,
            IWebProxy proxy = null, bool strict = false, bool stopOnRefusal = false, bool moveOn = false) {
            // FileMode.Create truncates any existing file. FileShare.Read lets others read the
            // file while it is written.
            using (var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read)) {
                int emptyFailures = 0;
                for (int attempt = 1; ; attempt++) {
                    long before = file.Length;
                    try {
                        Fetch(url, file, expectedSize, attempt, progress, stallMs, proxy, strict);
                        return;
                    } catch (Exception e) {
                        if (!(e is WebException) && !(e is IOException)) throw;
                        // An attempt that added bytes resets the counter to 0. For example,
                        // attempts that add 0, 0 and 0 bytes reach 3 and stop the route.
                        emptyFailures = file.Length > before ? 0 : emptyFailures + 1;
                        log("download attempt " + attempt + " stopped at " + file.Length + " bytes: " + e.Message);
                        if (emptyFailures >= MaxEmptyFailures || attempt >= MaxAttempts ||
                            RouteIsDone(e, file.Length, stopOnRefusal, moveOn))
                            throw new IOException(FailedText, e);
                        // The delay grows with consecutive empty attempts: no wait after progress,
                        // 800 ms after one empty attempt, and 1600 ms after two with the default
                        // delay.
                        Thread.Sleep(retryDelayMs * emptyFailures);
                    }
                }
            }
        }

        /// <summary>
        /// Makes one HTTP request that appends to the file from its current length. It enforces the
        /// size limit, reports progress, and throws if the body ends short so that Run can resume.
        /// </summary>
        static void Fetch(string url, FileStream file, long expectedSize, int attempt, Progress progress, int stallMs,
            IWebProxy proxy, bool strict) {
            long offset = file.Length;
            // If an earlier attempt already wrote every expected byte, no request is sent.
            if (expectedSize > 0 && offset == expectedSize) return;
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Proxy = proxy;
            // Timeout bounds the wait for the response, and ReadWriteTimeout bounds each stalled
            // read, both at stallMs.
            request.Timeout = stallMs;
            request.ReadWriteTimeout = stallMs;
            if (strict) request.AllowAutoRedirect = false;
            // Requests the bytes from offset to the end of the file.
            if (offset > 0) request.AddRange(offset);
            HttpWebResponse response;
            try {
                response = (HttpWebResponse)request.GetResponse();
            } catch (WebException e) {
                var refusal = e.Response as HttpWebResponse;
                // With no HTTP response, the failure is at the connection level, and the original
                // WebException goes to Run and RouteIsDone.
                if (refusal == null) throw;
                int status = (int)refusal.StatusCode;
                // The error response is closed before throwing so its connection is released.
                refusal.Close();
                throw new UpdateHttpException(status, e);
            }
            using (response)
            using (Stream input = response.GetResponseStream()) {
                if (strict && response.StatusCode != HttpStatusCode.OK && response.StatusCode != HttpStatusCode.PartialContent)
                    throw new UpdateHttpException((int)response.StatusCode);
                // If the server ignored the range and sent the whole body, the partial file is
                // discarded and the download restarts at zero.
                if (offset > 0 && response.StatusCode != HttpStatusCode.PartialContent) file.SetLength(0);
                file.Seek(0, SeekOrigin.End);
                // For example, with expectedSize 1000, a file at 990 bytes and a read of 64, the
                // total of 1054 exceeds 1000, so the exception is thrown before anything is
                // written.
                long limit = expectedSize > 0 ? expectedSize : SizeLimitWithoutManifest;
                byte[] buffer = new byte[64 * 1024];
                // Starting 1000 ms back makes the first chunk report at once. Progress is then
                // reported at most every 100 ms, and int subtraction keeps the gap correct when
                // TickCount wraps.
                int reportedAt = Environment.TickCount - 1000;
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
                    if (file.Length + read > limit)
                        throw new UpdateSizeException();
                    file.Write(buffer, 0, read);
                    if (Environment.TickCount - reportedAt >= 100) {
                        reportedAt = Environment.TickCount;
                        progress(file.Length, expectedSize, attempt);
                    }
                }
                file.Flush();
                // The final report always runs, so the caller sees the last length even if the
                // throttle skipped it.
                progress(file.Length, expectedSize, attempt);
                // A short body becomes an I/O error, which Run treats as a retryable, resumable
                // failure.
                if (expectedSize > 0 && file.Length < expectedSize)
                    throw new IOException("connection closed before the end of the file");
            }
        }
    }

    /// <summary>
    /// Each Describe method returns text, and the read methods catch their errors and return them
    /// as text, so one failing check does not break a report.
    /// </summary>
    internal static class TunDiagnostics {
        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern IntPtr SetupDiGetClassDevs(IntPtr ClassGuid, string Enumerator, IntPtr hwndParent, uint Flags);

        [DllImport("setupapi.dll", SetLastError = true)]
        static extern bool SetupDiEnumDeviceInfo(IntPtr DeviceInfoSet, uint MemberIndex, ref SpDevinfoData DeviceInfoData);

        [StructLayout(LayoutKind.Sequential)]
        struct SpDevinfoData {
            public int cbSize;
            public Guid ClassGuid;
            public uint DevInst;
            public IntPtr Reserved;
        }

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool SetupDiGetDeviceInstanceId(IntPtr DeviceInfoSet, ref SpDevinfoData DeviceInfoData,
            System.Text.StringBuilder DeviceInstanceId, int DeviceInstanceIdSize, IntPtr RequiredSize);

        [DllImport("setupapi.dll", SetLastError = true)]
        static extern bool SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);

        [DllImport("cfgmgr32.dll")]
        static extern int CM_Get_DevNode_Status(out uint status, out uint problem, uint devInst, uint flags);

        const uint DigcfPresent = 0x00000002;
        const uint DigcfAllClasses = 0x00000004;
        internal const int NeedClassConfig = 56;

        // Код проблемы адаптера WireGuard Tunnel. 0 — проблем нет
        internal static int ReadWintunDeviceProblem(out string instanceId) {
            instanceId = "";
            // Lists present devices of all classes under the SWD enumerator. Each device whose
            // instance ID starts with SWD\WINTUN\ has its node problem code read.
            IntPtr set = SetupDiGetClassDevs(IntPtr.Zero, "SWD", IntPtr.Zero, DigcfPresent | DigcfAllClasses);
            // If the device list cannot be opened, 0 (no problem) is reported.
            if (set == IntPtr.Zero || set == new IntPtr(-1)) return 0;
            int problem = 0;
            try {
                // The loop ends when enumeration returns false at the end of the list.
                for (uint i = 0; ; i++) {
                    var dev = new SpDevinfoData();
                    // cbSize must be set before each enumeration call.
                    dev.cbSize = Marshal.SizeOf(typeof(SpDevinfoData));
                    if (!SetupDiEnumDeviceInfo(set, i, ref dev)) break;
                    var id = new System.Text.StringBuilder(512);
                    // The instance ID is read into a 512-character buffer, and any device whose ID
                    // cannot be read is skipped.
                    if (!SetupDiGetDeviceInstanceId(set, ref dev, id, id.Capacity, IntPtr.Zero)) continue;
                    if (!id.ToString().StartsWith(@"SWD\WINTUN\", StringComparison.OrdinalIgnoreCase)) continue;
                    uint status, deviceProblem;
                    // A nonzero return from this call skips the device.
                    if (CM_Get_DevNode_Status(out status, out deviceProblem, dev.DevInst, 0) != 0) continue;
                    if (deviceProblem == 0) continue;
                    // The first device with a problem is kept unless a later one has code 56,
                    // which replaces it and ends the search. For example, problems 28 then 56
                    // report 56, and 10 then 28 report 10.
                    if (problem == 0 || deviceProblem == NeedClassConfig) {
                        problem = (int)deviceProblem;
                        instanceId = id.ToString();
                        if (problem == NeedClassConfig) break;
                    }
                }
            } finally { SetupDiDestroyDeviceInfoList(set); }
            return problem;
        }

        internal static string DescribeProblem(int problem) {
            // For example, 56 becomes "56 (0x38)" followed by the note about the unfinished
            // adapter setup.
            if (problem == 0) return "нет";
            return problem + " (0x" + problem.ToString("X2") + ")" +
                (problem == NeedClassConfig ? " — Windows не завершила настройку сетевого адаптера" : "");
        }

        /// <summary>
        /// Reports the service's start type from the registry and its current state, each read
        /// separately so that one failure leaves the other.
        /// </summary>
        internal static string DescribeNetSetupService() {
            string start;
            try {
                object raw = Microsoft.Win32.Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\NetSetupSvc", "Start", null);
                // Registry.GetValue returns null when the key or value is missing, which is mapped
                // to -1 and reported as "no service".
                int value = raw == null ? -1 : Convert.ToInt32(raw);
                start = value == 2 ? "авто" : value == 3 ? "вручную" : value == 4 ? "отключена" :
                    value >= 0 ? "тип " + value : "службы нет";
            } catch (Exception e) { start = "не прочитан (" + e.Message + ")"; }
            string state;
            try {
                // Constructing the controller or reading Status throws if the service is not
                // installed, and the catch turns that into text.
                using (var svc = new ServiceController("NetSetupSvc")) {
                    state = svc.Status == ServiceControllerStatus.Running ? "работает" :
                        svc.Status == ServiceControllerStatus.Stopped ? "остановлена" : svc.Status.ToString();
                }
            } catch (Exception e) { state = "не прочитано (" + e.Message + ")"; }
            return "NetSetupSvc: запуск — " + start + ", состояние — " + state;
        }

        /// <summary>
        /// Reads device configuration events newest first. It scans at most 500 records and keeps
        /// up to maxEvents that mention a SWD\WINTUN\ device, each shown as its time, event ID and
        /// problem value. If maxEvents is 0 or less, the loop does not run and "нет" is returned.
        /// </summary>
        internal static string DescribeWintunPnpEvents(int maxEvents) {
            try {
                var query = new EventLogQuery("Microsoft-Windows-Kernel-PnP/Configuration", PathType.LogName,
                    "*[System[(EventID=400 or EventID=410 or EventID=411 or EventID=420)]]");
                query.ReverseDirection = true;
                var found = new List<string>();
                int read = 0;
                using (var reader = new EventLogReader(query)) {
                    for (EventRecord record; found.Count < maxEvents && read < 500 && (record = reader.ReadEvent()) != null;) {
                        using (record) {
                            read++;
                            string xml = record.ToXml();
                            if (xml.IndexOf(@"SWD\WINTUN\", StringComparison.OrdinalIgnoreCase) < 0) continue;
                            // Takes the text of the event data element named Problem, accepting
                            // either quote style.
                            Match problem = Regex.Match(xml, @"Name=['""]Problem['""]>([^<]*)<");
                            string time = record.TimeCreated == null ? "?" : record.TimeCreated.Value.ToString("dd.MM HH:mm:ss");
                            found.Add(time + " " + record.Id + (problem.Success ? " problem " + problem.Groups[1].Value : ""));
                        }
                    }
                }
                return found.Count == 0 ? "нет" : string.Join("; ", found);
            } catch (Exception e) { return "не прочитаны (" + e.Message + ")"; }
        }

        internal static string DescribeHostsFile() {
            try {
                var info = new FileInfo(Path.Combine(Environment.SystemDirectory, @"drivers\etc\hosts"));
                if (!info.Exists) return "нет файла";
                // Integer division rounds the size down. For example, 1,500,000 bytes shows as
                // 1464 KB and gets the warning because it is at least 1 MiB.
                return (info.Length / 1024) + " КБ" + (info.Length >= 1048576 ? " — БОЛЬШОЙ, Windows подолгу не отдаёт адреса после сброса кэша" : "");
            } catch (Exception e) { return "не прочитан (" + e.Message + ")"; }
        }

        internal static string DescribeSystemLookup(string name, int timeoutMs) {
            var sw = Stopwatch.StartNew();
            // The lookup runs on a pool thread so the wait can be bounded. After a timeout it
            // keeps running in the background, and its addresses are never used.
            Task<IPAddress[]> task = Task.Run(() => System.Net.Dns.GetHostAddresses(name));
            try {
                if (!task.Wait(timeoutMs)) return "не дождались за " + timeoutMs + " мс";
                return sw.ElapsedMilliseconds + " мс";
            } catch (AggregateException e) {
                // Wait surfaces the lookup's own exception as the inner exception of
                // AggregateException.
                return "ошибка за " + sw.ElapsedMilliseconds + " мс (" + e.InnerException.Message + ")";
            }
        }
    }
}
