/*
 * Static service that holds the add-in's MCP state for the whole process. Preparar must run first:
 * it loads the preferences and starts the single dispatcher, and Iniciar throws without it.
 * Iniciar builds a tool provider, a protocol handler that audits every call, and a server keyed by
 * the stored token, then writes an instance record so the bridge can find this process's port;
 * Detener stops the server and removes that record. Both methods change the shared fields under
 * one lock and raise EstadoCambio after releasing it. The remaining methods produce client
 * configuration text and locate the bridge executable.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;

namespace MelmeBex.Mcp
{
    /// <summary>
    /// El servidor MCP como servicio de la extensión. Se prepara al arrancarla (crea el único hilo de
    /// Revit) y el servidor HTTP se levanta o se apaga cuando mande la ventana de ajustes: así el
    /// interruptor de la preferencia es creíble y no hay un puerto abierto sin avisar.
    /// </summary>
    public static class McpService
    {
        public const string NombreServidor = "revit-evvilin";

        /// <summary>Se dispara cada vez que el servidor se levanta o se apaga.</summary>
        public static event Action? EstadoCambio;

        /// <summary>
        /// Serializes Iniciar and Detener, so a start and a stop cannot interleave between the
        /// EstaActivo check and the assignment of _servidor.
        /// </summary>
        private static readonly object Candado = new object();
        /// <summary>
        /// Replaced by Preparar with the stored copy; settings edit this same instance and
        /// GuardarPreferencias persists it.
        /// </summary>
        private static McpPreferencias _prefs = new McpPreferencias();
        /// <summary>
        /// Null until Preparar runs; Iniciar refuses to start while it is null.
        /// </summary>
        private static RevitDispatcher? _despachador;
        private static McpServer? _servidor;
        /// <summary>
        /// Kept only to be written into the instance record.
        /// </summary>
        private static string _revit = string.Empty;

        public static McpPreferencias Preferencias => _prefs;

        /// <summary>
        /// Both conditions are needed: Detener nulls _servidor, and a server object may exist whose
        /// listener is not listening.
        /// </summary>
        public static bool EstaActivo => _servidor != null && _servidor.EnMarcha;

        /// <summary>
        /// La escritura que rige ahora: la de la organización si fija una, y si no la de esta
        /// máquina. Es el valor que decide la lista de herramientas.
        /// </summary>
        public static bool EscrituraEfectiva
        {
            // A policy value wins whether it is true or false; only a null policy falls back to
            // the local preference. For example, policy false with PermitirEscritura true gives
            // false.
            get { bool? forzada = McpPoliticas.Escritura; return forzada ?? _prefs.PermitirEscritura; }
        }

        /// <summary>
        /// 0 means no server; otherwise it is the port actually bound, which may be above the
        /// preferred one.
        /// </summary>
        public static int Puerto => _servidor?.Puerto ?? 0;
        /// <summary>
        /// Reads the file on every access and creates a new token if the file is missing or holds
        /// fewer than 32 characters.
        /// </summary>
        public static string Token => McpStorage.LeerOCrearToken();

        /// <summary>
        /// Lo único que hace falta al arrancar la extensión es preparar el hilo de Revit; si la
        /// preferencia lo pide, el servidor se levanta desde el <c>Application</c>. No se instala
        /// ningún token en ningún cliente: eso es cosa del usuario, a sabiendas.
        /// </summary>
        public static void Preparar(string versionRevit)
        {
            _revit = versionRevit;
            _prefs = McpStorage.LeerPreferencias();
            // The dispatcher is created and started once here; Iniciar and Detener reuse it and
            // never restart it.
            _despachador = new RevitDispatcher();
            _despachador.Iniciar();
        }

        /// <summary>
        /// Las herramientas que compondría un servidor ahora: para la configuración del ruibarbo se
        /// usa este traductor —sin abrir puerto ni crear hilo— en vez de enviar a Revit una llamada
        /// cuyo hilo acaso no exista (caso de Revit abierto desde el backstage de la nube).
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<ToolDefinition> Herramientas() =>
            new RevitToolProvider(_despachador ?? new RevitDispatcher(), () => EscrituraEfectiva).ListTools();

        /// <summary>Levanta el servidor. No hace nada si ya está en marcha.</summary>
        public static void Iniciar()
        {
            lock (Candado)
            {
                // Returning early also skips EstadoCambio, so a repeated start neither opens a
                // second port nor notifies listeners.
                if (EstaActivo) return;
                // Policy is checked before the dispatcher, so a disabled organization gets its own
                // message even when the service was prepared.
                if (McpPoliticas.Deshabilitado)
                    throw new InvalidOperationException("su organización desactivó el servidor MCP.");
                if (_despachador == null) throw new InvalidOperationException("El servicio MCP no está preparado.");

                // A lambda is passed rather than a value, so later changes to the preference or
                // the policy alter the tool list without restarting the server.
                var proveedor = new RevitToolProvider(_despachador, () => EscrituraEfectiva);
                // The version is the assembly version cut to three parts, or "1.0.0" when there is
                // none. Each tool call is sent to the audit log with the session's client name and
                // the elapsed milliseconds.
                var protocolo = new McpProtocol(proveedor, "evvilin-revit",
                    typeof(McpService).Assembly.GetName().Version?.ToString(3) ?? "1.0.0",
                    (sesion, herramienta, argumentos, resultado, ms) =>
                        McpAuditoria.Registrar(sesion.Cliente, herramienta, argumentos, resultado, ms));

                // The server keeps this token for its lifetime, so a renewed token only applies
                // after the next Iniciar.
                var servidor = new McpServer(protocolo, McpStorage.LeerOCrearToken(), McpLog.Info);
                // The server may bind a higher port than _prefs.Puerto, which is why the record
                // below reads servidor.Puerto.
                servidor.Iniciar(_prefs.Puerto);
                // Assigned only after binding succeeds. If binding throws, EstaActivo stays false
                // and no instance record is written.
                _servidor = servidor;
                // The record file is named by process id; Iniciada uses the round-trip "o" format
                // in UTC.
                McpStorage.PublicarInstancia(new McpInstancia
                {
                    Pid = Process.GetCurrentProcess().Id,
                    Puerto = servidor.Puerto,
                    Revit = _revit,
                    Iniciada = DateTime.UtcNow.ToString("o"),
                });
            }
            // Runs after the lock is released, so handlers can query the service state without
            // waiting on Candado.
            EstadoCambio?.Invoke();
        }

        public static void Detener()
        {
            // Works even when nothing is running, and the event below still fires in that case.
            lock (Candado) { _servidor?.Detener(); _servidor = null; McpStorage.RetirarInstancia(Process.GetCurrentProcess().Id); }
            EstadoCambio?.Invoke();
        }

        public static void GuardarPreferencias()
        {
            // A failed save is only logged, so the settings window keeps working with the
            // in-memory values.
            try { McpStorage.GuardarPreferencias(_prefs); }
            catch (Exception e) { McpLog.Warn("No se pudieron guardar las preferencias", e); }
        }

        // --------------------------------------------------------------- gestión del cliente
        // El botón del ruibarbo solo avisa y señala la configuración; la puesta y la retirada
        // quedan en manos del usuario, que es quien debe saber qué se cambia en su ordenador.

        /// <summary>El bloque para <c>~/.codex/config.toml</c>, por si el usuario prefiere hacerlo él.</summary>
        public static string ConfiguracionCodex(string rutaPuente) =>
            McpCodex.Bloque(rutaPuente, "\n");

        /// <summary>
        /// La ruta del puente, o <c>null</c> si no está instalado: la del propio proyecto junto a
        /// los módulos o, a falta de ella, la de la instalación normal.
        /// </summary>
        public static string? RutaPuente()
        {
            const string nombre = "ObbeLio.exe";
            try
            {
                string? carpeta = Path.GetDirectoryName(typeof(McpService).Assembly.Location);
                if (!string.IsNullOrEmpty(carpeta))
                {
                    // First looks two folders above the assembly's folder, in an MCP subfolder;
                    // any failure in this lookup is logged at debug level and falls through to the
                    // installed path.
                    string local = Path.GetFullPath(Path.Combine(carpeta, "..", "..", "MCP", nombre));
                    if (File.Exists(local)) return local;
                }
            }
            catch (Exception e) { McpLog.Debug("RutaPuente: " + e.Message); }

            string instalada = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "Evvilin", "MCP", nombre);
            // Returns null when neither the local copy nor the installed copy exists.
            return File.Exists(instalada) ? instalada : null;
        }

        /// <summary>El bloque para el JSON de Claude desktop, por si el usuario prefiere hacerlo él.</summary>
        public static string ConfiguracionDesktop(string rutaPuente) =>
            McpClaudeDesktop.Bloque(rutaPuente);

        /// <summary>Apunta Claude desktop al puente y devuelve el informe para el diálogo.</summary>
        public static string? ConfigurarClaudeDesktop(string rutaPuente)
        {
            // The report may be null; it is returned as given for the dialog to show.
            McpClaudeDesktop.Asegurar(rutaPuente, out string? informe);
            return informe;
        }
    }
}
