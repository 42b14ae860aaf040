/*
 * Failure preprocessor for commits that place formwork panels, where own panels are given as a set
 * of long ids. It deletes warnings, and for each error decides whether it can be settled by acting
 * only on own panels. Aplicar attaches a new instance to a transaction before commit. After
 * commit, the caller reads Descartados for the panels deleted here, and reads ErrorAjeno and
 * Motivo when the commit was rolled back. Messages are handled in order, and the first error that
 * cannot be settled stops the loop and asks for rollback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Annotations;
using Autodesk.Revit.DB;
using Diagnostics2;

namespace MelmeBex.Helpers.EncofraModelado
{
    /// <summary>
    /// Procesador de fallos del modelado: borra los avisos, descarta los paneles propios que Revit
    /// rechaza y revierte la transacción ante un error ajeno.
    /// </summary>
    public sealed class EncofraFallos : IFailuresPreprocessor
    {
        /// <summary>
        /// A null set becomes empty, and then no failing element ever counts as own.
        /// </summary>
        private readonly HashSet<long> _propios;

        /// <summary>
        /// Ids of the panels deleted here because Revit rejected them, filled during
        /// PreprocessFailures.
        /// </summary>
        public HashSet<long> Descartados { get; } = new HashSet<long>();
        /// <summary>
        /// Holds the description of the failure that caused the rollback, and stays empty
        /// otherwise.
        /// </summary>
        public string Motivo { get; private set; } = string.Empty;

        public EncofraFallos(HashSet<long> propios)
        {
            _propios = propios ?? new HashSet<long>();
        }

        /// <summary>
        /// El error no es de los paneles propios y no se pudo resolver: la transacción se revierte.
        /// </summary>
        public bool ErrorAjeno { get; private set; }

        public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
        {
            // Records whether anything was deleted or resolved, which decides the final result.
            bool resuelto = false;
            foreach (FailureMessageAccessor fallo in accessor.GetFailureMessages())
            {
                // An exception while handling an error is logged, recorded in ErrorAjeno and Motivo,
                // and the transaction is rolled back; a warning that cannot be deleted is left as it
                // was and the loop moves on.
                bool aviso = false;
                try
                {
                    aviso = fallo.GetSeverity() == FailureSeverity.Warning;
                    if (aviso)
                    {
                        accessor.DeleteWarning(fallo);
                        resuelto = true;
                        continue;
                    }

                    List<ElementId> ids = fallo.GetFailingElementIds()?.ToList() ?? new List<ElementId>();
                    // This check runs before the all-own case. If any failing element is own and
                    // QuitEditMode is offered, that resolution is applied even when other elements
                    // fail as well.
                    if (ids.Any(EsPropio) && fallo.HasResolutionOfType(FailureResolutionType.QuitEditMode))
                    {
                        fallo.SetCurrentResolutionType(FailureResolutionType.QuitEditMode);
                        accessor.ResolveFailure(fallo);
                        resuelto = true;
                        continue;
                    }

                    // Todos los elementos del fallo son paneles propios: se descartan y el resto del lote continúa.
                    if (ids.Count > 0 && ids.All(EsPropio))
                    {
                        ErrorLogger.LogException("EncofraModelado", "EncofraFallos.PreprocessFailures", "Revit descarta un panel: " + Texto(fallo), null);
                        // Deleting the failing panels settles the error while the rest of the
                        // batch still commits. For example, failing ids {5, 7}, both in the own
                        // set, are deleted and added to Descartados as 5 and 7.
                        accessor.DeleteElements(ids);
                        foreach (ElementId id in ids) Descartados.Add(ModelExtensions.ElementIdToLong(id));
                        resuelto = true;
                        continue;
                    }

                    // Sin elementos pero con una resolución que no borra: se aplica esa resolución.
                    if (ids.Count == 0 && fallo.HasResolutions() && NoBorra(fallo))
                    {
                        // The current resolution is applied only when it is not DeleteElements, so
                        // no element outside the own set is deleted here.
                        accessor.ResolveFailure(fallo);
                        resuelto = true;
                        continue;
                    }

                    // Any other error causes a rollback, and its text is recorded in Motivo.
                    ErrorAjeno = true;
                    Motivo = Texto(fallo);
                    ErrorLogger.LogException("EncofraModelado", "EncofraFallos.PreprocessFailures", "Revit no deja confirmar: " + Motivo, null);
                    // Returning here leaves any later messages unexamined.
                    return FailureProcessingResult.ProceedWithRollBack;
                }
                catch (Exception ex)
                {
                    ErrorLogger.LogException("EncofraModelado", "EncofraFallos.PreprocessFailures", ex);
                    if (aviso) continue;
                    ErrorAjeno = true;
                    Motivo = Texto(fallo);
                    return FailureProcessingResult.ProceedWithRollBack;
                }
            }
            // Returns ProceedWithCommit when anything was deleted or resolved, and Continue when
            // there were no failures or nothing was handled.
            return resuelto ? FailureProcessingResult.ProceedWithCommit : FailureProcessingResult.Continue;
        }

        private bool EsPropio(ElementId id)
        {
            // A null id never counts as own.
            return id != null && _propios.Contains(ModelExtensions.ElementIdToLong(id));
        }

        private static bool NoBorra(FailureMessageAccessor fallo)
        {
            // If the current resolution cannot be read, it is treated as one that may delete, so
            // it is not applied.
            try { return fallo.GetCurrentResolutionType() != FailureResolutionType.DeleteElements; }
            catch (Exception) { return false; }
        }

        private static string Texto(FailureMessageAccessor fallo)
        {
            try { return fallo.GetDescriptionText() ?? string.Empty; }
            catch (Exception) { return string.Empty; }
        }

        /// <summary>
        /// Registra el procesador en la transacción y lo devuelve para releer los ids descartados.
        /// </summary>
        public static EncofraFallos Aplicar(Transaction transaccion, HashSet<long> propios)
        {
            // A null transaction still gets a processor, so callers can read its sets without
            // checks. They stay empty.
            EncofraFallos fallos = new EncofraFallos(propios);
            if (transaccion == null) return fallos;
            // If setting the options throws, the processor is returned without being attached, and
            // its sets stay empty after commit.
            try
            {
                FailureHandlingOptions opciones = transaccion.GetFailureHandlingOptions();
                // Turns off forced modal handling for this transaction's failures.
                opciones.SetForcedModalHandling(false);
                // Failures are cleared after a rollback.
                opciones.SetClearAfterRollback(true);
                opciones.SetFailuresPreprocessor(fallos);
                transaccion.SetFailureHandlingOptions(opciones);
            }
            catch (Exception ex)
            { ErrorLogger.LogException("EncofraModelado", "EncofraFallos.Aplicar", ex); }
            return fallos;
        }
    }
}
