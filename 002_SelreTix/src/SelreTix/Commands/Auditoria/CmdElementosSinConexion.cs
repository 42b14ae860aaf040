/*
 * Opens the audit window for MEP elements that lack connections. OpenFromUiApp checks the service,
 * offering its portal once, and checks for an open document. Then it shows the window and logs
 * before and after Mostrar. Other exceptions are logged and return Failed with their message, and
 * Execute passes all of this to Revit unchanged.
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
    /// Abre la ventana para auditar elementos MEP sin conexiones.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdElementosSinConexion : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var r = OpenFromUiApp(commandData.Application, out var err);
            if (!string.IsNullOrEmpty(err)) message = err;
            // Revit's message is only replaced when there is error text.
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
                    // If the portal call does not activate the service, the command ends as
                    // Cancelled.
                    if (!App.IsServiceActive)
                        return Result.Cancelled;
                }

                // A null UI document or a null document cancels the command with no message.
                if (uiApp.ActiveUIDocument?.Document is null)
                {
                    Log.Warn("CmdElementosSinConexion: no hay documento activo");
                    return Result.Cancelled;
                }

                Log.Info("CmdElementosSinConexion: abriendo ventana");

                var ventana = new ElementosSinConexionWindow(uiApp);
                VentanaRevit.Mostrar(ventana);

                Log.Info("CmdElementosSinConexion: ventana cerrada");
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // A Revit cancellation returns Cancelled without logging an error.
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                Log.Error("CmdElementosSinConexion failed", ex);
                // Returned to Revit, which shows it because the command failed.
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
