using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using Xunit;

namespace BraroLin.Tests
{
    // The core profile patching that connect, reload and a subscription apply rest on.
    public class ProfilePatchTests
    {
        private const string Profile =
            "mixed-port: 7890\n" +
            "socks-port: 7891\n" +
            "external-controller: 0.0.0.0:9090\n" +
            "secret: abc\n" +
            "tun:\n  enable: false\n  stack: system\n  strict-route: true\n" +
            "dns:\n  enable: true\n  enhanced-mode: fake-ip\n  fake-ip-range: 198.18.0.1/16\n  nameserver:\n  - https://dns.example/dns-query\n" +
            "proxies:\n" +
            "- name: Node 1\n  type: ss\n  server: node1.example\n  port: 443\n  cipher: aes-128-gcm\n  password: x\n" +
            "- {name: 'Anon NL', type: ss, server: node2.example, port: 443, cipher: aes-128-gcm, password: y}\n" +
            "proxy-groups:\n- name: ZenneMex\n  type: select\n  proxies:\n  - Node 1\n" +
            "rules:\n" +
            "- DOMAIN-SUFFIX,ru,DIRECT\n" +
            "- IP-CIDR,203.0.113.0/24,ZenneMex,no-resolve\n" +
            "# LANVILIN-LOCAL-RULES-START\n" +
            "- DOMAIN-SUFFIX,claude.ai,DIRECT\n" +
            "# LANVILIN-LOCAL-RULES-END\n" +
            "- DOMAIN-SUFFIX,openai.com,ZenneMex\n" +
            "- GEOIP,RU,DIRECT\n" +
            "- MATCH,ZenneMex\n";

        private const string FakeRangeRule = "- IP-CIDR,28.0.0.0/16,ZenneMex,no-resolve";

