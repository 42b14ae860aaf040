/*
 * Opens the earthworks window for a chosen terrain in the active document. It checks the service
 * and the document, starts the logger and initialises the shared service host with the
 * application. Next it either reuses a live window for the same document or closes a window bound
 * to a different one. It then resolves a terrain, shows a new window owned by the Revit main
 * window, and flushes the log. ElegirTerreno uses the only valid terrain directly and otherwise
 * asks the user to pick one. A single static dispatcher is shared by every window this command
 * opens.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.Models.EVVILIN;
using MelmeBex.UI.Views;
using MelmeBex.Localization;
using ContractDocuments;
using Diagnostics2;
using Excavation;
using Finishes;
using MelmeBex.UI;
using ViewTemplateDefaults;

namespace MelmeBex.Commands.EVVILIN
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class PushButton : IExternalCommand
    {
        // External event: vive todo el ciclo de vida de la ventana.
        private static RevitDispatcher2 _handler;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // Any error text from the opening is copied into Revit's message only when it is
            // non-empty.
            var result = OpenFromUiApp(commandData.Application, out var m);
            if (!string.IsNullOrEmpty(m)) message = m;
            return result;
        }

        public static Result OpenFromUiApp(UIApplication uiApp, out string message)
        {
            message = string.Empty;
            // Si el servicio no esta activo, mostrar el portal y salir.
            if (!App.IsServiceActive) { App.ShowServicePortal(); if (!App.IsServiceActive) return Result.Cancelled; }

            // The service and document checks sit outside the try, so a cancellation here is
            // neither logged nor reported as a failure.
            if (uiApp?.ActiveUIDocument?.Document == null)
            {
                Dialogs.Show("Evvilin", Lang.Get("Common_NoDocument"));
                return Result.Cancelled;
            }

            try
            {
                // Logging is switched on at Info level on every opening; Flush is called after
                // Show and in the error path.
                Logger.Enable(NivelLog.Info);
                Logger.Info("EVVILIN Movimiento de tierras — inicio");

                // Inicializa los servicios con la aplicacion de Revit.
                ServiceHost.Instance.Initialize(uiApp);

                var doc = uiApp.ActiveUIDocument.Document;

                var existente = ExcavacionWindow.Actual;
                // An existing window is reused only if its document is still a valid object and
                // equals the active one; otherwise it is closed and a new window is built below.
                if (existente != null)
                {
                    // Misma ventana (mismo documento) viva: reutilizarla y traerla al frente,
                    // sin duplicar instancias ni el subscriber del external event.
                    if (existente.Documento.IsValidObject && existente.Documento.Equals(doc))
                    {
                        if (existente.WindowState == System.Windows.WindowState.Minimized)
                            existente.WindowState = System.Windows.WindowState.Normal;
                        existente.Activate();
                        return Result.Succeeded;
                    }
                    // Documento distinto: la ventana previa se invalida y se cierra.
                    existente.Close();
                }

                // A null terrain means the user cancelled or nothing valid was found; the command
                // cancels without opening anything.
                var topo = ElegirTerreno(uiApp);
                if (topo == null) return Result.Cancelled;  // usuario cancelo / ninguno valido

                // Crear el external event handler si todavia no existe.
                if (_handler == null)
                    _handler = new RevitDispatcher2();

                // The dispatcher is created once and then reused by every later window.
                var win = new ExcavacionWindow(topo, _handler);

                // Owner -> Revit siempre queda DETRAS de la ventana.
                WindowOwnership.Attach(win, uiApp.MainWindowHandle);

                win.Show();
                Logger.Flush();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error fatal en el comando de excavacion");
                Logger.Flush();
                // The exception type name is included so the dialog and Revit's message tell
                // failures with the same text apart.
                message = ex.GetType().Name + ": " + ex.Message;
                Dialogs.Show(Lang.Get("Tierras_Title"), message);
                return Result.Failed;
            }
        }

        /// <summary>
        /// Resuelve el terreno: si hay un unico terreno valido lo usa directo; si hay varios
        /// muestra el selector; si no hay ninguno, devuelve null (el comando no abre nada).
        /// </summary>
        private static TopografiaInfo ElegirTerreno(UIApplication uiApp)
        {
            var service = ServiceHost.Instance.TopographyService();

            var topografiasValidas = service.BuscarTopografias();
            // The list is used only when the search succeeds with exactly one result; zero
            // results, several results or a failed search all go to the interactive picker.
            if (topografiasValidas.IsSuccess && topografiasValidas.Value.Count == 1)
            {
                var unica = topografiasValidas.Value[0];
                Logger.Info($"Terreno unico detectado: {unica.Nombre}");
                return unica;
            }

            var resultado = service.SeleccionarTopografiaInteractiva();
            if (resultado.IsSuccess)
                return resultado.Value;

            // A picker failure that carries an error message is shown; a plain cancel without one
            // returns null silently.
            if (!string.IsNullOrEmpty(resultado.ErrorMessage))
                Dialogs.Show(
                    Lang.Get("Tierras_Title"), resultado.ErrorMessage);

            Logger.Info("Seleccion de terreno cancelada.");
            return null;
        }
    }
}
