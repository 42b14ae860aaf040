/*
 * Command that opens MEPCADWindow on an ImportInstance the user picks. It first checks for an open
 * document and an active service, and returns Cancelled when either check or the pick fails.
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
    public sealed class CmdMEPCAD : IExternalCommand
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
                    // The flag is read again after the portal, so the command goes on only if the
                    // service is active at that point.
                    if (!App.IsServiceActive) return Result.Cancelled;                }

                ImportInstance cadImport = CADCommandHelper.PickCADImport(uidoc);
                if (cadImport is null)
                    return Result.Cancelled;

                var win = new MEPCADWindow(uidoc, cadImport);
                RebarUtils.ShowRevitDialog(win);
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // A Revit cancellation ends as Cancelled and is neither logged nor reported as a
                // failure.
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                Log.Error("CmdMEPCAD", ex);
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
