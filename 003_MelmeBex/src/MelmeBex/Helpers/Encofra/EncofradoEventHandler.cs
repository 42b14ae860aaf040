/*
 * Runs one stored Action when the host raises the external event, so code on a WPF window can
 * queue model changes that run in the host API context. The caller must call SetAction before
 * raising the event. The action is not cleared after it runs, so every later Execute runs it again
 * until it is replaced. Exceptions from the action are logged and shown to the user instead of
 * reaching the host.
 */
using System;
using Autodesk.Revit.UI;
using MelmeBex.Utils;

namespace MelmeBex.Helpers.Encofra
{
    /// <summary>
    /// Manejador GENÉRICO reutilizable para ejecutar operaciones que modifican Revit
    /// de forma segura desde WPF (bypassa restricciones de thread externo).
    /// Acepta cualquier Action y la ejecuta dentro del contexto correcto de Revit.
    /// </summary>
    public class EncofradoEventHandler : IExternalEventHandler
    {
        private Action _actionToExecute;
        private const string LOG_PREFIX = "[Encofra - GenericHandler]";

        /// <summary>
        /// Configura la acción a ejecutar.
        /// </summary>
        public void SetAction(Action action)
        {
            // Null is accepted; Execute then logs a warning and runs nothing.
            _actionToExecute = action;
        }

        /// <summary>
        /// Ejecuta la acción configurada en el contexto de Revit.
        /// </summary>
        public void Execute(UIApplication app)
        {
            // With a null app, no handler diagnostics scope is opened and a NullOpScope takes its
            // place, so the using block still has something to dispose.
            using (app == null ? new NullOpScope() : HandlerDiag.BeginHandler(app, "Encofra - GenericHandler (Action)"))
            {
                try
                {
                    LogMessage("Execute() llamado", LogLevel.Info);

                    if (_actionToExecute != null)
                    {
                        _actionToExecute();
                        LogMessage("Acción ejecutada correctamente", LogLevel.Info);
                    }
                    else
                    {
                        LogMessage("No hay acción configurada para ejecutar", LogLevel.Warning);
                    }
                }
                catch (Exception ex)
                {
                    // A failure is reported three ways: a line in the file log, an entry in the
                    // diagnostic error log with the full exception, and a localized message box
                    // showing the exception text.
                    LogMessage(string.Format("Error en Execute(): {0}", ex.Message), LogLevel.Error);
                    DiagLog.Error("Encofra", "EncofradoEventHandler.Execute", ex.Message, ex);
                    Diagnostics2.Dialogs.Show(MelmeBex.Localization.Lang.Get("Btn_Encofrado"),
                        string.Format(MelmeBex.Localization.Lang.Get("Encofra_GenericErrorFmt"), ex.Message),
                        Diagnostics2.Dialogs.MessageIcon.Error);
                }
            }
        }

        /// <summary>
        /// Identificación del handler.
        /// </summary>
        public string GetName()
        {
            return "EncofradoEventHandler";
        }

        private enum LogLevel { Info, Warning, Error }
        private void LogMessage(string mensaje, LogLevel nivel = LogLevel.Info)
        {
            try
            {
                string timestamp = DateTime.Now.ToString("HH:mm:ss.fff");
                string icono = nivel == LogLevel.Error ? "[X]" : (nivel == LogLevel.Warning ? "[!]" : "[i]");
                string linea = $"[{timestamp}] {icono} {LOG_PREFIX} {mensaje}\n";
                // The inner catch swallows failed file writes, and the outer filter swallows only
                // non-fatal exceptions, so logging never interrupts Execute while fatal exceptions
                // still propagate.
                try { MelmeBex.Utils.DiagLog.File(linea); } catch (System.Exception _e) { MelmeBex.Utils.DiagLog.Swallow(_e); }
            }
            catch (Exception ex) when (!Evvilin.Core.Services.FatalExceptionFilter.IsFatal(ex))
            { MelmeBex.Utils.DiagLog.Swallow(ex); }
        }
    }
}
