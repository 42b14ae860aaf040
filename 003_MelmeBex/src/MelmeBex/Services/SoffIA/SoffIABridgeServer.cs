/*
 * Hosts a small HTTP server through which a mobile client reaches the Revit handler. Start loads
 * an optional TLS certificate and opens a TcpListener on every IPv4 interface. It runs an accept
 * loop that hands each connection to HandleConnectionAsync, plus a 20-second timer that purges
 * expired tokens and pings live clients. Handlers check bearer tokens issued by the token store
 * and reach the host through delegate members such as OnMobileChatRequest and OnEngineCommand.
 * Stop undoes Start and also drops all tokens and clients. The file also holds the request parser,
 * JSON helpers, token and password utilities, address discovery, and the option and request types.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Diagnostics2;

namespace MelmeBex.Services.SoffIA
{
    public sealed partial class SoffIABridgeServer : IDisposable
    {
        public event Action<string> Log;
        public ServerOptions Options { get; }
        public bool IsRunning => _running;
        /// <summary>
        /// This counts WebSocket clients held in _clients, not HTTP requests in progress.
        /// </summary>
        public int ConnectedCount => _clients.Count;

        /// <summary>
        /// These are live WebSocket clients keyed by device id. Broadcasts and the keep-alive timer
        /// iterate snapshots of it and remove any client whose send throws.
        /// </summary>
        private readonly ConcurrentDictionary<string, ConnectedClient> _clients =
            new ConcurrentDictionary<string, ConnectedClient>();
        private readonly SoffIATokenStore _tokens = new SoffIATokenStore();

        private TcpListener _tcp;
        private CancellationTokenSource _cts;
        private X509Certificate2 _certificado;
        private readonly SoffIARevitHandler _revitHandler;
        /// <summary>
        /// The flag is volatile because the accept loop reads it on a pool thread while Stop clears
        /// it.
        /// </summary>
        private volatile bool _running;

        /// <summary>
        /// This is the largest accepted request body, 8 × 1024 × 1024 bytes. A larger
        /// Content-Length makes the parser drop the request.
        /// </summary>
        private const int MaximoCuerpo = 8388608;

        public SoffIABridgeServer(SoffIARevitHandler revitHandler, ServerOptions options)
        {
            _revitHandler = revitHandler ?? throw new ArgumentNullException(nameof(revitHandler));
            // A null options argument falls back to the defaults set in ServerOptions.
            Options = options ?? new ServerOptions();
        }

        public void Start()
        {
            // Calling Start while already running does nothing.
            if (_running) return;
            _cts = new CancellationTokenSource();

            try
            {
                // A certificate failure is not fatal. The server still starts, but every
                // connection is then handled as plain HTTP.
                _certificado = SoffIACertificate.Obtener();
                Log?.Invoke("TLS listo, huella " + SoffIACertificate.Huella().Substring(0, 16) + "...");
            }
            catch (Exception ex)
            {
                _certificado = null;
                ErrorLogger.LogException("SoffIA", "SoffIABridgeServer.Start",
                    "Sin certificado: el puente solo aceptara conexiones en claro", ex);
                Log?.Invoke("AVISO: sin TLS (" + ex.Message + ")");
            }

            _tcp = new TcpListener(IPAddress.Any, Options.Port);
            // ReuseAddress lets a restart bind the port again while old sockets linger in
            // TIME_WAIT.
            _tcp.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _tcp.Start();
            _running = true;

            // The accept loop runs on the thread pool, so Start returns immediately.
            Task.Run(() => AcceptLoopAsync(_cts.Token));

            // The first tick comes 20 s after Start and then every 20 s. Each tick purges expired
            // tokens and sends a ping to every live client.
            _keepAliveTimer = new Timer(_ =>
            {
                try
                {
                    int caducados = _tokens.Purgar();
                    if (caducados > 0) Log?.Invoke($"{caducados} permiso(s) caducado(s)");

                    var latido = D(
                        "type", "ping",
                        "ts", DateTimeOffset.UtcNow.ToString("o"));
                    foreach (var cliente in _clients.Values.ToList())
                    {
                        // The send is started without being awaited, so one tick never waits on a
                        // slow socket.
                        try { _ = cliente.SendAsync(latido); }
                        catch
                        {
                            _clients.TryRemove(cliente.DeviceId, out var _);
                            cliente.Dispose();
                        }
                    }
                }
                catch (Exception ex) { ErrorLogger.LogException("SoffIA", "SoffIABridgeServer.Start", ex); }
            }, null, TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(20));

            Log?.Invoke("SoffIA TCP listening on port " + Options.Port);
        }

        private Timer _keepAliveTimer;

        public event Action ClientsChanged;

        /// <summary>
        /// OnEngineCommand receives commands the Revit handler maps to Custom. A null result hands
        /// the command back to the Revit handler.
        /// </summary>
        public Func<Dictionary<string, string>> OnEngineCommandList;
        public Func<string, Dictionary<string, object>, Task<Dictionary<string, object>>> OnEngineCommand;

        /// <summary>
        /// Null callbacks are tolerated: chat replies OK, audio replies with an empty reply, and
        /// saving an API key answers 503.
        /// </summary>
        public Func<MobileChatRequest, Task<string>> OnMobileChatRequest { get; set; }
        public Action<string, bool> OnMobileCallStateChanged { get; set; }

        public Func<ApiKeyStatus> OnApiKeyGet { get; set; }
        public Func<string, string, ApiKeyStatus> OnApiKeySet { get; set; }
        public Func<string, ApiKeyStatus> OnApiKeyClear { get; set; }

        public void Stop()
        {
            // Stop when not running does nothing, so calling Dispose after Stop is harmless.
            if (!_running) return;
            _running = false;
            try { _keepAliveTimer?.Dispose(); }
            catch (Exception ex) { ErrorLogger.LogException("SoffIA", "SoffIABridgeServer.Stop", ex); }
            _keepAliveTimer = null;
            try { _cts?.Cancel(); }
            catch (Exception ex) { ErrorLogger.LogException("SoffIA", "SoffIABridgeServer.Stop", ex); }
            // Stopping the listener makes the pending AcceptTcpClientAsync throw, which ends the
            // accept loop.
            try { _tcp?.Stop(); }
            catch (Exception ex) { ErrorLogger.LogException("SoffIA", "SoffIABridgeServer.Stop", ex); }

            foreach (var client in _clients.Values) client.Dispose();
            _clients.Clear();
            // Dropping every issued token means clients must authenticate again after a restart.
            _tokens.Vaciar();

            try { _certificado?.Dispose(); }
            catch (Exception ex) { ErrorLogger.LogException("SoffIA", "SoffIABridgeServer.Stop", ex); }
            _certificado = null;

            ClientsChanged?.Invoke();
            Log?.Invoke("SoffIA server stopped");
        }

        public void Dispose() => Stop();

        // =====================================================================
        // Listener
        // =====================================================================
        private async Task AcceptLoopAsync(CancellationToken ct)
        {
            // The loop runs until Stop clears the flag or the token is cancelled. Any accept
            // failure also ends it.
            while (_running && !ct.IsCancellationRequested)
            {
                TcpClient client;
                try { client = await _tcp.AcceptTcpClientAsync().ConfigureAwait(false); }
                catch { break; }

                // Each connection gets its own pool task and is not awaited, so a slow client
                // never blocks the next accept.
                _ = Task.Run(() => HandleConnectionAsync(client, ct));
            }
        }

        /// <summary>
        /// Only TLS 1.2 is offered during the handshake.
        /// </summary>
        private const SslProtocols ProtocolosSeguros = SslProtocols.Tls12;

        /// <summary>
        /// Sends an assistant message with a UTC ISO 8601 timestamp to every live WebSocket client.
        /// </summary>
        public Task BroadcastAssistantReplyAsync(string text) =>
            BroadcastAsync(D(
                "type", "assistant",
                "text", text,
                "ts", DateTimeOffset.UtcNow.ToString("o")
            ));

        /// <summary>
        /// Parses one request. Headers are read a byte at a time until CR LF CR LF, capped at
        /// 65,536 bytes, and then exactly Content-Length body bytes are read. It returns null on an
        /// empty stream, oversized headers, a request line with fewer than two parts, a body over
        /// MaximoCuerpo, or a body cut short.
        /// </summary>
        private static async Task<HttpRequest> ReadHttpRequestAsync(Stream s, CancellationToken ct)
        {
            var ms = new MemoryStream();
            int last1 = -1, last2 = -1, last3 = -1;
            int read = 0;
            int b;
            while ((b = s.ReadByte()) >= 0)
            {
                ms.WriteByte((byte)b);
                // The last three bytes are held in last3, last2 and last1. When they are CR, LF,
                // CR and the current byte is LF, the header block has ended, with the final LF
                // already stored.
                if (last3 == '\r' && last2 == '\n' && last1 == '\r' && b == '\n') break;
                last3 = last2;
                last2 = last1;
                last1 = b;
                // The counter rises after each stored byte, so a 65,537th header byte that does
                // not complete the terminator returns null.
                if (++read > 65536) return null;
            }
            // If the stream ends before the terminator, whatever arrived is still parsed.
            if (ms.Length == 0) return null;

            var headerText = Encoding.ASCII.GetString(ms.ToArray());
            var lines = headerText.Split(new[] { "\r\n" }, StringSplitOptions.None);
            if (lines.Length == 0) return null;
            // The request line is split on spaces, so GET /api/ping?x=1 HTTP/1.1 gives method GET
            // and path /api/ping?x=1, query included.
            var first = lines[0].Split(' ');
            if (first.Length < 2) return null;

            var req = new HttpRequest { Method = first[0], Path = first[1] };
            for (int i = 1; i < lines.Length; i++)
            {
                var line = lines[i];
                if (string.IsNullOrEmpty(line)) break;
                int colon = line.IndexOf(':');
                // Names and values are trimmed, a repeated header keeps its last value, and lines
                // without a colon are skipped.
                if (colon > 0)
                    req.Headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }

            // A missing, unparsable, zero or negative Content-Length leaves Body null.
            if (req.Headers.TryGetValue("content-length", out var clStr) && int.TryParse(clStr, out var cl) && cl > 0)
            {
                if (cl > MaximoCuerpo) return null;
                var body = new byte[cl];
                int pos = 0;
                while (pos < cl)
                {
                    // ReadAsync may return fewer bytes than asked, so the loop continues until the
                    // full length has arrived. A zero return means the peer closed early.
                    int n = await s.ReadAsync(body, pos, cl - pos, ct).ConfigureAwait(false);
                    if (n <= 0) return null;
                    pos += n;
                }
                req.Body = body;
            }

            await Task.Yield();
            return req;
        }

        /// <summary>
        /// Maps a status code to its reason phrase. Any code not listed gets the phrase OK.
        /// </summary>
        private static string StatusText(int s)
        {
            switch (s)
            {
                case 101: return "Switching Protocols";
                case 200: return "OK";
                case 204: return "No Content";
                case 400: return "Bad Request";
                case 401: return "Unauthorized";
                case 403: return "Forbidden";
                case 404: return "Not Found";
                case 500: return "Internal Server Error";
                case 501: return "Not Implemented";
                default: return "OK";
            }
        }

        /// <summary>
        /// Every JSON reply goes through here with CORS headers and the shared JsonOpts.
        /// </summary>
        private static Task JsonAsync(Stream s, int status, object obj)
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(obj, JsonOpts);
            return WriteResponseAsync(s, status, "application/json; charset=utf-8", bytes, true);
        }

        /// <summary>
        /// Returns null for a missing or empty body and for any JSON the deserializer rejects, so
        /// handlers treat all three cases alike.
        /// </summary>
        private static T JsonDeserializeBody<T>(HttpRequest req) where T : class
        {
            if (req.Body == null || req.Body.Length == 0) return null;
            try { return JsonSerializer.Deserialize<T>(new ReadOnlySpan<byte>(req.Body), JsonOpts); }
            catch { return null; }
        }

        /// <summary>
        /// Accepts only Authorization: Bearer followed by the token, with the scheme matched in any
        /// case, and asks the token store whether the rest is valid.
        /// </summary>
        private bool RequireToken(HttpRequest req)
        {
            if (!req.Headers.TryGetValue("authorization", out var auth)) return false;
            if (!auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return false;
            return _tokens.EsValido(auth.Substring("Bearer ".Length));
        }

        /// <summary>
        /// Builds a JSON object from alternating keys and values, so D("ok", true, "reply", "hi")
        /// yields {ok: true, reply: "hi"}. A trailing key without a value is skipped, a repeated
        /// key keeps its last value, and a non-string key throws InvalidCastException.
        /// </summary>
        private static Dictionary<string, object> D(params object[] kv)
        {
            var d = new Dictionary<string, object>(kv.Length / 2);
            for (int i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            return d;
        }

        private static string GenerateToken()
        {
            // 24 random bytes encode to exactly 32 Base64 characters with no padding. Swapping +
            // and / for - and _ lets the token travel in a URL query.
            var bytes = new byte[24];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
                return Convert.ToBase64String(bytes).Replace("+", "-").Replace("/", "_").TrimEnd('=');
            }
        }

        /// <summary>
        /// Compares UTF-8 bytes by OR-ing their XOR differences, so the loop time does not depend
        /// on where the first mismatch lies. For "ab" and "ac", b XOR c is 1, diff ends at 1, and
        /// the result is false. Byte arrays of different lengths return false at once.
        /// </summary>
        private static bool ConstantTimeEquals(string a, string b)
        {
            var ba = Encoding.UTF8.GetBytes(a);
            var bb = Encoding.UTF8.GetBytes(b);
            if (ba.Length != bb.Length) return false;
            int diff = 0;
            for (int i = 0; i < ba.Length; i++) diff |= ba[i] ^ bb[i];
            return diff == 0;
        }

        /// <summary>
        /// Lists the IPv4 addresses of every interface that is up and not loopback.
        /// </summary>
        public static List<string> GetLocalIPv4Addresses()
        {
            var list = new List<string>();
            foreach (var ni in NetworkInterface.GetAllNetworkInterfaces()
                         .Where(n => n.OperationalStatus == OperationalStatus.Up &&
                                     n.NetworkInterfaceType != NetworkInterfaceType.Loopback))
            {
                foreach (var ua in ni.GetIPProperties().UnicastAddresses
                             .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork))
                {
                    list.Add(ua.Address.ToString());
                }
            }
            return list;
        }

        public static string DetectPreferredIPv4()
        {
            try
            {
                using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    // Connecting a UDP socket sends no packet. It only makes the system choose the
                    // local address of the route toward that public address, which is then read
                    // back from LocalEndPoint.
                    socket.Connect("8.8.8.8", 65530);
                    if (socket.LocalEndPoint is IPEndPoint ep) return ep.Address.ToString();
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException("SoffIA", "SoffIABridgeServer.DetectPreferredIPv4", ex);
            }
            return GetLocalIPv4Addresses().FirstOrDefault() ?? "127.0.0.1";
        }

        private static bool EsDestructivo(string comando)
        {
            if (string.IsNullOrWhiteSpace(comando)) return false;
            var c = comando.ToLowerInvariant();
            // This is a substring match on the lowercased command, so DeleteWall and purge_unused
            // both match, as would any name containing clear.
            return MarcasDestructivas.Any(m => c.Contains(m));
        }

        /// <summary>
        /// Web defaults give camelCase property names and case-insensitive matching on input. Null
        /// properties of typed objects are left out when writing.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        private static readonly string[] MarcasDestructivas =
        {
            "delete", "purge", "remove", "unjoin", "demolish", "clear", "borrar", "eliminar"
        };

        public sealed class ServerOptions
        {
            /// <summary>
            /// The defaults are port 5000, an empty password that blocks login, chat, commands and
            /// voice on, saving off, confirmation of destructive commands on, and TLS optional.
            /// </summary>
            public int Port { get; set; } = 5000;
            public string Password { get; set; } = string.Empty;
            public bool AllowChat { get; set; } = true;
            public bool AllowCommands { get; set; } = true;
            public bool AllowVoice { get; set; } = true;
            public bool AllowSave { get; set; } = false;
            public bool RequireConfirmation { get; set; } = true;
            /// <summary>
            /// When true, plain connections receive 426 and are then closed.
            /// </summary>
            public bool RequireTls { get; set; } = false;
        }

        /// <summary>
        /// Headers uses a case-insensitive comparer, so a lookup such as content-length matches any
        /// capitalization.
        /// </summary>
        private sealed class HttpRequest
        {
            public byte[] Body;
            public string Method = "";
            public string Path = "";
            public Dictionary<string, string> Headers =
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        public sealed class AuthRequest
        {
            public string Password { get; set; }
            public string DeviceId { get; set; }
            public string DeviceName { get; set; }
        }

        public sealed class MobileChatRequest
        {
            public string Text { get; set; }
            public string DeviceId { get; set; }
            public string Lang { get; set; }
            /// <summary>
            /// Defaults to true when the JSON omits useAi.
            /// </summary>
            public bool UseAi { get; set; } = true;
        }

        public sealed class CommandRequest
        {
            public string Command { get; set; }
            public Dictionary<string, object> Args { get; set; }
            /// <summary>
            /// Must be true to run a destructive command while RequireConfirmation is on, otherwise
            /// the server answers 409.
            /// </summary>
            public bool Confirm { get; set; }
        }

        public sealed class ApiKeySetRequest
        {
            public string Provider { get; set; }
            public string ApiKey { get; set; }
        }

        public sealed class ApiKeyStatus
        {
            public bool Configured { get; set; }
            public string Provider { get; set; }
            public string Masked { get; set; }
        }
    }
}
