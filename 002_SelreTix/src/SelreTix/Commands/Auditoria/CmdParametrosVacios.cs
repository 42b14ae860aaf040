/*
 * Opens the window that finds MEP parameters that are empty or unreliable. OpenFromUiApp runs the
 * same checks as the other commands, first the active service with its portal offered once, then
 * an open document. After that it builds the window with the UIApplication and shows it. Execute
 * forwards the resulting Result, and any error text, to Revit.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Evvilin.Core.Services;
using SelreTix.Helpers;
using SelreTix.UI.Views;

namespace SelreTix.Commands.Auditoria
{
    /// <summary>
    /// Abre la ventana para detectar parámetros MEP vacíos o no confiables.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdParametrosVacios : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var r = OpenFromUiApp(commandData.Application, out var err);
            if (!string.IsNullOrEmpty(err)) message = err;
            // Only a non-empty error replaces Revit's incoming message.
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
                    // The command continues only if the portal call left the service active.
                    if (!App.IsServiceActive)
                        return Result.Cancelled;
                }

                // No open model means Cancelled, with a logged warning and no message to the user.
                if (uiApp.ActiveUIDocument?.Document is null)
                {
                    Log.Warn("CmdParametrosVacios: no hay documento activo");
                    return Result.Cancelled;
                }

                Log.Info("CmdParametrosVacios: abriendo ventana");

                var ventana = new ParametrosVaciosWindow(uiApp);
                VentanaRevit.Mostrar(ventana);

                // Logged once Mostrar returns normally.
                Log.Info("CmdParametrosVacios: ventana cerrada");
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // A Revit cancellation returns Cancelled without a log entry.
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                Log.Error("CmdParametrosVacios failed", ex);
                // Revit shows this text when the command returns Failed.
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
