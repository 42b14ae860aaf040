/*
 * Runs the graphics-override command. Inside a busy indicator it makes sure the licence service is
 * running and that there is an active document. It then shows the override window modally, owned
 * by the main application window. Any exception is shown to the user and returned as Failed.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MelmeBex.Commands.Utilidades;
using MelmeBex.UI.Views;

namespace MelmeBex.Commands.AnularGraficos
{
    /// <summary>
    /// Anular gráficos · Evvilin — abre la ventana de anulación de gráficos sobre el documento activo.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    internal class PushButton : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            using (ContractDocuments.BusyIndicator.Begin2(MelmeBex.Localization.Lang.Get("Busy_Working"), ""))
            try
            {
                // Licencia
                if (!App.IsServiceActive)
                {
                    // Starting the service is tried once. If it is still inactive afterwards, the
                    // command ends as Cancelled without showing any message.
                    App.ShowServicePortal();
                    if (!App.IsServiceActive)
                        return Result.Cancelled;
                }

                UIApplication uiApp = commandData.Application;
                // The null-conditional covers both a missing active UI document and one whose
                // document is null.
                if (uiApp.ActiveUIDocument?.Document == null)
                {
                    Diagnostics2.Dialogs.Show("Evvilin", MelmeBex.Localization.Lang.Get("Common_NoDocument"), null);
                    return Result.Cancelled;
                }

                var window = new AnularGraficosWindow(uiApp);
                UtilUi.Own(window, uiApp);
                // ShowDialog blocks until the window closes, and the command reports Succeeded
                // whatever result the window returns.
                window.ShowDialog();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Filling message hands the error text back to Revit as well as showing it in the
                // dialog.
                message = ex.Message;
                Diagnostics2.Dialogs.Show(MelmeBex.Localization.Lang.Get("Common_Error"), ex.Message,
                    Diagnostics2.Dialogs.MessageIcon.Error);
                return Result.Failed;
            }
        }
    }
}
