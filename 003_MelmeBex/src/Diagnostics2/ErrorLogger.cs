/*
 * The suite's error log. Every entry names the module and, where the caller gives one, the place
 * that failed, and is appended through the shared Licensing.Logger file log. Logging never throws
 * into its caller.
 */
using System;
using Licensing;

namespace Diagnostics2
{
    public static class ErrorLogger
    {
        /// <summary>
        /// With no context or exception the entry holds just the module and the message, written at
        /// error level.
        /// </summary>
        public static void LogException(string module, string message) => Logger.LogError(module, message);
        public static void LogException(string module, string context, Exception ex) => Logger.LogError(module, context, ex);
        /// <summary>
        /// Context and message are joined into one text, so context "Generate" and message "disk
        /// full" log as "Generate: disk full" beside the exception.
        /// </summary>
        public static void LogException(string module, string context, string message, Exception ex) => Logger.LogError(module, context + ": " + message, ex);

        /// <summary>
        /// Log with only a message writes at info level, while the Log overloads below that take an
        /// exception write errors.
        /// </summary>
        public static void Log(string module, string message) => Logger.LogInfo(module, message);
        public static void Log(string module, string context, Exception ex) => LogException(module, context, ex);
        public static void Log(string module, string context, string message, Exception ex) => LogException(module, context, message, ex);
        public static void LogMessage(string module, string message) => Logger.LogInfo(module, message);
        public static void LogWarning(string module, string message) => Logger.LogWarning(module, message);
        /// <summary>
        /// Only the exception's message joins the text, after a space; the exception itself is not
        /// handed to Logger, and a null ex leaves the text ending in that space.
        /// </summary>
        public static void LogWarning(string module, string context, string message, Exception ex) => Logger.LogWarning(module, context + ": " + message + " " + ex?.Message);
        public static void Warn(string module, string context, string message, Exception ex) => LogWarning(module, context, message, ex);
        /// <summary>
        /// Written at info level as the context, a colon and the message.
        /// </summary>
        public static void Debug(string module, string context, string message, Exception ex) => Logger.LogInfo(module, context + ": " + message);
        /// <summary>
        /// LogError with a message alone gives the same error entry as the two-argument
        /// LogException.
        /// </summary>
        public static void LogError(string module, string message) => Logger.LogError(module, message);
        public static void LogError(string module, string context, Exception ex) => LogException(module, context, ex);
        public static void LogError(string module, string context, string message, Exception ex) => LogException(module, context, message, ex);
        /// <summary>
        /// Error, Exception, Excepcion, Captura and Registrar all end in LogException, so each
        /// writes an error entry.
        /// </summary>
        public static void Error(string module, string context, string message, Exception ex) => LogException(module, context, message, ex);
        public static void Error(string module, string context, Exception ex) => LogException(module, context, ex);
        public static void Info(string module, string message) => Logger.LogInfo(module, message);
        public static void Exception(string module, string context, Exception ex) => LogException(module, context, ex);
        public static void Exception(string module, string context, string message, Exception ex) => LogException(module, context, message, ex);
        public static void Excepcion(string module, string context, Exception ex) => LogException(module, context, ex);
        public static void Captura(string module, string context, string message, Exception ex) => LogException(module, context, message, ex);
        public static void Registrar(string module, string context, string message, Exception ex) => LogException(module, context, message, ex);
    }
}
