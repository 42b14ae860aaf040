/*
 * Keeps one WebSocket open to a relay and answers the requests it forwards. A background loop
 * connects, reads until the link drops, then retries after a wait that grows. Each incoming
 * message is decoded on its own task: pairing codes and revocations are raised as events, and tool
 * requests go through McpProtocol with a session kept per client. Replies pass through a single
 * send gate, which splits large messages into parts. The loop and the send path share `_ws`, so
 * sending only works while a connection is live.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MelmeBex.Mcp;

/// <summary>
/// Cliente del puente remoto: mantiene el WebSocket con el relé, envía el emparejamiento y, ya
/// emparejado, atiende las peticiones que el móvil reenvía (invocando la herramienta de
/// siempre a través del protocolo).
///
/// Los mensajes recibidos se atienden en paralelo, y el envío al relé se serializa para no
/// mezclar mensajes en un mismo socket.
/// </summary>
public sealed class McpRemoto
{
    private readonly Func<Uri, CancellationToken, Task<WebSocket?>> _conectar;
    private readonly Func<string, IToolProvider> _proveedorPara;
    private readonly string _version;
    private readonly McpProtocol.Auditor? _auditor;

    // Sesiones por cliente, envío serializado y estado de la conexión.
    private readonly ConcurrentDictionary<string, McpSesion> _sesiones = new();
    /// <summary>
    /// One slot, so only one sender writes to the socket at a time and the parts of a split reply
    /// are never interleaved with another message.
    /// </summary>
    private readonly SemaphoreSlim _envio = new(1, 1);
    /// <summary>
    /// Null means the loop is not running; Iniciar starts it only in that case, and Detener sets it
    /// back so the loop can be started again.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Only the loop sets this, while a connection is live, and it clears it when the link drops;
    /// EnviarAsync throws while it is null.
    /// </summary>
    private WebSocket? _ws;

    public McpRemoto(
        Uri rele,
        Func<Uri, CancellationToken, Task<WebSocket?>> conectar,
        Func<string, IToolProvider> proveedorPara,
        string version,
        McpProtocol.Auditor? auditor)
    {
        Rele = rele;
        _conectar = conectar;
        _proveedorPara = proveedorPara;
        _version = version;
        _auditor = auditor;
    }

    public Uri Rele { get; }
    public EstadoRemoto Estado { get; private set; } = EstadoRemoto.Apagado;

    /// <summary>El código de emparejamiento recibido y su caducidad, ya en la hora local.</summary>
    public event Action<string, DateTime>? CodigoRecibido;

    /// <summary>Se ha revocado el dispositivo con <paramref name="renovaciones"/> renovaciones hechas.</summary>
    public event Action<int>? Revocado;

    /// <summary>El estado de la conexión ha cambiado.</summary>
    public event Action? EstadoCambio;

    // ------------------------------------------------------------------ bucle de vida ---

    /// <summary>Arranca el bucle de conexión (idempotente). Si no hay licencia vigente o el relé no
    /// está permitido, se queda en espera y reintenta despacio.</summary>
    public void Iniciar()
    {
        if (_cts != null) return;
        var cts = new CancellationTokenSource();
        _cts = cts;
        // The token is captured from the local variable, so a loop started after Detener gets its
        // own token rather than the cleared field.
        _ = Task.Run(() => BucleAsync(cts.Token));
    }

    /// <summary>Cierra la conexión y detiene el bucle.</summary>
    public void Detener()
    {
        _cts?.Cancel();
        _cts = null;
        // Aborting makes a pending ReceiveAsync fail, which ends LeerAsync. Errors are ignored
        // because the socket may already be disposed.
        try { _ws?.Abort(); } catch (Exception) { }
        Cambiar(EstadoRemoto.Apagado);
    }

    /// <summary>Pide un código de emparejamiento para que el móvil se vincule.</summary>
    public Task PedirCodigoAsync() => EnviarAsync("{\"t\":\"emparejar\"}", CancellationToken.None);

    /// <summary>Revoca este Revit: el móvil ya no podrá enviarle peticiones y hará falta emparejarlo de nuevo.</summary>
    public Task RevocarAsync() => EnviarAsync("{\"t\":\"revocar\"}", CancellationToken.None);

    private void Cambiar(EstadoRemoto estado)
    {
        // EstadoCambio fires only on a real change, so repeated Conectando or SinConexion across
        // retries do not raise it again.
        if (Estado == estado) return;
        Estado = estado;
        EstadoCambio?.Invoke();
    }

    /// <summary>Conecta, lee hasta que cae la conexión y reintenta con una espera que se duplica
    /// hasta un minuto.</summary>
    private async Task BucleAsync(CancellationToken ct)
    {
        // The wait is in seconds before the next reconnect attempt.
        var espera = 2;
        while (!ct.IsCancellationRequested)
        {
            Cambiar(EstadoRemoto.Conectando);
            WebSocket? ws = null;
            try
            {
                ws = await _conectar(Rele, ct).ConfigureAwait(false);
                // A null socket means connection is not allowed. The loop then waits a fixed
                // minute and leaves the growing wait unchanged.
                if (ws == null)
                {
                    McpLog.Warn("Acceso remoto: no hay licencia vigente o el relé no está permitido.");
                    Cambiar(EstadoRemoto.SinConexion);
                    await Task.Delay(TimeSpan.FromMinutes(1), ct).ConfigureAwait(false);
                    continue;
                }

                _ws = ws;
                // A successful connect resets the backoff, so the next drop starts again at 2 s.
                espera = 2;
                await LeerAsync(ws, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception e)
            {
                McpLog.Debug("Acceso remoto: " + e.Message);
            }
            finally
            {
                // This attempt's socket is disposed however the attempt ended, and the field is
                // cleared only if it still holds that socket, so sends fail fast until the next connect.
                try { ws?.Dispose(); } catch (Exception) { }
                Interlocked.CompareExchange(ref _ws, null, ws);
            }

            if (ct.IsCancellationRequested) return;
            Cambiar(EstadoRemoto.SinConexion);
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(espera), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            // The wait doubles with a cap, giving 2, 4, 8, 16, 32, 60, 60… seconds between failed
            // attempts.
            espera = Math.Min(espera * 2, 60);
        }
    }

    // ------------------------------------------------------------------ entrada ---

    /// <summary>Lee los mensajes del relé hasta que se cierra la conexión o se cancela.</summary>
    private async Task LeerAsync(WebSocket ws, CancellationToken ct)
    {
        // Messages larger than this 64 KiB buffer are built up across several receives in the
        // memory stream until EndOfMessage.
        var bufer = new byte[64 * 1024];
        while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
        {
            using var ms = new MemoryStream();
            WebSocketReceiveResult r;
            do
            {
                r = await ws.ReceiveAsync(new ArraySegment<byte>(bufer), ct).ConfigureAwait(false);
                // A Close frame ends reading. The loop then marks the link SinConexion and
                // reconnects after the wait.
                if (r.MessageType == WebSocketMessageType.Close) return;
                ms.Write(bufer, 0, r.Count);
            }
            while (!r.EndOfMessage);

            // Cada mensaje se despacha nada más llegar y cede el control enseguida: nada retiene la
            // recepción, y las peticiones atendidas se procesan entre sí en paralelo.
            var texto = Encoding.UTF8.GetString(ms.ToArray());
            // This is not awaited. AtenderAsync catches its own errors, so a failing message
            // cannot stop the read loop.
            _ = Task.Run(() => AtenderAsync(texto, ct));
        }
    }

    /// <summary>Los mensajes de más de este número de caracteres se parten en trozos.</summary>
    public const int TamanoParte = 512 * 1024;

    /// <summary>
    /// Parte, si hace falta, un mensaje en trozos que el relé vuelve a unir.
    /// </summary>
    internal static IReadOnlyList<string> Partir(string mensaje)
    {
        // The limit counts string characters (UTF-16 units), not encoded bytes.
        if (mensaje.Length <= TamanoParte) return new[] { mensaje };
        // This shared id lets the relay group the parts of one message.
        var id = Guid.NewGuid().ToString("N");
        // The division rounds up. For example, 1,100,000 chars gives n = 3, with parts of 524,288,
        // 524,288 and 51,424 chars.
        var n = (mensaje.Length + TamanoParte - 1) / TamanoParte;
        return Enumerable.Range(0, n)
            .Select(i => JsonSerializer.Serialize(new
            {
                t = "parte",
                id,
                i,
                n,
                datos = mensaje.Substring(i * TamanoParte, Math.Min(TamanoParte, mensaje.Length - i * TamanoParte)),
            }))
            .ToList();
    }

    private async Task AtenderAsync(string texto, CancellationToken ct)
    {
        try
        {
            using var doc = JsonDocument.Parse(texto);
            var raiz = doc.RootElement;
            // A message whose "t" is missing or unknown matches no case and is ignored.
            switch (Args.Texto(raiz, "t"))
            {
                case "bienvenida":
                    Cambiar(EstadoRemoto.Conectado);
                    break;
                case "codigo":
                    {
                        // A missing or non-integer "expira" becomes 0, which is reported as the
                        // Unix epoch in local time.
                        var expira = raiz.TryGetProperty("expira", out var e) && e.TryGetInt64(out var v) ? v : 0L;
                        CodigoRecibido?.Invoke(Args.Texto(raiz, "codigo") ?? "", DateTimeOffset.FromUnixTimeMilliseconds(expira).LocalDateTime);
                        break;
                    }
                case "revocado":
                    {
                        // A missing or non-integer "renovaciones" is reported as 0.
                        var renov = raiz.TryGetProperty("renovaciones", out var r) && r.TryGetInt32(out var v) ? v : 0;
                        Revocado?.Invoke(renov);
                        break;
                    }
                case "rpc":
                    // Missing fields become empty strings. Scope defaults to "revit.leer", so a
                    // request with no scope is handled by the provider for that scope.
                    await AtenderRpcAsync(
                        Args.Texto(raiz, "id") ?? "",
                        Args.Texto(raiz, "cid") ?? "",
                        Args.Texto(raiz, "scope") ?? "revit.leer",
                        Args.Texto(raiz, "cuerpo") ?? "",
                        ct).ConfigureAwait(false);
                    break;
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            McpLog.Warn("Acceso remoto: mensaje del relé", e);
        }
    }

    /// <summary>
    /// Atiende una petición del móvil por el mismo protocolo que el puente local, con el alcance
    /// indicado por el relé y una sesión por cliente.
    /// </summary>
    private async Task AtenderRpcAsync(string id, string cliente, string alcance, string cuerpo, CancellationToken ct)
    {
        // A session persists across requests with the same cid. All requests without a cid share
        // the session stored under the empty key.
        var sesion = _sesiones.GetOrAdd(cliente, _ => new McpSesion());
        // A protocol instance is built per request, with the tool provider picked by the scope the
        // relay sent.
        var proto = new McpProtocol(_proveedorPara(alcance), "evvilin-revit", _version, _auditor);
        var respuesta = await proto.HandleAsync(cuerpo, sesion, ct).ConfigureAwait(false);
        // Nothing is sent back when HandleAsync returns null. Otherwise the reply is wrapped with
        // the request id so the relay can match it.
        if (respuesta != null)
            await EnviarAsync(JsonSerializer.Serialize(new { t = "respuesta", id, datos = respuesta }), ct).ConfigureAwait(false);
    }

    // ------------------------------------------------------------------ salida ---

    /// <summary>El envío al relé se serializa para no mezclar las partes de mensajes distintos.</summary>
    private async Task EnviarAsync(string mensaje, CancellationToken ct)
    {
        // The socket is read once here. If no connection is live, the call throws before taking
        // the send gate.
        var ws = _ws ?? throw new InvalidOperationException("El acceso remoto no está conectado.");
        // The wait sits outside the try, so a cancelled wait never reaches Release and the slot
        // count stays correct.
        await _envio.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            foreach (var parte in Partir(mensaje))
            {
                // Each part is sent as its own complete text message.
                await ws.SendAsync(
                    new ArraySegment<byte>(Encoding.UTF8.GetBytes(parte)),
                    WebSocketMessageType.Text, endOfMessage: true, ct).ConfigureAwait(false);
            }
        }
        finally
        {
            _envio.Release();
        }
    }
}
