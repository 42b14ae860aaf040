/*
 * Runs one formwork maintenance action inside a Revit external event. The caller sets Accion and
 * AlTerminar and raises the event, and Execute then calls Recargar, Enviar or Borrar on
 * EncofraMantenimiento. Whatever the outcome, it next calls EncofraFlujo.Preparar and finally
 * passes the resulting message to AlTerminar. Each of the three stages has its own try, so a
 * failure in one is logged and never skips the stages after it.
 */
using System;
using Autodesk.Revit.UI;
using MelmeBex.Helpers.Encofra;
using MelmeBex.Models.EncofraModelado;
using Diagnostics2;

namespace MelmeBex.Helpers.EncofraModelado
{
    /// <summary>
    /// Handler de MANTENIMIENTO: Recargar / Enviar / Borrar y, tras cualquiera de
    /// los tres, re-preparar.
    /// </summary>
    public sealed class EncofraMantenimientoHandler : IExternalEventHandler
    {
        /// <summary>Qué toca hacer.</summary>
        public EncofraAccion Accion { get; set; } = EncofraAccion.Recargar;

        /// <summary>Avisa al módulo de que terminó; lleva el mensaje a mostrar.</summary>
        public Action<string> AlTerminar { get; set; }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Reliability", "CA1031")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0060")]
        public void Execute(UIApplication app)
        {
            using var chivato = ExecutionScope.Begin(null, false, 250, false, false);

            string mensaje;
            try
            {
                // An action outside the three known values does nothing and leaves an empty
                // message, yet preparation and the callback still run.
                switch (Accion)
                {
                    case EncofraAccion.Recargar:
                        mensaje = EncofraMantenimiento.Recargar(app);
                        break;
                    case EncofraAccion.Enviar:
                        mensaje = EncofraMantenimiento.Enviar(app);
                        break;
                    case EncofraAccion.Borrar:
                        // The count of deleted elements is discarded here; only the message
                        // reaches the caller.
                        mensaje = EncofraMantenimiento.Borrar(app, out _);
                        break;
                    default:
                        mensaje = string.Empty;
                        break;
                }
            }
            catch (Exception ex)
            {
                // The exception text becomes the message, so AlTerminar is still invoked with
                // something to show after a failure.
                mensaje = ex.Message;
                ErrorLogger.LogException("EncofraModelado", "EncofraMantenimientoHandler.Execute", ex.Message, ex);
            }

            // Recargar, enviar y borrar mueven L/V/A de las piezas — Encofra deja la vista
            // sucia, y del volumen depende la N de lo que viene. El usuario lo verá al
            // cambiar de pestaña, pero re-preparar deja la cifra lista y el color al día.
            try { EncofraFlujo.Preparar(app); }
            catch (Exception ex)
            {
                ErrorLogger.LogException("EncofraModelado", "EncofraMantenimientoHandler.Execute", ex);
            }

            // AlTerminar may be null; the null-conditional call then skips notification without
            // error.
            try { AlTerminar?.Invoke(mensaje); }
            catch (Exception ex)
            {
                ErrorLogger.LogException("EncofraModelado", "EncofraMantenimientoHandler.Execute", ex);
            }
        }

        public string GetName() => "Evvilin Encofra - mantenimiento";
    }
}
