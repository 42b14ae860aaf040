/*
 * Holds the values a bundle returns: a validation verdict before a run and an execution outcome
 * after it. Both are built through static factories that set consistent fields. ToString renders
 * the outcome as the Spanish summary shown in chat.
 */
using System;
using System.Collections.Generic;

namespace MelmeBex.Helpers.Chat
{
    public class BundleValidationResult
    {
        public bool CanExecute { get; set; }
        public string Message { get; set; } = "";
        public List<string> Requirements { get; set; } = new();
        public List<string> MissingRequirements { get; set; } = new();

        public static BundleValidationResult Valid()
        {
            return new BundleValidationResult { CanExecute = true, Message = "Bundle ready to execute" };
        }

        /// <summary>
        /// A null missing list becomes an empty one, so callers can enumerate MissingRequirements
        /// without a null check.
        /// </summary>
        public static BundleValidationResult Invalid(string reason, List<string> missing = null)
        {
            return new BundleValidationResult { CanExecute = false, Message = reason, MissingRequirements = missing ?? new() };
        }
    }

    public class BundleExecutionResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = "";
        public int ProcessedItems { get; set; }
        public int SuccessfulItems { get; set; }
        public int FailedItems { get; set; }
        public TimeSpan Duration { get; set; }
        public List<string> Errors { get; set; } = new();
        public List<string> Warnings { get; set; } = new();
        public Dictionary<string, object> AdditionalData { get; set; } = new();

        public static BundleExecutionResult Fail(string message)
        {
            return new BundleExecutionResult { Success = false, Message = message };
        }

        /// <summary>
        /// FailedItems is derived rather than passed: Ok(msg, 5, 4) yields FailedItems 1, and
        /// Duration stays at zero.
        /// </summary>
        public static BundleExecutionResult Ok(string message, int processed, int successful)
        {
            return new BundleExecutionResult
            {
                Success = true,
                Message = message,
                ProcessedItems = processed,
                SuccessfulItems = successful,
                FailedItems = processed - successful
            };
        }

        public override string ToString()
        {
            // A failure returns at once, ignoring counts and warnings.
            if (!Success) return "No se pudo completar: " + Message;
            // Zero processed and zero successful is read as nothing found and replaces the normal
            // summary.
            if (ProcessedItems == 0 && SuccessfulItems == 0) return "Terminó sin cambios: no encontré elementos que procesar.\nRevisa la vista activa o el modelo y vuelve a intentarlo.";

            // For Ok("Hecho", 5, 4) with zero Duration this gives Hecho, a blank line, Procesados:
            // 5, Exitosos: 4, then Con errores: 1 and Tiempo: 0.0s.
            var result = Message + "\n\n" +
                         $"Procesados: {ProcessedItems}\n" +
                         $"Exitosos: {SuccessfulItems}\n";

            if (FailedItems > 0)
                result += $"Con errores: {FailedItems}\n";

            result += $"Tiempo: {Duration.TotalSeconds:F1}s";

            // Only the number of warnings is shown, not their text; Errors is not rendered at all.
            if (Warnings.Count > 0)
                result += $"\n\nAdvertencias: {Warnings.Count}";

            return result;
        }
    }
}
