/*
 * Command that opens RedesHuerfanasWindow after checking for an active service and an open
 * document. Errors are logged and returned as Failed with their message, and Revit's cancellation
 * becomes Cancelled.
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
    public sealed class CmdRedesHuerfanas : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            Result r = OpenFromUiApp(commandData.Application, out string msg);

            if (!string.IsNullOrEmpty(msg)) message = msg;
          
            return r;
        }

        public static Result OpenFromUiApp(UIApplication uiApp, out string message)
        {
            // Starts empty so that Execute leaves Revit's message alone unless an exception sets
            // it.
            message = string.Empty;

            try
            {
                if (!App.IsServiceActive)
                {
                    App.ShowServicePortal();
                    if (!App.IsServiceActive) return Result.Cancelled;
                }

                // A missing document stops the command before any window is built; the only trace
                // is a warning in the log.
                if (uiApp.ActiveUIDocument?.Document is null) { Log.Warn("CmdRedesHuerfanas: no hay documento activo"); return Result.Cancelled; }

                Log.Info("CmdRedesHuerfanas: abriendo ventana");
                RedesHuerfanasWindow window = new RedesHuerfanasWindow(uiApp);
                VentanaRevit.Mostrar(window);
                Log.Info("CmdRedesHuerfanas: ventana cerrada");

                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex) { Log.Error("CmdRedesHuerfanas failed", ex); message = ex.Message; return Result.Failed; }
        }
    }
}
