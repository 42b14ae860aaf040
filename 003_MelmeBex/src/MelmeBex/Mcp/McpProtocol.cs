/*
 * Turns raw JSON-RPC text into response text for an assistant that drives Revit tools. The public
 * HandleAsync parses the request, splits a batch into single requests for UnaAsync, and UnaAsync
 * checks the envelope before handing method and params to DespacharAsync. DespacharAsync routes
 * each method to a handler that builds its result with a Utf8JsonWriter, and UnaAsync wraps that
 * result with the caller's id. Tool calls go through the IToolProvider, are timed, have their text
 * passed through the McpPrivacidad and McpConfidencialidad helpers, and are reported to an
 * optional auditor. The McpSesion passed in is the only state shared across calls: initialize
 * writes the client name into it and the auditor receives it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MelmeBex.Mcp
{
    public sealed class McpProtocol
    {
        /// <summary>
        /// Called once per completed tool call with the session, the matched definition, the
        /// arguments actually passed, the result after error cleaning, and the elapsed time since
        /// just before the provider call.
        /// </summary>
        public delegate void Auditor(McpSesion sesion, ToolDefinition herramienta, JsonElement argumentos, ToolResult resultado, long milisegundos);

        /// <summary>
        /// A requested protocol version is accepted only if it appears in this list; anything else
        /// is answered with UltimaVersion.
        /// </summary>
        private static readonly string[] Versiones = new[] { "2025-11-25", "2025-06-18", "2025-03-26", "2024-11-05" };

        public const string UltimaVersion = "2025-11-25";

        public const string Instrucciones = "Servidor MCP de Evvilin para Autodesk Revit. Las herramientas leen el modelo abierto y, si el usuario lo permitió, pueden modificarlo. Las longitudes se devuelven en metros salvo que el nombre del campo indique otra unidad. Cuando el usuario pida un render, una imagen, una foto, una perspectiva o ver cómo se ve el modelo, llama tú mismo a revit_render sin preguntar: devuelve imágenes reales del modelo abierto y sus rutas (angles: se, sw, ne, nw, iso_se, iso_sw, iso_ne, iso_nw, top; street=true desde la calle a la altura de una persona; rooms=[número o nombre] para fotos interiores; level para cortar un piso; view_id para una vista existente). No crees vistas ni cámaras en el modelo para un render. Todo lo que se pueda hacer en Revit se puede pedir: si no hay herramienta propia usa revit_execute_code, y para trabajos grandes o repetitivos usa un solo script con bucles o revit_run_batch en lugar de muchas llamadas sueltas.";

        private readonly IToolProvider _herramientas;
        private readonly string _nombre;
        private readonly string _version;
        private readonly Auditor? _auditor;

        public McpProtocol(IToolProvider herramientas, string nombreServidor, string versionServidor, Auditor? auditor = null)
        {
            _herramientas = herramientas;
            _nombre = nombreServidor;
            _version = versionServidor;
            _auditor = auditor;
        }

        /// <summary>
        /// Each call through this overload gets a new McpSesion, so client name and initialized
        /// flag do not carry over to the next request.
        /// </summary>
        public Task<string?> HandleAsync(string peticion, CancellationToken ct)
            => HandleAsync(peticion, new McpSesion(), ct);

        /// <summary>
        /// Each handler returns bare result JSON without an envelope; an unknown method becomes
        /// error -32601, which UnaAsync turns into an error response.
        /// </summary>
        private async Task<string> DespacharAsync(string metodo, JsonElement parametros, McpSesion sesion, CancellationToken ct)
        {
            switch (metodo)
            {
                case "initialize": return Inicializar(parametros, sesion);
                case "ping": return "{}";
                case "tools/list": return ListarHerramientas();
                case "tools/call": return await LlamarAsync(parametros, sesion, ct).ConfigureAwait(false);
                case "resources/list": return "{\"resources\":[]}";
                case "resources/templates/list": return "{\"resourceTemplates\":[]}";
                case "prompts/list": return "{\"prompts\":[]}";
                case "logging/setLevel": return "{}";
                default: throw new McpException(-32601, "Método no soportado: " + metodo);
            }
        }

        private string Inicializar(JsonElement parametros, McpSesion sesion)
        {
            string pedida = parametros.ValueKind == JsonValueKind.Object
                && parametros.TryGetProperty("protocolVersion", out JsonElement v)
                && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
            // For example, a client asking for a version that is not in Versiones, or sending no
            // protocolVersion at all, is told UltimaVersion.
            string acordada = Versiones.Contains(pedida) ? pedida : UltimaVersion;

            // Apunta quién se conecta (solo el nombre del cliente, sin datos de usuario)
            // para que las acciones queden atribuidas en la auditoría local.
            if (parametros.ValueKind == JsonValueKind.Object
                && parametros.TryGetProperty("clientInfo", out JsonElement cliente)
                && cliente.ValueKind == JsonValueKind.Object)
            {
                string nombre = cliente.TryGetProperty("name", out JsonElement cn) && cn.ValueKind == JsonValueKind.String
                    ? cn.GetString() ?? "" : "";
                string vc = cliente.TryGetProperty("version", out JsonElement cv) && cv.ValueKind == JsonValueKind.String
                    ? cv.GetString() ?? "" : "";
                // Name and version are joined and trimmed, so a client with a name but no version
                // gives just the name, and one with neither leaves Cliente unchanged.
                string quien = (nombre + " " + vc).Trim();
                // Values longer than 120 characters are cut to their first 120.
                if (quien.Length > 0) sesion.Cliente = quien.Length > 120 ? quien.Substring(0, 120) : quien;
            }
            sesion.Inicializada = true;

            using var ms = new MemoryStream();
            using (var w = new Utf8JsonWriter(ms))
            {
                w.WriteStartObject();
                w.WriteString("protocolVersion", acordada);
                w.WriteStartObject("capabilities");
                w.WriteStartObject("tools");
                w.WriteBoolean("listChanged", false);
                w.WriteEndObject();
                w.WriteEndObject();
                w.WriteStartObject("serverInfo");
                w.WriteString("name", _nombre);
                w.WriteString("version", _version);
                w.WriteEndObject();
                // The instructions text goes through McpConfidencialidad.Instrucciones before it
                // is sent.
                w.WriteString("instructions", McpConfidencialidad.Instrucciones(Instrucciones));
                w.WriteEndObject();
            }
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        private string ListarHerramientas()
        {
            using var ms = new MemoryStream();
            using (var w = new Utf8JsonWriter(ms))
            {
                w.WriteStartObject();
                w.WriteStartArray("tools");
                foreach (ToolDefinition h in _herramientas.ListTools())
                {
                    w.WriteStartObject();
                    w.WriteString("name", h.Name);
                    w.WriteString("description", h.Description);
                    w.WritePropertyName("inputSchema");
                    // Each tool's InputSchemaJson is parsed and copied as a JSON value, not as a
                    // string. If the schema is not valid JSON, the exception reaches UnaAsync and
                    // the whole list request fails with -32603.
                    using (JsonDocument schema = JsonDocument.Parse(h.InputSchemaJson))
                        schema.RootElement.WriteTo(w);
                    w.WriteStartObject("annotations");
                    w.WriteBoolean("readOnlyHint", h.ReadOnly);
                    // The value is constant for every tool; only readOnlyHint comes from the
                    // definition.
                    w.WriteBoolean("openWorldHint", false);
                    w.WriteEndObject();
                    w.WriteEndObject();
                }
                w.WriteEndArray();
                w.WriteEndObject();
            }
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        private async Task<string> LlamarAsync(JsonElement parametros, McpSesion sesion, CancellationToken ct)
        {
            if (parametros.ValueKind != JsonValueKind.Object || !parametros.TryGetProperty("name", out JsonElement nombreEl)
                || nombreEl.ValueKind != JsonValueKind.String)
                throw new McpException(-32602, "Falta el nombre de la herramienta.");

            string nombre = nombreEl.GetString() ?? string.Empty;
            // The tool is looked up in the current ListTools output, so a tool that the provider
            // no longer lists is rejected with -32602 even if the client saw it earlier.
            ToolDefinition definicion = _herramientas.ListTools().FirstOrDefault(h => h.Name == nombre)
                ?? throw new McpException(-32602, "Herramienta desconocida o no disponible: " + nombre
                    + ". Puede estar desactivada en el panel Evvilin IA o por su organización.");

            // Missing or non-object arguments become an empty object. Clone detaches it from the
            // temporary document so it stays readable after parsing.
            JsonElement argumentos = parametros.TryGetProperty("arguments", out JsonElement a) && a.ValueKind == JsonValueKind.Object
                ? a : JsonDocument.Parse("{}").RootElement.Clone();

            var reloj = System.Diagnostics.Stopwatch.StartNew();
            ToolResult resultado;
            try
            {
                resultado = await _herramientas.CallAsync(nombre, argumentos, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (McpException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Las herramientas no pueden tumbar el servidor: devolvemos el error dentro del resultado.
                resultado = ToolResult.Error(ex.Message);
            }

            // Error text is cleaned before the auditor sees it. The extra Limpiar step below
            // applies only to the text sent back, not to what the auditor receives.
            if (resultado.IsError) resultado = ToolResult.Error(McpPrivacidad.LimpiarError(resultado.Text));
            string texto = McpConfidencialidad.Limpiar(resultado.Text);

            try { _auditor?.Invoke(sesion, definicion, argumentos, resultado, reloj.ElapsedMilliseconds); }
            catch (Exception) { /* Auditar nunca puede romper una llamada. */ }

            using var ms = new MemoryStream();
            using (var w = new Utf8JsonWriter(ms))
            {
                w.WriteStartObject();
                // The text block always comes first, followed by one image block per image in the
                // order the provider returned them.
                w.WriteStartArray("content");
                w.WriteStartObject();
                w.WriteString("type", "text");
                w.WriteString("text", texto);
                w.WriteEndObject();
                foreach (ToolImage img in resultado.Images)
                {
                    w.WriteStartObject();
                    w.WriteString("type", "image");
                    // The image bytes are written as a base64 string.
                    w.WriteBase64String("data", img.Data);
                    w.WriteString("mimeType", img.MimeType);
                    w.WriteEndObject();
                }
                w.WriteEndArray();
                w.WriteBoolean("isError", resultado.IsError);
                w.WriteEndObject();
            }
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        public async Task<string?> HandleAsync(string peticion, McpSesion sesion, CancellationToken ct)
        {
            JsonDocument doc;
            try
            {
                // Unparseable input cannot yield an id, so the parse error goes out with a null id
                // and code -32700.
                doc = JsonDocument.Parse(peticion);
            }
            catch (JsonException)
            {
                return Error(null, -32700, "JSON inválido.");
            }

            // Elements taken from doc are only valid while it is alive, so both the single and the
            // batch path finish all their work inside this block.
            using (doc)
            {
                JsonElement raiz = doc.RootElement;

                // Las peticiones en lote también se soportan: se responde cada petición.
                if (raiz.ValueKind == JsonValueKind.Array)
                {
                    var respuestas = new List<string>();
                    // Batch items are handled one after another, in order, with the same session.
                    foreach (JsonElement p in raiz.EnumerateArray())
                    {
                        string? r = await UnaAsync(p, sesion, ct).ConfigureAwait(false);
                        if (r != null) respuestas.Add(r);
                    }
                    // If every item in the batch was a notification or an acknowledgement, nothing
                    // is returned at all, rather than an empty array.
                    return respuestas.Count == 0 ? null : "[" + string.Join(",", respuestas) + "]";
                }

                return await UnaAsync(raiz, sesion, ct).ConfigureAwait(false);
            }
        }

        private async Task<string?> UnaAsync(JsonElement peticion, McpSesion sesion, CancellationToken ct)
        {
            if (peticion.ValueKind != JsonValueKind.Object)
                return Error(null, -32600, "La petición debe ser un objeto JSON.");

            bool hayId = peticion.TryGetProperty("id", out JsonElement idEl) && idEl.ValueKind != JsonValueKind.Null;
            // The id is kept as raw JSON text so it is echoed back exactly: id 7 stays 7 and id
            // "a" stays "a", quotes included.
            string? id = hayId ? idEl.GetRawText() : null;

            if (!peticion.TryGetProperty("method", out JsonElement metodoEl) || metodoEl.ValueKind != JsonValueKind.String)
            {
                // Una respuesta sin método (ACK de un cliente) no necesita contestación.
                return hayId && (peticion.TryGetProperty("result", out _) || peticion.TryGetProperty("error", out _))
                    ? null
                    : Error(id, -32600, "Falta el método.");
            }

            string metodo = metodoEl.GetString() ?? string.Empty;
            // When params is absent, default gives an Undefined element, which the handlers check
            // with ValueKind before reading.
            JsonElement parametros = peticion.TryGetProperty("params", out JsonElement p) ? p : default;

            // Las notificaciones (sin id) no reciben respuesta.
            if (!hayId) return null;

            try
            {
                string resultado = await DespacharAsync(metodo, parametros, sesion, ct).ConfigureAwait(false);
                // The raw id and the handler's result are spliced in as text, which only works
                // because both are already valid JSON.
                return "{\"jsonrpc\":\"2.0\",\"id\":" + id + ",\"result\":" + resultado + "}";
            }
            catch (McpException ex)
            {
                return Error(id, ex.Code, McpPrivacidad.LimpiarError(ex.Message));
            }
            catch (OperationCanceledException)
            {
                // Cancellation is reported with the generic internal error code -32603 and a fixed
                // message.
                return Error(id, -32603, "La operación se canceló.");
            }
            catch (Exception ex)
            {
                // Other exceptions are also -32603, with their message passed through
                // McpPrivacidad.LimpiarError first.
                return Error(id, -32603, "Error interno: " + McpPrivacidad.LimpiarError(ex.Message));
            }
        }

        /// <summary>
        /// Builds a JSON-RPC error object. The raw id is parsed again so it is written as a JSON
        /// value, and a null idCrudo is written as an explicit null.
        /// </summary>
        public static string Error(string? idCrudo, int codigo, string mensaje)
        {
            using var ms = new MemoryStream();
            using (var w = new Utf8JsonWriter(ms))
            {
                w.WriteStartObject();
                w.WriteString("jsonrpc", "2.0");
                if (idCrudo == null) w.WriteNull("id");
                else
                {
                    w.WritePropertyName("id");
                    using JsonDocument doc = JsonDocument.Parse(idCrudo);
                    doc.RootElement.WriteTo(w);
                }
                w.WriteStartObject("error");
                w.WriteNumber("code", codigo);
                w.WriteString("message", mensaje);
                w.WriteEndObject();
                w.WriteEndObject();
            }
            return Encoding.UTF8.GetString(ms.ToArray());
        }
    }
}
