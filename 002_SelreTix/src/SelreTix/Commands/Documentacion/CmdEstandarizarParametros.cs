/*
 * Opens the parameter standardisation window for the active model, but only when the service is
 * active and a document is open. OpenFromUiApp holds all the logic and returns a Revit Result.
 * Execute forwards to it and copies any error text back to Revit. The window gets the
 * UIApplication, and VentanaRevit.Mostrar shows it.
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
    /// Abre la ventana para estandarizar parámetros aumentando su placement o
    /// creando parámetros de proyecto en materiales de tuberías, ductos y electricidad.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdEstandarizarParametros : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var r = OpenFromUiApp(commandData.Application, out var err);
            // Copied only when non-empty, so a successful or cancelled run leaves Revit's message
            // untouched.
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
                    // Checked again after the portal call, so an activation made during that call
                    // lets the command go on.
                    if (!App.IsServiceActive)
                        return Result.Cancelled;
                }

                // A null UI document or a null document both mean no open model, which returns
                // Cancelled without an error message.
                if (uiApp.ActiveUIDocument?.Document is null)
                {
                    Log.Warn("CmdEstandarizarParametros: no hay documento activo");
                    return Result.Cancelled;
                }

                Log.Info("CmdEstandarizarParametros: abriendo ventana");

                var ventana = new EstandarizarParametrosWindow(uiApp);
                VentanaRevit.Mostrar(ventana);

                // Written only after Mostrar returns without throwing.
                Log.Info("CmdEstandarizarParametros: ventana cerrada");
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // A Revit cancellation returns Cancelled with no log entry and no message.
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                Log.Error("CmdEstandarizarParametros failed", ex);
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
