/*
 * Revit external command that opens BalanceAireWindow. Execute hands the UIApplication to
 * OpenFromUiApp, which requires an active service and an open document, shows the window through
 * VentanaRevit.Mostrar, and maps the outcome to a Result.
 */
using System;

using SelreTix.Helpers;
using SelreTix.UI.Views;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;

namespace SelreTix.Commands.Hvac
{
    /// <summary>
    /// In Manual mode Revit opens no transaction for the command, so any model change has to open
    /// its own.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdBalanceAire : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            Result r = OpenFromUiApp(commandData.Application, out string msg);

            if (!string.IsNullOrEmpty(msg)) message = msg;

            return r;
        }

        public static Result OpenFromUiApp(UIApplication uiApp, out string message)
        {
            message = string.Empty;

            // Revit's OperationCanceledException is named in full because System defines one too.
            // It maps to Cancelled; any other exception is logged, its text is returned in
            // message, and the result is Failed.
            try
            {
                if (!App.IsServiceActive)
                {
                    App.ShowServicePortal();
                    if (!App.IsServiceActive) return Result.Cancelled;
                }

                Document? doc = uiApp.ActiveUIDocument?.Document;

                if (doc is null) { Log.Warn("CmdBalanceAire: no hay documento activo"); return Result.Cancelled; }

                Log.Info("CmdBalanceAire: abriendo ventana");
                BalanceAireWindow window = new BalanceAireWindow(uiApp);
                VentanaRevit.Mostrar(window);

                Log.Info("CmdBalanceAire: ventana cerrada");

                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex) { Log.Error("CmdBalanceAire failed", ex); message = ex.Message; return Result.Failed; }
        }
    }
}
