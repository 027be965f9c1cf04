using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace BraroLin
{
    /// <summary>
    /// Plain HTTP to the service API: a path such as /api/support/... is sent to each API base of
    /// the signed hosts list and then the built-in ones (those whose path ends in /api), in order,
    /// until one answers. Any answer is returned, whatever its status; null means none answered.
    /// </summary>
    internal sealed class DirectChannel
    {
        internal sealed class Reply
        {
            public int Status;
            public string BodyText = "";
        }

        private readonly HttpClient client;
        private readonly Func<HostsFile> hosts;

        internal DirectChannel(HttpClient client, Func<HostsFile> hosts)
        {
            this.client = client;
            this.hosts = hosts;
        }

        /// <summary>The full URLs a path goes to, in the order they are tried.</summary>
        internal static List<string> Urls(HostsFile file, string path)
        {
            var urls = new List<string>();
            IEnumerable<string> bases = (file != null ? file.Api.Select(e => e.Base) : Enumerable.Empty<string>()).Concat(HostsList.BuiltinApi);
            foreach (string b in bases)
            {
                string trimmed = b.TrimEnd('/');
                Uri bu;
                if (!Uri.TryCreate(trimmed, UriKind.Absolute, out bu) || !bu.AbsolutePath.EndsWith("/api", StringComparison.Ordinal)) continue;
                // The path carries its own /api, so it replaces the base's last segment.
                string url = trimmed.Substring(0, trimmed.Length - 4) + path;
                if (!urls.Contains(url)) urls.Add(url);
            }
            return urls;
        }

        internal async Task<Reply> SendRequest(string method, string path, string contentType, byte[] body,
            IEnumerable<KeyValuePair<string, string>> headers)
        {
            foreach (string url in Urls(hosts != null ? hosts() : null, path))
            {
                try
                {
                    using (var request = new HttpRequestMessage(new HttpMethod(method), url))
                    {
                        if (body != null)
                        {
                            request.Content = new ByteArrayContent(body);
                            if (!string.IsNullOrEmpty(contentType))
                                request.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
                        }
                        if (headers != null)
                            foreach (KeyValuePair<string, string> h in headers) request.Headers.TryAddWithoutValidation(h.Key, h.Value);
                        using (HttpResponseMessage response = await client.SendAsync(request).ConfigureAwait(false))
                        {
                            byte[] bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                            return new Reply { Status = (int)response.StatusCode, BodyText = Encoding.UTF8.GetString(bytes) };
                        }
                    }
                }
                catch (Exception)
                {
                    // Not answered here: the next base is tried.
                }
            }
            return null;
        }
    }
}
