/*
 * Carries the outcome of an action run from the chat: a success flag, message and error code, plus
 * lists and counts of created or modified elements, warnings, extra data and timing. The static Ok
 * and Fail factories set only the success flag, message, error code and exception; callers fill in
 * every other member, and the collections start empty rather than null.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace MelmeBex.Helpers.Chat
{
    /// <summary>
    /// Resultado de una acción ejecutada por el Chat
    /// </summary>
    public class CommandResult
    {
        public bool Success { get; set; }

        public string Message { get; set; } = "";
        public string ErrorCode { get; set; } = "";
        public string ErrorMessage { get; set; } = "";
        public Exception Exception { get; set; }

        // Resultados de ejecución
        public List<ElementId> CreatedElementIds { get; set; } = new List<ElementId>();
        public List<ElementId> ModifiedElementIds { get; set; } = new List<ElementId>();
        public int CreatedCount { get; set; }
        public int ModifiedCount { get; set; }
        public int AffectedCount { get; set; }

        // Información adicional
        public Dictionary<string, object> Data { get; set; } = new Dictionary<string, object>();
        public List<string> Warnings { get; set; } = new List<string>();
        public List<int> ModifiedElements { get; set; } = new List<int>();
        public long ExecutionTimeMs { get; set; }

        /// <summary>
        /// Crea un resultado exitoso
        /// </summary>
        public static CommandResult Ok(string message = "Operación completada exitosamente")
        {
            return new CommandResult
            {
                Success = true,
                Message = message
            };
        }

        /// <summary>
        /// Crea un resultado de error
        /// </summary>
        public static CommandResult Fail(string message, string errorCode = null)
        {
            // When no code is given, this overload tags the failure COMMAND_FAILED, so its
            // ErrorCode is never null.
            return new CommandResult
            {
                Success = false,
                Message = message,
                ErrorCode = errorCode ?? "COMMAND_FAILED"
            };
        }

        /// <summary>
        /// Crea un resultado de error con excepción
        /// </summary>
        public static CommandResult Fail(string message, Exception exception)
        {
            // Failures built from an exception are always tagged EXCEPTION, whatever the exception
            // type.
            return new CommandResult
            {
                Success = false,
                Message = message,
                Exception = exception,
                ErrorCode = "EXCEPTION"
            };
        }

        /// <summary>
        /// Convierte implícitamente el resultado a bool
        /// </summary>
        public static implicit operator bool(CommandResult result)
        {
            // A null result converts to false, so a caller can write if (result) without a
            // separate null check.
            return result?.Success ?? false;
        }
    }
}
