/*
 * Tests crash reports: recording groups them per key, scrubs personal details and tracks where a
 * failure arose. Files are kept in a folder of at most twenty until taken. Each instance points
 * the static folder at its own temp dir, and Dispose resets the delegates, since static state
 * carries across tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace BraroLin.Tests
{
    public class CrashReportFilesTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "crash-" + Guid.NewGuid().ToString("N"));

        public CrashReportFilesTests() { CrashReportFiles.DirectoryOverride = dir; }

        public void Dispose()
        {
            CrashReportFiles.VpnOn = delegate { return false; };
            CrashReportFiles.Server = delegate { return null; };
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        static Dictionary<string, object> Single() { return (Dictionary<string, object>)Assert.Single(CrashReportFiles.Take(false)); }

        [Fact]
        public void OneScrubbedReportPerGroupKeyIsKeptUntilTaken()
        {
            CrashReportFiles.VpnOn = () => true;
            CrashReportFiles.Server = () => "node-A";
            // AggregateException is unwrapped to its inner exception.
            CrashReportFiles.RecordException(new AggregateException(new InvalidOperationException("jobtest timeout after 30s at https://x.example/a")), "main");
            // This differs only in number and URL, so it shares the group and the first report
            // stays.
            CrashReportFiles.RecordException(new AggregateException(new InvalidOperationException("jobtest timeout after 45s at https://x.example/b")), "main");
            var report = Single();
            Assert.Equal("crash", report["kind"]);
            Assert.Equal("System.InvalidOperationException: jobtest timeout after 30s at <url>", report["reason"]);
            Assert.Equal(true, report["vpn_on"]);
            Assert.Equal("node-A", report["server"]);
            // Take(true) returns and removes the reports; Take(false) leaves them.
            Assert.Single(CrashReportFiles.Take(true));
            Assert.Empty(CrashReportFiles.Take(false));
        }

        /// <summary>
        /// URLs, emails, paths, GUIDs, IPs, long tokens and host:port are replaced, while dotted
        /// upper-case names, dotted identifiers and clock times stay.
        /// </summary>
        [Theory]
        [InlineData("GET https://api.example/x?t=1 failed", "GET <url> failed")]
        [InlineData("from ivan.p@mail.example now", "from <email> now")]
        [InlineData(@"at C:\Users\Ivan\app.exe line", "at <path> line")]
        [InlineData("id 123e4567-e89b-12d3-a456-426614174000", "id <id>")]
        [InlineData("to 10.1.2.3:443 and 2001:db8::1 ok", "to <ip> and <ip> ok")]
        [InlineData("key abcdefghijklmnopqrstuvwx1234 end", "key <token> end")]
        [InlineData("dial api.vpn.example:443 refused", "dial <host> refused")]
        [InlineData("AUTHENTICATION_FAILED.PHONE_REGISTRATION_ERROR in url.path_params at 12:34", "AUTHENTICATION_FAILED.PHONE_REGISTRATION_ERROR in url.path_params at 12:34")]
        public void SanitizeReplacesPersonalDetailsAndKeepsDiagnosticNames(string text, string expected)
        {
            Assert.Equal(expected, CrashReportFiles.Sanitize(text));
        }

        static async Task<int> LoadAsync() { await Task.Yield(); return 1; }

        [Fact]
        public void WhereNamesTheAppFrameAndUnmanglesCompilerTypes()
        {
            Exception error = null;
            try
            {
                try { CountryDatabase.Load(Path.Combine(dir, "missing.mmdb")); }
                catch (Exception inner) { throw new InvalidOperationException("wrapped", inner); }
            }
            catch (Exception e) { error = e; }
            // Where names the frame where the inner exception arose, not the wrapper.
            Assert.Equal("CountryDatabase.Load", CrashReportFiles.Where(error));
            // The nested type named after LoadAsync runs its body in MoveNext; Where maps it back
            // to the declaring class and method.
            Type machine = typeof(CrashReportFilesTests).GetNestedTypes(BindingFlags.NonPublic).First(t => t.Name.StartsWith("<LoadAsync>"));
            Assert.Equal("CrashReportFilesTests.LoadAsync", CrashReportFiles.Where(machine, "MoveNext"));
        }

        [Fact]
        public void TrimUtf8CutsWholeCharactersWithinTheByteLimit()
        {
            string text = string.Concat(Enumerable.Repeat("😀", 10));
            string cut = CrashReportFiles.TrimUtf8(text, 20);
            // Ten 4-byte emoji make 40 bytes; four (16) plus a newline and ellipsis (1 + 3) give
            // exactly 20, and no surrogate pair is split.
            Assert.Equal("😀😀😀😀\n…", cut);
            Assert.Equal(20, Encoding.UTF8.GetByteCount(cut));
            Assert.Equal("ab", CrashReportFiles.TrimUtf8("ab", 2));
        }

        [Fact]
        public void CoreExitAndWebViewFailuresBecomeNativeAndHangReports()
        {
            CrashReportFiles.RecordCoreExit(2, new[] { "info: started", "panic: runtime error: index out of range [7]", "goroutine 1 [running]:" });
            var core = Single();
            Assert.Equal("native", core["kind"]);
            // The reason takes the first panic line, and the stack starts there.
            Assert.Equal("LanvilinCore exited, code 2: panic: runtime error: index out of range [7]", core["reason"]);
            Assert.StartsWith("panic:", (string)core["stack"]);
            CrashReportFiles.Take(true);
            // A line without a process failure is ignored.
            CrashReportFiles.RecordWebView("[webview2] something else");
            CrashReportFiles.RecordWebView("[webview2] process failure: RenderProcessUnresponsive; reason=Unexpected; exitCode=1 (0x00000001); description=; module=");
            var web = Single();
            Assert.Equal("anr", web["kind"]);
            Assert.Equal("WebView2.RenderProcessUnresponsive", web["where"]);
            // The reason joins kind, reason and exit code; the empty description and module are
            // left out.
            Assert.Equal("WebView2 RenderProcessUnresponsive; Unexpected; exitCode=1 (0x00000001)", web["reason"]);
        }

        [Fact]
        public void FolderKeepsTheNewestTwentyReports()
        {
            // Twenty-five distinct messages make 25 groups, and the folder keeps twenty.
            for (int i = 0; i < 25; i++) CrashReportFiles.RecordException(new Exception("prunetest " + (char)('a' + i)), "main");
            var reasons = CrashReportFiles.Take(false).Cast<Dictionary<string, object>>().Select(r => (string)r["reason"]).ToList();
            Assert.Equal(20, reasons.Count);
            // Reports come oldest first, and a to e were pruned.
            Assert.Equal("System.Exception: prunetest f", reasons[0]);
        }
    }
}
