using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace BraroLin
{
    /// <summary>
    /// Writes scrubbed crash reports as JSON files and hands them back for sending; every public
    /// entry point swallows its own failures.
    /// </summary>
    internal static class CrashReportFiles
    {
        internal const int MaxStackBytes = 8 * 1024;
        private const int MaxReasonChars = 300;
        private const int MaxFiles = 20;
        internal static readonly DateTime ProcessStartedUtc = DateTime.UtcNow;
        internal static string DirectoryOverride;
        /// <summary>
        /// Hooks read at write time; a throwing hook leaves the report at vpn_on=false and
        /// server=null.
        /// </summary>
        internal static Func<bool> VpnOn = delegate { return false; };
        internal static Func<string> Server = delegate { return null; };
        private static readonly object Gate = new object();
        /// <summary>
        /// Group keys already written in this process; this is what keeps a report to one file per
        /// key.
        /// </summary>
        private static readonly HashSet<string> Written = new HashSet<string>(StringComparer.Ordinal);
        private static readonly Regex Url = new Regex(@"[a-zA-Z][a-zA-Z0-9+.-]*://\S+");
        private static readonly Regex Email = new Regex(@"[\w.+-]+@[\w-]+(\.[\w-]+)+");
        private static readonly Regex Uuid = new Regex(@"\b[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}\b");
        private static readonly Regex Ipv4 = new Regex(@"\b\d{1,3}(\.\d{1,3}){3}(:\d+)?\b");
        /// <summary>
        /// The lookbehind stops a match from starting inside a word or halfway through a colon run,
        /// so time stamps like 12:34 have no leading anchor.
        /// </summary>
        private static readonly Regex Ipv6 = new Regex(@"(?<![\w:])([0-9a-fA-F]{1,4}:){2,7}[0-9a-fA-F:]{1,29}");
        /// <summary>
        /// Only runs of 24 or more characters that hold at least one digit count as tokens, so long
        /// plain identifiers such as type names survive.
        /// </summary>
        private static readonly Regex Token = new Regex(@"(?<![A-Za-z0-9_\-+/=])(?=[A-Za-z_\-+/=]{0,200}\d)[A-Za-z0-9_\-+/=]{24,}");
        // Deliberately TLD-anchored: crash text also carries dotted names (GCM
        // codes like AUTHENTICATION_FAILED.PHONE_REGISTRATION_ERROR, field
        // paths like url.path_params), and an "every dotted word" rule scrubbed
        // those too - hiding the one clue a remote diagnosis is made from.
        private static readonly Regex Host = new Regex(@"(?<![\w.$-])([a-z0-9-]+\.)+[a-z]{2,}(?![\w.$-])(:\d+)?");
        private static readonly Regex WinPath = new Regex(@"\b[A-Za-z]:\\[^\s:;""']*");

        internal static string Sanitize(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            // Order matters: URLs and emails go first so their hosts and IPs turn into one
            // placeholder, not several fragments. Host runs last, after IPs and tokens are gone.
            text = Url.Replace(text, "<url>");
            text = Email.Replace(text, "<email>");
            text = WinPath.Replace(text, "<path>");
            text = Uuid.Replace(text, "<id>");
            text = Ipv4.Replace(text, "<ip>");
            text = Ipv6.Replace(text, "<ip>");
            text = Token.Replace(text, "<token>");
            text = Host.Replace(text, "<host>");
            return text;
        }

        private static string FirstLine(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            int end = text.IndexOfAny(new char[] { '\r', '\n' });
            return (end < 0 ? text : text.Substring(0, end)).Trim();
        }

        /// <summary>The innermost exception of the chain: the one the catch block
        /// receives is an AggregateException for every task fault, which says nothing.</summary>
        private static Exception Root(Exception error)
        {
            Exception e = error;
            // Capped at 16 steps, and an exception that is its own inner ends the walk, so a
            // cyclic chain cannot hang the crash path.
            for (int step = 0; step < 16; step++)
            {
                if (e.InnerException == null || ReferenceEquals(e.InnerException, e)) break;
                e = e.InnerException;
            }
            return e;
        }

        /// <summary>TYPE: first message line, scrubbed and bounded.</summary>
        internal static string Reason(Exception error)
        {
            Exception root = Root(error);
            string line = FirstLine(root.Message);
            string reason = root.GetType().FullName + (line.Length == 0 ? "" : ": " + Sanitize(line));
            // Cut by chars, not bytes. With 300 chars even all-Cyrillic text stays far below the
            // stack limit.
            return reason.Length <= MaxReasonChars ? reason : reason.Substring(0, MaxReasonChars);
        }

        /// <summary>
        /// WHERE: the app's own symbol that raised the error, searched from the innermost
        /// exception outwards; only when none is found, the first frame seen.
        /// </summary>
        internal static string Where(Exception error)
        {
            List<Exception> chain = new List<Exception>();
            for (Exception e = error; e != null && chain.Count < 16; e = ReferenceEquals(e.InnerException, e) ? null : e.InnerException) chain.Add(e);
            // Innermost first, so the frame that actually threw wins over the wrapper that rethrew
            // it.
            chain.Reverse();

            MethodBase fallback = null;
            foreach (Exception e in chain)
            {
                StackFrame[] frames = new StackTrace(e, false).GetFrames();
                if (frames == null) continue;
                foreach (StackFrame f in frames)
                {
                    MethodBase method = f.GetMethod();
                    if (method == null) continue;
                    if (fallback == null) fallback = method;
                    Type owner = method.DeclaringType;
                    // The first frame whose type sits in this app's namespace is returned, before
                    // any framework frame.
                    if (owner != null && owner.Namespace == typeof(CrashReportFiles).Namespace) return Where(owner, method.Name);
                }
            }
            return fallback == null ? "" : Where(fallback.DeclaringType, fallback.Name);
        }

        internal static string Where(Type type, string methodName)
        {
            string method = Unmangle(methodName);
            // Compiler-made types (async state machines, lambda closures) have names starting with
            // '<'. Climb to the real declaring type and take the method name from the mangled type
            // name, e.g. "<Load>d__5" with MoveNext gives "Load".
            while (type != null && type.Name.StartsWith("<", StringComparison.Ordinal))
            {
                if (method == "MoveNext" || method.Length == 0) method = Unmangle(type.Name);
                type = type.DeclaringType;
            }
            return (type == null ? "" : type.Name + ".") + method;
        }

        private static string Unmangle(string name)
        {
            if (string.IsNullOrEmpty(name) || name[0] != '<') return name ?? "";
            int close = name.IndexOf('>');
            // "<Load>d__5" gives "Load"; a name like "<>c" has close == 1 and is returned
            // unchanged.
            return close > 1 ? name.Substring(1, close - 1) : name;
        }

        /// <summary>STACK: every exception in the chain, its type, then its frames, scrubbed
        /// and hard-bounded at the UTF-8 BYTE count the sender enforces (the char count and
        /// the byte count only agree by accident, under ASCII).</summary>
        internal static string Stack(Exception error)
        {
            StringBuilder stack = new StringBuilder();
            int depth = 0;
            // Capped at 8 exceptions and about 16K chars before the final byte trim, so a huge
            // trace is never fully built.
            for (Exception e = error; e != null && depth < 8 && stack.Length < 16 * 1024; e = ReferenceEquals(e.InnerException, e) ? null : e.InnerException, depth++)
            {
                if (depth > 0) stack.Append("Caused by: ");
                stack.Append(e.GetType().FullName);
                string line = FirstLine(e.Message);
                if (line.Length > 0)
                {
                    line = Sanitize(line);
                    stack.Append(": ").Append(line.Length <= MaxReasonChars ? line : line.Substring(0, MaxReasonChars));
                }
                stack.Append('\n');
                if (!string.IsNullOrEmpty(e.StackTrace)) stack.Append(Sanitize(e.StackTrace.Trim())).Append('\n');
            }
            return TrimUtf8(stack.ToString().TrimEnd(), MaxStackBytes);
        }

        internal static string TrimUtf8(string text, int maxBytes)
        {
            if (Encoding.UTF8.GetByteCount(text) <= maxBytes) return text;
            // The budget keeps room for the "\n…" marker, so the result plus marker is never over
            // maxBytes.
            int budget = maxBytes - Encoding.UTF8.GetByteCount("\n…");
            int bytes = 0, chars = 0;
            while (chars < text.Length)
            {
                // Steps over whole surrogate pairs, so the cut never splits a character into
                // invalid UTF-8.
                int units = char.IsSurrogatePair(text, chars) ? 2 : 1;
                int size = Encoding.UTF8.GetByteCount(text.Substring(chars, units));
                if (bytes + size > budget) break;
                bytes += size;
                chars += units;
            }
            return text.Substring(0, chars) + "\n…";
        }

        /// <summary>Identical GROUP KEY to Android's CrashReportFiles.groupKey: kind, where,
        /// reason with digits blanked, so a wording change in one language cannot mint a
        /// second card for the same bug.</summary>
        internal static string GroupKey(string kind, string where, string reason)
        {
            // Digits are removed, so "timeout after 30s" and "timeout after 45s" give one key.
            return kind + "|" + where + "|" + Regex.Replace(FirstLine(reason), @"\d+", "").Trim();
        }

        /// <summary>Record a caught CLR exception. Never throws.</summary>
        internal static void RecordException(Exception error, string process)
        {
            if (error == null) return;
            try
            {
                bool memory = false;
                // OutOfMemoryException anywhere in the chain, not only at the root, marks the
                // report as "oom".
                for (Exception e = error; e != null; e = ReferenceEquals(e.InnerException, e) ? null : e.InnerException)
                {
                    if (e is OutOfMemoryException) { memory = true; break; }
                }
                Write(memory ? "oom" : "crash", process, Reason(error), Where(error), Stack(error));
            }
            catch { }
        }

        /// <summary>A WebView2 renderer/GPU/browser process died. A dead renderer means
        /// "Изменить сервер" stops loading. Never throws.</summary>
        internal static void RecordWebView(string describeLine)
        {
            try
            {
                if (string.IsNullOrEmpty(describeLine) || !describeLine.StartsWith("[webview2] process failure: ", StringComparison.Ordinal)) return;
                string detail = describeLine.Substring("[webview2] process failure: ".Length);
                // "Reason.X; exitCode=N; processDescription=...; ..."
                string reasonName = detail.Split(new[] { ';' })[0].Trim();
                // reason+exitCode IS the key: processDescription/faultingModule are
                // per-user and per-update, so they go to the stack where they survive.
                string reason = "WebView2 " + reasonName + "; " + Field(detail, "reason") + "; exitCode=" + Field(detail, "exitCode");
                // An unresponsive renderer is a hang, not a crash, so it is filed as "anr".
                string kind = reasonName == "RenderProcessUnresponsive" ? "anr" : "native";
                Write(kind, "webview", Sanitize(reason), "WebView2." + reasonName, Sanitize(detail));
            }
            catch { }
        }

        /// <summary>The value after "name=" up to the next ';'.</summary>
        private static string Field(string text, string name)
        {
            Match m = Regex.Match(text, "(?:^|;\\s*)" + Regex.Escape(name) + "=([^;]*)");
            return m.Success ? m.Groups[1].Value.Trim() : "";
        }

        /// <summary>The Go core exited. Its log tail is kept from the first Go panic or
        /// fatal error on; a core killed by an access violation never reaches its own
        /// panic handling, so then only the exit code remains.</summary>
        internal static void RecordCoreExit(int exitCode, IEnumerable<string> logTail)
        {
            try
            {
                List<string> lines = new List<string>();
                bool go = false;
                if (logTail != null)
                    foreach (string raw in logTail)
                    {
                        if (raw == null) continue;
                        // panic goroutine stack first, then the fatal signal backtrace.
                        if (!go && (raw.StartsWith("panic:", StringComparison.Ordinal) || raw.StartsWith("fatal error:", StringComparison.Ordinal))) go = true;
                        if (go && lines.Count < 60) lines.Add(Sanitize(raw));
                    }
                string first = lines.Count > 0 ? lines[0] : "";
                string reason = "LanvilinCore exited, code " + exitCode + (first.Length > 0 ? ": " + first : "");
                Write("native", "core", reason.Length <= MaxReasonChars ? reason : reason.Substring(0, MaxReasonChars), "LanvilinCore", TrimUtf8(string.Join("\n", lines.ToArray()), MaxStackBytes));
            }
            catch { }
        }

        // ---- io ---------------------------------------------------------

        private static string Folder()
        {
            if (!string.IsNullOrEmpty(DirectoryOverride)) return DirectoryOverride;
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZenneMex", "crash-reports");
        }

        /// <summary>Written once per GROUP KEY per process, and written synchronously so
        /// the thread that raised the error cannot die before the file lands.</summary>
        private static void Write(string kind, string process, string reason, string where, string stack)
        {
            string key = GroupKey(kind, where, reason);
            lock (Gate)
            {
                // Checked and added under the lock before any I/O, so two threads with the same
                // key cannot both write. A key stays taken even if the write below throws.
                if (!Written.Add(key)) return;
            }
            bool vpnOn = false;
            string server = null;
            try { vpnOn = VpnOn(); } catch { }
            // The server is only asked for when the VPN is on; otherwise it stays null.
            try { server = vpnOn ? Server() : null; } catch { }

            Dictionary<string, object> report = new Dictionary<string, object>();
            report["kind"] = kind;
            report["process"] = process;
            report["occurred_at"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
            report["reason"] = reason;
            report["where"] = where;
            report["stack"] = stack ?? "";
            report["vpn_on"] = vpnOn;
            report["server"] = string.IsNullOrWhiteSpace(server) ? null : server;
            report["uptime_sec"] = (long)Math.Max(0, (DateTime.UtcNow - ProcessStartedUtc).TotalSeconds);

            string folder = Folder();
            Directory.CreateDirectory(folder);
            // Ticks + guid, not time + millis: two crashes in the same millisecond
            // (every task fault, together) must never share a file name.
            string file = "crash-" + DateTime.UtcNow.Ticks + "-" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".json";
            File.WriteAllText(Path.Combine(folder, file), new JavaScriptSerializer().Serialize(report), new UTF8Encoding(false));
            // Pruned after each write, so the folder holds at most MaxFiles reports.
            Prune(folder);
        }

        /// <summary>Ticks names sort oldest first; keep the newest MaxFiles.</summary>
        private static void Prune(string folder)
        {
            string[] files = Directory.GetFiles(folder, "crash-*.json");
            if (files.Length <= MaxFiles) return;
            // Ordinal sort works as time order because the names share the "crash-" prefix and
            // Ticks values of equal digit count.
            Array.Sort(files, StringComparer.Ordinal);
            for (int i = 0; i < files.Length - MaxFiles; i++) { try { File.Delete(files[i]); } catch { } }
        }

        /// <summary>The pending reports for the next sign-in. Returned oldest first;
        /// only deleted on request, so a failed delivery can be retried.</summary>
        internal static List<object> Take(bool delete)
        {
            List<object> reports = new List<object>();
            try
            {
                string folder = Folder();
                if (!Directory.Exists(folder)) return reports;
                string[] files = Directory.GetFiles(folder, "crash-*.json");
                Array.Sort(files, StringComparer.Ordinal);
                JavaScriptSerializer json = new JavaScriptSerializer();
                foreach (string file in files)
                {
                    try
                    {
                        object parsed = json.DeserializeObject(File.ReadAllText(file, Encoding.UTF8));
                        if (parsed is Dictionary<string, object>) reports.Add(parsed);
                    }
                    catch { }
                    // A file that fails to parse is still deleted when delete is true, so one
                    // broken file cannot block the folder.
                    if (delete) { try { File.Delete(file); } catch { } }
                }
            }
            catch { }
            return reports;
        }
    }
}
