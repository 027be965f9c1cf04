using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;

namespace BraroLin {
    /// <summary>
    /// A fetched answer whose body has already been read in full, so it can be handed to the web
    /// view or turned into a CabinetFetch after the connection is gone. Disposing it disposes the
    /// underlying message.
    /// </summary>
    internal sealed class HttpResponse : IDisposable {
        internal readonly HttpResponseMessage Message;
        internal readonly byte[] Body;
        internal readonly ResponseHeaders Headers;

        internal HttpResponse(HttpResponseMessage message, byte[] body) {
            Message = message;
            Body = body ?? new byte[0];
            Headers = new ResponseHeaders(message);
        }

        internal HttpStatusCode StatusCode { get { return Message.StatusCode; } }
        internal string ReasonPhrase { get { return Message.ReasonPhrase ?? ""; } }
        internal bool IsSuccessStatusCode { get { return Message.IsSuccessStatusCode; } }
        internal HttpRequestMessage Request { get { return Message.RequestMessage; } }

        /// <summary>
        /// The body as text in the charset the answer names, UTF-8 when it names none or one this
        /// runtime does not know.
        /// </summary>
        internal string BodyText() {
            Encoding encoding = Encoding.UTF8;
            try {
                string charset = Message.Content != null && Message.Content.Headers.ContentType != null
                    ? Message.Content.Headers.ContentType.CharSet : null;
                if (!string.IsNullOrEmpty(charset)) encoding = Encoding.GetEncoding(charset.Trim('"'));
            } catch (ArgumentException) { }
            return encoding.GetString(Body);
        }

        public void Dispose() {
            Message.Dispose();
        }

        /// <summary>The header lines of the message and of its content, in that order.</summary>
        internal sealed class ResponseHeaders {
            readonly HttpResponseMessage message;

            internal ResponseHeaders(HttpResponseMessage message) {
                this.message = message;
            }

            /// <summary>
            /// One pair per value, without the lines HttpMinus always drops and the ones minus
            /// adds, so the pairs can be restated to the web view over the body already read.
            /// </summary>
            internal IEnumerable<KeyValuePair<string, string>> Restate(HttpMinus minus = null) {
                minus = minus ?? new HttpMinus();
                IEnumerable<KeyValuePair<string, IEnumerable<string>>> all = message.Headers;
                if (message.Content != null) all = all.Concat(message.Content.Headers);
                foreach (KeyValuePair<string, IEnumerable<string>> header in all) {
                    if (minus.Drops(header.Key)) continue;
                    foreach (string value in header.Value)
                        yield return new KeyValuePair<string, string>(header.Key, value);
                }
            }
        }
    }

    /// <summary>
    /// The header names left out when a fetched answer is restated: the transfer encoding, content
    /// encoding and length, which no longer describe a body that was decoded and read in full,
    /// plus any names given.
    /// </summary>
    internal sealed class HttpMinus {
        readonly HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "Transfer-Encoding", "Content-Encoding", "Content-Length"
        };

        internal HttpMinus(params string[] more) {
            foreach (string name in more) names.Add(name);
        }

        internal bool Drops(string name) {
            return names.Contains(name);
        }

        /// <summary>
        /// The header block of a raw HTTP answer carrying body: the given lines, less the ones
        /// HttpMinus always drops, then the body's UTF-8 length and the blank line that ends the
        /// block. Lines with CR or LF in the value are left out so they cannot add lines.
        /// </summary>
        internal static string StringifyHeaders(IEnumerable<KeyValuePair<string, string>> headers, string body) {
            var minus = new HttpMinus();
            var text = new StringBuilder();
            foreach (KeyValuePair<string, string> header in headers) {
                if (minus.Drops(header.Key) || (header.Value ?? "").IndexOfAny(new[] { '\r', '\n' }) >= 0) continue;
                text.Append(header.Key).Append(": ").Append(header.Value).Append("\r\n");
            }
            text.Append("Content-Length: ").Append(Encoding.UTF8.GetByteCount(body ?? "")).Append("\r\n");
            return text.Append("\r\n").ToString();
        }
    }
}
