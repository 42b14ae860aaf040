/*
 * Revit command that checks for an open document and an active service, asks the user to pick an
 * imported CAD drawing and then opens the floor modeling window on that import. A missing step
 * ends in Cancelled, and any other exception is logged and ends in Failed.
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
    /// Manual mode means Revit opens no transaction for this command, so model changes must run in
    /// transactions the code opens itself.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdFloorModeling : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var uidoc = commandData.Application.ActiveUIDocument;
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
                    // The flag is read again after the portal closes, so the command continues
                    // only if the service is active by then.
                    if (!App.IsServiceActive) return Result.Cancelled;                }

                var cadImport = CADCommandHelper.PickCADImport(uidoc);
                if (cadImport is null)
                    return Result.Cancelled;

                var win = new FloorModelingWindow(uidoc, cadImport);
                RebarUtils.ShowRevitDialog(win);
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                Log.Error("CmdFloorModeling", ex);
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
