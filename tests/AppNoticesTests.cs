/*
 * Checks the AppNotices helpers that word a server-switch notice in Russian, format transfer
 * rates, and decide from two route snapshots whether the underlying network was lost.
 */
using Xunit;

namespace BraroLin.Tests
{
    public class AppNoticesTests
    {
        /// <summary>
        /// Country names take the form the phrase needs (Южную Корею, a plural verb for США). With
        /// no usable target country the title stops at Сервер сменён. When both ends share a
        /// country, or the source has none, the body speaks of the previous server.
        /// </summary>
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

        /// <summary>
        /// Rates below one megabyte truncate to whole КБ/с, so 1048575 gives 1023 rather than 1024.
        /// Negative input reads as 0, and 1572864 shows as 1,5 МБ/с with a comma.
        /// </summary>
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
    }
}
