/*
 * Opens the RutearConduitWindow for the active Revit document. Execute forwards to the static
 * OpenFromUiApp. That method checks the service flag and then for an open document, shows the
 * window through VentanaRevit.Mostrar, and reports Succeeded, Cancelled or Failed with the
 * exception text.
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
    /// <summary>
    /// Manual mode: Revit starts no transaction for this command, so any model edit must open its
    /// own.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdRutearConduit : IExternalCommand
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
                    // The portal is offered once. If the flag is still false after it, the command
                    // returns Cancelled with an empty message.
                    App.ShowServicePortal();
                    if (!App.IsServiceActive)
                        return Result.Cancelled;
                }

                if (uiApp.ActiveUIDocument?.Document is null)
                {
                    Log.Warn("CmdRutearConduit: no hay documento activo");
                    return Result.Cancelled;
                }

                Log.Info("CmdRutearConduit: abriendo ventana");
                var window = new RutearConduitWindow(uiApp);
                VentanaRevit.Mostrar(window);
                Log.Info("CmdRutearConduit: ventana cerrada");
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                Log.Error("CmdRutearConduit failed", ex);
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
