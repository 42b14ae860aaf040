/*
 * Opens VentilacionWindow with both the UIApplication and the active Document. OpenFromUiApp
 * carries the whole flow and returns the Result that Execute passes straight to Revit.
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
    /// With Manual mode any change the window makes to the model must run inside a transaction that
    /// the window's own code opens.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdVentilacionAutomatica : IExternalCommand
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

                // The document is kept in a local because the window constructor needs it; it is
                // null whenever no project view is active.
                Document? doc = uiApp.ActiveUIDocument?.Document;
                
                if (doc is null) { Log.Warn("CmdVentilacionAutomatica: no hay documento activo"); return Result.Cancelled; }

                Log.Info("CmdVentilacionAutomatica: abriendo ventana");
                VentilacionWindow window = new VentilacionWindow(uiApp, doc);
                VentanaRevit.Mostrar(window);

                Log.Info("CmdVentilacionAutomatica: ventana cerrada");

                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex) { Log.Error("CmdVentilacionAutomatica failed", ex); message = ex.Message; return Result.Failed; }
        }
    }
}