        // The constructor builds the WebView2 window, the tray and the system guards, which a test
        // host cannot do, so the form is made without it; the fields PatchMihomoProfile reads get
        // the values their initialisers give (a lock object, empty collections).
        private static LanvilinForm NewForm()
        {
            var form = (LanvilinForm)FormatterServices.GetUninitializedObject(typeof(LanvilinForm));
            GC.SuppressFinalize(form);
            foreach (FieldInfo field in typeof(LanvilinForm).GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
            {
                Type type = field.FieldType;
                if (field.GetValue(form) != null) continue;
                if (type == typeof(object)) field.SetValue(form, new object());
                else if (type.IsGenericType && type.Namespace == "System.Collections.Generic" && type.GetConstructor(Type.EmptyTypes) != null)
                    field.SetValue(form, Activator.CreateInstance(type));
            }
            return form;
        }

        // The body of a top-level section, its header included.
        private static string Section(string profile, string key)
        {
            Match m = Regex.Match(profile, "(?m)^" + Regex.Escape(key) + ":.*\n(?:(?:[ #-].*)?\n)*");
            Assert.True(m.Success, "no " + key + " section");
            return m.Value;
        }

        // The rules section's lines in order, markers included.
        private static List<string> Rules(string profile)
        {
            return Section(profile, "rules").Split('\n').Skip(1).Select(l => l.Trim()).Where(l => l.Length != 0).ToList();
        }

        [Fact]
        public void ProxyModeTakesOverControllerPortsAndPutsBuiltInRulesOnTop()
        {
            string patched = NewForm().PatchMihomoProfile(Profile.Replace("\n", "\r\n"), false, false);
            Assert.DoesNotMatch("[^\r]\n", patched);
            string text = patched.Replace("\r\n", "\n");

            Assert.Single(Regex.Matches(text, "(?m)^external-controller: 127\\.0\\.0\\.1:\\d+$"));
            Assert.Single(Regex.Matches(text, "(?m)^secret: \"\\S+\"$"));
            Assert.Single(Regex.Matches(text, "(?m)^mixed-port: \\d+$"));
            Assert.Single(Regex.Matches(text, "(?m)^socks-port: \\d+$"));
            Assert.DoesNotContain("0.0.0.0:9090", text);
            Assert.DoesNotContain("secret: abc", text);
            Assert.DoesNotContain("mixed-port: 7890", text);
            Assert.DoesNotContain("socks-port: 7891", text);
            Assert.Contains("  enable: false\n", Section(text, "tun"));

            List<string> rules = Rules(text);
            // Guard rules first, then the user's override above the built-in rule it overrides.
            Assert.Equal("- DOMAIN,localhost,DIRECT", rules[1]);
            int userOverride = rules.IndexOf("- DOMAIN-SUFFIX,claude.ai,DIRECT");
            Assert.InRange(userOverride, 2, rules.IndexOf("- DOMAIN-SUFFIX,claude.ai,ZenneMex") - 1);
            // The user's own block stays above the subscription's rules.
            Assert.True(rules.IndexOf("# LANVILIN-LOCAL-RULES-START") < rules.IndexOf("- DOMAIN-SUFFIX,ru,DIRECT"));
            // A rule the subscription already has is not written again.
            Assert.Single(rules, "- DOMAIN-SUFFIX,openai.com,ZenneMex");
            Assert.Equal(rules.IndexOf("- GEOIP,RU,DIRECT") - 1, rules.IndexOf(FakeRangeRule));
            Assert.Single(Regex.Matches(text, "(?m)^- name: lanvilin-direct-\\d+\n  type: mixed\n  port: \\d+\n  listen: 127\\.0\\.0\\.1\n  proxy: DIRECT$"));
        }

        [Fact]
        public void BuiltInRulesGoOnlyUnderTheTopLevelRules()
        {
            string profile = Profile.Replace("rules:\n- DOMAIN-SUFFIX,ru,", "sub-rules:\n  inner:\n  - MATCH,DIRECT\nrules:\n- DOMAIN-SUFFIX,ru,");
            string text = NewForm().PatchMihomoProfile(profile, false, false);
            Assert.Contains("sub-rules:\n  inner:\n  - MATCH,DIRECT\nrules:\n", text);
            Assert.Single(Regex.Matches(text, "# LANVILIN-BUILTIN-RULES-START"));
            Assert.Equal("- DOMAIN,localhost,DIRECT", Rules(text)[1]);
        }

        [Fact]
        public void TunModeTurnsTheAdapterOnWithOurFakeRangeAndWideRoutes()
        {
            string text = NewForm().PatchMihomoProfile(Profile, true, false);
            string tun = Section(text, "tun");
            Assert.Single(Regex.Matches(tun, "(?m)^  enable:"));
            Assert.Contains("  enable: true\n", tun);
            Assert.Contains("  auto-route: true\n", tun);
            Assert.Matches("(?m)^  device: \\S+$", tun);
            Assert.Contains("  - any:53\n", tun);
            Assert.Contains("  strict-route: true\n", tun);
            Assert.DoesNotMatch("(?m)^\\s+route-address:", tun);
            Assert.Contains("  fake-ip-range: 28.0.0.1/16\n", Section(text, "dns"));
        }

        [Fact]
        public void RouteOnlyWithAVoiceProgramKeepsWideRoutesAndTheFakeRangeRuleUnderTheUserRules()
        {
            string profile = Profile.Replace("- DOMAIN-SUFFIX,claude.ai,DIRECT\n", "- PROCESS-NAME,Discord.exe,ZenneMex\n")
                .Replace("- MATCH,ZenneMex\n", FakeRangeRule + "\n- MATCH,DIRECT\n");
            string text = NewForm().PatchMihomoProfile(profile, true, true);
            Assert.DoesNotMatch("(?m)^\\s+route-address:", text);
            Assert.Contains("  strict-route: false\n", Section(text, "tun"));
            List<string> rules = Rules(text);
            Assert.Single(rules, FakeRangeRule);
            Assert.Equal(rules.IndexOf("# LANVILIN-LOCAL-RULES-END") + 1, rules.IndexOf(FakeRangeRule));
        }

        [Fact]
        public void SplitTunnelNarrowsRoutesToTheFakeRangeAndWhatTheRulesSendToTheTunnel()
        {
            string text = NewForm().PatchMihomoProfile(Profile, true, true);
            string routes = Regex.Match(Section(text, "tun"), "(?m)^  route-address:\n(?:(?:  - |#).*\n)*").Value;
            Assert.StartsWith("  route-address:\n  - '28.0.0.0/16'\n", routes);
            Assert.Contains("  - '203.0.113.0/24'\n", routes);
            // DIRECT ranges (the local network) stay off the adapter.
            Assert.DoesNotContain("10.0.0.0/8", routes);
            Assert.DoesNotContain("192.168.0.0/16", routes);
        }

        [Theory]
        [InlineData("Anon NL", true)]
        [InlineData("Gone", false)]
        public void AnonServerCarriesEveryConnectionOnlyWhenTheProfileHasIt(string server, bool applied)
        {
            LanvilinForm form = NewForm();
            typeof(LanvilinForm).GetField("anonModeServer", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(form, server);
            string text = form.PatchMihomoProfile(Profile.Replace("strict-route: true", "strict-route: false"), true, false);
            List<string> rules = Rules(text);
            Assert.Equal(applied, rules.Contains("- MATCH," + server));
            Assert.Equal(!applied, rules.Contains("- DOMAIN-SUFFIX,ru,DIRECT"));
            Assert.Equal(!applied, Regex.IsMatch(text, "(?m)^- name: lanvilin-direct-"));
            Assert.Equal(applied, Section(text, "tun").Contains("  strict-route: true\n"));
            if (applied)
                Assert.All(rules.Where(r => r.StartsWith("- ", StringComparison.Ordinal) && r != "- MATCH," + server),
                    r => Assert.Matches(",DIRECT(,no-resolve)?$", r));
        }

        [Theory]
        [InlineData("rules:\n- DOMAIN,a.example,DIRECT\n", 0)]
        [InlineData("rules:\n# LANVILIN-LOCAL-RULES-START\n- DOMAIN,a.example,DIRECT\n# LANVILIN-LOCAL-RULES-END\n", 0)]
        [InlineData("rules:\n- DOMAIN,a.example,ZenneMex\n", 1)]
        [InlineData("rules:\n- MATCH,DIRECT\n", 1)]
        public void ARuleIsAddedOnce(string profile, int added)
        {
            var rules = new List<string>();
            LanvilinForm.AddRuleIfMissing(rules, profile, "- DOMAIN,a.example,DIRECT");
            LanvilinForm.AddRuleIfMissing(rules, profile, "- DOMAIN,a.example,DIRECT");
            Assert.Equal(added, rules.Count);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void UserRulesAreKeptAboveTheManagedOnes(bool routeOnly)
        {
            string profile = "rules:\n- DOMAIN-SUFFIX,x.example,ZenneMex\n" + FakeRangeRule + "\n"
                + "# LANVILIN-LOCAL-RULES-START\n- DOMAIN-SUFFIX,x.example,DIRECT\n# LANVILIN-LOCAL-RULES-END\n- MATCH,DIRECT\n";
            List<string> rules = Rules(LanvilinForm.ReorderManagedRules(profile, routeOnly));
            Assert.Equal(new[] { "# LANVILIN-LOCAL-RULES-START", "- DOMAIN-SUFFIX,x.example,DIRECT", "# LANVILIN-LOCAL-RULES-END" }, rules.Take(3));
            // Only route-only mode lifts the fake-range rule right under the user's rules.
            Assert.Equal(routeOnly ? 3 : 4, rules.IndexOf(FakeRangeRule));
            Assert.Equal(6, rules.Count);
        }

        [Theory]
        [InlineData("mixed-port: 7890\nrules:\n- MATCH,DIRECT\n")]
        [InlineData("mixed-port: 7890\nallow-lan: true\nmixed-port: 7891\nrules:\n- MATCH,DIRECT\n")]
        [InlineData("mixed-port:\n  nested: 1\nrules:\n- MATCH,DIRECT\n")]
        [InlineData("rules:\n- MATCH,DIRECT\n")]
        public void ATopLevelSettingIsReplacedNotDuplicated(string profile)
        {
            string result = LanvilinForm.EnsureTopLevelSetting(profile, "mixed-port", "20815");
            Assert.Single(Regex.Matches(result, "(?m)^mixed-port:"));
            Assert.Contains("mixed-port: 20815\n", result);
            Assert.DoesNotContain("nested", result);
            Assert.DoesNotContain("789", result);
            Assert.EndsWith("rules:\n- MATCH,DIRECT\n", result);
        }

        [Theory]
        [InlineData("dns:\n  enable: true\n")]
        [InlineData("tun:\n  enable: false\n  stack: system\n  mtu: 1400\ndns:\n  enable: true\n")]
        [InlineData("tun: {enable: false}\ndns:\n  enable: true\n")]
        public void TheTunBlockIsForcedOn(string profile)
        {
            string result = LanvilinForm.EnsureTunMode(profile, true, "gvisor");
            string tun = Section(result, "tun");
            Assert.Single(Regex.Matches(tun, "(?m)^  enable:"));
            Assert.Contains("  enable: true\n", tun);
            Assert.Contains("  stack: gvisor\n", tun);
            Assert.Contains("  auto-route: true\n", tun);
            Assert.Equal(profile.Contains("mtu: 1400"), tun.Contains("  mtu: 1400\n"));
            Assert.Contains("dns:\n  enable: true\n", result);
            // Proxy mode switches the same block back off.
            Assert.Contains("  enable: false\n", Section(LanvilinForm.EnsureTunMode(result, false, "gvisor"), "tun"));
        }

        [Theory]
        [InlineData("- DOMAIN-SUFFIX,x.example,DIRECT", "DIRECT")]
        [InlineData("- IP-CIDR,10.0.0.0/8,DIRECT,no-resolve", "DIRECT")]
        [InlineData("- MATCH,ZenneMex", "ZenneMex")]
        [InlineData("- AND,((DOMAIN,a.example),(OR,((PROCESS-NAME,a.exe),(NETWORK,UDP)))),ZenneMex", "ZenneMex")]
        [InlineData("- PROCESS-NAME,a.exe,DIRECT # note", "DIRECT")]
        [InlineData("- GEOIP", "")]
        public void RuleTargetReadsTheCoreSyntax(string rule, string target)
        {
            Assert.Equal(target, LanvilinForm.RuleTarget(rule));
        }

        [Theory]
        [InlineData("1.2.3.4", "1.2.3.4/32")]
        [InlineData(" 1.2.3.4/24 ", "1.2.3.0/24")]
        [InlineData("'2001:db8::1/32'", "2001:db8::/32")]
        [InlineData("1.2.3.4/33", "")]
        [InlineData("example.com", "")]
        public void OutsideTunnelAddressesAreNormalisedToNetworks(string value, string cidr)
        {
            Assert.Equal(cidr, LanvilinForm.NormalizeOutsideTunnelCidr(value));
        }
    }
}
