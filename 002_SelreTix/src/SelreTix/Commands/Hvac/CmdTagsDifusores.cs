/*
 * Opens the TagsDifusoresWindow over the active Revit document. Execute delegates to the static
 * OpenFromUiApp, which code holding only a UIApplication can call directly. That method checks the
 * service flag, then checks that a document is open, shows the window through VentanaRevit.Mostrar
 * and turns each outcome into a Result.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SelreTix.Helpers;
using SelreTix.UI.Views;
using SelreTix.Localization;

namespace SelreTix.Commands.Hvac
{
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdTagsDifusores : IExternalCommand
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
                // When the service is inactive, the portal is shown once and the flag is read
                // again. If it is still false, the command ends as Cancelled with an empty
                // message.
                if (!App.IsServiceActive)
                {
                    App.ShowServicePortal();
                    if (!App.IsServiceActive)
                        return Result.Cancelled;
                }

                if (uiApp.ActiveUIDocument?.Document is null)
                {
                    Log.Warn("CmdTagsDifusores: no hay documento activo");
                    return Result.Cancelled;
                }

                Log.Info("CmdTagsDifusores: abriendo ventana");
                var window = new TagsDifusoresWindow(uiApp);
                VentanaRevit.Mostrar(window);
                Log.Info("CmdTagsDifusores: ventana cerrada");
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                Log.Error("CmdTagsDifusores failed", ex);
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
