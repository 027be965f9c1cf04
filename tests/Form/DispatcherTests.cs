using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using Xunit;

namespace BraroLin.Tests
{
    public class DispatcherTests
    {
        // The routing needs no window: a form object without its constructor is enough, and its
        // finalizer is kept from disposing a control that was never built.
        static LanvilinForm BareForm()
        {
            var form = (LanvilinForm)FormatterServices.GetUninitializedObject(typeof(LanvilinForm));
            GC.SuppressFinalize(form);
            return form;
        }

        static Dictionary<string, object> Message(string id, string command, Dictionary<string, object> payload)
        {
            return new Dictionary<string, object> { { "id", id }, { "command", command }, { "payload", payload } };
        }

        [Fact]
        public void KnownCommandAnswersWithItsHandlersResult()
        {
            var reply = BareForm().NativeReply(Message("7", "get_admin_status", null));

            Assert.Equal("7", reply["id"]);
            Assert.Equal(true, reply["ok"]);
            var result = Assert.IsType<Dictionary<string, object>>(reply["result"]);
            Assert.IsType<bool>(result["is_admin"]);
            Assert.False(reply.ContainsKey("error"));
        }

        [Theory]
        [InlineData("begin_window_resize", "up", "Unknown resize direction")]
        [InlineData("no_such_command", null, "Unknown command: no_such_command")]
        public void FailedOrUnknownCommandAnswersAnError(string command, string direction, string error)
        {
            var payload = new Dictionary<string, object> { { "direction", direction } };
            var reply = BareForm().NativeReply(Message("8", command, payload));

            Assert.Equal("8", reply["id"]);
            Assert.Equal(false, reply["ok"]);
            Assert.Equal(error, reply["error"]);
            Assert.False(reply.ContainsKey("result"));
        }

        [Fact]
        public void PageOffersEveryCommandTheDispatcherKnows()
        {
            string page = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app", "index.html"));
            int start = page.IndexOf("var commands = {", StringComparison.Ordinal);
            int end = page.IndexOf("};", start, StringComparison.Ordinal);
            // Command names are snake_case; the payload keys beside them are camelCase.
            var offered = Regex.Matches(page.Substring(start, end - start), @"\b([a-z]+(?:_[a-z]+)+):")
                .Cast<Match>().Select(m => m.Groups[1].Value).OrderBy(n => n).ToList();

            Assert.Equal(LanvilinForm.NativeCommands.Keys.OrderBy(n => n).ToList(), offered);
        }
    }
}
