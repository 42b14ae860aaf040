/*
 * Opens the window that evaluates sprinkler coverage for fire protection. The command runs only
 * when the service is active, with the portal offered once if it is not, and a model is open.
 * OpenFromUiApp does the work and returns a Revit Result. Execute just passes that Result and any
 * error text back to Revit.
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
    /// Abre la ventana para evaluar cobertura de rociadores de PCI.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdCoberturaRociadores : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var r = OpenFromUiApp(commandData.Application, out var err);
            if (!string.IsNullOrEmpty(err)) message = err;
            // Copied only when not empty, so a cancel leaves Revit's message as it was.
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
                    // Checked again after the portal call, so the command goes on only if the
                    // service is now active.
                    if (!App.IsServiceActive)
                        return Result.Cancelled;
                }

                // Covers a null active UI document as well as a null document.
                if (uiApp.ActiveUIDocument?.Document is null)
                {
                    Log.Warn("CmdCoberturaRociadores: no hay documento activo");
                    return Result.Cancelled;
                }

                Log.Info("CmdCoberturaRociadores: abriendo ventana");

                var ventana = new CoberturaRociadoresWindow(uiApp);
                VentanaRevit.Mostrar(ventana);

                // Runs only when Mostrar returns without throwing.
                Log.Info("CmdCoberturaRociadores: ventana cerrada");
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // A Revit cancellation is not logged as an error.
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                Log.Error("CmdCoberturaRociadores failed", ex);
                // Shown to the user by Revit when Failed is returned.
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
