/*
 * Opens the window that suggests routing for a fire protection network. The service must be
 * active, or become active through its portal, and a document must be open before the window is
 * built with the UIApplication. OpenFromUiApp holds this logic as a static method. Execute only
 * forwards its Result and message to Revit.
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
    /// Abre la ventana para sugerir ruteo de red contra incendios.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdRuteoSugerido : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var r = OpenFromUiApp(commandData.Application, out var err);
            if (!string.IsNullOrEmpty(err)) message = err;
            // Only a non-empty error overwrites Revit's message.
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
                    // The command stops here unless the portal call left the service active.
                    if (!App.IsServiceActive)
                        return Result.Cancelled;
                }

                // Both a missing active UI document and a missing document lead to Cancelled.
                if (uiApp.ActiveUIDocument?.Document is null)
                {
                    Log.Warn("CmdRuteoSugerido: no hay documento activo");
                    return Result.Cancelled;
                }

                Log.Info("CmdRuteoSugerido: abriendo ventana");

                var ventana = new RuteoSugeridoWindow(uiApp);
                VentanaRevit.Mostrar(ventana);

                Log.Info("CmdRuteoSugerido: ventana cerrada");
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Treated as a normal cancel, with nothing logged.
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                Log.Error("CmdRuteoSugerido failed", ex);
                // Revit shows this text next to the Failed result.
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
