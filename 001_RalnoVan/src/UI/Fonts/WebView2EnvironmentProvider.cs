/*
 * Options for the add-in's WebView2 environments, made in one place so every web view of the add-in
 * starts its browser the same way.
 */
using Microsoft.Web.WebView2.Core;

namespace RalnoVan.UI.Fonts
{
    public static class WebView2EnvironmentProvider
    {
        /// <summary>Opciones por defecto del entorno; el llamador ajusta lo suyo.</summary>
        public static CoreWebView2EnvironmentOptions CreateOptions() => new CoreWebView2EnvironmentOptions();
    }
}
