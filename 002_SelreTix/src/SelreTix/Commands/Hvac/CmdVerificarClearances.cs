/*
 * Opens the VerificarClearancesWindow for the document active in Revit. OpenFromUiApp does the
 * work, and Execute only forwards to it and copies back a non-empty message. The steps are a
 * service check, a document check and then showing the window, and each step maps to a Result.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SelreTix.Helpers;
using SelreTix.UI.Views;

namespace SelreTix.Commands.Hvac
{
    /// <summary>
    /// Manual mode means Revit opens no transaction for this command, so any change to the model
    /// must start its own.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdVerificarClearances : IExternalCommand
    {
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

                // When there is no active UIDocument or Document, the command returns Cancelled
                // and only logs a warning, so nothing is reported to the user.
                if (uiApp.ActiveUIDocument?.Document is null)
                {
                    Log.Warn("CmdVerificarClearances: no hay documento activo");
                    return Result.Cancelled;
                }

                Log.Info("CmdVerificarClearances: abriendo ventana");
                var window = new VerificarClearancesWindow(uiApp);
                VentanaRevit.Mostrar(window);
                Log.Info("CmdVerificarClearances: ventana cerrada");
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                Log.Error("CmdVerificarClearances failed", ex);
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
