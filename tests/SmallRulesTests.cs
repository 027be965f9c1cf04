using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace BraroLin.Tests
{
    public class AppNoticesTests
    {
        [Theory]
        [InlineData("🇵🇱 Польша · SPEED", "🇰🇷 Южная Корея [2]", "Сервер сменён на Южную Корею", "Польша перестала отвечать")]
        [InlineData("🇺🇸 США (1)", "🇷🇺 Россия, fast", "Сервер сменён на Россию", "США перестали отвечать")]
        [InlineData("🇳🇱 Нидерланды | 1", "Germany 1", "Сервер сменён", "Нидерланды перестали отвечать")]
        [InlineData("🇩🇪 Германия · 1", "🇩🇪 Германия · 2", "Сервер сменён", "Прежний сервер перестал отвечать")]
        [InlineData("Казахстан ⚡", "", "Сервер сменён", "Казахстан перестал отвечать")]
        [InlineData("⚡ 1", "🇫🇮 Финляндия", "Сервер сменён на Финляндию", "Прежний сервер перестал отвечать")]
        public void ServerSwitchTextNamesCountriesInTheRightForm(string from, string to, string title, string body)
        {
            string t, b;
            AppNotices.ServerSwitchText(from, to, out t, out b);
            Assert.Equal(title, t);
            Assert.Equal(body, b);
        }

        [Theory]
        [InlineData(-5L, "0 КБ/с")]
        [InlineData(1536L, "1 КБ/с")]
        [InlineData(1048575L, "1023 КБ/с")]
        [InlineData(1572864L, "1,5 МБ/с")]
        public void RateIsWholeKilobytesBelowOneMegabyte(long bytes, string text)
        {
            Assert.Equal(text, AppNotices.Rate(bytes));
            Assert.Equal("↓ " + text + "  ↑ 0 КБ/с", AppNotices.Speed(bytes, 0));
        }

        [Theory]
        [InlineData("if idx=12 gw=192.168.1.1", "if idx=12 gw=0.0.0.0", true)]
        [InlineData("if idx=12 gw=192.168.1.1; if idx=7 gw=10.0.0.1", "if idx=7 gw=10.0.0.1; if idx=12 gw=192.168.1.1", false)]
        [InlineData("if idx=12 gw=192.168.1.1", "if idx=12 gw=192.168.1.254", true)]
        [InlineData("if idx=12 gw=0.0.0.0", "", false)]
        [InlineData("", "if idx=12 gw=192.168.1.1", false)]
        public void UnderlayLostOnlyWhenARouteWithAGatewayIsGone(string before, string after, bool lost)
        {
            Assert.Equal(lost, AppNotices.UnderlayLost(before, after));
        }

        [Fact]
        public void ServerSwitchNoticeAtMostEveryTenMinutes()
        {
            var t = new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc);
            Assert.True(AppNotices.ServerSwitchAllowed(DateTime.MinValue, t));
            Assert.False(AppNotices.ServerSwitchAllowed(t, t.AddMinutes(9)));
            Assert.True(AppNotices.ServerSwitchAllowed(t, t.AddMinutes(10)));
        }
    }

    public class RenderingRecoveryTests
    {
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

    public class GameLauncherPathsTests
    {
        [Theory]
        [InlineData("War Thunder", null, true)]
        [InlineData("Enlisted Launcher", "", true)]
        [InlineData("WarThunder", "Gaijin", false)]
        [InlineData("My Crossout mod", null, false)]
        [InlineData("Gaijin Agent", "Gaijin Network Ltd", true)]
        [InlineData("Gaijin Agent", "Someone", false)]
        public void GaijinInstallByProductOrByNameAndPublisher(string name, string publisher, bool gaijin)
        {
            Assert.Equal(gaijin, GameLauncherPaths.IsGaijinInstall(name, publisher));
        }

        [Fact]
        public void FindsExistingLaunchersOnceFromInstallsAndRunningProcesses()
        {
            string root = Path.Combine(Path.GetTempPath(), "WT");
            string inRoot = Path.GetFullPath(Path.Combine(root, "launcher.exe"));
            string inSub = Path.GetFullPath(Path.Combine(root, @"launcher\launcher.exe"));
            string other = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "CO", "launcher.exe"));
            string plain = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "x", "launcher.exe"));
            var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { inRoot, inSub, other, plain };
            var installs = new[] {
                new LauncherInstall { Name = "War Thunder", Location = "  \"" + root + "\" " },
                new LauncherInstall { Name = "Enlisted", Location = "relative" + Path.DirectorySeparatorChar + "dir" },
                new LauncherInstall { Name = "Other game", Location = Path.GetTempPath() } };
            var running = new[] {
                new LauncherExecutable { Path = inRoot.ToUpperInvariant(), Company = "Gaijin Entertainment" },
                new LauncherExecutable { Path = other, Company = "Someone", Product = "Crossout 2" },
                new LauncherExecutable { Path = plain, Company = "Someone", Product = "Game" },
                new LauncherExecutable { Path = "launcher.exe", Company = "Gaijin" } };
            Assert.Equal(new[] { other, inRoot, inSub }.OrderBy(p => p, StringComparer.OrdinalIgnoreCase),
                GameLauncherPaths.FindGaijinPaths(installs, running, existing.Contains));
        }
    }

    public class CabinetClipboardTests
    {
        const string Valid = "{\"type\":\"lanvilin:clipboard-write\",\"id\":\"copy-1\",\"text\":\"hello\"}";

        [Theory]
        [InlineData("https://account.example/page", Valid, true)]
        [InlineData("https://ACCOUNT.example:443/", Valid, true)]
        [InlineData("https://account.example:8443/", Valid, false)]
        [InlineData("http://account.example/", Valid, false)]
        [InlineData("https://u@account.example/", Valid, false)]
        [InlineData("https://account.example.evil/", Valid, false)]
        [InlineData("https://account.example/", "{\"type\":\"other\",\"id\":\"copy-1\",\"text\":\"hello\"}", false)]
        [InlineData("https://account.example/", "{\"type\":\"lanvilin:clipboard-write\",\"id\":\"copy-1\",\"text\":\"\"}", false)]
        [InlineData("https://account.example/", "{\"type\":\"lanvilin:clipboard-write\",\"id\":1,\"text\":\"x\"}", false)]
        [InlineData("https://account.example/", "not json", false)]
        public void OnlyTheAccountOriginMayAskWithAWellFormedRequest(string source, string json, bool accepted)
        {
            string id, text;
            Assert.Equal(accepted, CabinetClipboard.TryRequest(source, json, out id, out text));
        }

        [Fact]
        public void LengthLimitsOnIdAndText()
        {
            string id, text;
            Func<string, string, string> json = (i, t) => "{\"type\":\"lanvilin:clipboard-write\",\"id\":\"" + i + "\",\"text\":\"" + t + "\"}";
            Assert.True(CabinetClipboard.TryRequest(CabinetClipboard.Origin, json(new string('i', 128), new string('t', CabinetClipboard.MaxTextLength)), out id, out text));
            Assert.False(CabinetClipboard.TryRequest(CabinetClipboard.Origin, json(new string('i', 129), "t"), out id, out text));
            Assert.False(CabinetClipboard.TryRequest(CabinetClipboard.Origin, json("i", new string('t', CabinetClipboard.MaxTextLength + 1)), out id, out text));
        }

        [Fact]
        public void EveryAcceptedRequestGetsOneReplyWithItsId()
        {
            var replies = new List<string>();
            Assert.False(CabinetClipboard.Handle("https://evil.example/", Valid, replies.Add));
            Assert.Empty(replies);
            Assert.True(CabinetClipboard.Handle(CabinetClipboard.Origin + "/", Valid, replies.Add));
            Assert.StartsWith("{\"type\":\"lanvilin:clipboard-result\",\"id\":\"copy-1\",\"ok\":", Assert.Single(replies));
        }
    }
}
