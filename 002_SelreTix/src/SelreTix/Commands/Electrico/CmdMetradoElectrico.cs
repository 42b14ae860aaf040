/*
 * Opens the MetradoElectricoWindow on the document active in Revit. OpenFromUiApp holds the logic
 * and Execute forwards to it. The method passes through a service check and a document check,
 * shows the window with VentanaRevit.Mostrar, and maps every outcome, thrown errors included, to a
 * Result.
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
    public sealed class CmdMetradoElectrico : IExternalCommand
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

                // With no active UIDocument or Document, the command only logs a warning and
                // returns Cancelled, so the user sees no message.
                if (uiApp.ActiveUIDocument?.Document is null)
                {
                    Log.Warn("CmdMetradoElectrico: no hay documento activo");
                    return Result.Cancelled;
                }

                Log.Info("CmdMetradoElectrico: abriendo ventana");
                var window = new MetradoElectricoWindow(uiApp);
                VentanaRevit.Mostrar(window);
                Log.Info("CmdMetradoElectrico: ventana cerrada");
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // The user's cancel is not logged.
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                // Other errors are logged, and their text returns to Revit as message with Failed.
                Log.Error("CmdMetradoElectrico failed", ex);
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
