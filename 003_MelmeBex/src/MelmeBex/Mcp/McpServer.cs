/*
 * Runs the MCP endpoint as an HttpListener bound to 127.0.0.1. Iniciar binds the first free port
 * of 20 consecutive ones and starts a background accept loop, and each request is handled on its
 * own task. The handler checks Host, then Origin, then the bearer token, all before routing or
 * reading the body. It then serves /health, or passes the POST body to McpProtocol. A session is
 * stored when initialize succeeds, in a bounded concurrent dictionary, and leaves it through
 * DELETE or eviction. Detener cancels the shared token and closes the listener, which ends the
 * loop and cuts off requests in progress.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MelmeBex.Mcp
{
    /// <summary>
    /// El servidor del protocolo: atiende a un cliente MCP por HTTP en el puerto local que se le dé.
    ///
    /// Lo que importa no es el tráfico —son peticiones minúsculas— sino la identidad de quien llega.
    /// Por eso se exigen el bucle invertido, un <c>Host</c> que lo nombre, un <c>Origin</c> local si
    /// lo hay y la clave de acceso. Sin la clave, cualquier página abierta en el mismo ordenador podría
    /// cruzar el navegador y manejar el Revit del departamento.
    /// </summary>
    public sealed class McpServer : IDisposable
    {
        /// <summary>
        /// 4 MiB. It is checked against the declared Content-Length and again while the body is
        /// read.
        /// </summary>
        private const int MaxCuerpoBytes = 4 * 1024 * 1024;
        /// <summary>
        /// The session cap applied by Recordar.
        /// </summary>
        private const int MaxSesiones = 256;

        private readonly McpProtocol _protocolo;
        private readonly string _token;
        private readonly Action<string>? _log;
        /// <summary>
        /// Session ids are compared ordinally, so they must match exactly.
        /// </summary>
        private readonly ConcurrentDictionary<string, McpSesion> _sesiones = new ConcurrentDictionary<string, McpSesion>(StringComparer.Ordinal);

        private HttpListener? _escucha;
        private CancellationTokenSource? _cts;

        public McpServer(McpProtocol protocolo, string token, Action<string>? log = null)
        {
            _protocolo = protocolo;
            _token = token;
            _log = log;
        }

        /// <summary>
        /// Reset to 0 by Detener.
        /// </summary>
        public int Puerto { get; private set; }
        public bool EnMarcha => _escucha != null && _escucha.IsListening;

        /// <summary>
        /// Arranca el servidor. Si el puerto preferido está ocupado prueba los siguientes en vez de
        /// fallar: varias sesiones de Revit no deben pelearse por una ranura, que para eso está el
        /// registro de instancias.
        /// </summary>
        /// <returns>El puerto en el que ha quedado escuchando.</returns>
        public int Iniciar(int puertoPreferido)
        {
            // A second call returns the current port without binding again.
            if (EnMarcha) return Puerto;

            Exception? ultimo = null;
            for (int intento = 0; intento < 20; intento++)
            {
                // With 47821 preferred, the ports tried are 47821 through 47840.
                int puerto = puertoPreferido + intento;
                var l = new HttpListener();
                l.Prefixes.Add($"http://127.0.0.1:{puerto}/");
                try
                {
                    l.Start();
                    _escucha = l;
                    Puerto = puerto;
                    // The token source exists before the loop starts, so Detener can always cancel
                    // the loop it started.
                    _cts = new CancellationTokenSource();
                    _ = Task.Run(() => BucleAsync(l, _cts.Token));
                    _log?.Invoke($"Servidor MCP escuchando en 127.0.0.1:{puerto}");
                    return puerto;
                }
                catch (HttpListenerException e)
                {
                    ultimo = e;
                    // The failed listener is closed before the next port is tried.
                    l.Close();
                }
            }
            // The last bind error is kept as the inner exception.
            throw new InvalidOperationException("No se encontró un puerto libre para el servidor MCP.", ultimo);
        }

        public void Detener()
        {
            // Cancelling first stops the loop and the linked per-request tokens; closing the
            // listener then breaks the pending GetContextAsync.
            try { _cts?.Cancel(); } catch (ObjectDisposedException) { }
            try { _escucha?.Stop(); _escucha?.Close(); } catch (ObjectDisposedException) { }
            _escucha = null;
            Puerto = 0;
        }

        public void Dispose() => Detener();

        private async Task BucleAsync(HttpListener l, CancellationToken ct)
        {
            // The loop ends on cancellation, on a stopped listener, or on the exceptions below.
            while (!ct.IsCancellationRequested && l.IsListening)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = await l.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    break;  // apagado
                }

                // Por peticiones y sin bloquear la escucha: un cliente colgado no tiene por qué
                // dejar sin servicio al resto.
                _ = Task.Run(() => AtenderAsync(ctx, ct), ct);
            }
        }

        /// <summary>
        /// Guarda una sesión con un límite: los clientes no siempre cierran su sesión, así que sin
        /// tope el conjunto crece hasta el final de la sesión de Revit.
        /// </summary>
        private void Recordar(McpSesion sesion)
        {
            // With 256 stored, Take(256 - 256 + 1) removes the single oldest session, making room
            // for the new one.
            if (_sesiones.Count >= MaxSesiones)
            {
                // Se expulsan las más viejas hasta dejar sitio a la nueva.
                foreach (var vieja in _sesiones.Values
                    .OrderBy(s => s.Creada)
                    .Take(_sesiones.Count - MaxSesiones + 1)
                    .ToList())
                    _sesiones.TryRemove(vieja.Id, out _);
            }
            // The indexer replaces any entry with the same id instead of throwing.
            _sesiones[sesion.Id] = sesion;
            _log?.Invoke("Cliente MCP conectado: " + sesion.Cliente);
        }

        /// <summary>Nombre del cliente que abrió esta sesión, si sigue viva.</summary>
        public string? ClienteDeSesion(string id) =>
            _sesiones.TryGetValue(id, out var s) ? s.Cliente : null;

        // ------------------------------------------------------------------ HTTP

        private static async Task<string> LeerCuerpoAsync(HttpListenerRequest req)
        {
            using (var ms = new MemoryStream())
            {
                var buffer = new byte[16384];
                int n;
                // The size is checked after each chunk, so a body without a Content-Length, or
                // with a false one, is cut off just past 4 MiB.
                while ((n = await req.InputStream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                {
                    ms.Write(buffer, 0, n);
                    if (ms.Length > MaxCuerpoBytes) throw new InvalidOperationException("Cuerpo demasiado grande.");
                }
                // The body is decoded as UTF-8 whatever the request's declared charset.
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        /// <summary>
        /// Sets the length before writing and closes the output stream, which ends the response, so
        /// it must be called once per request.
        /// </summary>
        private static void Responder(HttpListenerResponse resp, int estado, string texto, string tipo = "text/plain")
        {
            resp.StatusCode = estado;
            byte[] b = Encoding.UTF8.GetBytes(texto);
            resp.ContentType = tipo + "; charset=utf-8";
            resp.ContentLength64 = b.Length;
            // Empty bodies skip the write, as the DELETE and 202 replies need.
            if (b.Length > 0) resp.OutputStream.Write(b, 0, b.Length);
            resp.OutputStream.Close();
        }

        internal bool TokenValido(string? cabecera)
        {
            // The scheme is matched case-insensitively, so "bearer x" is accepted, and whitespace
            // around the token is trimmed.
            if (string.IsNullOrEmpty(cabecera) || !cabecera!.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return false;
            string recibido = cabecera.Substring("Bearer ".Length).Trim();
            return IgualesEnTiempoConstante(recibido, _token);
        }

        internal static bool HostValido(string? host)
        {
            if (string.IsNullOrEmpty(host)) return false;              // HTTP/1.1 sin Host no vale
            string h = host!;
            // Cuts everything after the last colon, so "localhost:47821" becomes "localhost"; p >
            // 0 leaves a value that starts with ":" untouched.
            int p = h.LastIndexOf(':');
            if (p > 0) h = h.Substring(0, p);                          // quitar el puerto
            return h == "127.0.0.1" || h.Equals("localhost", StringComparison.OrdinalIgnoreCase);
        }

        internal static bool OrigenLocal(string origen)
        {
            // An Origin that does not parse as an absolute URI, such as "null", is rejected.
            if (!Uri.TryCreate(origen, UriKind.Absolute, out Uri uri)) return false;
            return uri.Host == "127.0.0.1" || uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IgualesEnTiempoConstante(string a, string b)
        {
            // Comparación sin cortocircuito: el tiempo no delata cuántos caracteres han acertado.
            byte[] x = Encoding.UTF8.GetBytes(a), y = Encoding.UTF8.GetBytes(b);
            // A length difference alone makes d non-zero, so a token that only shares a prefix
            // never matches; the loop runs over the shorter length.
            int d = x.Length ^ y.Length;
            for (int i = 0; i < Math.Min(x.Length, y.Length); i++) d |= x[i] ^ y[i];
            return d == 0;
        }

        private async Task AtenderAsync(HttpListenerContext ctx, CancellationToken ct)
        {
            HttpListenerRequest req = ctx.Request;
            HttpListenerResponse resp = ctx.Response;
            try
            {
                // All three checks run before the body is read, so a rejected caller never makes
                // the server buffer up to 4 MiB.
                if (!HostValido(req.Headers["Host"]))
                {
                    Responder(resp, (int)HttpStatusCode.Forbidden, "Host no permitido.");
                    return;
                }
                // El Host descarta el DNS rebinding (un dominio resolviéndose a 127.0.0.1); el
                // `Origin`, que fija el navegador, descarta las páginas web ajenas.
                string? origen = req.Headers["Origin"];
                if (!string.IsNullOrEmpty(origen) && !OrigenLocal(origen!))
                {
                    Responder(resp, (int)HttpStatusCode.Forbidden, "Origen no permitido.");
                    return;
                }
                if (!TokenValido(req.Headers["Authorization"]))
                {
                    // The challenge header is added before Responder, because headers cannot
                    // change once the body is written.
                    resp.AddHeader("WWW-Authenticate", "Bearer realm=\"evvilin-revit\"");
                    Responder(resp, (int)HttpStatusCode.Unauthorized, "Falta la clave de acceso o no es válida.");
                    return;
                }

                string ruta = req.Url?.AbsolutePath ?? "/";
                // /health also requires the token, since the checks above cover every path.
                if (ruta == "/health" && req.HttpMethod == "GET")
                {
                    Responder(resp, (int)HttpStatusCode.OK, "{\"ok\":true}", "application/json");
                    return;
                }
                // Both "/mcp" and "/mcp/" are accepted; anything else gets 404.
                if (ruta != "/mcp" && ruta != "/mcp/")
                {
                    Responder(resp, (int)HttpStatusCode.NotFound, "No encontrado.");
                    return;
                }

                string? idSesion = req.Headers["Mcp-Session-Id"];
                switch (req.HttpMethod)
                {
                    case "POST":
                        break;
                    case "DELETE":
                        // An unknown or missing session id still gets 200, so closing twice is
                        // harmless.
                        if (idSesion != null) _sesiones.TryRemove(idSesion, out _);
                        Responder(resp, (int)HttpStatusCode.OK, string.Empty);
                        return;
                    default:
                        resp.AddHeader("Allow", "POST, DELETE");
                        Responder(resp, (int)HttpStatusCode.MethodNotAllowed, "Use POST.");
                        return;
                }

                // This covers evicted and deleted sessions too; a 404 tells the client to start
                // again with initialize.
                if (idSesion != null && !_sesiones.ContainsKey(idSesion))
                {
                    Responder(resp, (int)HttpStatusCode.NotFound, "Sesión desconocida: inicie una nueva.");
                    return;
                }

                // ContentLength64 is -1 when the length is unknown, which passes here and leaves
                // the limit to LeerCuerpoAsync.
                if (req.ContentLength64 > MaxCuerpoBytes)
                {
                    Responder(resp, (int)HttpStatusCode.RequestEntityTooLarge, "Cuerpo demasiado grande.");
                    return;
                }
                string cuerpo = await LeerCuerpoAsync(req).ConfigureAwait(false);

                // A request without an id gets a new, temporary session that is discarded unless
                // initialize succeeds on it.
                McpSesion sesion = (idSesion != null && _sesiones.TryGetValue(idSesion, out McpSesion? previa))
                    ? previa
                    : new McpSesion();
                // Stored sessions are already initialized, so only a new session can become
                // eligible for storing.
                bool esNueva = !sesion.Inicializada;

                // Cancelación enlazada a la del servidor: al apagarlo se corta la petición en curso.
                using (var cancelacion = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    string? respuesta = await _protocolo.HandleAsync(cuerpo, sesion, cancelacion.Token).ConfigureAwait(false);
                    // The session is stored and its id returned only when this very request marked
                    // it initialized.
                    if (esNueva && sesion.Inicializada)
                    {
                        Recordar(sesion);
                        resp.AddHeader("Mcp-Session-Id", sesion.Id);
                    }
                    // A null answer, as for a notification, gets 202 with an empty body.
                    if (respuesta == null)
                    {
                        Responder(resp, (int)HttpStatusCode.Accepted, string.Empty);
                        return;
                    }
                    Responder(resp, (int)HttpStatusCode.OK, respuesta, "application/json");
                }
            }
            catch (Exception e)
            {
                _log?.Invoke("Error atendiendo una petición MCP: " + e.Message);
                // Writing the 500 may itself fail if a response was already sent, so that error is
                // swallowed.
                try { Responder(ctx.Response, (int)HttpStatusCode.InternalServerError, "Error interno."); } catch (Exception) { }
            }
        }
    }
}
