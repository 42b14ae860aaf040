/*
 * Opens the structural engineering window for the active document once the service is active. A
 * missing document is reported in a dialog, and other failures are logged and returned as the
 * command message.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalnoVan.Helpers;
using RalnoVan.Localization;
using RalnoVan.UI.Views;
using RalnoVan.UI.Views.IngEstruc;

namespace RalnoVan.Commands.IngEstruc
{
    /// <summary>
    /// In read-only mode, no transaction can be started while this command runs.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    public sealed class CmdIngEstruc : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIApplication uiApp = commandData.Application;
            // The null-conditional makes a missing active UI document take the same path as a
            // missing document.
            Document doc = uiApp.ActiveUIDocument?.Document;
            if (doc == null)
            {
                EvvilinDialog.Show(Lang.Get("IngEstruc_IngEstruc"), Lang.Get("Common_NoDocument"));
                return Result.Cancelled;
            }
            try
            {
                if (!App.IsServiceActive)
                {
                    App.ShowServicePortal();
                    if (!App.IsServiceActive) return Result.Cancelled;
                }
                var win = new IngEstrucWindow(doc);
                // The dialog result is ignored, so closing the window in any way returns
                // Succeeded.
                win.ShowDialog();
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex)
            {
                Log.Error("CmdIngEstruc falló", ex);
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
