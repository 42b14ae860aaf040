/*
 * Opens the rebar colouring window for the active document after the license check; the window
 * applies and restores its overrides itself.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Evvilin.Structural.UI.Views;
using Core;

namespace Evvilin.Structural.Commands.RebarColor
{
    public partial class PushButton
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var resultado = OpenFromUiApp(commandData.Application, out string mensaje);
            // The caller's message is replaced only when the opener produced text.
            if (!string.IsNullOrEmpty(mensaje)) message = mensaje;
            return resultado;
        }

        public static Result OpenFromUiApp(UIApplication uiApp, out string message)
        {
            message = string.Empty;
            // After the portal closes, the license is checked again; if it is still inactive the
            // command cancels.
            if (!LicenseGate.IsServiceActive)
            {
                LicenseGate.ShowServicePortal();
                if (!LicenseGate.IsServiceActive) return Result.Cancelled;
            }
            UIDocument uidoc = uiApp.ActiveUIDocument;
            // With no project open there is no UIDocument, so the command cancels with the
            // localized hint.
            if (uidoc == null)
            {
                message = Localization.Lang.Get("RC_SinProyecto");
                return Result.Cancelled;
            }
            try
            {
                var ventana = new RebarColorAdvancedWindow(uidoc);
                // The owner is set before ShowDialog, which blocks until the window closes.
                WindowOwnerHelper.SetMainWindowOwner(ventana);
                ventana.ShowDialog();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // A failure while building or showing the window is logged and returned as Failed
                // with its text.
                FileLogger.WriteException(ex, nameof(RebarColor));
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
