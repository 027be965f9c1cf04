using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using BraroLin;
using Xunit;

namespace BraroLin.Tests
{
    public class DirectChannelTests
    {
        [Fact]
        public void ApiPathsGoToTheListedApiBasesFirstThenTheBuiltInOnes()
        {
            var file = new HostsFile();
            file.Api.Add(new HostsEntry { Base = "https://edge.example/v/api" });
            file.Api.Add(new HostsEntry { Base = "https://cab.example/cabinet" });
            file.Api.Add(new HostsEntry { Base = "https://vpnservice.example/api" });

            // A base ending in /api stands in for the path's leading /api. The cabinet base is
            // left out, and the built-in base follows the listed ones.
            List<string> urls = DirectChannel.Urls(file, "/api/support/diagnostics?lang=ru");

            Assert.Equal(new[] {
                "https://edge.example/v/api/support/diagnostics?lang=ru",
                "https://vpnservice.example/api/support/diagnostics?lang=ru",
                "https://vpncloud.example/api/support/diagnostics?lang=ru" }, urls.ToArray());
        }

        [Fact]
        public async Task SendRequestReturnsTheFirstAnswerWhateverItsStatus()
        {
            // Binding port 0 yields a free port, which HttpListener needs spelled out in its
            // prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                listener.Start();
                Task<string> served = Task.Run(() =>
                {
                    HttpListenerContext ctx = listener.GetContext();
                    string seen = ctx.Request.HttpMethod + " " + ctx.Request.Url.PathAndQuery + " " + ctx.Request.ContentType + " "
                        + new StreamReader(ctx.Request.InputStream).ReadToEnd();
                    // A 413 is still an answer: it must come back as the reply rather than sending
                    // the request to the next base.
                    ctx.Response.StatusCode = 413;
                    byte[] body = Encoding.UTF8.GetBytes("{\"error\":\"big\"}");
                    ctx.Response.OutputStream.Write(body, 0, body.Length);
                    ctx.Response.Close();
                    return seen;
                });
                var file = new HostsFile();
                file.Api.Add(new HostsEntry { Base = "http://127.0.0.1:" + port + "/api" });
                var channel = new DirectChannel(new HttpClient(), () => file);

                DirectChannel.Reply reply = await channel.SendRequest("POST", "/api/support/diagnostics/chunked/start?lang=ru",
                    "application/json", Encoding.UTF8.GetBytes("{}"), null);

                Assert.Equal(413, reply.Status);
                Assert.Equal("{\"error\":\"big\"}", reply.BodyText);
                // The server saw the method, the path with its query, the content type and the
                // body as sent.
                Assert.Equal("POST /api/support/diagnostics/chunked/start?lang=ru application/json {}", await served);
            }
        }
    }
}
