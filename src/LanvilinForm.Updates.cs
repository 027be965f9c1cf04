using System;
using System.Collections.Generic;
using System.Net;
using System.Windows.Forms;

namespace BraroLin
{
    internal sealed partial class LanvilinForm : Form
    {
        /// <summary>
        /// The routes an update check fetches a signed manifest over, in the order to try them.
        /// </summary>
        internal static class UpdateAsset
        {
            /// <summary>
            /// Direct first (a foreign system proxy is used, our own local one never, so a broken
            /// tunnel cannot stall it), then through the tunnel when it is up; both within
            /// UpdateMirror.BeforeMirrorMs so the rest still fit the budget. Then the named routes
            /// in the caller's order: "lanvilin" is the same path on each of our mirrors, "mirror"
            /// the fixed update mirror (no redirects), each within UpdateMirror.MirrorMs. Nothing
            /// is fetched until an attempt's Fetch runs.
            /// </summary>
            internal static IEnumerable<UpdateCheckAttempt> RoutesFor(string url, int timeoutMs, bool tunnelUp,
                IEnumerable<string> routes, IEnumerable<string> mirrors)
            {
                int beforeMirrorMs = Math.Min(timeoutMs, UpdateMirror.BeforeMirrorMs);
                int mirrorMs = Math.Min(timeoutMs, UpdateMirror.MirrorMs);
                yield return new UpdateCheckAttempt { Route = "direct",
                    Fetch = () => DownloadText(url, beforeMirrorMs, UpdateSystemProxyApplies(url)) };
                if (tunnelUp)
                    yield return new UpdateCheckAttempt { Route = "tunnel",
                        Fetch = () => DownloadText(url, beforeMirrorMs, new WebProxy("http://127.0.0.1:" + ProxyPort)) };
                string path = new Uri(url).AbsolutePath;
                foreach (string name in routes)
                {
                    if (name == "lanvilin" && mirrors != null)
                        foreach (string mirror in mirrors)
                        {
                            string copy = mirror.TrimEnd('/') + path;
                            yield return new UpdateCheckAttempt { Route = name, Fetch = () => DownloadText(copy, mirrorMs, false) };
                        }
                    string fixedMirror = name == "mirror" ? UpdateMirror.ManifestUrl(url) : null;
                    if (fixedMirror != null)
                        yield return new UpdateCheckAttempt { Route = name,
                            Fetch = () => DownloadText(fixedMirror, mirrorMs, null, false, false) };
                }
            }
        }
    }
}
