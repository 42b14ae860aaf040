/*
 * Opens the window that lists MEP elements with no system name. The command checks that the
 * service is active, offering its portal once if not, and that a model is open. Then it shows the
 * window through VentanaRevit.Mostrar. The static OpenFromUiApp holds the logic, and Execute only
 * forwards its Result and message.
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
    /// Abre la ventana para revisar elementos MEP sin nombre de sistema.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdElementosSinSistema : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var r = OpenFromUiApp(commandData.Application, out var err);
            if (!string.IsNullOrEmpty(err)) message = err;
            // Copied only when non-empty, so success and cancel leave Revit's message as it was.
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
                    // The service state is read again after the portal call, so activating there
                    // is enough to continue.
                    if (!App.IsServiceActive)
                        return Result.Cancelled;
                }

                // Covers both a null active UI document and a null document.
                if (uiApp.ActiveUIDocument?.Document is null)
                {
                    Log.Warn("CmdElementosSinSistema: no hay documento activo");
                    return Result.Cancelled;
                }

                Log.Info("CmdElementosSinSistema: abriendo ventana");

                var ventana = new ElementosSinSistemaWindow(uiApp);
                VentanaRevit.Mostrar(ventana);

                // Reached only when Mostrar returns without an exception.
                Log.Info("CmdElementosSinSistema: ventana cerrada");
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // A Revit cancellation returns Cancelled quietly.
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                Log.Error("CmdElementosSinSistema failed", ex);
                // Shown by Revit alongside the Failed result.
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
