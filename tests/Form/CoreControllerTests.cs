using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace BraroLin.Tests
{
    public class CoreControllerTests
    {
        // A one-request controller on 127.0.0.1: answers with the given status and hands back
        // what it received.
        private sealed class OneShotController : IDisposable
        {
            private readonly HttpListener listener = new HttpListener();
            internal readonly string Url;
            internal readonly Task<string> Received;

            internal OneShotController(int status)
            {
                int port = FreePort();
                Url = "http://127.0.0.1:" + port + "/";
                listener.Prefixes.Add(Url);
                listener.Start();
                Received = Task.Run(() =>
                {
                    HttpListenerContext context = listener.GetContext();
                    string body;
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                    string seen = context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + "|"
                        + context.Request.Headers["Authorization"] + "|" + context.Request.ContentType + "|" + body;
                    context.Response.StatusCode = status;
                    byte[] answer = Encoding.UTF8.GetBytes(status >= 400 ? "{\"message\":\"body invalid\"}" : "");
                    context.Response.OutputStream.Write(answer, 0, answer.Length);
                    context.Response.Close();
                    return seen;
                });
            }

            public void Dispose()
            {
                try { listener.Close(); } catch { }
            }
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        [Fact]
        public void ControllerAcceptsARequestWithTheSecretAndTheJsonBody()
        {
            using (var controller = new OneShotController(204))
            {
                bool ok = LanvilinForm.SendControllerRequest("PUT", controller.Url + "proxies/GLOBAL", "{\"name\":\"DIRECT\"}", 3000);
                Assert.True(ok);
                string[] seen = controller.Received.Result.Split('|');
                Assert.Equal("PUT /proxies/GLOBAL", seen[0]);
                Assert.StartsWith("Bearer ", seen[1]);
                Assert.True(seen[1].Length > "Bearer ".Length);
                Assert.StartsWith("application/json", seen[2]);
                Assert.Equal("{\"name\":\"DIRECT\"}", seen[3]);
            }
        }

        [Fact]
        public void ARefusalAndAMissingControllerAreBothFalse()
        {
            int status;
            using (var controller = new OneShotController(400))
            {
                Assert.False(LanvilinForm.SendControllerRequest("PATCH", controller.Url + "configs", "{\"mixed-port\":1}", 3000, out status));
                Assert.Equal(400, status);
            }
            Assert.False(LanvilinForm.SendControllerRequest("DELETE", "http://127.0.0.1:" + FreePort() + "/connections", null, 1500, out status));
            Assert.Equal(0, status);
        }

        [Theory]
        [InlineData("dial ZenneMex error: connect to 185.22.153.17:443 failed", "dial ZenneMex error: connect to 185.22.x.x:443 failed")]
        [InlineData("127.0.0.1:52311(chrome.exe) --> 28.0.0.9:443 via 192.168.1.1", "127.0.0.1:52311(chrome.exe) --> 28.0.0.9:443 via 192.168.1.1")]
        [InlineData("proxy 2: uuid: 4f1c2a9e-8b7d-4e3a-9c11-0a2b3c4d5e6f invalid", "proxy 2: uuid: <hidden> invalid")]
        [InlineData("auth failed for 4F1C2A9E-8B7D-4E3A-9C11-0A2B3C4D5E6F", "auth failed for <uuid>")]
        [InlineData("password=\"s3cr3t pass\", cipher=aes-128-gcm", "password=<hidden>, cipher=aes-128-gcm")]
        [InlineData("fetch https://sub.example/api/v1/client?token=abc123&flag=1 failed", "fetch https://sub.example/api/v1/client?<hidden> failed")]
        public void CoreLogLinesLoseAccountSecretsAndPublicAddresses(string line, string expected)
        {
            Assert.Equal(expected, LanvilinForm.SanitizeCoreLogLine(line));
        }

        [Fact]
        public void CoreLogTextIsSanitisedLineByLine()
        {
            string text = "  a token=xyz\r\n  b 8.8.8.8\n";
            Assert.Equal("  a token=<hidden>\r\n  b 8.8.x.x\n", LanvilinForm.SanitizeCoreLogText(text));
        }

        [Theory]
        [InlineData(0L, 15000, 8000, 8000)]
        [InlineData(9000L, 15000, 8000, 6000)]
        [InlineData(14800L, 15000, 5000, 200)]
        [InlineData(16000L, 15000, 6000, 0)]
        public void RemainingBudgetIsCappedAndNeverNegative(long elapsedMs, int budgetMs, int capMs, int expected)
        {
            Assert.Equal(expected, LanvilinForm.RemainingBudget(elapsedMs, budgetMs, capMs));
        }

        [Theory]
        [InlineData("level=error msg=\"Start Mixed(http+socks) server error: listen tcp 127.0.0.1:20815: bind: An attempt was made to access a socket in a way forbidden by its access permissions.\"", true)]
        [InlineData("level=error msg=\"listen tcp 127.0.0.1:20816: bind: Сделана попытка доступа к сокету методом, запрещенным правами доступа.\"", true)]
        [InlineData("level=error msg=\"listen tcp 127.0.0.1:20815: bind: Only one usage of each socket address is normally permitted.\"", false)]
        [InlineData("forbidden by its access permissions (no bind in this line)", false)]
        public void AForbiddenLocalPortIsFoundInTheCoreLog(string tail, bool forbidden)
        {
            Assert.Equal(forbidden, LanvilinForm.LocalPortForbiddenInLog("level=info msg=\"started\"\n" + tail));
        }

        [Fact]
        public void ReservedPortRangesAreReadFromNetsh()
        {
            string netsh = "\r\nProtocol tcp Port Exclusion Ranges\r\n\r\nStart Port    End Port\r\n----------    --------\r\n      5357        5357\r\n     20800       20899\r\n     50000       50059     *\r\n\r\n* - Administered port exclusions.\r\n";
            var ranges = LanvilinForm.ParseExcludedPortRanges(netsh);
            Assert.Equal(3, ranges.Count);
            Assert.True(LanvilinForm.PortInRanges(20815, ranges));
            Assert.True(LanvilinForm.PortInRanges(50059, ranges));
            Assert.False(LanvilinForm.PortInRanges(30815, ranges));
        }
    }
}
