/*
 * Opens the level modeling window for an imported CAD drawing the user picks. It first confirms
 * that a document is open and the service is active, and each unmet check returns Cancelled
 * without touching the model.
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
    /// Comando de Modelar CAD a Niveles.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdLevelModeling : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var uidoc = commandData.Application.ActiveUIDocument;
            // The null-conditional covers both a missing active UI document and one that has no
            // document.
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

                var win = new LevelModelingWindow(uidoc, cadImport);
                RebarUtils.ShowRevitDialog(win);
                // Succeeded is returned once the dialog call comes back, whatever the user did in
                // the window.
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // A Revit cancellation, such as leaving an interactive pick, ends as Cancelled and
                // is not logged.
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                Log.Error("CmdLevelModeling", ex);
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
