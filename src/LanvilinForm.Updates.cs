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
            /// The named sources in the caller's order. "lanvilin", the manifest's own host: direct
            /// (a foreign system proxy is used, our own local one never, so a broken tunnel cannot
            /// stall it), then through the tunnel when it is up, both within
            /// UpdateMirror.BeforeMirrorMs so the rest still fit the budget. "mirror": the release
            /// host once more, directly with the whole timeout ("github", the attempt the caller lets
            /// the mirrors wait on), then the same path on each mirror (no redirects) within
            /// UpdateMirror.MirrorMs. Nothing is fetched until an attempt's Fetch runs.
            /// </summary>
            internal static IEnumerable<UpdateCheckAttempt> RoutesFor(string url, int timeoutMs, bool tunnelUp,
                IEnumerable<string> routes, IEnumerable<string> mirrors)
            {
                int beforeMirrorMs = Math.Min(timeoutMs, UpdateMirror.BeforeMirrorMs);
                int mirrorMs = Math.Min(timeoutMs, UpdateMirror.MirrorMs);
                string path = new Uri(url).AbsolutePath;
                foreach (string name in routes)
                {
                    if (name == "lanvilin")
                    {
                        yield return new UpdateCheckAttempt { Route = "direct",
                            Fetch = () => DownloadText(url, beforeMirrorMs, UpdateSystemProxyApplies(url)) };
                        if (tunnelUp)
                            yield return new UpdateCheckAttempt { Route = "tunnel",
                                Fetch = () => DownloadText(url, beforeMirrorMs, new WebProxy("http://127.0.0.1:" + ProxyPort)) };
                    }
                    else if (name == "mirror" && mirrors != null)
                    {
                        yield return new UpdateCheckAttempt { Route = "github", Fetch = () => DownloadText(url, timeoutMs, false) };
                        foreach (string mirror in mirrors)
                        {
                            string copy = mirror.TrimEnd('/') + path;
                            yield return new UpdateCheckAttempt { Route = "mirror",
                                Fetch = () => DownloadText(copy, mirrorMs, null, false, false) };
                        }
                    }
                }
            }
        }
    }
}
