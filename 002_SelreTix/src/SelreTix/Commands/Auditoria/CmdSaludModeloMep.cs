/*
 * Opens the MEP model health window, the score and problem list over the scope the user picks.
 * OpenFromUiApp checks the service first, offering its portal once, then an open document, and
 * shows the window through VentanaRevit.Mostrar. Execute forwards its Result, and any error text,
 * to Revit; 003's chat calls OpenFromUiApp by name.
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
    /// Abre la ventana de salud del modelo MEP.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdSaludModeloMep : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var r = OpenFromUiApp(commandData.Application, out var err);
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
                    if (!App.IsServiceActive)
                        return Result.Cancelled;
                }

                if (uiApp.ActiveUIDocument?.Document is null)
                {
                    Log.Warn("CmdSaludModeloMep: no hay documento activo");
                    return Result.Cancelled;
                }

                Log.Info("CmdSaludModeloMep: abriendo ventana");

                var ventana = new SaludModeloMepWindow(uiApp);
                VentanaRevit.Mostrar(ventana);

                Log.Info("CmdSaludModeloMep: ventana cerrada");
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                Log.Error("CmdSaludModeloMep failed", ex);
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
