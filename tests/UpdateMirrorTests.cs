/*
 * Tests the update path: UpdateMirror's rewriting of installer and manifest addresses onto its
 * mirror host, its mapping of exceptions to short result codes, and its first-verified route loop.
 * It also runs UpdateInstallerDownload against a local HTTP server that serves good, missing,
 * oversized, wrong and broken downloads. The server thread records each request path with its
 * Range header, so the tests can count retries and see resumes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace BraroLin.Tests
{
    public class UpdateMirrorTests
    {
        const string Mirror = "https://" + UpdateMirror.Host + "/dl/";

        /// <summary>
        /// Only a plain name directly under /dl/, with no query and a non-empty version, is carried
        /// over. A given file name must match that name exactly, including case.
        /// </summary>
        [Theory]
        [InlineData("https://cdn.example/dl/lanvilin_win_1.2.3.exe", null, Mirror + "lanvilin_win_1.2.3.exe")]
        [InlineData("https://cdn.example/dl/lanvilin_win_1.2.3.exe", "lanvilin_win_1.2.3.exe", Mirror + "lanvilin_win_1.2.3.exe")]
        [InlineData("https://cdn.example/dl/lanvilin_win_1.2.3.exe", "LANVILIN_win_1.2.3.exe", null)]
        [InlineData("https://cdn.example/dl/lanvilin_win_1.2.3.exe?x=1", null, null)]
        [InlineData("https://cdn.example/dl/sub/lanvilin_win_1.exe", null, null)]
        [InlineData("https://cdn.example/files/lanvilin_win_1.exe", null, null)]
        [InlineData("https://cdn.example/dl/lanvilin_win_.exe", null, null)]
        public void InstallerUrlIsRebuiltOnTheMirrorFromTheFileNameOnly(string signed, string fileName, string expected)
        {
            Assert.Equal(expected, UpdateMirror.InstallerUrl(signed, fileName));
        }

        /// <summary>
        /// Origin matching ignores case, and the mirror address is written in lower case. Any name
        /// other than the two latest manifests gives null.
        /// </summary>
        [Theory]
        [InlineData("https://cdn.example/DL/Lanvilin_Win7_Latest.json", Mirror + "lanvilin_win7_latest.json")]
        [InlineData("https://cdn.example/dl/lanvilin_win_latest.json", Mirror + "lanvilin_win_latest.json")]
        [InlineData("https://cdn.example/dl/other.json", null)]
        [InlineData("not a url", null)]
        public void ManifestUrlKnowsTwoManifests(string origin, string expected)
        {
            Assert.Equal(expected, UpdateMirror.ManifestUrl(origin));
        }

        /// <summary>
        /// ResultOf looks through inner exceptions, so a status or timeout wrapped in an
        /// IOException or AggregateException is still found. A bare message carrying an HTTP code
        /// is read as that code.
        /// </summary>
        [Fact]
        public void ResultOfReadsStatusAndTimeoutsThroughTheChain()
        {
            Assert.Equal("http_404", UpdateMirror.ResultOf(new IOException("x", new UpdateHttpException(404))));
            Assert.Equal("timeout", UpdateMirror.ResultOf(new AggregateException(new TaskCanceledException())));
            Assert.Equal("timeout", UpdateMirror.ResultOf(new WebException("t", WebExceptionStatus.Timeout)));
            Assert.Equal("timeout", UpdateMirror.ResultOf(new IOException("x", new SocketException((int)SocketError.TimedOut))));
            Assert.Equal("http_503", UpdateMirror.ResultOf(new Exception("HTTP 503 Service Unavailable")));
            Assert.Equal("conn_fail", UpdateMirror.ResultOf(new WebException("refused", WebExceptionStatus.ConnectFailure)));
        }

        [Fact]
        public void FirstVerifiedReturnsTheFirstCandidateThatPasses()
        {
            var log = new List<string>();
            var timedOut = new List<string>();
            Exception net = null, verify = null;
            // The direct route times out, the tunnel route returns a body that fails verification,
            // and the mirror passes. The last route would throw if it were fetched.
            var attempts = new[] {
                new UpdateCheckAttempt { Route = "direct", Fetch = () => { throw new WebException("t", WebExceptionStatus.Timeout); } },
                new UpdateCheckAttempt { Route = "tunnel", Fetch = () => "bad" },
                new UpdateCheckAttempt { Route = "mirror", Fetch = () => "good" },
                new UpdateCheckAttempt { Route = "never", Fetch = () => { throw new InvalidOperationException(); } } };
            // The verify callback throws for anything but the good body, and FirstVerified records
            // that error in verify rather than in net.
            string body = UpdateMirror.FirstVerified(attempts, s => { if (s != "good") throw new CryptographicException("sig"); },
                log.Add, ref net, ref verify, timedOut);
            Assert.Equal("good", body);
            Assert.Equal(new[] { "direct" }, timedOut);
            Assert.IsType<WebException>(net);
            Assert.IsType<CryptographicException>(verify);
            // Three log lines show that the loop stops after the first success. For each route,
            // the third space-separated word minus its first seven characters is the result code.
            Assert.Equal(new[] { "timeout", "verify_fail", "ok" }, log.Select(l => l.Split(' ')[2].Substring(7)));
        }
    }

    public class UpdateInstallerDownloadTests : IDisposable
    {
        /// <summary>
        /// A 200000-byte body with a repeating pattern, large enough for the /drop route to cut in
        /// half.
        /// </summary>
        static readonly byte[] Content = Enumerable.Range(0, 200000).Select(i => (byte)(i * 7)).ToArray();
        readonly HttpListener listener = new HttpListener();
        readonly string url, path = Path.Combine(Path.GetTempPath(), "update-" + Guid.NewGuid().ToString("N") + ".exe");
        readonly List<string> requests = new List<string>();

        public UpdateInstallerDownloadTests()
        {
            // Binding a TcpListener to port 0 lets the system pick a free port, which is then
            // handed to the HttpListener once the probe stops.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(url);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            while (true)
            {
                HttpListenerContext ctx;
                // GetContext throws once Dispose closes the listener, and that ends this
                // background thread.
                try { ctx = listener.GetContext(); } catch { return; }
                string name = ctx.Request.Url.AbsolutePath;
                int count;
                // The per-path count lets /drop treat its first request differently from the
                // retries that follow.
                lock (requests) { requests.Add(name + " " + ctx.Request.Headers["Range"]); count = requests.Count(r => r.StartsWith(name + " ")); }
                try
                {
                    if (name == "/missing") { ctx.Response.StatusCode = 404; ctx.Response.Close(); continue; }
                    // /big is ten bytes longer than expected, and /other has the right length but
                    // only zero bytes. The first fails the checks by length, the second by hash.
                    byte[] body = name == "/big" ? Content.Concat(new byte[10]).ToArray() : name == "/other" ? new byte[Content.Length] : Content;
                    ctx.Response.ContentLength64 = body.Length;
                    // The first answer of /drop breaks off halfway; later ones ignore Range and send all.
                    if (name == "/drop" && count == 1) { ctx.Response.OutputStream.Write(body, 0, body.Length / 2); ctx.Response.Abort(); continue; }
                    ctx.Response.OutputStream.Write(body, 0, body.Length);
                    ctx.Response.Close();
                }
                catch { }
            }
        }

        public void Dispose()
        {
            listener.Close();
            if (File.Exists(path)) File.Delete(path);
        }

        static string Sha(byte[] data)
        {
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
        }

        string Run(List<string> routeLog, long size, params string[] names)
        {
            var routes = names.Select(n => new UpdateRoute { Name = n, Url = url + n, Strict = true }).ToList();
            // Every route is strict, and the progress and status callbacks are ignored, so only
            // route outcomes are collected.
            return UpdateInstallerDownload.RunRoutes(routes, path, size, Sha(Content), (r, t, a) => { }, s => { }, routeLog.Add, null, 5000, 1);
        }

        [Fact]
        public void RefusedAndOversizedRoutesGiveWayToTheNextOne()
        {
            var routeLog = new List<string>();
            Assert.Equal(Sha(Content), Run(routeLog, Content.Length, "missing", "big", "good"));
            Assert.Equal(Content, File.ReadAllBytes(path));
            // The oversized /big reply is logged as verify_fail, not as a network error.
            Assert.Equal(new[] { "http_404", "verify_fail", "ok" }, routeLog.Select(l => l.Split(' ')[2].Substring(7)));
            // A refusal ends its route at once: no retries on it.
            Assert.Single(requests, r => r.StartsWith("/missing"));
        }

        [Fact]
        public void ABrokenTransferResumesAndAFullReplyToARangeStartsOver()
        {
            var routeLog = new List<string>();
            Assert.Equal(Sha(Content), Run(routeLog, Content.Length, "drop"));
            Assert.Equal(Content, File.ReadAllBytes(path));
            // There are two requests: the broken first one and a ranged retry. The retry answers
            // with the whole body instead of the range, so the file must be rewritten from the
            // start for it to match.
            Assert.Equal(2, requests.Count);
            Assert.StartsWith("/drop bytes=", requests[1]);
        }

        [Fact]
        public void WrongContentOnEveryRouteIsAHashMismatchAndLeavesNoFile()
        {
            var routeLog = new List<string>();
            // When /other fails on its hash and /missing is refused, RunRoutes throws with SHA256
            // in the message and leaves no file behind.
            var error = Assert.Throws<InvalidOperationException>(() => Run(routeLog, 0, "other", "missing"));
            Assert.Contains("SHA256", error.Message);
            Assert.False(File.Exists(path));
        }
    }
}
