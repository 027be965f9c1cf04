/*
 * Covers the commands the form answers without the core. Settings must be returned and also
 * written under the app folders. Stored secrets must not appear as plain text on disk. A signed
 * list must be refused offline, outbound calls must report their offline failure, and shell
 * openings must be gated by an allow rule. Ok and Refused split replies into the dispatcher's two
 * shapes: a result on success, or an error and no result on refusal. AppFolder and LocalFolder
 * rebuild paths from the special folders the fixture redirected, and since all tests share one
 * form, state such as window mode carries from test to test.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace BraroLin.Tests
{
    /// <summary>
    /// The form's own jobs, each sent through the dispatcher as the page sends it. The machine has
    /// no network: the jobs that reach out answer with what they do offline.
    /// </summary>
    [Collection("Program")]
    public class ProgramTests
    {
        static Dictionary<string, object> Ok(string command, object payload = null)
        {
            return ProgramFixture.Result(ProgramFixture.Send(command, payload));
        }

        /// <summary>
        /// A refusal must carry ok false and no result key; the error text is returned for the
        /// caller to match.
        /// </summary>
        static string Refused(string command, object payload = null)
        {
            Dictionary<string, object> reply = ProgramFixture.Send(command, payload);
            Assert.False((bool)reply["ok"], command + " was not refused");
            Assert.False(reply.ContainsKey("result"));
            return Convert.ToString(reply["error"]);
        }

        static string AppFolder(params string[] parts)
        {
            // Aggregate folds each part onto the root, so AppFolder("reports", "x") gives
            // root/reports/x.
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZenneMex");
            return parts.Aggregate(root, Path.Combine);
        }

        static string LocalFolder(string name)
        {
            // The scale and lite-mode settings are read from local app data rather than roaming.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenneMex", name);
        }

        [Fact]
        public void WindowModeGoesToTheMainWindowAndBackToLogin()
        {
            // The window opens in login mode; asking for the mode it is already in changes nothing.
            Assert.False(Ok("set_window_mode", new { login = true }).ContainsKey("duration"));
            // prepared is true while the window is in login mode and false in the main window.
            Assert.Equal(true, Ok("prepare_window_mode")["prepared"]);

            // A real switch reports its duration: 560 going to the main window, 420 going back to
            // login.
            Assert.Equal(560, Ok("set_window_mode", new { login = false })["duration"]);
            Assert.Equal(false, Ok("prepare_window_mode")["prepared"]);
            Assert.Equal(420, Ok("set_window_mode", new { login = true })["duration"]);
        }

        [Theory]
        [InlineData(112, 110)]
        [InlineData(300, 125)]
        [InlineData(40, 75)]
        public void UiScaleIsSnappedKeptAndSaved(int asked, int kept)
        {
            // Traced from the rows: 112 snaps to 110, 300 is capped at 125 and 40 is raised to 75;
            // the kept value is what get returns and what the file holds as plain digits.
            Assert.Equal(kept, Ok("set_ui_scale", new { percent = asked })["percent"]);

            Assert.Equal(kept, Ok("get_ui_scale")["percent"]);
            Assert.Equal(kept.ToString(), File.ReadAllText(LocalFolder("ui-scale.txt")));
        }

        [Theory]
        [InlineData(false, "0")]
        [InlineData(true, "1")]
        public void LiteModeIsKeptAndSaved(bool enabled, string saved)
        {
            Assert.Equal(enabled, Ok("set_lite_mode", new { enabled })["enabled"]);

            Assert.Equal(enabled, Ok("get_lite_mode")["enabled"]);
            // The file stores the flag as 0 or 1.
            Assert.Equal(saved, File.ReadAllText(LocalFolder("lite-mode.txt")));
        }

        [Fact]
        public void AppFlagsChangeTheSoftNetworkSwitchOnlyWhenGiven()
        {
            // On, then an empty payload, then off; the empty call must leave the setting alone, so
            // the last two switch lines in the log read on then off.
            Ok("set_app_flags", new { netSwitchSoftReset = true });
            Ok("set_app_flags", new { });
            Ok("set_app_flags", new { netSwitchSoftReset = false });

            string[] log = File.ReadAllLines(LanvilinForm.HostLogPath());
            // Takes the last two matching lines in log order; the word after each line's last
            // space is the new state.
            var flips = log.Where(l => l.Contains("[app-sync] soft network switch")).Reverse().Take(2).Reverse();
            Assert.Equal(new[] { "on", "off" }, flips.Select(l => l.Substring(l.LastIndexOf(' ') + 1)));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AutostartReadsAsOffAndAChangeFailsWithoutTheTaskScheduler(bool enabled)
        {
            Assert.Equal(false, Ok("get_autostart")["enabled"]);

            // Either direction fails with an error that names schtasks, while the read above still
            // answers off.
            Assert.Contains("schtasks", Refused("set_autostart", new { enabled }));
        }

        [Fact]
        public void SecureStoreKeepsAValueEncryptedUntilDeleted()
        {
            Ok("secure_store_set", new { key = "test", value = "секрет-42" });
            // Listed right after the set, so the deletion check below looks at the same file.
            string[] files = Directory.GetFiles(AppFolder("secure"), "*.bin");

            Assert.Equal("секрет-42", Ok("secure_store_get", new { key = "test" })["value"]);
            Assert.Single(files);
            // The value's UTF-8 text must not appear anywhere in the stored bytes.
            Assert.DoesNotContain("секрет-42", Encoding.UTF8.GetString(File.ReadAllBytes(files[0])));

            Ok("secure_store_delete", new { key = "test" });
            Assert.Null(Ok("secure_store_get", new { key = "test" })["value"]);
            // Deleting removes the file as well as the value.
            Assert.False(File.Exists(files[0]));
        }

        [Fact]
        public void HostsListRefusesAForgedFileAndStaysBuiltInOffline()
        {
            // A well-formed list body with seq 9 and one API entry.
            string body = "{\"v\":1,\"seq\":9,\"expires\":4102444800,\"api\":[{\"base\":\"https://127.0.0.1/api\",\"ip\":\"127.0.0.1\"}]}";
            var forged = new { payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(body)), sig = Convert.ToBase64String(new byte[64]) };

            // Both the direct offer and a refresh must leave seq 0, no API entries and only the
            // built-in list; nothing may be written to the list file.
            foreach (Dictionary<string, object> state in new[] {
                Ok("hosts_offer", new { file = forged, source = "app" }),
                Ok("hosts_refresh", new { reason = "manual" }) })
            {
                Assert.Equal(0, state["seq"]);
                Assert.Empty((IEnumerable)state["api"]);
                Assert.Equal(HostsList.BuiltinApi, ((IEnumerable)state["builtin"]).Cast<string>());
            }
            Assert.False(File.Exists(AppFolder("hosts-list.json")));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void PublicIpIsAskedOnlyWhileTheWindowIsSeen(bool visible)
        {
            // Showing the window here would open the missing-WebView2 dialog, so only the
            // visibility the window publishes is set.
            FieldInfo seen = typeof(LanvilinForm).GetField("probeWindowVisible", BindingFlags.NonPublic | BindingFlags.Instance);
            seen.SetValue(ProgramFixture.Form, visible);
            try
            {
                // Through the local proxy port, where no core listens: offline, nothing answers.
                Dictionary<string, object> reply = ProgramFixture.Send("get_public_ip", new { useProxy = true, timeoutMs = 1200 });

                // When visible, the lookup goes through a port with nothing listening and fails;
                // when hidden, it is skipped and the result is just ok true.
                Assert.Equal(!visible, (bool)reply["ok"]);
                if (!visible)
                    Assert.Equal("{\"ok\":true}", new JavaScriptSerializer().Serialize(reply["result"]));
            }
            finally
            {
                // Reset so later tests see the window as hidden.
                seen.SetValue(ProgramFixture.Form, false);
            }
        }

        [Theory]
        [InlineData("https://127.0.0.1/dl/lanvilin_win_latest.json", "Blocked non-Lanvilin update manifest URL")]
        [InlineData("https://downloads.vendor.example/dl/lanvilin_win_latest.json", "Не удалось проверить обновления: сервер не ответил")]
        public void UpdateCheckRefusesAForeignManifestAndReportsNoRouteOffline(string url, string error)
        {
            // The first URL is refused by its host check; the second passes that check and fails
            // because no server answers.
            Assert.StartsWith(error, Refused("check_update", new { url, timeoutMs = 5000 }));
        }

        [Fact]
        public void ReportIsBuiltAndKeptWhenItCannotBeSent()
        {
            var result = Ok("collect_report", new { appVersion = "9.9.9", connection = "disconnected" });

            // The report could not be sent, so there is no code, and the zip is kept in the
            // reports folder.
            Assert.Equal(false, result["sent"]);
            Assert.Null(result["code"]);
            string path = (string)result["path"];
            Assert.Equal(AppFolder("reports"), Path.GetDirectoryName(path));
            // The report text is a UTF-8 entry inside the zip.
            using (ZipArchive zip = ZipFile.OpenRead(path))
            using (var reader = new StreamReader(zip.GetEntry("lanvilin-report.txt").Open(), Encoding.UTF8))
            {
                string text = reader.ReadToEnd();
                Assert.Contains("UI сообщает 9.9.9", text);
                Assert.Contains("Состояние подключения (UI): disconnected", text);
                Assert.Contains("Последние строки приложения (host.log):", text);
            }
        }

        // Mono here finds no program to open a link or folder with, so an allowed one ends in the
        // shell's own error rather than the refusal.
        [Theory]
        [InlineData("https://127.0.0.1/t.me/", true)]
        [InlineData("javascript:alert(1)", true)]
        [InlineData("https://t.me@127.0.0.1/", true)]
        [InlineData("tg://resolve?domain=lanvilin", false)]
        public void OnlyTelegramLinksAreOpened(string url, bool refused)
        {
            Dictionary<string, object> reply = ProgramFixture.Send("open_url", new { url });

            // Compares the exact refusal text: refused links get it, and an allowed link fails
            // later with some other error or none.
            Assert.Equal(refused, Convert.ToString(reply.ContainsKey("error") ? reply["error"] : null) == "Only Telegram links are allowed");
        }

        [Theory]
        [InlineData("/zennemex-outside", true)]
        [InlineData("../ZenneMexOther", true)]
        [InlineData("reports/opened", false)]
        public void OnlyTheAppFolderIsOpened(string relative, bool refused)
        {
            // A rooted path is used as given; others are resolved under the app folder.
            string path = Path.IsPathRooted(relative) ? relative : AppFolder(relative);
            Dictionary<string, object> reply = ProgramFixture.Send("open_folder", new { path });

            Assert.Equal(refused, Convert.ToString(reply.ContainsKey("error") ? reply["error"] : null) == "Only Lanvilin app folder can be opened");
            // An allowed folder is made before the shell is asked to open it.
            Assert.Equal(!refused, Directory.Exists(Path.GetFullPath(path)));
        }

        [Fact]
        public void DeviceAndAppFactsDescribeThisMachine()
        {
            var device = Ok("get_device_info");
            var facts = Ok("get_app_facts");

            // The hwid is 32 upper-case hex characters and is the same on a second call.
            Assert.Matches("^[0-9A-F]{32}$", (string)device["hwid"]);
            Assert.Equal(device["hwid"], Ok("get_device_info")["hwid"]);
            Assert.Equal("0.4.105", device["app_version"]);
            Assert.Equal(Environment.MachineName, device["device_model"]);
            Assert.Equal(Environment.OSVersion.Version.Build, facts["os_build"]);
            // net_type must be one of the three known values.
            Assert.Contains((string)facts["net_type"], new[] { "wifi", "cell", "none" });
        }

        [Theory]
        [InlineData("secure_store_get", "{\"key\":\"\"}", "Empty secure-store key")]
        [InlineData("check_update", "{\"url\":\"\",\"timeoutMs\":\"soon\"}", "Input string was not in a correct format.")]
        public void ABadCommandOrPayloadIsAnsweredWithAnError(string command, string payload, string error)
        {
            // The payload arrives as parsed JSON; the timeoutMs text cannot be parsed as a number,
            // and that format exception's message comes back as the error.
            Assert.Equal(error, Refused(command, new JavaScriptSerializer().DeserializeObject(payload)));
        }
    }
}
