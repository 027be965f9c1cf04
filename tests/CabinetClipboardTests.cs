/*
 * Tests the clipboard bridge: requests are accepted only from the https account origin and only in
 * well-formed JSON. Each accepted request gets one reply with its id.
 */
using System.Collections.Generic;
using Xunit;

namespace BraroLin.Tests
{
    public class CabinetClipboardTests
    {
        const string Valid = "{\"type\":\"lanvilin:clipboard-write\",\"id\":\"copy-1\",\"text\":\"hello\"}";

        /// <summary>
        /// The host ignores case, an explicit :443 equals the default port, and a longer host
        /// starting with the account host is refused.
        /// </summary>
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
        public void EveryAcceptedRequestGetsOneReplyWithItsId()
        {
            var replies = new List<string>();
            // A refused message gets no reply.
            Assert.False(CabinetClipboard.Handle("https://evil.example/", Valid, replies.Add));
            Assert.Empty(replies);
            Assert.True(CabinetClipboard.Handle(CabinetClipboard.Origin + "/", Valid, replies.Add));
            Assert.StartsWith("{\"type\":\"lanvilin:clipboard-result\",\"id\":\"copy-1\",\"ok\":", Assert.Single(replies));
        }
    }
}
