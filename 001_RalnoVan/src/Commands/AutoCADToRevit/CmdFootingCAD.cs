/*
 * Opens the footing window for a picked CAD import. The checks run in a fixed order: document,
 * then service, then pick. So the portal is never shown when no document is open, and the pick is
 * never asked for while the service is inactive.
 */
using System;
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
    public sealed class CmdFootingCAD : IExternalCommand
    {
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
                    // Re-reading the flag after the portal lets an activation made there take
                    // effect in this same run.
                    if (!App.IsServiceActive) return Result.Cancelled;                }

                var cadImport = CADCommandHelper.PickCADImport(uidoc);
                if (cadImport is null)
                    return Result.Cancelled;

                var win = new FootingCADWindow(uidoc, cadImport);
                RebarUtils.ShowRevitDialog(win);
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Revit cancellations are kept apart from the general catch, so they end as
                // Cancelled with no log entry or message.
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                Log.Error("CmdFootingCAD", ex);
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
