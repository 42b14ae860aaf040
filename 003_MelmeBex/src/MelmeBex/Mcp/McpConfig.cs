/*
 * Holds the user preferences serialized to config.json and the per-process instance record that
 * the bridge reads. Normalizada repairs out-of-range values in place and runs both on load and on
 * save.
 */
using System;

namespace MelmeBex.Mcp
{
    /// <summary>
    /// La preferencia consultable y alterable por el usuario desde los ajustes de la extensión.
    /// Vive serializada como JSON en la carpeta del token.
    /// </summary>
    public sealed class McpPreferencias
    {
        /// <summary>
        /// Used both as the initial port and as the replacement for an out-of-range one.
        /// </summary>
        public const int PuertoPredeterminado = 47821;

        /// <summary>Arrancar el servidor al abrir Revit, sin esperar a que el usuario lo pida.</summary>
        public bool ArrancarAlAbrir { get; set; } = true;

        /// <summary>
        /// Permitir herramientas que modifican el proyecto. Desactivada, el servidor solo expone las
        /// de lectura y ni siquiera ofrece <c>revit_run_batch</c> en su lista de herramientas.
        /// </summary>
        public bool PermitirEscritura { get; set; } = true;

        /// <summary>Puerto preferido. Si está ocupado, el servidor busca el siguiente libre.</summary>
        public int Puerto { get; set; } = 47821;

        /// <summary>
        /// Permitir que las apps web (claude.ai, claude.com, chatgpt.com) alcancen esta sesión de
        /// Revit a través del relé. Desactivado, el puente no conecta con el relé aunque esté encendido.
        /// </summary>
        public bool AccesoRemoto { get; set; }

        /// <summary>
        /// Permitir que esas apps web ejecuten <c>revit_run_batch</c> por el relé. Off por defecto:
        /// sin ella, la web solo lee. Mientras esté desactivada, la herramienta no figura ni en el
        /// catálogo que ven las apps ni se admite si la piden.
        /// </summary>
        public bool EscrituraRemota { get; set; }

        /// <summary>Base MCP del relé (extremo <c>/mcp/revit</c>).</summary>
        public const string RelePredeterminado = "wss://mcp-relay.example/mcp/revit";

        /// <summary>Dirección del relé al que se conecta el puente. No se expone en la interfaz.</summary>
        public string Rele { get; set; } = RelePredeterminado;

        public McpPreferencias Normalizada()
        {
            // The accepted range is 1024 to 65000 inclusive; 80 or 70000 becomes 47821. The server
            // then tries up to 20 ports from here, so 65000 can reach 65019.
            if (Puerto < 1024 || Puerto > 65000) Puerto = PuertoPredeterminado;
            // The relay must be a non-blank absolute URI; otherwise the default is restored.
            if (string.IsNullOrWhiteSpace(Rele) || !Uri.TryCreate(Rele, UriKind.Absolute, out _))
                Rele = RelePredeterminado;
            // Returns the same mutated instance, so callers can chain it after deserializing.
            return this;
        }
    }

    /// <summary>
    /// Una sesión de Revit anunciando su puerto al puente.
    /// </summary>
    public sealed class McpInstancia
    {
        /// <summary>
        /// Names the record's file and identifies the process to the bridge.
        /// </summary>
        public int Pid { get; set; }
        /// <summary>
        /// The port actually bound, not the preferred one.
        /// </summary>
        public int Puerto { get; set; }
        public string Revit { get; set; } = string.Empty;
        /// <summary>
        /// ISO 8601 round-trip text in UTC, as McpService writes it.
        /// </summary>
        public string Iniciada { get; set; } = string.Empty;
    }
}
