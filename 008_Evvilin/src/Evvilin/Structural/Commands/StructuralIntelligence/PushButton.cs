/*
 * Runs the Structural Intelligence command. After the license check, it turns on file logging,
 * times the work in a scope, initializes the shared hub with the current UIApplication and shows
 * the hub window modally with Revit's main window as its owner. Any exception is written to the
 * file log and reported through message with Result.Failed.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Evvilin.Structural.UI.Views;
using Core;
using Bmp = System.Drawing.Bitmap;

namespace Evvilin.Structural.Commands.StructuralIntelligence
{
    /// <summary>
    /// Comando Revit para lanzar la ventana Structural Intelligence.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class PushButton : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var resultado = OpenFromUiApp(commandData.Application, out string mensaje);
            if (!string.IsNullOrEmpty(mensaje)) message = mensaje;
            return resultado;
        }

        public static Result OpenFromUiApp(UIApplication uiApp, out string message)
        {
            message = string.Empty;
            try
            {
                if (!LicenseGate.IsServiceActive)
                {
                    LicenseGate.ShowServicePortal();
                    if (!LicenseGate.IsServiceActive) return Result.Cancelled;
                }
                FileLogger.ConfigureFileLogging(true);
                // The timed scope ends when the using block exits, including through the return
                // inside it.
                using (FileLogger.BeginTimedScope("PushButton.Execute"))
                {
                    StructuralServiceHub engine = StructuralServiceHub.Instance;
                    engine.Initialize(uiApp);

                    var hubWindow = new StructuralIntelligenceWindow(engine);
                    WindowOwnerHelper.SetMainWindowOwner(hubWindow);
                    // ShowDialog blocks until the window closes, so Succeeded is returned only
                    // after that.
                    hubWindow.ShowDialog();

                    return Result.Succeeded;
                }
            }
            catch (Exception ex)
            {
                FileLogger.WriteException(ex, "Error en PushButton");
                // For example, an exception message "Null model" is reported as "Error en
                // Structural Intelligence: Null model".
                message = "Error en Structural Intelligence: " + ex.Message;
                return Result.Failed;
            }
        }
    }
}
