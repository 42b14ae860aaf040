/*
 * Defines the Streamable HTTP session that McpServer creates and stores, and the exception used to
 * report JSON-RPC error codes. A session is only trusted after initialize sets Inicializada;
 * Creada lets the server evict the oldest sessions first.
 */
using System;
using System.Collections.Concurrent;
using System.Text.Json;

namespace MelmeBex.Mcp
{
    /// <summary>
    /// Una sesión Streamable HTTP: la que creó <c>initialize</c> y a la que se refieren las
    /// peticiones con <c>Mcp-Session-Id</c>.
    /// </summary>
    public sealed class McpSesion
    {
        /// <summary>
        /// 32 hex digits without hyphens, returned to the client in the Mcp-Session-Id header.
        /// </summary>
        public string Id { get; } = Guid.NewGuid().ToString("N");

        /// <summary>Nombre del cliente que la creó, para el registro de auditoría.</summary>
        public string Cliente { get; set; } = "desconocido";
        /// <summary>
        /// Read by McpServer.Recordar to decide which sessions to evict first.
        /// </summary>
        public DateTime Creada { get; } = DateTime.UtcNow;

        /// <summary>Marca la sesión como válida solo tras un <c>initialize</c> correcto.</summary>
        public bool Inicializada { get; set; }
    }

    public sealed class McpException : Exception
    {
        public McpException(int code, string message) : base(message)
        {
            Code = code;
        }

        public int Code { get; }

        /// <summary>
        /// These are the standard JSON-RPC 2.0 error codes.
        /// </summary>
        public const int ParseError = -32700;
        public const int InvalidRequest = -32600;
        public const int MethodNotFound = -32601;
        public const int InvalidParams = -32602;
        public const int InternalError = -32603;
    }
}
