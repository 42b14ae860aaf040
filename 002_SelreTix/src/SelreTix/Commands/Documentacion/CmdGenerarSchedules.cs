/*
 * Opens the quick-schedule generation window for MEP coordination. The service has to be active,
 * or be activated through its portal, and a document has to be open. OpenFromUiApp runs the
 * checks, shows the window and turns exceptions into a Result. Execute passes that Result through
 * to Revit along with any error text.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Evvilin.Core.Services;
using SelreTix.Helpers;
using SelreTix.UI.Views;

namespace SelreTix.Commands.Documentacion
{
    /// <summary>
    /// Abre la ventana para generar schedules rápidas de coordinación MEP.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdGenerarSchedules : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var r = OpenFromUiApp(commandData.Application, out var err);
            // Set only on error, so on success Revit's message is not cleared.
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
                    // A second check after the portal call decides whether to continue or cancel.
                    if (!App.IsServiceActive)
                        return Result.Cancelled;
                }

                // With no open document the command returns Cancelled and logs a warning, but
                // gives no message.
                if (uiApp.ActiveUIDocument?.Document is null)
                {
                    Log.Warn("CmdGenerarSchedules: no hay documento activo");
                    return Result.Cancelled;
                }

                Log.Info("CmdGenerarSchedules: abriendo ventana");

                var ventana = new GenerarSchedulesWindow(uiApp);
                VentanaRevit.Mostrar(ventana);

                // Logged only when Mostrar returns normally. Exceptions skip this line.
                Log.Info("CmdGenerarSchedules: ventana cerrada");
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // A Revit cancellation returns Cancelled quietly, with nothing logged.
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                Log.Error("CmdGenerarSchedules failed", ex);
                // Returned to Revit, which shows it because the result is Failed.
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
