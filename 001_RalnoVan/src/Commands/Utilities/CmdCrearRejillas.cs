/*
 * Shows the grid-creation window for the active view, but only when a project is open and the
 * service is active, and passes any exception back to Revit as a Failed result.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalnoVan.Helpers;
using RalnoVan.Localization;
using RalnoVan.UI.Views;

namespace RalnoVan.Commands.Utilities;

/// <summary>
/// Comando Revit para generar rejillas de referencia (Grids).
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class CmdCrearRejillas : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var uidoc = commandData.Application.ActiveUIDocument;
        var doc = uidoc?.Document;

        // ActiveUIDocument is null when no project is open, so both checks guard against that and
        // end the command as Cancelled before anything else runs.
        if (uidoc == null || doc == null)
        {
            EvvilinDialog.Show("RalnoVan", Lang.Get("Common_NoDocument"));
            return Result.Cancelled;
        }

        try
        {
            // When the service is inactive, the portal is shown once and the state is read again.
            // The command continues only if activation happened inside that portal.
            if (!App.IsServiceActive)
            {
                App.ShowServicePortal();
                if (!App.IsServiceActive) return Result.Cancelled;
            }

            var ventana = new CrearRejillasWindow(doc, uidoc.ActiveView);
            // The dialog's return value is ignored, so the command reports Succeeded however the
            // window was closed.
            RebarUtils.ShowRevitDialog(ventana);

            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            Log.Error("CmdCrearRejillas", ex);
            // Setting message hands the error text to Revit, which shows it alongside the Failed
            // result.
            message = ex.Message;
            return Result.Failed;
        }
    }
}
