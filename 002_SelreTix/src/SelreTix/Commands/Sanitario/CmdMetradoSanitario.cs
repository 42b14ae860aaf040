/*
 * Opens MetradoSanitarioWindow for the current session. Execute and the static OpenFromUiApp share
 * one path: service check, document check, then show the window and log around it.
 */
using System;

using SelreTix.Helpers;
using SelreTix.UI.Views;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;

namespace SelreTix.Commands.Sanitario
{
    /// <summary>
    /// Manual transaction mode: Revit leaves transaction handling entirely to the code the command
    /// runs.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdMetradoSanitario : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            Result r = OpenFromUiApp(commandData.Application, out string msg);

            if (!string.IsNullOrEmpty(msg)) message = msg;
            
            return r;
        }

        public static Result OpenFromUiApp(UIApplication uiApp, out string message)
        {
            message = String.Empty;

            try
            {
                if (!App.IsServiceActive)
                {
                    App.ShowServicePortal();
                    if (!App.IsServiceActive) return Result.Cancelled;
                }

                if (uiApp.ActiveUIDocument?.Document is null) { Log.Warn("CmdMetradoSanitario: no hay documento activo"); return Result.Cancelled; }

                Log.Info("CmdMetradoSanitario: abriendo ventana");
                MetradoSanitarioWindow window = new MetradoSanitarioWindow(uiApp);
                // The closing log entry is written once Mostrar returns, and the command then
                // reports Succeeded whatever the user did in the window.
                VentanaRevit.Mostrar(window);

                Log.Info("CmdMetradoSanitario: ventana cerrada");

                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex) { Log.Error("CmdMetradoSanitario failed", ex); message = ex.Message; return Result.Failed; }
        }
    }
}
