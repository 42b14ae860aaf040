/*
 * Shows the AutoNumeradoPuntosWindow for the active document. Execute forwards to the static
 * OpenFromUiApp, which first requires App.IsServiceActive and offers the portal once if it is
 * false, then requires an open document. It returns Succeeded after VentanaRevit.Mostrar returns,
 * Cancelled on any refusal or user cancel, and Failed with the exception text otherwise.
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
    public sealed class CmdAutoNumeradoPuntos : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // Revit's incoming message is overwritten only when OpenFromUiApp produced text, which
            // happens only on the Failed path.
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
                    Log.Warn("CmdAutoNumeradoPuntos: no hay documento activo");
                    return Result.Cancelled;
                }

                // The two log lines bracket the Mostrar call, and the second is written only once
                // that call returns without throwing.
                Log.Info("CmdAutoNumeradoPuntos: abriendo ventana");
                var window = new AutoNumeradoPuntosWindow(uiApp);
                VentanaRevit.Mostrar(window);
                Log.Info("CmdAutoNumeradoPuntos: ventana cerrada");
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // A cancellation raised by Revit ends quietly, with no log and no message.
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                Log.Error("CmdAutoNumeradoPuntos failed", ex);
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
