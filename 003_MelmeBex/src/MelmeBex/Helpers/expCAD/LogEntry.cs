using System;
using System.Collections.Generic;

namespace MelmeBex.Helpers.expCAD
{
    /// <summary>
    /// Representa una entrada de log con nivel, mensaje y metadata.
    /// </summary>
    public class LogEntry
    {
        /// <summary>Marca temporal de creación.</summary>
        public DateTime Timestamp { get; set; }

        /// <summary>Nivel de log (Info, Warning, Error, Critical).</summary>
        public LogLevel Level { get; set; }

        /// <summary>Origen del log (componente o clase).</summary>
        public string Source { get; set; } = string.Empty;

        /// <summary>Mensaje principal del log.</summary>
        public string Message { get; set; } = string.Empty;

        /// <summary>Datos adicionales del contexto (opcional).</summary>
        public Dictionary<string, object>? Data { get; set; }
    }
}
