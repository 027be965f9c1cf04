/*
 * Intercepts WebView2 requests to the cabinet host. It answers logout POSTs locally and serves
 * bootstrap documents. Other requests go through the direct or mirror handlers when those paths
 * are active, and anything unmatched goes to the network.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace BraroLin
{
    internal sealed partial class LanvilinForm : Form
    {
        /// <summary>
        /// Returning without setting a response lets WebView2 load the request normally.
        /// </summary>
        private async void ProxyCabinetRequest(object sender, CoreWebView2WebResourceRequestedEventArgs args)
        {
            Uri uri;
            try
            {
                uri = new Uri(args.Request.Uri);
            }
            catch
            {
                return; // Unparseable request: leave it to WebView2.
            }

            if (!uri.Host.Equals(CabinetRemoteHost, StringComparison.OrdinalIgnoreCase))
                return;

            // Only POST is answered locally, with an empty 204 that is never cached. Other methods
            // to this path pass through.
            if (uri.AbsolutePath.Equals("/cabinet/auth/logout", StringComparison.OrdinalIgnoreCase)
                && args.Request.Method.Equals("POST", StringComparison.OrdinalIgnoreCase))
            {
                args.Response = webView.CoreWebView2.Environment.CreateWebResourceResponse(
                    new MemoryStream(),
                    204,
                    "No Content",
                    "Cache-Control: no-store\r\n");
                return;
            }

            // Documents other than the desktop bootstrap load normally.
            if (args.ResourceContext == CoreWebView2WebResourceContext.Document)
            {
                if (IsRemoteCabinetDesktopBootstrap(uri))
                    await ServeDeferred(args, uri, () => ServeRemoteCabinetDesktopBootstrap(uri, args));
                return;
            }

            // Routing applies when direct or mirror mode is on. It also applies to API reads while
            // the direct listener is up.
            if (CabinetDirectActive()
                || CabinetMirrorActive()
                || (IsCabinetApiReadRequest(uri, args.ResourceContext, args.Request.Method)
                    && CabinetDirectListenerUp()))
            {
                // Fetch and XHR calls keep their method, headers and body on the routed paths;
                // other resources are plain reads of the current mirror.
                if (args.ResourceContext == CoreWebView2WebResourceContext.Fetch
                    || args.ResourceContext == CoreWebView2WebResourceContext.XmlHttpRequest)
                    await CabinetWebViewResourceRequestedAsync(uri, args);
                else
                    await ServeDeferred(args, uri, () => ServeCabinetResourceDirect(uri, args));
            }
        }
    }
}
