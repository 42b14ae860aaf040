/*
 * Opens DoorWindowCADWindow on an imported CAD drawing the user picks, once a document is open and
 * the service is active. The window receives both the UI document and the import. The command's
 * own result reflects only the guards and exceptions, not the work done in the window.
 */
using System;
using System.Text.Json;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalnoVan.Helpers;
using RalnoVan.Localization;
using RalnoVan.Services;
using RalnoVan.UI.Views;

namespace RalnoVan.Commands.AutoCADToRevit
{
    /// <summary>
    /// Comando de Generar Puertas, Ventanas, Marcos desde CAD.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdDoorWindowCAD : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var uidoc = commandData.Application.ActiveUIDocument;
            // Checked before the try block, so a missing document shows a dialog and never reaches
            // logging.
            if (uidoc?.Document is null)
            {
                EvvilinDialog.Show("RalnoVan", Lang.Get("Common_NoDocument"));
                return Result.Cancelled;
            }

            try
            {
                if (!App.IsServiceActive)
                {
                    App.ShowServicePortal();
                    if (!App.IsServiceActive) return Result.Cancelled;                }

                var cadImport = CADCommandHelper.PickCADImport(uidoc);
                if (cadImport is null)
                    return Result.Cancelled;

                var win = new DoorWindowCADWindow(uidoc, cadImport);
                RebarUtils.ShowRevitDialog(win);
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                Log.Error("CmdDoorWindowCAD", ex);
                // The message parameter carries the exception text back to Revit along with the
                // Failed result.
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
