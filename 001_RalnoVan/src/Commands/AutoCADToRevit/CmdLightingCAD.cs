/*
 * Opens LightingCADWindow on an imported CAD drawing the user picks, once a document is open and
 * the service is active.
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
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdLightingCAD : IExternalCommand
    {
        /// <summary>
        /// Returns Cancelled for a missing document, an inactive service, an empty pick or a Revit
        /// cancellation. It returns Failed for any other exception, and Succeeded after the dialog
        /// call returns.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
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

                ImportInstance cadImport = CADCommandHelper.PickCADImport(uidoc);
                if (cadImport is null)
                    return Result.Cancelled;

                var win = new LightingCADWindow(uidoc, cadImport);
                // The window is built and shown inside the try, so an error raised while creating
                // or showing it is logged and turned into Failed.
                RebarUtils.ShowRevitDialog(win);
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                Log.Error("CmdLightingCAD", ex);
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
