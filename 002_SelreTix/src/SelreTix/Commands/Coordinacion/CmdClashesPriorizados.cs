/*
 * Opens the prioritised clash review window for the active model. Like the other commands, it
 * checks the service state and the open document before building the window. OpenFromUiApp is the
 * static entry point and returns a Revit Result. Execute only forwards the Result and any error
 * message.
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
    /// Abre la ventana para priorizar clashes MEP por severidad, disciplina y ubicación.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdClashesPriorizados : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var r = OpenFromUiApp(commandData.Application, out var err);
            // The out text is copied back only when it is not empty.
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
                    // Still inactive after the portal call means the command stops as Cancelled.
                    if (!App.IsServiceActive)
                        return Result.Cancelled;
                }

                // The null-conditional avoids a NullReferenceException when no project view is
                // active.
                if (uiApp.ActiveUIDocument?.Document is null)
                {
                    Log.Warn("CmdClashesPriorizados: no hay documento activo");
                    return Result.Cancelled;
                }

                Log.Info("CmdClashesPriorizados: abriendo ventana");

                var ventana = new ClashesPriorizadosWindow(uiApp);
                VentanaRevit.Mostrar(ventana);

                // Reached only if Mostrar returns without an exception.
                Log.Info("CmdClashesPriorizados: ventana cerrada");
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // A Revit cancellation is treated as a normal cancel, with no log entry.
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                Log.Error("CmdClashesPriorizados failed", ex);
                // Revit shows this text to the user because Failed is returned.
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
