/*
 * Holds one captured log record and renders it as the single text line the file sink writes.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;

namespace MelmeBex.Helpers.Chat
{
    /// <summary>
    /// Estructura de entrada de log con contexto enriquecido.
    /// </summary>
    public class LogEntry
    {
        public DateTime Timestamp { get; set; }
        public string Scope { get; set; } = "";
        public LogLevel Level { get; set; }
        public EventId EventId { get; set; }
        public string Message { get; set; } = "";
        public Exception Exception { get; set; }
        public int ThreadId { get; set; }
        public Dictionary<string, object> Properties { get; set; } = new Dictionary<string, object>();

        public override string ToString()
        {
            var exMsg = Exception != null ? $"| {Exception.Message}" : "";
            var scopePrefix = string.IsNullOrEmpty(Scope) ? "" : $"[{Scope}] ";
            // Example: an Information entry at 14:03:07.125 UTC on thread 7 in scope "Chat"
            // renders as "[14:03:07.125] [Information] [0007] [Chat] Sent"; the level is
            // left-aligned to 11 characters and the date is omitted.
            return $"[{Timestamp:HH:mm:ss.fff}] [{Level,-11}] [{ThreadId:D4}] {scopePrefix}{Message}{exMsg}";
        }
    }
}
