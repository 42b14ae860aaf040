/*
 * Checks a WebSocket upgrade request by authenticating a token taken from the query string and
 * requiring the Sec-WebSocket-Key header. It then always answers 501 with a JSON error, so no live
 * channel is opened and no client is added.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Diagnostics2;

namespace MelmeBex.Services.SoffIA
{
    public sealed partial class SoffIABridgeServer
    {
        private async Task HandleWebSocketAsync(Stream stream, HttpRequest req, CancellationToken ct)
        {
            string token = "";
            int q = req.Path.IndexOf('?');
            if (q >= 0)
            {
                // The query is parsed by hand. Each &-separated pair whose name is token, in any
                // case, overwrites the token, so the last one wins. The value is percent-decoded,
                // so token=a%2Bb yields a+b.
                var pairs = req.Path.Substring(q + 1).Split('&');
                foreach (var p in pairs)
                {
                    int eq = p.IndexOf('=');
                    if (eq > 0 && p.Substring(0, eq).Equals("token", StringComparison.OrdinalIgnoreCase))
                        token = Uri.UnescapeDataString(p.Substring(eq + 1));
                }
            }

            // Unlike the REST routes, which read an Authorization header, this route accepts the
            // token only from the URL. The store also returns the device id tied to it.
            if (string.IsNullOrEmpty(token) || !_tokens.EsValido(token, out var deviceId))
            {
                await WriteResponseAsync(stream, 401, "text/plain", Encoding.UTF8.GetBytes("unauthorized"));
                return;
            }

            // The lookup ignores case, because HttpRequest.Headers uses a case-insensitive
            // comparer.
            if (!req.Headers.TryGetValue("sec-websocket-key", out var key))
            {
                await WriteResponseAsync(stream, 400, "text/plain", Encoding.UTF8.GetBytes("missing key"));
                return;
            }

            Log?.Invoke("WebSocket no disponible en esta version de Revit (requiere 2025+)");
            ErrorLogger.LogException("SoffIA", "SoffIABridgeServer.HandleWebSocketAsync",
                "El movil pidio canal en vivo y esta version de Revit no lo soporta; usara /api/chat sin recibir avisos del asistente",
                null);
            await WriteResponseAsync(stream, 501, "application/json",
                Encoding.UTF8.GetBytes("{\"error\":\"websocket_unsupported\",\"message\":\"El canal en vivo requiere Revit 2025 o superior. Usa /api/chat y /api/command.\"}"))
                .ConfigureAwait(false);
        }
    }
}
