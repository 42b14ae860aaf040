/*
 * Opens the BalancearCargasWindow on the active document. Execute is a thin wrapper over the
 * static OpenFromUiApp. That method gates on the service flag and on an open document before
 * showing the window with VentanaRevit.Mostrar, and converts each outcome into a Result:
 * Succeeded, Cancelled or Failed with the exception text.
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
    /// Manual mode: Revit starts no transaction for this command, so any model edit has to open one
    /// of its own.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdBalancearCargas : IExternalCommand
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
                // An inactive service gets one chance through the portal. If the flag is still
                // false afterwards, the command returns Cancelled and leaves message empty.
                if (!App.IsServiceActive)
                {
                    App.ShowServicePortal();
                    if (!App.IsServiceActive)
                        return Result.Cancelled;
                }

                if (uiApp.ActiveUIDocument?.Document is null)
                {
                    Log.Warn("CmdBalancearCargas: no hay documento activo");
                    return Result.Cancelled;
                }

                Log.Info("CmdBalancearCargas: abriendo ventana");
                var window = new BalancearCargasWindow(uiApp);
                VentanaRevit.Mostrar(window);
                Log.Info("CmdBalancearCargas: ventana cerrada");
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                Log.Error("CmdBalancearCargas failed", ex);
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
