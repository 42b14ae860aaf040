/*
 * Serves one accepted TCP connection for exactly one request. It sniffs the first byte for a TLS
 * handshake and wraps the stream in SslStream when a certificate is loaded, then enforces
 * RequireTls. It reads and parses the HTTP request, and routes by path to the API handlers, the
 * WebSocket handler or the embedded web files. Every response carries Connection: close, and any
 * exception becomes a best-effort 500. The TcpClient and the SslStream are disposed when the
 * method ends.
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
        private async Task HandleConnectionAsync(TcpClient client, CancellationToken ct)
        {
            // Disabling Nagle lets the separate header and body writes go out without delay.
            client.NoDelay = true;
            using (client)
            {
                Stream stream = client.GetStream();
                SslStream ssl = null;
                bool secure = false;
                try
                {
                    // Without a certificate, or when the first byte is not a TLS record, the raw
                    // network stream is treated as plain HTTP.
                    if (_certificado != null && await PareceTlsAsync(client, ct).ConfigureAwait(false))
                    {
                        ssl = new SslStream(stream, leaveInnerStreamOpen: false);
                        // Server authentication uses no client certificate, TLS 1.2 only, and no
                        // revocation check.
                        await ssl.AuthenticateAsServerAsync(_certificado, false, ProtocolosSeguros, false).ConfigureAwait(false);
                        stream = ssl;
                        secure = true;
                    }

                    // Si se exige TLS se rechaza contestando, no cerrando la conexion.
                    if (!secure && Options.RequireTls)
                    {
                        Log?.Invoke("Rechazada conexion en claro (se exige TLS)");
                        await WriteResponseAsync(stream, 426, "text/plain",
                            Encoding.UTF8.GetBytes("upgrade required: use https"),
                            cors: true).ConfigureAwait(false);
                        return;
                    }

                    var req = await ReadHttpRequestAsync(stream, ct).ConfigureAwait(false);
                    // A null request means the peer sent nothing, the headers exceeded the limit,
                    // or the body was too large or cut short. The connection is then closed with
                    // no reply.
                    if (req == null) return;

                    // Only the part before the query is logged, so a token passed in the URL stays
                    // out of the log.
                    Log?.Invoke((secure ? "[TLS] " : "[claro] ") + req.Method + " " + req.Path.Split('?')[0]);
                    if (!secure)
                        ErrorLogger.LogException("SoffIA", "SoffIABridgeServer.HandleConnectionAsync",
                            "Conexion sin cifrar desde el movil: la contrasena y el token viajan legibles", null);

                    // CORS preflight
                    if (req.Method == "OPTIONS")
                    {
                        // The preflight answer is empty and carries only the CORS headers.
                        await WriteResponseAsync(stream, 204, null, null, cors: true).ConfigureAwait(false);
                        return;
                    }

                    // WebSocket
                    if (req.Path.StartsWith("/ws", StringComparison.OrdinalIgnoreCase) &&
                        req.Headers.TryGetValue("upgrade", out var up) &&
                        up.Equals("websocket", StringComparison.OrdinalIgnoreCase))
                    {
                        await HandleWebSocketAsync(stream, req, ct).ConfigureAwait(false);
                        return;
                    }

                    // The query and trailing slashes are dropped, so /api/ping/?x=1 routes as
                    // /api/ping. The root path becomes empty, which the web file server maps to
                    // index.html.
                    var path = req.Path.Split('?')[0].TrimEnd('/');

                    switch (path)
                    {
                        // Ping needs no token and reports the Revit version from the handler's
                        // LastInfo.
                        case "/api/ping":
                            await JsonAsync(stream, 200, D(
                                "ok", true,
                                "app", "SoffIA",
                                "v", "1.0.0",
                                "revit", _revitHandler.LastInfo.RevitVersion));
                            break;

                        // Auth and ping are the only API routes that do not require a bearer
                        // token.
                        case "/api/auth":
                            await HandleAuthAsync(stream, req);
                            break;

                        case "/api/commands":
                            await HandleCommandListAsync(stream, req);
                            break;

                        case "/api/audio":
                            await HandleAudioAsync(stream, req);
                            break;

                        case "/api/info":
                            await HandleInfoAsync(stream, req);
                            break;

                        case "/api/chat":
                            await HandleChatAsync(stream, req);
                            break;

                        case "/api/command":
                            await HandleCommandAsync(stream, req);
                            break;

                        case "/api/apikey":
                            await HandleApiKeyAsync(stream, req);
                            break;

                        default:
                            // Unknown paths are tried as embedded web files before falling back to
                            // 404.
                            if (!await ServirWebAsync(stream, path).ConfigureAwait(false))
                                await WriteResponseAsync(stream, 404, "text/plain",
                                    Encoding.UTF8.GetBytes("not found"));
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Log?.Invoke("ERR " + ex.Message);
                    ErrorLogger.LogException("SoffIA", "SoffIABridgeServer.HandleConnectionAsync", "Fallo atendiendo al movil", ex);
                    // The 500 write is itself guarded, because the stream may already be broken.
                    try { await WriteResponseAsync(stream, 500, "text/plain", Encoding.UTF8.GetBytes("internal error")); }
                    catch (Exception ex2) { ErrorLogger.LogException("SoffIA", "SoffIABridgeServer.HandleConnectionAsync", ex2); }
                }
                finally
                {
                    // Disposing the SslStream also closes the inner network stream, because
                    // leaveInnerStreamOpen is false.
                    try { ssl?.Dispose(); }
                    catch (Exception ex) { ErrorLogger.LogException("SoffIA", "SoffIABridgeServer.HandleConnectionAsync", ex); }
                }
            }
        }
    }
}
