/*
 * Serves a local HTTP endpoint on the first free port in a range and accepts each request on its
 * own background task. Every request must pass host, origin and token checks before it is routed
 * by method and path to the live-sync service. Start binds the listener and launches the accept
 * loop. Stop3 cancels the shared token and closes the listener, which ends the loop and ties off
 * pending waits. Request bodies are read whole into memory under a size cap and parsed as JSON,
 * and every reply goes through one helper that sets status, content type and length.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using App.Resources;
using MelmeBex.Mcp;
using Diagnostics2;

namespace Budgeting
{
    /// <summary>
    /// Servidor HTTP local para la sincronización en vivo: sólo atiende
    /// hosts y orígenes locales que presenten el token de acceso.
    /// </summary>
    internal sealed class LocalHttpServer
    {
        /// <summary>
        /// Secret that each request's authorization header is compared against; it is set once in
        /// the constructor.
        /// </summary>
        private readonly string _token;
        /// <summary>
        /// Active listener, or null when stopped; EnMarcha reads it.
        /// </summary>
        private HttpListener _escucha;
        /// <summary>
        /// Shared by the accept loop and every request handler; cancelling it in Stop3 reaches the
        /// event waits that were given its token.
        /// </summary>
        private CancellationTokenSource _cts;

        public LocalHttpServer(string token)
        {
            _token = token;
        }

        public int Puerto { get; private set; }
        public bool EnMarcha => _escucha != null && _escucha.IsListening;

        /// <summary>Levanta el listener probando hasta 20 puertos
        /// consecutivos a partir del puerto base.</summary>
        public void Start(int puertoBase)
        {
            Exception ultimoError = null;
            // Tries puertoBase through puertoBase + 19 and keeps the first port that binds, e.g.
            // 8080 to 8099 for a base of 8080.
            for (int i = 0; i < 20; i++)
            {
                var candidato = new HttpListener();
                int puerto = puertoBase + i;
                candidato.Prefixes.Add(string.Format(StringTable.ResourceString2364(), puerto));
                try
                {
                    // Start throws HttpListenerException when the prefix is taken or cannot be
                    // registered; the candidate is then closed and the next port tried.
                    candidato.Start();
                    _escucha = candidato;
                    Puerto = puerto;
                    _cts = new System.Threading.CancellationTokenSource();
                    // The accept loop runs detached, so Start returns as soon as the port is
                    // bound.
                    Task.Run(() => AcceptLoopAsync(candidato, _cts.Token));
                    ErrorLogger.LogException(StringTable.DecodedString239(),
                        string.Format(StringTable.ResourceString2365(), puerto));
                    return;
                }
                catch (HttpListenerException ex)
                {
                    ultimoError = ex;
                    candidato.Close();
                }
            }
            // Reached only when all 20 ports failed; the last bind error travels as the inner
            // exception.
            throw new InvalidOperationException(StringTable.ResourceString2366(),
                ultimoError);
        }

        public void Stop3()
        {
            // Each step tolerates null fields and already disposed objects, so calling Stop3 twice
            // or before Start does not throw. Stopping the listener makes the pending
            // GetContextAsync fail, which ends the accept loop.
            try { _cts?.Cancel(); } catch (ObjectDisposedException) { }
            try { _escucha?.Stop(); _escucha?.Close(); } catch (ObjectDisposedException) { }
            _escucha = null;
            // A port of 0 marks the server as stopped.
            Puerto = 0;
        }

        // ─────────────── bucle de aceptación ───────────────

        private async Task AcceptLoopAsync(HttpListener l, CancellationToken ct)
        {
            while (l.IsListening)
            {
                HttpListenerContext ctx;
                // Stopping or closing the listener, or cancellation, surfaces here as an exception
                // and ends the loop.
                try { ctx = await l.GetContextAsync().ConfigureAwait(false); }
                catch (Exception err) when (ct.IsCancellationRequested
                                            || err is HttpListenerException || err is ObjectDisposedException) { break; }

                // Each request gets its own task and is not awaited, so a long wait for events
                // never blocks new connections.
                _ = Task.Run(() => HandleContextAsync(ctx, ct));
            }
        }

        // Tope de la lectura de un POST — un cliente no puede forzar una
        // asignación ilimitada en un proceso embebido dentro de Revit.
        private const long MaxCuerpoBytes = 512L * 1024 * 1024;

        private async Task HandleContextAsync(HttpListenerContext ctx, CancellationToken ct)
        {
            var req = ctx.Request;
            var res = ctx.Response;
            try
            {
                // Anti DNS-rebinding + CSRF.
                if (!McpServer.HostValido(req.Headers[StringTable.GetString9085()]))
                { Respond(res, 403, StringTable.GetString9086(), StringTable.GetString9087()); return; }
                var origen = req.Headers[StringTable.GetString9088()];
                // When the header is absent the request passes; only a present value that fails
                // the local-origin test is rejected.
                if (!string.IsNullOrEmpty(origen) && !McpServer.OrigenLocal(origen))
                { Respond(res, 403, StringTable.GetString9089(), StringTable.GetString9087()); return; }

                // Host and origin are checked before the token, so a non-local host gets 403 even
                // with a valid token.
                if (!IsAuthorized(req.Headers[StringTable.GetString9090()]))
                { Respond(res, 401, StringTable.GetString9091(), StringTable.GetString9087()); return; }

                // Trailing slashes are trimmed, so a path with or without a final slash maps to
                // the same route key.
                var path = req.Url?.AbsolutePath.TrimEnd('/') ?? StringTable.DecodedString195();
                // Query parameter naming the session, which the route branches below check or
                // close.
                var ruta = req.QueryString[StringTable.ResourceString2318()];
                // The route key joins the HTTP method and the path, so the same path under another
                // method falls through to 404.
                var clave = req.HttpMethod + StringTable.DecodedString199() + path;

                if (clave == StringTable.GetString9092())
                {
                    // The parsed document is disposed as soon as the connect call returns.
                    using (var body = await ReadBodyAsync(req).ConfigureAwait(false))
                        Respond(res, 200, LiveSyncService.ConnectSketchupSession(body.RootElement), StringTable.CachedStringAt7333());
                }
                else if (clave == StringTable.GetString9093())
                {
                    // The body is read before the session check, so it is consumed even when the
                    // reply is 409.
                    using var body = await ReadBodyAsync(req).ConfigureAwait(false);
                    if (!LiveSyncService.IsActiveSession(ruta)) { Respond(res, 409, StringTable.ResourceString2319(), StringTable.GetString9087()); return; }
                    try
                    {
                        // A TimeoutException from the service becomes 503 with its message; any
                        // other failure reaches the outer 500 handler.
                        var metrado = await LiveSyncService.HandleRequestAsync(body).ConfigureAwait(false);
                        Respond(res, 200, metrado, StringTable.CachedStringAt7333());
                    }
                    catch (TimeoutException te) { Respond(res, 503, te.Message, StringTable.GetString9087()); }
                }
                else if (clave == StringTable.GetString9094())
                {
                    if (!LiveSyncService.IsActiveSession(ruta)) { Respond(res, 409, StringTable.ResourceString2319(), StringTable.GetString9087()); return; }
                    // A missing or non-numeric cursor leaves global at 0.
                    long.TryParse(req.QueryString[StringTable.GetString9096()], out var global);
                    // Passing the server's cancellation token ties this wait to Stop3.
                    var contenido = await LiveSyncService.WaitForEventsAsync(global, ct).ConfigureAwait(false);
                    Respond(res, 200, contenido, StringTable.CachedStringAt7333());
                }
                else if (clave == StringTable.GetString9095())
                {
                    // This route does not check that the session is active before disconnecting
                    // it.
                    LiveSyncService.DisconnectSession(ruta);
                    Respond(res, 200, StringTable.GetString9097(), StringTable.CachedStringAt7333());
                }
                else
                {
                    Respond(res, 404, StringTable.GetString9098(), StringTable.GetString9087());
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogError(StringTable.DecodedString239(),
                    StringTable.GetString9099() + req.Url?.AbsolutePath + StringTable.DecodedString180() + ex.Message);
                // Replying can itself fail, for example when the response was already closed; that
                // second error is only logged.
                try { Respond(res, 500, ex.Message, StringTable.GetString9087()); }
                catch (Exception ex2)
                {
                    ErrorLogger.LogException(StringTable.DecodedString239(), StringTable.GetString9100(), ex2);
                }
            }
        }

        /// <summary>Lee el POST completo (con tope) y retorna su JSON.</summary>
        private static async Task<JsonDocument> ReadBodyAsync(HttpListenerRequest req)
        {
            // ContentLength64 is -1 when no length is declared, so this early check only rejects
            // bodies that announce more than 512 MiB (536,870,912 bytes). The check in the copy
            // loop stops bodies with no declared length before they pass the cap.
            if (req.ContentLength64 > MaxCuerpoBytes)
                throw new InvalidOperationException(StringTable.GetString9101());
            using var mem = new MemoryStream();
            var buffer = new byte[81920];
            int leidos;
            while ((leidos = await req.InputStream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
            {
                if (mem.Length + leidos > MaxCuerpoBytes)
                    throw new InvalidOperationException(StringTable.GetString9101());
                mem.Write(buffer, 0, leidos);
            }
            // Rewinds the buffer so parsing starts at the first byte.
            mem.Position = 0;
            // Nesting deeper than 64 levels makes Parse throw. The caller owns the returned
            // document and must dispose it.
            return JsonDocument.Parse(mem, new JsonDocumentOptions { MaxDepth = 64 });
        }

        private static void Respond(HttpListenerResponse res, int estado, string texto,
                                     string mime = "text/plain")
        {
            var bytes = Encoding.UTF8.GetBytes(texto);
            res.StatusCode = estado;
            res.ContentType = mime + StringTable.ResourceString2367();
            // The length is set before writing, and closing the output stream sends the reply. An
            // empty text still sends headers with a length of 0.
            res.ContentLength64 = bytes.Length;
            if (bytes.Length > 0) res.OutputStream.Write(bytes, 0, bytes.Length);
            res.OutputStream.Close();
        }

        /// <summary>Igualdad de tiempo constante (no-Linq) para el token:
        /// char-a-char aborta al primer fallo y abre una side-channel en LAN.</summary>
        private bool IsAuthorized(string header)
        {
            // A missing header, or one without the expected scheme prefix (compared
            // case-insensitively), is rejected before any token bytes are compared.
            if (string.IsNullOrEmpty(header) || !header.StartsWith(StringTable.ResourceString2368(), StringComparison.OrdinalIgnoreCase))
                return false;
            var dado = Encoding.UTF8.GetBytes(header.Substring(7).Trim());
            var esperado = Encoding.UTF8.GetBytes(_token);
            // Starting from the XOR of the lengths makes tokens of different length fail even when
            // one is a prefix of the other. Each byte pair is then OR-ed in; e.g. a given abd
            // against an expected abc adds 'c'^'d' = 7, so dif is nonzero.
            int dif = dado.Length ^ esperado.Length;
            for (int i = 0; i < Math.Min(dado.Length, esperado.Length); i++)
                dif |= dado[i] ^ esperado[i];
            return dif == 0;
        }

    }
}
