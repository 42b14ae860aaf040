/*
 * Command that shows DimensionarBajantesWindow, built from the UIApplication only. It requires an
 * active service and an open document first, and reports the outcome as a Revit Result.
 */
using System;

using SelreTix.Helpers;
using SelreTix.UI.Views;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;

namespace SelreTix.Commands.Sanitario
{
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdDimensionarBajantes : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            Result r = OpenFromUiApp(commandData.Application, out string msg);
            
            if (!string.IsNullOrEmpty(msg)) message = msg;
            
            return r;
        }

        public static Result OpenFromUiApp(UIApplication uiApp, out string message)
        {
            message = string.Empty;

            // The catch order matters: Revit's cancellation must be caught before the general
            // Exception handler, or a user cancel would be logged and reported as Failed.
            try
            {
                if (!App.IsServiceActive)
                {
                    App.ShowServicePortal();
                    if (!App.IsServiceActive) return Result.Cancelled;
                }

                // Only checks that a document exists; the window receives the UIApplication and
                // gets at the document from there itself.
                if (uiApp.ActiveUIDocument?.Document is null) { Log.Warn("CmdDimensionarBajantes: no hay documento activo"); return Result.Cancelled; }

                Log.Info("CmdDimensionarBajantes: abriendo ventana");
                DimensionarBajantesWindow window = new DimensionarBajantesWindow(uiApp);
                VentanaRevit.Mostrar(window);
                Log.Info("CmdDimensionarBajantes: ventana cerrada");

                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex) { Log.Error("CmdDimensionarBajantes failed", ex); message = ex.Message; return Result.Failed; }
        }
    }
}
