/*
 * Creates a typical circular column detail in a new drafting view from the values entered in
 * RColumnTypicalWindow. After the dialog is confirmed, one transaction creates a view whose name
 * includes the diameter. It then calls DrawPolarMarkers with the diameter, total bar count and
 * cover, and commits before the new view is made active.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalnoVan.UI.Views;
using RebarPlacement;

namespace RalnoVan.Commands.TypicalGenerator;

[Transaction(TransactionMode.Manual)]
public sealed class CmdRColumnTypical : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var uidoc = commandData.Application.ActiveUIDocument;
        var doc = uidoc.Document;

        try
        {
            if (!App.IsActivated())
            {
                App.ShowServicePortal();
                if (!App.IsActivated()) return Result.Cancelled;
            }

            var dialog = new RColumnTypicalWindow();
            // A dialog result other than true ends the command as Cancelled, before any
            // transaction or view exists.
            if (DialogExtensions.ShowDialogSafe(dialog) != true) return Result.Cancelled;

            using var trans = new Transaction(doc, Localization.Lang.Get("Tx_RColumnTypical"));
            trans.Start();

            var gen = new DraftingViewFactory(doc);
            var drafting = gen.CreateDraftingView($"RColumn Typical - Ø{dialog.DiameterMm}", null);

            if (drafting == null)
            {
                // A null view rolls back the open transaction, so the model is left unchanged, and
                // the command returns Failed.
                trans.RollBack();
                return Result.Failed;
            }

            gen.DrawPolarMarkers(drafting, dialog.DiameterMm, dialog.TotalBars, dialog.CoverMm);

            trans.Commit();

            if (drafting != null) uidoc.ActiveView = drafting;
            return Result.Succeeded;
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
        catch (Exception ex)
        {
            RebarLogger.LogExceptionWithContext("CmdRColumnTypical failed", ex);
            message = ex.Message;
            return Result.Failed;
        }
    }
}
