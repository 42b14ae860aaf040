/*
 * Points a web view at its page folder: the folder is served under a virtual host named after the
 * folder (the runtime profile), so the page is opened as https://<profile>/ui/index.html.
 */
using System.IO;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace RalnoVan.Services.IngEstruc
{
    public static class WebView2BootstrapService
    {
        public static void Bootstrap(WebView2 web, string assetsDir)
            => web.CoreWebView2.SetVirtualHostNameToFolderMapping(
                new DirectoryInfo(assetsDir).Name, assetsDir, CoreWebView2HostResourceAccessKind.Allow);
    }
}
