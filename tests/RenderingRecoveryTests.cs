/*
 * Checks how RenderingRecovery reads the user's rendering switches and how it builds the browser
 * argument string for each mode.
 */
using Xunit;

namespace BraroLin.Tests
{
    public class RenderingRecoveryTests
    {
        /// <summary>
        /// Software switches win whatever their order or case. A disable-gpu after enable-gpu still
        /// means software, an upper-case software-rendering flag counts, and with no rendering
        /// switch at all the result is null.
        /// </summary>
        [Theory]
        [InlineData("--enable-gpu --disable-gpu", true)]
        [InlineData("x --SOFTWARE-RENDERING", true)]
        [InlineData("--Enable-GPU", false)]
        [InlineData("x", null)]
        public void RequestedModeLetsSoftwareSwitchesWin(string args, bool? software)
        {
            Assert.Equal(software, RenderingRecovery.RequestedMode(args.Split(' ')));
        }

        [Theory]
        [InlineData(false, false, "--enable-features=CalculateNativeWindowOcclusion")]
        [InlineData(false, true, "--enable-features=CalculateNativeWindowOcclusion --disable-gpu --disable-gpu-compositing")]
        [InlineData(true, false, "--enable-features=CalculateNativeWindowOcclusion --disable-gpu --disable-gpu-compositing --force-prefers-reduced-motion --renderer-process-limit=1")]
        public void LiteModeDropsTheGpuToo(bool lite, bool software, string args)
        {
            Assert.Equal(args, RenderingRecovery.BrowserArguments(lite, software));
        }
    }
}
