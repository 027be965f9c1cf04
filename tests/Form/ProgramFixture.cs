using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using Xunit;

namespace BraroLin.Tests
{
    [CollectionDefinition("Program", DisableParallelization = true)]
    public class ProgramCollection : ICollectionFixture<ProgramFixture> { }

    /// <summary>
    /// One LanvilinForm for every test of the "Program" collection, built over a fresh data folder
    /// (Mono's ApplicationData and LocalApplicationData are XDG_CONFIG_HOME and XDG_DATA_HOME), and
    /// disposed at the end with its core stopped.
    /// </summary>
    public sealed class ProgramFixture : IDisposable
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        private static int nextId;

        internal static LanvilinForm Form { get; private set; }
        internal static string DataRoot { get; private set; }

        public ProgramFixture()
        {
            DataRoot = Path.Combine(Path.GetTempPath(), "zennemex-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataRoot);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(DataRoot, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(DataRoot, "data"));
            Form = new LanvilinForm();
            // The window's load releases the startup guards on its own thread, and a connect waits
            // for that; the window is not shown here (its WebView2 failure path would take over).
            Form.ReleaseStartupGuards();
        }

        /// <summary>
        /// Sends <c>{ id, command, payload }</c> through the dispatcher as the page does: the message
        /// goes through JSON first, so the handler sees the page's types (int, bool, ArrayList, ...).
        /// </summary>
        internal static Dictionary<string, object> Send(string command, object payload = null)
        {
            string id = (++nextId).ToString();
            string json = Json.Serialize(new Dictionary<string, object> { { "id", id }, { "command", command }, { "payload", payload } });
            var reply = Form.NativeReply(Json.Deserialize<Dictionary<string, object>>(json));
            Assert.Equal(id, reply["id"]);
            return reply;
        }

        /// <summary>The handler's result of a reply that must be ok.</summary>
        internal static Dictionary<string, object> Result(Dictionary<string, object> reply)
        {
            Assert.True((bool)reply["ok"], reply.ContainsKey("error") ? Convert.ToString(reply["error"]) : "not ok");
            return reply["result"] as Dictionary<string, object>;
        }

        public void Dispose()
        {
            try { Send("stop_mihomo"); } catch { }
            Form.Dispose();
            try { Directory.Delete(DataRoot, true); } catch { }
        }
    }
}
