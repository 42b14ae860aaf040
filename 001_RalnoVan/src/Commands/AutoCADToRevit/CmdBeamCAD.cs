/*
 * Entry point for building beams from an imported CAD drawing. It guards against a missing
 * document and an inactive service, lets the user pick the import, and hands it with the UI
 * document to the beam window.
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
    public sealed class CmdBeamCAD : IExternalCommand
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
                    if (!App.IsServiceActive) return Result.Cancelled;                }

                var cadImport = CADCommandHelper.PickCADImport(uidoc);
                // A null result from the pick stops the command before any window is created.
                if (cadImport is null)
                    return Result.Cancelled;

                RebarUtils.ShowRevitDialog(new BeamCADWindow(uidoc, cadImport));
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                Log.Error("CmdBeamCAD", ex);
                // On Failed, Revit shows the text placed in message, so the exception's text
                // reaches the user after it has been logged.
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
