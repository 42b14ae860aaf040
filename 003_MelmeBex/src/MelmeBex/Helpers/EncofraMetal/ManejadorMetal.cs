/*
 * Queues metal formwork work for the Revit API thread. A panel stores one pending action and
 * raises the bound external event, and Execute later runs that action with the event's
 * UIApplication, logging and showing any exception. Encofrar runs the engine behind a busy
 * indicator and picks the result icon from the success flag and the processed count. Quitar finds
 * existing formwork for the chosen hosts, asks for confirmation and deletes it in one transaction.
 * Enlazar must be called first, or Pedir stores requests that are never raised.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ContractDocuments;
using MelmeBex.Helpers.Encofra;
using MelmeBex.Helpers.EncofraModelado;
using MelmeBex.Models.EncofraMetal;
using Diagnostics2;

namespace MelmeBex.Helpers.EncofraMetal
{
    /// <summary>
    /// Puente con la API desde el panel: IExternalEventHandler + ExternalEvent.
    /// </summary>
    public sealed class ManejadorMetal : IExternalEventHandler
    {
        public static string Titulo => Localization.Lang.Get("Btn_EncofradoMetal");

        /// <summary>
        /// Only one pending action is held, so a second Pedir before Execute runs replaces the
        /// first.
        /// </summary>
        private Action<UIApplication> _accion;
        private ExternalEvent _evento;

        public void Enlazar(ExternalEvent evento) => _evento = evento;

        public void Pedir(Action<UIApplication> accion)
        {
            _accion = accion;
            _evento?.Raise();
        }

        public void Execute(UIApplication app)
        {
            // The action is taken and cleared before it runs, so an extra raise does nothing and
            // an action that throws is not run again.
            Action<UIApplication> a = _accion;
            _accion = null;
            if (a == null) return;

            try
            {
                a(app);
            }
            catch (Exception ex)
            {
                // The exception is caught here rather than left to leave the handler; it is logged
                // and then shown as a generic error.
                ErrorLogger.LogException("EncofraMetal", "ManejadorMetal.Execute", ex.Message, ex);
                Dialogs.Show(Titulo, string.Format(Localization.Lang.Get("Encofra_GenericErrorFmt"), ex.Message), Dialogs.MessageIcon.Error);
            }
        }

        public string GetName() => "EVVILIN Encofrado metálico";

        /// <summary>Delega al motor dentro de un evento.</summary>
        public void Encofrar(OpcionesMetal opciones, IList<Encofra.LinkedElementContext> hosts)
        {
            Pedir(app =>
            {
                ResultadoMetal resultado;
                using (BusyIndicator.Begin2(Localization.Lang.Get("Busy_Working"), ""))
                {
                    // The engine is built inside the handler, so it gets the UIApplication that
                    // the external event supplies.
                    resultado = new MotorMetal(app, opciones).Ejecutar(hosts);
                }

                EncofradoUtils.Log("ManejadorMetal", resultado.Mensaje.Replace(Environment.NewLine, " | "), EncofradoUtils.LogLevel.Info);

                // Example: Exito false gives Error, Exito with 3 of 5 processed gives Warning, and
                // Exito with 5 of 5 gives Success.
                var icono = !resultado.Exito ? Dialogs.MessageIcon.Error
                    : resultado.Procesados < resultado.Total ? Dialogs.MessageIcon.Warning
                    : Dialogs.MessageIcon.Success;
                Dialogs.Show(Titulo, resultado.Mensaje, icono);
            });
        }

        /// <summary>Quita en su propia transacción.</summary>
        public void Quitar(Document doc, ModuloMetal? modulo, IEnumerable<Encofra.LinkedElementContext> hosts)
        {
            // Host keys are read on the calling side before the event is raised, and the ordinal
            // set drops duplicates; null hosts gives null keys, which are passed unchanged to
            // EscritorMetal.Existentes.
            var claves = hosts == null ? null : new HashSet<string>(hosts.Select(h => h.ClaveAnfitrion), StringComparer.Ordinal);

            Pedir(_ =>
            {
                // The document comes from the caller's capture, not from the UIApplication passed
                // to the action.
                var ids = EscritorMetal.Existentes(doc, modulo, claves).Select(d => d.Id).ToList();
                if (ids.Count == 0)
                {
                    Dialogs.Show(Titulo, Localization.Lang.Get("EncofraMetal_SinEncofrado"), Dialogs.MessageIcon.Information);
                    return;
                }

                if (!ConfirmDialog.Ask(
                    Titulo,
                    string.Format(
                        System.Globalization.CultureInfo.CurrentCulture,
                        Localization.Lang.Get("EncofraMetal_ConfirmarQuitar"),
                        ids.Count),
                    false)) return;

                using (var trans = new Transaction(doc, "EVVILIN - Quitar encofrado metálico"))
                {
                    trans.Start();
                    doc.Delete(ids);
                    // When Cerrar reports failure, the rollback message replaces the success
                    // message, so the deleted count is never reported.
                    if (!EncofraTransaccion.Cerrar(trans, "ManejadorMetal.Quitar"))
                    {
                        Dialogs.Show(Titulo, Localization.Lang.Get("Encofra_RolledBack"), Dialogs.MessageIcon.Error);
                        return;
                    }
                }

                Dialogs.Show(Titulo, string.Format(System.Globalization.CultureInfo.CurrentCulture, Localization.Lang.Get("EncofraMetal_Quitadas"), ids.Count), Dialogs.MessageIcon.Success);
            });
        }
    }
}
