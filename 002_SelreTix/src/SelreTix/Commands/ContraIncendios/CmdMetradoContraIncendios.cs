/*
 * Opens the window that measures fire protection pipe networks and fittings. OpenFromUiApp checks
 * that the service is active, offering its portal once if not. It also checks that a document is
 * open, then builds the window with the UIApplication and shows it through VentanaRevit.Mostrar.
 * Exceptions become Cancelled or Failed results, and Execute forwards all of this to Revit.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Evvilin.Core.Services;
using SelreTix.Helpers;
using SelreTix.UI.Views;

namespace SelreTix.Commands.ContraIncendios
{
    /// <summary>
    /// Abre la ventana para metrar redes y accesorios contra incendios.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdMetradoContraIncendios : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var r = OpenFromUiApp(commandData.Application, out var err);
            if (!string.IsNullOrEmpty(err)) message = err;
            // Revit's message changes only when an error was reported.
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
                    // A service that is still inactive after the portal call stops the command as
                    // Cancelled.
                    if (!App.IsServiceActive)
                        return Result.Cancelled;
                }

                // No open model means Cancelled, with a warning in the log and an empty message.
                if (uiApp.ActiveUIDocument?.Document is null)
                {
                    Log.Warn("CmdMetradoContraIncendios: no hay documento activo");
                    return Result.Cancelled;
                }

                Log.Info("CmdMetradoContraIncendios: abriendo ventana");

                var ventana = new MetradoContraIncendiosWindow(uiApp);
                VentanaRevit.Mostrar(ventana);

                // Written once Mostrar returns normally.
                Log.Info("CmdMetradoContraIncendios: ventana cerrada");
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // A Revit cancellation returns Cancelled without a log entry.
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                Log.Error("CmdMetradoContraIncendios failed", ex);
                // Revit shows this text because the result is Failed.
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
