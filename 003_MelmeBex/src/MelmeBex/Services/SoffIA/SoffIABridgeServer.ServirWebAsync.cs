/*
 * Serves the web client bundled as embedded resources in this assembly. A request path is mapped
 * to a manifest resource name, its bytes are copied into memory, and they are sent with a content
 * type chosen by file extension. It returns false when no resource matches or anything throws, and
 * HandleConnectionAsync then answers 404.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Diagnostics2;

namespace MelmeBex.Services.SoffIA
{
    public sealed partial class SoffIABridgeServer
    {
        /// <summary>
        /// The extension lookup ignores case, so .HTML and .html get the same type. Unknown
        /// extensions fall back to application/octet-stream.
        /// </summary>
        private static readonly Dictionary<string, string> TiposWeb =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                [".html"] = "text/html; charset=utf-8",
                [".css"] = "text/css; charset=utf-8",
                [".js"] = "application/javascript; charset=utf-8",
                [".svg"] = "image/svg+xml",
                [".png"] = "image/png",
                [".ico"] = "image/x-icon",
                [".json"] = "application/json; charset=utf-8",
                [".webmanifest"] = "application/manifest+json; charset=utf-8"
            };

        private async Task<bool> ServirWebAsync(Stream s, string path)
        {
            try
            {
                // An empty path, which is what the root URL becomes after trailing slashes are
                // trimmed, serves index.html.
                var rel = string.IsNullOrEmpty(path) || path == "/" ? "index.html" : path.TrimStart('/');
                // Paths containing .. or a colon are refused with false before any lookup.
                if (rel.Contains("..") || rel.Contains(":")) return false;

                var asm = typeof(SoffIABridgeServer).Assembly;
                // Slashes turn into dots to form the resource name, so css/app.css looks up
                // MelmeBex.Services.SoffIA.Web.css.app.css.
                var recurso = "MelmeBex.Services.SoffIA.Web." + rel.Replace('/', '.');
                using (var fuente = asm.GetManifestResourceStream(recurso))
                {
                    if (fuente == null) return false;
                    using (var ms = new MemoryStream())
                    {
                        await fuente.CopyToAsync(ms).ConfigureAwait(false);
                        var ext = Path.GetExtension(rel);
                        var tipo = TiposWeb.TryGetValue(ext, out var t) ? t : "application/octet-stream";
                        await WriteResponseAsync(s, 200, tipo, ms.ToArray()).ConfigureAwait(false);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("SoffIA", "ServirWebAsync", ex);
                return false;
            }
        }
    }
}
