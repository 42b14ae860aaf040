/*
 * Static front end that stamps every message with one fixed module name and hands it straight to
 * the shared logger. Nothing is buffered, so there is nothing to flush.
 */
using System;
using Evvilin.Core.Services;
using Evvilin.Core.Services.Logging;

namespace MelmeBex.Mcp;

/// <summary>
/// Registro del complemento MCP. Reenvía cada mensaje a <see cref="EvvilinLogger"/> con el
/// módulo <c>MelmeBex</c>.
/// </summary>
internal static class McpLog
{
    private const string Modulo = "MelmeBex";

    public static void Init() => EvvilinLogger.Info(Modulo, "Registro iniciado");
    public static void CloseAndFlush() { /* No hay sumidero asíncrono */ }

    public static void Debug(string message) => EvvilinLogger.Debug(Modulo, message);
    public static void Info(string message) => EvvilinLogger.Info(Modulo, message);
    public static void Warn(string message) => EvvilinLogger.Warn(Modulo, message);
    /// <summary>
    /// Only the exception's message text is passed on, so Warn("Read failed", ex) with message "x"
    /// logs "Read failed: x", while Error forwards the exception object itself.
    /// </summary>
    public static void Warn(string message, Exception ex) => EvvilinLogger.Warn(Modulo, message + ": " + ex.Message);
    public static void Error(string message) => EvvilinLogger.Error(Modulo, message);
    public static void Error(string message, Exception ex) => EvvilinLogger.Error(Modulo, message, ex);
}
