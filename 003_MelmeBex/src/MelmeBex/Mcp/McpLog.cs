/*
 * Static front end that stamps every message with one fixed module name and hands it straight to
 * the shared logger. Nothing is buffered, so there is nothing to flush.
 */
using System;
using Evvilin.Core.Services;
using Licensing;

namespace MelmeBex.Mcp;

/// <summary>
/// Registro del complemento MCP. Reenvía cada mensaje a <see cref="Logger"/> con el
/// módulo <c>MelmeBex</c>.
/// </summary>
internal static class McpLog
{
    private const string Modulo = "MelmeBex";

    public static void Init() => Logger.LogInfo(Modulo, "Registro iniciado");
    public static void CloseAndFlush() { /* No hay sumidero asíncrono */ }

    public static void Debug(string message) => Logger.LogInfo(Modulo, message);
    public static void Info(string message) => Logger.LogInfo(Modulo, message);
    public static void Warn(string message) => Logger.LogWarning(Modulo, message);
    /// <summary>
    /// Only the exception's message text is passed on, so Warn("Read failed", ex) with message "x"
    /// logs "Read failed: x", while Error forwards the exception object itself.
    /// </summary>
    public static void Warn(string message, Exception ex) => Logger.LogWarning(Modulo, message + ": " + ex.Message);
    public static void Error(string message) => Logger.LogError(Modulo, message);
    public static void Error(string message, Exception ex) => Logger.LogError(Modulo, message, ex);
}
