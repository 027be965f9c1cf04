/*
 * Tests signed hosts lists and the helpers that use them. Envelopes are signed with a test key and
 * then checked against a minimum sequence, a fixed clock and that key. The tests then look at what
 * survives entry filtering: the URL allow check, the cabinet mirror order, the per-URL IP lookup
 * and joining DNS-over-HTTPS TXT answers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace BraroLin.Tests
{
    public class HostsListTests
    {
        /// <summary>
        /// A fixed clock passed to the parser, so expiry checks do not depend on the real time.
        /// </summary>
        const long Now = 1700000000;

        /// <summary>
        /// `tamper` swaps the payload after signing, so the signature no longer matches while the
        /// JSON stays valid.
        /// </summary>
        static Dictionary<string, object> Envelope(string body, bool tamper = false)
        {
            byte[] payload = Encoding.UTF8.GetBytes(body);
            byte[] sig = TestSigner.Sign(payload);
            if (tamper) payload = Encoding.UTF8.GetBytes(body + " ");
            string text = "{\"payload\":\"" + Convert.ToBase64String(payload) + "\",\"sig\":\"" + Convert.ToBase64String(sig) + "\"}";
            return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(text);
        }

        static HostsFile Signed(string body, int minSeq = 0, bool tamper = false)
        {
            return HostsList.FromSigned(Envelope(body, tamper), minSeq, Now, TestSigner.PublicKey);
        }

        [Fact]
        public void SignedFileKeepsOnlyHttpsEntriesAndValidIps()
        {
            // The expected results show the following. Trailing slashes are trimmed. The http
            // entry and the one with user info are dropped. An entry with a malformed IP is kept
            // with an empty `Ip`. A `dl` value that is not a list becomes empty. The ftp site is
            // removed.
            HostsFile file = Signed("{\"v\":1,\"seq\":5,\"expires\":" + (Now + 60) + ",\"api\":["
                + "\"https://a.example/api/\",{\"base\":\"https://b.example/cabinet\",\"ip\":\"127.0.0.1\"},"
                + "{\"base\":\"http://c.example/api\"},\"https://u:p@d.example/api\",{\"base\":\"https://e.example/api\",\"ip\":\"no-ip\"}],"
                + "\"dl\":\"https://not-a-list.example\",\"site\":[\"https://s.example/\",\"ftp://f.example\"]}");
            Assert.NotNull(file);
            Assert.Equal(5, file.Seq);
            Assert.Equal(new[] { "https://a.example/api", "https://b.example/cabinet", "https://e.example/api" }, file.Api.Select(e => e.Base));
            Assert.Equal(new[] { "", "127.0.0.1", "" }, file.Api.Select(e => e.Ip));
            Assert.Empty(file.Dl);
            Assert.Equal(new[] { "https://s.example" }, file.Site);
            // Raw is the envelope as received, so it passes the same check again.
            var again = HostsList.FromSigned((Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(file.Raw), 0, Now, TestSigner.PublicKey);
            Assert.Equal(5, again.Seq);
        }

        [Theory]
        [InlineData(1, 5, 60, 5, false)]   // seq not above the last accepted
        [InlineData(1, 5, 0, 0, false)]    // expired
        [InlineData(2, 5, 60, 0, false)]   // unknown format version
        [InlineData(1, 5, 60, 0, true)]    // payload changed after signing
        public void RejectsReplayedExpiredUnknownOrTamperedFiles(int version, int seq, long ttl, int minSeq, bool tamper)
        {
            // With `minSeq` 5, a file whose sequence is also 5 is refused, so the sequence must be
            // strictly higher.
            Assert.Null(Signed("{\"v\":" + version + ",\"seq\":" + seq + ",\"expires\":" + (Now + ttl) + "}", minSeq, tamper));
        }

        [Fact]
        public void ParseChecksTheBuiltInKey()
        {
            Dictionary<string, object> env = Envelope("{\"v\":1,\"seq\":1,\"expires\":" + (Now + 60) + "}");
            // `Parse` checks against the built-in key, so an envelope signed by the test key is
            // refused just like non-JSON or blank text.
            Assert.Null(HostsList.Parse(new JavaScriptSerializer().Serialize(env), 0, Now));
            Assert.Null(HostsList.Parse("not json", 0, Now));
            Assert.Null(HostsList.Parse("  ", 0, Now));
        }

        [Theory]
        [InlineData("https://vpnservice.example/api/v1/x", true)]
        [InlineData("https://vpnservice.example/apix", false)]
        [InlineData("http://vpnservice.example/api/x", false)]
        [InlineData("https://vpnservice.example:8443/api/x", false)]
        [InlineData("https://any.example/deep/path", true)]      // file base with path "/"
        [InlineData("https://a.example/other", false)]
        public void ApiUrlsMustSitUnderAKnownBase(string url, bool allowed)
        {
            // The first base has no path, so any https path on its host is allowed. The `/api`
            // base allows only paths at a segment boundary below it, and only over https on the
            // default port.
            var file = new HostsFile { Api = { new HostsEntry { Base = "https://any.example" }, new HostsEntry { Base = "https://a.example/api" } } };
            Assert.Equal(allowed, HostsList.AllowsApiUrl(file, new Uri(url)));
        }

        [Fact]
        public void CabinetMirrorsPutFileBasesFirstAndThePageOnlyMirrorLast()
        {
            var file = new HostsFile { Api = {
                new HostsEntry { Base = "https://m1.example/cabinet" },
                new HostsEntry { Base = "https://m1.example/cabinet/" },
                new HostsEntry { Base = "https://m2.example/api" },
                new HostsEntry { Base = "https://CABINET.vpndata.example/cabinet" } } };
            // The two m1 entries collapse into one origin, and the `/api` entry is not a cabinet
            // base. The entry whose host equals the given host, compared case-insensitively, is
            // left out in favour of the fixed cabinet origin. The page-only mirror is always
            // listed last.
            Assert.Equal(new[] { "https://m1.example", "https://cabinet.vpnservice.example", HostsList.CabinetPageOnlyMirror },
                HostsList.CabinetMirrors(file, "cabinet.vpndata.example"));
            Assert.Equal(new[] { "https://cabinet.vpnservice.example", HostsList.CabinetPageOnlyMirror },
                HostsList.CabinetMirrors(null, "cabinet.vpndata.example"));
        }

        [Fact]
        public void IpForMatchesHostAndPathPrefix()
        {
            var file = new HostsFile { Api = { new HostsEntry { Base = "https://a.example/api" },
                new HostsEntry { Base = "https://a.example/api", Ip = "127.0.0.2" } } };
            // The entry with an address wins even though an entry with the same base and no
            // address comes first. Host case does not matter.
            Assert.Equal("127.0.0.2", HostsList.IpFor(file, new Uri("https://A.example/api/x")));
            Assert.Equal("", HostsList.IpFor(file, new Uri("https://a.example/apix")));
            Assert.Equal("", HostsList.IpFor(null, new Uri("https://a.example/api/x")));
        }

        /// <summary>
        /// Trace of the first row: `"ab\"c" "de"` unquotes to ab"c and de. The unquoted second
        /// answer adds fg, giving ab"cdefg. No answers, an error status or non-JSON all give null.
        /// </summary>
        [Theory]
        [InlineData("{\"Answer\":[{\"data\":\"\\\"ab\\\\\\\"c\\\" \\\"de\\\"\"},{\"data\":\"fg\"}]}", "ab\"cdefg")]
        [InlineData("{\"Answer\":[]}", null)]
        [InlineData("{\"Status\":3}", null)]
        [InlineData("garbage", null)]
        public void DohAnswerJoinsQuotedTxtPieces(string json, string expected)
        {
            Assert.Equal(expected, HostsList.FromDohAnswer(json));
        }
    }
}
