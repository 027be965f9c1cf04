/*
 * Reads a signed host list and answers questions about which API addresses may be used. Parse and
 * FromSigned take JSON with base64 "payload" and "sig", verify the signature with Ed25519Verify,
 * and accept only version 1 with a sequence above minSeq and an expiry after nowUnix. Entries keep
 * only https URLs without user info, and drop an ip that does not parse. The resulting HostsFile
 * feeds AllowsApiUrl, CabinetMirrors and IpFor, each of which also takes null for "no file".
 * FromDohAnswer joins the TXT strings of a JSON DNS answer into one text. Every parser returns
 * null instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Net.Http;
using System.Management;
using Microsoft.Win32;
using System.Globalization;

namespace BraroLin {
    // адрес хоста и необязательный ip
    internal sealed class HostsEntry {
        public string Base = "";
        public string Ip = "";
    }

    /// <summary>
    /// Holds one accepted host list; FromSigned is the only code shown that fills it.
    /// </summary>
    internal sealed class HostsFile {
        /// <summary>
        /// FromSigned requires this to be strictly greater than the caller's minSeq.
        /// </summary>
        public int Seq;
        /// <summary>
        /// Compared against nowUnix in FromSigned, so it uses the same unit.
        /// </summary>
        public long Expires;
        public List<HostsEntry> Api = new List<HostsEntry>();
        public List<HostsEntry> Sub = new List<HostsEntry>();
        public List<HostsEntry> Dl = new List<HostsEntry>();
        public List<string> Site = new List<string>();
        /// <summary>
        /// Holds the outer JSON rebuilt from only payload and sig; any other outer keys are
        /// dropped.
        /// </summary>
        public string Raw = "";
    }

    // разбор и проверка подписанного hosts.json
    internal static class HostsList {
        /// <summary>
        /// Base64 of the key handed to Ed25519Verify.Verify, which rejects any key that is not 32
        /// bytes long.
        /// </summary>
        internal const string PublicKeyB64 = "dO6fPzeW/Pwg/4eXmyEQz1HTnRBUmsXK7fcqQKJPOKw=";
        internal const string CabinetPageOnlyMirror = "https://my.mirror.example";
        /// <summary>
        /// These bases are always part of AllowsApiUrl and CabinetMirrors, even when the file is
        /// null or lists nothing.
        /// </summary>
        internal static readonly string[] BuiltinApi = new[] {
            "https://cabinet.vpndata.example/cabinet",
            "https://vpnservice.example/api",
            "https://vpncloud.example/api",
            "https://cabinet.vpnservice.example/cabinet"
        };
        internal const string GithubUrl = "https://raw.githubusercontent.com/example-org/vpn-config/main/hosts.json";
        internal static readonly string[] DohUrls = new[] {
            "https://dns.google/resolve?name=_cfg.vpndata.example&type=TXT",
            "https://dns.alidns.com/resolve?name=_cfg.vpndata.example&type=TXT"
        };

        // зеркало только для страницы кабинета
        internal static bool IsPageOnlyMirror(string origin) {
            // The match is exact apart from letter case, so an origin with a trailing slash or a
            // path does not count.
            return string.Equals(origin, CabinetPageOnlyMirror, StringComparison.OrdinalIgnoreCase);
        }

        // разбор текста hosts.json
        internal static HostsFile Parse(string text, int minSeq, long nowUnix) {
            try {
                // Blank text, a non-object top level and any exception all give null.
                if (string.IsNullOrWhiteSpace(text)) return null;
                var serializer = new JavaScriptSerializer();
                var outer = serializer.DeserializeObject(text.Trim()) as Dictionary<string, object>;
                if (outer == null) return null;
                return FromSigned(outer, minSeq, nowUnix);
            } catch { return null; }
        }

        // проверка подписи и разбор тела
        internal static HostsFile FromSigned(Dictionary<string, object> outer, int minSeq, long nowUnix) {
            return FromSigned(outer, minSeq, nowUnix, Convert.FromBase64String(PublicKeyB64));
        }

        // The key is a parameter only so that tests can sign with their own: the private half of
        // PublicKeyB64 is held by the maker alone.
        internal static HostsFile FromSigned(Dictionary<string, object> outer, int minSeq, long nowUnix, byte[] publicKey) {
            try {
                object payloadObj, sigObj;
                // Both keys are required. Invalid base64 throws and ends up as null through the
                // catch.
                if (outer == null || !outer.TryGetValue("payload", out payloadObj)
                    || !outer.TryGetValue("sig", out sigObj)) return null;
                byte[] payload = Convert.FromBase64String(Convert.ToString(payloadObj));
                byte[] sig = Convert.FromBase64String(Convert.ToString(sigObj));
                // The signature is checked over the raw payload bytes before any of them are
                // parsed.
                if (!Ed25519Verify.Verify(publicKey, payload, sig)) return null;
                var serializer = new JavaScriptSerializer();
                var body = serializer.DeserializeObject(Encoding.UTF8.GetString(payload)) as Dictionary<string, object>;
                // Num gives 0 for a missing or non-integer field, so a body without "v" is
                // refused.
                if (body == null || Num(body, "v") != 1) return null;
                var file = new HostsFile { Seq = (int)Num(body, "seq"), Expires = Num(body, "expires") };
                // For example, with minSeq 5 a seq of 5 is refused and 6 passes; a missing seq
                // reads as 0. Expires must be strictly after nowUnix.
                if (file.Seq <= minSeq || file.Expires <= nowUnix) return null;
                file.Api = Entries(body, "api");
                file.Sub = Entries(body, "sub");
                file.Dl = Entries(body, "dl");
                object siteObj;
                // A string is excluded here because it is itself enumerable, character by
                // character.
                if (body.TryGetValue("site", out siteObj) && siteObj is System.Collections.IEnumerable && !(siteObj is string))
                    foreach (object s in (System.Collections.IEnumerable)siteObj) {
                        string url = Convert.ToString(s);
                        if (IsHttps(url)) file.Site.Add(url.TrimEnd('/'));
                    }
                // Only the two original base64 strings are kept, so Raw can be fed back to Parse
                // later.
                file.Raw = serializer.Serialize(new Dictionary<string, object> {
                    { "payload", Convert.ToString(payloadObj) }, { "sig", Convert.ToString(sigObj) }});
                return file;
            } catch { return null; }
        }

        // ответ doh сшивается из кусков TXT
        internal static string FromDohAnswer(string text) {
            // Chunks are appended in answer order. An unquoted data value is taken whole; a quoted
            // one contributes each quoted piece with its backslash escapes removed. For example,
            // "ab" "c\"d" yields abc"d. If nothing is collected, the result is null.
            try {
                var obj = new JavaScriptSerializer().DeserializeObject(text)
                    as Dictionary<string, object>;
                object answers;
                if (obj == null || !obj.TryGetValue("Answer", out answers)
                    || !(answers is System.Collections.IEnumerable)) return null;
                var sb = new StringBuilder();
                foreach (object a in (System.Collections.IEnumerable)answers) {
                    var ansEntry = a as Dictionary<string, object>;
                    object data;
                    if (ansEntry == null || !ansEntry.TryGetValue("data", out data)) continue;
                    string one = Convert.ToString(data).Trim();
                    if (!one.StartsWith("\"", StringComparison.Ordinal)) { sb.Append(one); continue; }
                    foreach (Match m in Regex.Matches(one, "\"((?:[^\"\\\\]|\\\\.)*)\""))
                        sb.Append(Regex.Replace(m.Groups[1].Value, "\\\\(.)", "$1"));
                }
                return sb.Length > 0 ? sb.ToString() : null;
            } catch { return null; }
        }

        private static long Num(Dictionary<string, object> o, string key) {
            object v;
            long n;
            // Formatting with the invariant culture makes the parse culture-independent. A
            // fractional JSON number such as 1.5 fails long.TryParse and counts as 0.
            return !o.TryGetValue(key, out v) || v == null
                || !long.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), out n) ? 0 : n;
        }

        private static bool IsHttps(string url) {
            Uri u;
            // Requires an absolute URL with scheme https and empty user info.
            return Uri.TryCreate(url, UriKind.Absolute, out u)
                && u.Scheme == Uri.UriSchemeHttps && string.IsNullOrEmpty(u.UserInfo);
        }

        /// <summary>
        /// Each item is either an object with "base" and optional "ip", or a plain URL string. An
        /// object without "base" falls through to its ToString text, which IsHttps refuses.
        /// </summary>
        private static List<HostsEntry> Entries(Dictionary<string, object> body, string key) {
            var list = new List<HostsEntry>();
            object val;
            if (!body.TryGetValue(key, out val) || !(val is System.Collections.IEnumerable) || val is string) return list;
            foreach (object item in (System.Collections.IEnumerable)val) {
                var d = item as Dictionary<string, object>;
                string url = d != null && d.ContainsKey("base") ? Convert.ToString(d["base"]) : Convert.ToString(item);
                if (!IsHttps(url)) continue;
                string ip = d != null && d.ContainsKey("ip") ? Convert.ToString(d["ip"]) : "";
                IPAddress parsed;
                // An unparseable ip is cleared rather than rejecting the entry, so the base URL is
                // still kept.
                if (!string.IsNullOrEmpty(ip) && !IPAddress.TryParse(ip, out parsed)) ip = "";
                list.Add(new HostsEntry { Base = url.TrimEnd('/'), Ip = ip ?? "" });
            }
            return list;
        }

        // url допускается только из api и точно по [путь + "/"], не по подстроке
        internal static bool AllowsApiUrl(HostsFile file, Uri uri) {
            // Built-in bases are checked before the file's bases; the first match returns true.
            IEnumerable<string> all = BuiltinApi.Concat(file != null
                ? file.Api.Select(delegate (HostsEntry e) { return e.Base; })
                : Enumerable.Empty<string>());
            foreach (string b in all) {
                Uri bu;
                if (!Uri.TryCreate(b, UriKind.Absolute, out bu)) continue;
                // Scheme, port and host (ignoring case) must all equal the base's.
                if (!uri.Host.Equals(bu.Host, StringComparison.OrdinalIgnoreCase)
                    || uri.Port != bu.Port || uri.Scheme != bu.Scheme) continue;
                // The appended "/" stops a sibling path from matching. For a base ending in /api,
                // the path /api/x passes but /apix and a bare /api do not. A base with root path
                // becomes "/" and admits every path on that host.
                string path = bu.AbsolutePath.TrimEnd('/') + "/";
                if (uri.AbsolutePath.StartsWith(path, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        // зеркала кабинета без основного хоста и без дублей
        internal static List<string> CabinetMirrors(HostsFile file, string mainHost) {
            // File entries come before the built-in ones, so the file sets the order; duplicates
            // keep their first position.
            IEnumerable<string> all = (file != null
                ? file.Api.Select(delegate (HostsEntry e) { return e.Base; })
                : Enumerable.Empty<string>()).Concat(BuiltinApi);
            var res = new List<string>();
            foreach (string b in all) {
                Uri bu;
                if (!Uri.TryCreate(b, UriKind.Absolute, out bu) || bu.Scheme != Uri.UriSchemeHttps) continue;
                // Only bases whose path is exactly /cabinet (a trailing slash is allowed) count as
                // mirrors.
                if (bu.AbsolutePath.TrimEnd('/') != "/cabinet") continue;
                if (bu.Host.Equals(mainHost, StringComparison.OrdinalIgnoreCase)) continue;
                string origin = bu.GetLeftPart(UriPartial.Authority);
                if (!res.Contains(origin)) res.Add(origin);
            }
            // The page-only mirror is appended last if absent, and it is not compared with
            // mainHost.
            if (!res.Contains(CabinetPageOnlyMirror)) res.Add(CabinetPageOnlyMirror);
            return res;
        }

        // ip для url по хосту и префиксу пути
        internal static string IpFor(HostsFile file, Uri uri) {
            // Only the file's API entries carry an ip, so the built-in bases never yield one. The
            // result is "" when nothing matches.
            if (file == null) return "";
            foreach (HostsEntry e in file.Api) {
                if (string.IsNullOrEmpty(e.Ip)) continue;
                Uri bu;
                if (!Uri.TryCreate(e.Base, UriKind.Absolute, out bu)) continue;
                // Unlike AllowsApiUrl, scheme and port are not compared here, only the host and
                // the path prefix. The first matching entry wins.
                if (!uri.Host.Equals(bu.Host, StringComparison.OrdinalIgnoreCase)) continue;
                string path = bu.AbsolutePath.TrimEnd('/') + "/";
                if (uri.AbsolutePath.StartsWith(path, StringComparison.Ordinal)) return e.Ip;
            }
            return "";
        }
    }

    // ключи одного запроса к релею
    internal sealed class CdnKeys {
        public byte[] ResponseKey;
        public byte[] EphemeralPublic;
    }
}
