using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace BraroLin.Tests
{
    /// <summary>Plain objects with the properties the code reads from the firewall's COM rules.</summary>
    public class FakeFwRule
    {
        public string Name { get; set; }
        public string ApplicationName { get; set; }
        public string ServiceName { get; set; }
        public int Profiles { get; set; } = 7;
        public int Protocol { get; set; } = 6;
        public string LocalAddresses { get; set; } = "*";
        public string RemoteAddresses { get; set; } = "*";
        public string LocalPorts { get; set; }
        public string RemotePorts { get; set; } = "443";
        public string InterfaceTypes { get; set; } = "All";
        public string Grouping { get; set; }
        public string Description { get; set; }
        public int Direction { get; set; } = 2;
        public int Action { get; set; } = 1;
        public bool Enabled { get; set; } = true;
    }

    public class FakeFwPolicy
    {
        internal readonly List<FakeFwRule> List = new List<FakeFwRule>();
        public IEnumerable Rules { get { return List.ToArray(); } }
    }

    public class FirewallAllowRulesTests : IDisposable
    {
        readonly string state = Path.Combine(Path.GetTempPath(), "fw-" + Guid.NewGuid().ToString("N") + ".json");
        readonly FakeFwPolicy policy = new FakeFwPolicy();
        static readonly HashSet<string> Exclusions = new HashSet<string> { "ZenneMex core" };

        public FirewallAllowRulesTests()
        {
            policy.List.Add(new FakeFwRule { Name = "app" });
            policy.List.Add(new FakeFwRule { Name = "app" });                   // identical duplicate
            policy.List.Add(new FakeFwRule { Name = "app", Enabled = false });  // identical, was off
            policy.List.Add(new FakeFwRule { Name = "ZenneMex core" });
            policy.List.Add(new FakeFwRule { Name = "inbound", Direction = 1 });
            policy.List.Add(new FakeFwRule { Name = "block", Action = 0 });
            policy.List.Add(new FakeFwRule { Name = "edited" });
        }

        public void Dispose() { if (File.Exists(state)) File.Delete(state); }

        string Enabled() { return string.Concat(policy.List.Select(r => r.Enabled ? "1" : "0")); }

        [Fact]
        public void SuspendTurnsOffOutboundAllowRulesAndRestoreTurnsBackTheSameCount()
        {
            Assert.True(FirewallAllowRules.Suspend(state, policy, Exclusions));
            Assert.Equal("0001110", Enabled());
            Assert.True(File.Exists(state));
            // A rule edited since is no longer the same rule and stays off.
            policy.List[6].Description = "changed";
            FirewallAllowRules.Restore(state, policy);
            Assert.Equal("1101110", Enabled());
            Assert.False(File.Exists(state));
        }

        [Fact]
        public void LeftoverCancelledOrDamagedStateChangesNoRule()
        {
            Assert.False(FirewallAllowRules.Suspend(state, policy, Exclusions, () => true));
            Assert.False(File.Exists(state));
            File.WriteAllText(state, "[{\"Identity\":\"short\",\"EnabledCount\":1}]");
            Assert.Throws<IOException>(() => FirewallAllowRules.Suspend(state, policy, Exclusions));
            Assert.Throws<IOException>(() => FirewallAllowRules.Restore(state, policy));
            Assert.Equal("1101111", Enabled());
            Assert.True(File.Exists(state));
        }
    }
}
