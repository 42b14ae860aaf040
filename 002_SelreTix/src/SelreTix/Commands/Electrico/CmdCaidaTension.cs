/*
 * Opens the CaidaTensionWindow for the active Revit document. OpenFromUiApp carries the logic and
 * Execute forwards to it. The method checks the service flag and the open document in that order,
 * then shows the window with VentanaRevit.Mostrar. Failures and cancellations become Result values
 * instead of escaping to Revit.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SelreTix.Helpers;
using SelreTix.UI.Views;
using SelreTix.Localization;

namespace SelreTix.Commands.Electrico
{
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdCaidaTension : IExternalCommand
    {
        /// <summary>
        /// Execute copies the message back only when it is non-empty, so the value Revit passed in
        /// stays as it was otherwise.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var result = OpenFromUiApp(commandData.Application, out string internalMessage);
            if (!string.IsNullOrEmpty(internalMessage)) message = internalMessage;
            return result;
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
                    Log.Warn("CmdCaidaTension: no hay documento activo");
                    return Result.Cancelled;
                }

                Log.Info("CmdCaidaTension: abriendo ventana");
                var window = new CaidaTensionWindow(uiApp);
                VentanaRevit.Mostrar(window);
                Log.Info("CmdCaidaTension: ventana cerrada");
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Raised by Revit when the user cancels, and mapped to Cancelled without logging.
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                // Any other exception is logged, and its text goes back to Revit through message
                // along with Failed.
                Log.Error("CmdCaidaTension failed", ex);
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
