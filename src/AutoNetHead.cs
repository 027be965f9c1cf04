/*
 * Reads and judges the header block of an HTTP probe response and measures download speed. Read
 * consumes a stream up to the blank line that ends the headers, then pulls out the status code and
 * the x-sm-p tag, and Outcome turns those values into an AutoProbe. AutoSpeed.Head returns null
 * for an acceptable speed-test response, AutoSpeedMeter turns timed byte counts into megabits per
 * second, and AutoNetRule maps three reachability flags to a verdict code.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;

using System.Text;
using System.Text.RegularExpressions;

using System.Windows.Forms;

namespace BraroLin
{
    /// <summary>
    /// Чтение заголовков HTTP-ответа пробы: статус и тег x-sm-p.
    /// </summary>
    internal static class AutoHead
    {
        internal const int MaxBytes = 256 * 1024;

        /// <summary>
        /// complete is set only when CRLFCRLF is found; end of stream, a read exception, the byte
        /// limit or capMs ends the loop with complete false. Both limits are checked before each
        /// read, so a blocking read can overrun capMs, and bytes can pass MaxBytes by less than one
        /// buffer.
        /// </summary>
        internal static void Read(Stream stream, out bool complete, out int status, out int bytes, out string tag, int capMs = 0)
        {
            complete = false; status = 0; bytes = 0; tag = "";
            var head = new MemoryStream();
            var buf = new byte[16 * 1024];
            // A CR arriving after a lone CR restarts the count at 1, and any other byte resets it
            // to 0.
            int state = 0;               // позиция в \r\n\r\n
            var sw = Stopwatch.StartNew();
            while (bytes < MaxBytes && (capMs <= 0 || sw.ElapsedMilliseconds < capMs))
            {
                int n;
                try { n = stream.Read(buf, 0, buf.Length); }
                catch { break; }
                if (n <= 0) break;
                int end = n;
                for (int i = 0; i < n; i++)
                {
                    byte c = buf[i];
                    if (c == (byte)'\r') state = (state == 0 || state == 2) ? state + 1 : 1;
                    else if (c == (byte)'\n') state = (state == 1 || state == 3) ? state + 1 : 0;
                    else state = 0;
                    if (state == 4) { complete = true; end = i + 1; break; }
                }
                // Bytes that follow the terminator in the same chunk are neither stored nor
                // counted, although they have already been read from the stream.
                head.Write(buf, 0, end);
                bytes += end;
                if (complete) break;
            }
            var s = Encoding.ASCII.GetString(head.ToArray());
            var m = Regex.Match(s, @"^HTTP/1\.[01] (\d{3})");
            if (m.Success) status = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            var mt = Regex.Match(s, @"\r\nx-sm-p:[ \t]*([^\r\n]*)", RegexOptions.IgnoreCase);
            if (mt.Success) tag = mt.Groups[1].Value.Trim();
            if (tag.Length > 64) tag = tag.Substring(0, 64);
        }

        /// <summary>
        /// A pass needs a complete header block, status 204 and at least minBytes. Otherwise a
        /// parsed status counts as an answer, and an incomplete block counts as no answer.
        /// </summary>
        internal static AutoProbe Outcome(bool complete, int status, int bytes, string tag, int rtt, int minBytes)
        {
            if (!complete) return AutoProbe.Failed(false);
            if (status == 204 && bytes >= minBytes) return AutoProbe.Pass(rtt, tag);
            return AutoProbe.Failed(status > 0, rtt);
        }
    }

    internal sealed class AutoSpeed
    {
        public string Kind = "skip";   // ok|skip|stall
        public double Mbps = -1;
        public string Why = "";
        internal const string OkKind = "ok", SkipKind = "skip", StallKind = "stall";
        internal static AutoSpeed Skip(string why) { return new AutoSpeed { Why = why ?? "" }; }

        internal static AutoSpeed Head(int status, bool hasTag, bool tagRequired)
        {
            if (status == 503 || status == 429) return Skip("HTTP " + status);
            if (status < 200 || status > 299) return Skip("HTTP " + status);
            if (tagRequired && !hasTag) return Skip("no x-sm-p");
            return null;
        }
    }

    internal sealed class AutoSpeedMeter
    {
        private readonly long skipBytes;
        private long total, markMs, lastMs;
        private long markBytes = -1;
        internal AutoSpeedMeter(int skipKb) { skipBytes = Math.Max(1, skipKb) * 1024L; }
        internal long Total { get { return total; } }
        internal void Add(long ms, int bytes)
        {
            if (bytes <= 0) return;
            total += bytes; lastMs = ms;
            if (markBytes < 0 && total >= skipBytes) { markBytes = total; markMs = ms; }
        }
        /// <summary>
        /// Once a chunk brings the total to skipBytes, only later bytes count, measured over the
        /// time since that chunk. For example, a mark at 262144 bytes and 100 ms, with 1262144
        /// bytes reached by 900 ms, gives 8000000 bits / 0.8 s = 10.0 Mbps. With no mark, or less
        /// than 20 ms since it, all bytes are divided by lastMs, floored at 20 ms.
        /// </summary>
        internal double Mbps()
        {
            if (total <= 0) return 0;
            double bits;
            double sec;
            if (markBytes >= 0 && lastMs - markMs >= 20)
            {
                bits = (total - markBytes) * 8.0; sec = lastMs - markMs;
            }
            else { bits = total * 8.0; sec = Math.Max(lastMs, 20); }
            return Math.Round(bits / (sec / 1000.0) / 1000000.0, 1);
        }
    }

    internal static class AutoNetRule
    {
        internal const string NoInternet = "none", Whitelist = "wl", NodeDead = "node";
        /// <summary>
        /// Control down with no allowed site gives "none". Any allowed site with no open site gives
        /// "wl", whatever the control result, and every other case gives "node".
        /// </summary>
        internal static string Verdict(bool controlOk, bool anyAllowed, bool anyOpen)
        {
            if (!controlOk && !anyAllowed) return NoInternet;
            if (anyAllowed && !anyOpen) return Whitelist;
            return NodeDead;
        }
    }

}
