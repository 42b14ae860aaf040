/*
 * Opens the DiagramaUnifilarWindow for the active document. Execute delegates to the static
 * OpenFromUiApp, which can also be called with just a UIApplication. That method requires the
 * service flag and an open document, shows the window through VentanaRevit.Mostrar, and reports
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
    /// Manual mode: Revit opens no transaction here, so model changes need their own.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdDiagramaUnifilar : IExternalCommand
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
                // If inactive, the portal is shown and the flag is checked a second time. If it is
                // still false, the command returns Cancelled with no message.
                if (!App.IsServiceActive)
                {
                    App.ShowServicePortal();
                    if (!App.IsServiceActive)
                        return Result.Cancelled;
                }

                if (uiApp.ActiveUIDocument?.Document is null)
                {
                    Log.Warn("CmdDiagramaUnifilar: no hay documento activo");
                    return Result.Cancelled;
                }

                Log.Info("CmdDiagramaUnifilar: abriendo ventana");
                var window = new DiagramaUnifilarWindow(uiApp);
                VentanaRevit.Mostrar(window);
                Log.Info("CmdDiagramaUnifilar: ventana cerrada");
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                Log.Error("CmdDiagramaUnifilar failed", ex);
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
