/*
 * Opens the window that aligns MEP families with base levels and grids. OpenFromUiApp checks the
 * service and the open document, then shows the window. It logs before opening the window and
 * again after Mostrar returns. Execute only forwards to it and passes back any error text.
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
    /// Abre la ventana para alinear familias MEP con niveles y ejes base.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdSincronizarNivelesEjes : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var r = OpenFromUiApp(commandData.Application, out var err);
            if (!string.IsNullOrEmpty(err)) message = err;
            // Revit's message is replaced only when OpenFromUiApp reported an error.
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
                    // If the portal call did not activate the service, nothing opens and the
                    // result is Cancelled.
                    if (!App.IsServiceActive)
                        return Result.Cancelled;
                }

                // A missing UI document or document returns Cancelled before any window is built.
                if (uiApp.ActiveUIDocument?.Document is null)
                {
                    Log.Warn("CmdSincronizarNivelesEjes: no hay documento activo");
                    return Result.Cancelled;
                }

                Log.Info("CmdSincronizarNivelesEjes: abriendo ventana");

                var ventana = new SincronizarNivelesEjesWindow(uiApp);
                VentanaRevit.Mostrar(ventana);

                Log.Info("CmdSincronizarNivelesEjes: ventana cerrada");
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // A Revit cancellation is mapped to Cancelled, with no log entry and no message.
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                Log.Error("CmdSincronizarNivelesEjes failed", ex);
                // Returned as the command message, which Revit shows alongside Failed.
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
