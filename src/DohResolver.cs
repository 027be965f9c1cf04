using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Web.Script.Serialization;

namespace BraroLin {
    /// <summary>
    /// Resolves a host's IPv4 addresses over DNS-over-HTTPS (the JSON API of the resolvers in
    /// HostsList.DohUrls), for networks whose own DNS answers cannot be trusted.
    /// </summary>
    internal sealed class DohResolver {
        readonly HttpClient client;
        readonly int timeoutMs;

        internal DohResolver(HttpClient client, int timeoutMs) {
            this.client = client;
            this.timeoutMs = timeoutMs;
        }

        /// <summary>
        /// The A records of the first resolver that gives any, in its order; empty when none
        /// does. A resolver that fails or times out is passed over.
        /// </summary>
        internal string[] Resolve(string host) {
            foreach (string url in HostsList.DohUrls) {
                string endpoint = new Uri(url).GetLeftPart(UriPartial.Path);
                try {
                    using (var request = new HttpRequestMessage(HttpMethod.Get, endpoint + "?name=" + Uri.EscapeDataString(host) + "&type=A"))
                    using (var cancel = new System.Threading.CancellationTokenSource(timeoutMs)) {
                        request.Headers.TryAddWithoutValidation("Accept", "application/dns-json");
                        using (HttpResponseMessage response = client.SendAsync(request, cancel.Token).GetAwaiter().GetResult()) {
                            if (!response.IsSuccessStatusCode) continue;
                            string[] found = AddressesOf(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
                            if (found.Length > 0) return found;
                        }
                    }
                } catch (Exception) {
                }
            }
            return new string[0];
        }

        /// <summary>IPv4 addresses of the type 1 (A) answers of a DNS JSON reply, without repeats.</summary>
        internal static string[] AddressesOf(string json) {
            var found = new List<string>();
            try {
                var reply = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
                object answers;
                if (reply == null || !reply.TryGetValue("Answer", out answers) || !(answers is System.Collections.IEnumerable)) return found.ToArray();
                foreach (object item in (System.Collections.IEnumerable)answers) {
                    var answer = item as Dictionary<string, object>;
                    object type, data;
                    IPAddress ip;
                    if (answer == null || !answer.TryGetValue("type", out type) || Convert.ToString(type) != "1"
                        || !answer.TryGetValue("data", out data) || !IPAddress.TryParse(Convert.ToString(data), out ip)
                        || ip.AddressFamily != AddressFamily.InterNetwork) continue;
                    if (!found.Contains(ip.ToString())) found.Add(ip.ToString());
                }
            } catch (ArgumentException) {
            } catch (InvalidOperationException) {
            }
            return found.ToArray();
        }
    }
}
