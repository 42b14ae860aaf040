/*
 * Command that displays VerificarPendientesWindow. It gates on the service and an open document,
 * wraps the window in log entries, and turns exceptions into Cancelled or Failed.
 */
using System;

using SelreTix.Helpers;
using SelreTix.UI.Views;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;

namespace SelreTix.Commands.Sanitario
{
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdVerificarPendientes : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            // OpenFromUiApp fills msg only on failure, so Execute overwrites Revit's message just
            // in that case.
            Result r = OpenFromUiApp(commandData.Application, out string msg);

            if (!string.IsNullOrEmpty(msg)) message = msg;

            return r;
        }

        public static Result OpenFromUiApp(UIApplication uiApp, out string message)
        {
            message = String.Empty;

            try
            {
                // ShowServicePortal runs only when the service is inactive; the command goes on
                // only if the service is active after the portal returns.
                if (!App.IsServiceActive)
                {
                    App.ShowServicePortal();
                    if (!App.IsServiceActive) return Result.Cancelled;
                }

                if (uiApp.ActiveUIDocument?.Document is null) { Log.Warn("CmdVerificarPendientes: no hay documento activo"); return Result.Cancelled; }

                Log.Info("CmdVerificarPendientes: abriendo ventana");
                VerificarPendientesWindow window = new VerificarPendientesWindow(uiApp);
                VentanaRevit.Mostrar(window);
                Log.Info("CmdVerificarPendientes: ventana cerrada");

                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex) { Log.Error("CmdVerificarPendientes failed", ex); message = ex.Message; return Result.Failed; }
        }
    }
}
