/*
 * Opens TrampasWindow on the active Document in read-only transaction mode, after the same service
 * and document checks as the other commands. Results go back to Revit through Execute.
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
    /// <summary>
    /// ReadOnly: Revit will not let anything started from this command open a transaction on the
    /// document.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    public sealed class CmdVerificarTrampas : IExternalCommand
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

            try
            {
                if (!App.IsServiceActive)
                {
                    App.ShowServicePortal();
                    if (!App.IsServiceActive) return Result.Cancelled;
                }

                // A null-conditional chain: no active UI document gives a null doc, which is
                // logged and reported as Cancelled.
                Document? doc = uiApp.ActiveUIDocument?.Document;
                
                if (doc is null) { Log.Warn("CmdVerificarTrampas: no hay documento activo"); return Result.Cancelled; }

                Log.Info("CmdVerificarTrampas: abriendo ventana");
                TrampasWindow window = new TrampasWindow(uiApp, doc);
                VentanaRevit.Mostrar(window);

                Log.Info("CmdVerificarTrampas: ventana cerrada");

                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex) { Log.Error("CmdVerificarTrampas failed", ex); message = ex.Message; return Result.Failed; }
        }
    }
}
