/*
 * Opens SumiderosWindow for the active document after the service check. Any exception other than
 * Revit's cancellation is logged and turned into Failed, with its message handed back to Revit
 * through Execute.
 */
using System;

using SelreTix.Helpers;
using SelreTix.UI.Views;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace SelreTix.Commands.Sanitario
{
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdColocarSumideros : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            Result r = OpenFromUiApp(commandData.Application, out string msg);

            // Copied only when set, so Revit receives a message only on failure.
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

                Document? doc = uiApp.ActiveUIDocument?.Document;
                
                if (doc is null) { Log.Warn("CmdColocarSumideros: no hay documento activo"); return Result.Cancelled; }

                Log.Info("CmdColocarSumideros: abriendo ventana");
                // The document already checked for null is handed to the window, so the window
                // works on the document that was active when the command started.
                SumiderosWindow window = new SumiderosWindow(uiApp, doc);
                VentanaRevit.Mostrar(window);

                Log.Info("CmdColocarSumideros: ventana cerrada");

                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex) { Log.Error("CmdColocarSumideros failed", ex); message = ex.Message; return Result.Failed; }
        }
    }
}
