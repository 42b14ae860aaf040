/*
 * Opens DimensionarDuctosWindow with the UIApplication once the service is active and a document
 * is open. The static OpenFromUiApp does the work, so a caller holding only a UIApplication can
 * open the window without going through Execute.
 */
using System;

using SelreTix.Helpers;
using SelreTix.UI.Views;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;

namespace SelreTix.Commands.Hvac
{
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdDimensionarDuctos : IExternalCommand
    {
        /// <summary>
        /// ElementSet is written in full because Autodesk.Revit.DB is not imported in this file.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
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
                // An inactive service gets one chance through the portal. If the second check
                // still fails, the command returns Cancelled without logging.
                if (!App.IsServiceActive)
                {
                    App.ShowServicePortal();
                    if (!App.IsServiceActive) return Result.Cancelled;
                }

                if (uiApp.ActiveUIDocument?.Document is null)
                {
                    Log.Warn("CmdDimensionarDuctos: no hay documento activo"); return Result.Cancelled;
                }

                Log.Info("CmdDimensionarDuctos: abriendo ventana");
                DimensionarDuctosWindow window = new DimensionarDuctosWindow(uiApp);
                VentanaRevit.Mostrar(window);
                Log.Info("CmdDimensionarDuctos: ventana cerrada");

                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex) { Log.Error("CmdDimensionarDuctos failed", ex); message = ex.Message; return Result.Failed; }
        }
    }
}
