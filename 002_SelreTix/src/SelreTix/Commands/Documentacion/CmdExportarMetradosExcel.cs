/*
 * Opens the window that exports MEP quantities to Excel, after making sure the service is active
 * and a model is open. Execute is a thin wrapper over the static OpenFromUiApp, which can also be
 * called directly with a UIApplication. Failures are logged, and their text goes back to Revit as
 * the command message.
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
    /// Abre la ventana dedicada para exportar metrados MEP a Excel por clave de metrado.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdExportarMetradosExcel : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var r = OpenFromUiApp(commandData.Application, out var err);
            // An empty error leaves Revit's message as it came in.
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
                    // If the service is still inactive after the portal call, the command ends as
                    // Cancelled without opening anything.
                    if (!App.IsServiceActive)
                        return Result.Cancelled;
                }

                // Covers both a missing active UI document and a missing document, since the
                // window needs an open model.
                if (uiApp.ActiveUIDocument?.Document is null)
                {
                    Log.Warn("CmdExportarMetradosExcel: no hay documento activo");
                    return Result.Cancelled;
                }

                Log.Info("CmdExportarMetradosExcel: abriendo ventana");

                var ventana = new ExportarMetradosExcelWindow(uiApp);
                VentanaRevit.Mostrar(ventana);

                Log.Info("CmdExportarMetradosExcel: ventana cerrada");
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // A Revit cancellation is not treated as an error, so nothing is logged.
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                Log.Error("CmdExportarMetradosExcel failed", ex);
                // Revit shows this text when the command returns Failed.
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
