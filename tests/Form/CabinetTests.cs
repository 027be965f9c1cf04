/*
 * Tests for the static helpers on LanvilinForm and HttpMinus that choose cabinet mirrors, limit
 * which addresses the app may request, sort failed cabinet calls into sent and unsent, and rewrite
 * the bootstrap page's headers. Each test builds its own inputs and checks the returned value or
 * the edited list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace BraroLin.Tests
{
    public class CabinetTests
    {
        // The race's candidates: built-in first, then the override's, each once, and the dead
        // override's mirror left out whatever its letter case.
        [Fact]
        public void MirrorCandidatesDropDuplicatesAndTheDeadOverride()
        {
            // Semicolons, commas, newlines and spaces all separate entries. In the result, paths
            // and trailing slashes are cut back to the origin and the host is lowercased. The
            // non-URL token and the entry with user info are dropped.
            List<string> good = LanvilinForm.MirrorOrigins("https://b.example/cabinet; http://127.0.0.1:8080/,https://A.example\nnot-a-url https://user@x.example");
            Assert.Equal(new[] { "https://b.example", "http://127.0.0.1:8080", "https://a.example" }, good);

            // Traced: built-in a, b, a are followed by mirrors b, loopback, a. Removing repeats
            // leaves a, b, loopback, and b is then dropped because it matches the dead override
            // once case is ignored.
            List<string> candidates = LanvilinForm.CabinetMirrorCandidates(
                new[] { "https://a.example", "https://b.example", "https://a.example" }, good, "HTTPS://B.EXAMPLE");
            Assert.Equal(new[] { "https://a.example", "http://127.0.0.1:8080" }, candidates);
        }

        [Theory]
        [InlineData("https://cabinet.vpnservice.example/cabinet/me", true)]
        [InlineData("https://service.example/app/hosts", true)]
        [InlineData("https://vpncloud.example/api/servers", true)]
        [InlineData("http://127.0.0.1:19090/configs", true)]
        [InlineData("https://vpncloud.example/apix/servers", false)]
        [InlineData("http://service.example/app/hosts", false)]
        [InlineData("https://user@service.example/app/hosts", false)]
        [InlineData("https://other.example/cabinet/me", false)]
        [InlineData("http://127.0.0.1:19091/configs", false)]
        [InlineData("https://127.0.0.1:19090/configs", false)]
        [InlineData("not a url", false)]
        public void HttpRequestSendsOnlyTheAppsOwnAddresses(string url, bool allowed)
        {
            // Record.Exception returns null when the call throws nothing, so an allowed URL must
            // pass silently. A refused one must throw InvalidOperationException in particular.
            Exception refused = Record.Exception(() => LanvilinForm.EnsureLanvilinUrl(url));
            Assert.Equal(allowed, refused == null);
            if (!allowed) Assert.IsType<InvalidOperationException>(refused);
        }

        [Fact]
        public void OnlyTheCoreControllerCountsAsController()
        {
            Assert.True(LanvilinForm.IsControllerUrl("http://127.0.0.1:19090/proxies"));
            Assert.False(LanvilinForm.IsControllerUrl("http://localhost:19090/proxies"));
            Assert.False(LanvilinForm.IsControllerUrl("https://127.0.0.1:19090/proxies"));
        }

        // A mutating cabinet request is replayed on another path only when it never left: an
        // error status from the server means it was sent.
        [Fact]
        public void ServerErrorStatusCountsAsSent()
        {
            Assert.True(LanvilinForm.CabinetFailedBeforeSend(new System.Net.WebException("refused", System.Net.WebExceptionStatus.ConnectFailure)));
            // ProtocolError is the status WebException carries for an HTTP error reply, so the
            // request reached the server.
            Assert.False(LanvilinForm.CabinetFailedBeforeSend(new System.Net.WebException("(500) Internal Server Error", System.Net.WebExceptionStatus.ProtocolError)));
        }

        // The bootstrap page's headers: the origin's policy lines, in any letter case, give way to
        // the one the app frame needs, and the raw answer carries the body's own length.
        [Fact]
        public void ResponseHeaderIsReplacedInTheRestatedAnswer()
        {
            var headers = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("Content-Security-Policy", "frame-ancestors 'none'"),
                new KeyValuePair<string, string>("Content-Type", "text/html; charset=utf-8"),
                new KeyValuePair<string, string>("content-security-policy", "default-src 'self'"),
                new KeyValuePair<string, string>("Content-Length", "99999"),
            };
            // Both policy entries are removed whatever their case, and the new one is appended
            // last with the casing given here.
            LanvilinForm.ReplaceResponseHeader(headers, "Content-Security-Policy", "frame-ancestors *");
            Assert.Single(headers, h => h.Key.Equals("Content-Security-Policy", StringComparison.OrdinalIgnoreCase));
            Assert.Equal(new KeyValuePair<string, string>("Content-Security-Policy", "frame-ancestors *"), headers.Last());

            string block = HttpMinus.StringifyHeaders(headers, "<p>ж</p>");
            // The body has 8 characters, but ж takes two bytes in UTF-8, so the length of 9 counts
            // bytes. The stale 99999 is dropped and rewritten last, and a blank line ends the
            // block.
            Assert.Equal("Content-Type: text/html; charset=utf-8\r\nContent-Security-Policy: frame-ancestors *\r\nContent-Length: 9\r\n\r\n", block);
        }
    }
}
