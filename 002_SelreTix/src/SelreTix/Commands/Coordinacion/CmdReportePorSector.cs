/*
 * Opens the window that prepares MEP reports grouped by sector or level. The window gets the
 * UIApplication only after two checks pass: the service is active, with a portal offered once if
 * it is not, and a document is open. Execute wraps the static OpenFromUiApp, which can also be
 * called directly.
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
    /// Abre la ventana para preparar reportes MEP agrupados por sector o nivel.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdReportePorSector : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var r = OpenFromUiApp(commandData.Application, out var err);
            if (!string.IsNullOrEmpty(err)) message = err;
            // Only a non-empty error replaces Revit's message.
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
                    // The command continues only if the portal call leaves the service active.
                    if (!App.IsServiceActive)
                        return Result.Cancelled;
                }

                // No active document ends as Cancelled, with a warning in the log and no message
                // to the user.
                if (uiApp.ActiveUIDocument?.Document is null)
                {
                    Log.Warn("CmdReportePorSector: no hay documento activo");
                    return Result.Cancelled;
                }

                Log.Info("CmdReportePorSector: abriendo ventana");

                var ventana = new ReportePorSectorWindow(uiApp);
                VentanaRevit.Mostrar(ventana);

                // Logged after Mostrar returns without an exception.
                Log.Info("CmdReportePorSector: ventana cerrada");
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Revit cancellations return Cancelled and are not logged as failures.
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                Log.Error("CmdReportePorSector failed", ex);
                // Shown by Revit because the command returns Failed.
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
