/*
 * Checks that outside Windows every WfpGuard call fails with a non-empty reason instead of
 * throwing, and that the block calls return null.
 */
using System;
using Xunit;

namespace BraroLin.Tests
{
    public class WfpGuardTests
    {
        [Fact]
        public void WithoutTheFilteringPlatformEveryGuardFailsSoftlyWithAReason()
        {
            // On Windows the answer depends on the rights of the account running the tests.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) return;
            string why, error6, errorAll;
            Assert.False(WfpGuard.CanOpen(out why));
            Assert.False(string.IsNullOrEmpty(why));
            Assert.Null(WfpGuard.BlockGlobalIpv6(true, out error6));
            Assert.False(string.IsNullOrEmpty(error6));
            // The address arguments are documentation-reserved IPv4 and IPv6 ranges, and the
            // program is a plain system path.
            Assert.Null(WfpGuard.BlockAllExcept(new[] { "/bin/true" }, new[] { 53 }, new[] { "203.0.113.0/24", "2001:db8::/32" }, true, true, out errorAll));
            Assert.False(string.IsNullOrEmpty(errorAll));
        }
    }
}
