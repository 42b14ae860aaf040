/*
 * Opens the window that reviews maintenance and service clearances around MEP elements.
 * OpenFromUiApp first makes sure the service is active, offering the portal once, and that a
 * document is open. Then it shows the window through VentanaRevit.Mostrar. Any other exception is
 * logged and ends the command as Failed, with the exception text as the message.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Evvilin.Core.Services;
using SelreTix.Helpers;
using SelreTix.UI.Views;

namespace SelreTix.Commands.Coordinacion
{
    /// <summary>
    /// Abre la ventana para revisar distancias de servicio y acceso de mantenimiento.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdClearancesMantenimiento : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var r = OpenFromUiApp(commandData.Application, out var err);
            // Keeps Revit's message unchanged unless an error was reported.
            if (!string.IsNullOrEmpty(err)) message = err;
            return r;
        }

        public static Result OpenFromUiApp(UIApplication uiApp, out string message)
        {
            message = string.Empty;

            try
            {
                if (!App.IsServiceActive)
                {
                    App.ShowServicePortal();
                    // The state is read again after the portal call, so activating during that
                    // call is enough to go on.
                    if (!App.IsServiceActive)
                        return Result.Cancelled;
                }

                // Both a null active UI document and a null document count as no model, which
                // cancels the command.
                if (uiApp.ActiveUIDocument?.Document is null)
                {
                    Log.Warn("CmdClearancesMantenimiento: no hay documento activo");
                    return Result.Cancelled;
                }

                Log.Info("CmdClearancesMantenimiento: abriendo ventana");

                var ventana = new ClearancesMantenimientoWindow(uiApp);
                VentanaRevit.Mostrar(ventana);

                Log.Info("CmdClearancesMantenimiento: ventana cerrada");
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // A Revit cancellation gives Cancelled without a log entry.
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                Log.Error("CmdClearancesMantenimiento failed", ex);
                // Given to Revit, which shows it next to the Failed result.
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
