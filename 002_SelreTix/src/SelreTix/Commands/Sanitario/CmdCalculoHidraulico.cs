/*
 * Command that opens HidraulicaWindow, passing it both the UIApplication and the active Document.
 * Execute forwards to OpenFromUiApp and copies back only a non-empty message; cancels, missing
 * documents and errors each map to their own Result.
 */
using System;

using SelreTix.Helpers;
using SelreTix.UI.Views;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;

namespace SelreTix.Commands.Sanitario
{
    /// <summary>
    /// ReadOnly mode means this command may not change the document; Revit refuses to start a
    /// transaction under it.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    public sealed class CmdCalculoHidraulico : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            Result r = OpenFromUiApp(commandData.Application, out string msg);

            if (!string.IsNullOrEmpty(msg)) message = msg;
           
            return r;
        }

        public static Result OpenFromUiApp(UIApplication uiApp, out string message)
        {
            message = String.Empty;

            try
            {
                if (!App.IsServiceActive)
                {
                    App.ShowServicePortal();
                    if (!App.IsServiceActive) return Result.Cancelled;
                }

                Document? doc = uiApp.ActiveUIDocument?.Document;
                
                // A null Document comes from having no active UI document. It is logged as a
                // warning and reported as Cancelled, not Failed.
                if (doc is null) { Log.Warn("CmdCalculoHidraulico: no hay documento activo"); return Result.Cancelled; }

                Log.Info("CmdCalculoHidraulico: abriendo ventana");
                HidraulicaWindow window = new HidraulicaWindow(uiApp, doc);
                VentanaRevit.Mostrar(window);

                Log.Info("CmdCalculoHidraulico: ventana cerrada");

                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex) { Log.Error("CmdCalculoHidraulico failed", ex); message = ex.Message; return Result.Failed; }
        }
    }
}
