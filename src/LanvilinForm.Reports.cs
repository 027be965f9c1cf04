using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows.Forms;

namespace BraroLin
{
    internal sealed partial class LanvilinForm : Form
    {
        /// <summary>
        /// Builds the support report BuildReportSummary describes from the page's (or the recovery
        /// panel's) payload, keeps it as an archive in the reports folder and sends it to the
        /// support API. Returns sent, code (the reference the server gave) and path; a sent archive
        /// is removed, one that could not be sent stays and its folder is opened, so the user can
        /// attach it by hand.
        /// </summary>
        private object CollectReport(Dictionary<string, object> payload)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZenneMex", "reports");
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "lanvilin-report-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".zip");
            using (FileStream output = File.Create(path))
            using (ZipArchive archive = new ZipArchive(output, ZipArchiveMode.Create))
            using (StreamWriter writer = new StreamWriter(archive.CreateEntry("lanvilin-report.txt").Open(), Encoding.UTF8))
            {
                writer.Write(BuildReportSummary(payload));
            }

            string code = null;
            bool sent = false;
            try
            {
                DirectChannel.Reply reply = directChannel.SendRequest("POST", "/api/support/diagnostics?lang=ru",
                    "application/octet-stream", File.ReadAllBytes(path), null).GetAwaiter().GetResult();
                sent = reply != null && reply.Status == 200;
                if (sent)
                {
                    var parsed = serializer.Deserialize<Dictionary<string, object>>(reply.BodyText);
                    code = parsed != null && parsed.ContainsKey("referenceCode") ? parsed["referenceCode"] as string : null;
                }
                else HostLog("[report] not sent: " + (reply == null ? "no answer" : "HTTP " + reply.Status));
            }
            catch (Exception error)
            {
                HostLog("[report] not sent: " + error.Message);
            }

            if (sent)
            {
                try { File.Delete(path); } catch { }
                HostLog("[report] sent; reference available=" + (code != null));
            }
            else
            {
                try { Process.Start("explorer.exe", "/select,\"" + path + "\""); } catch { }
            }
            return new Dictionary<string, object> { { "sent", sent }, { "code", code }, { "path", path } };
        }

        /// <summary>Adds a log to the report archive when it exists and can be read; one still being written is read as it stands.</summary>
        private static void AddReportFile(ZipArchive archive, string path, string name)
        {
            try
            {
                if (!File.Exists(path)) return;
                using (FileStream input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (Stream entry = archive.CreateEntry(name).Open())
                    input.CopyTo(entry);
            }
            catch (Exception error)
            {
                HostLog("[support] " + name + " left out of the report: " + error.Message);
            }
        }

        /// <summary>A window value for the report; reading it from a broken window gives the error instead.</summary>
        private static string SafeReportValue(Func<object> read)
        {
            try { return Convert.ToString(read()); }
            catch (Exception error) { return "недоступно: " + error.Message; }
        }
    }
}
