/*
 * Creates a typical beam detail in a new drafting view from the values entered in
 * BeamTypicalWindow. Once the dialog is confirmed, one transaction runs three steps: it creates a
 * view named from width and height, calls DrawDimensionedPlate with those sizes, the top and
 * bottom bars, the stirrup spacing and the cover, and commits. After that, the new view is made
 * active.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalnoVan.UI.Views;
using RebarPlacement;

namespace RalnoVan.Commands.TypicalGenerator;

[Transaction(TransactionMode.Manual)]
public sealed class CmdBeamTypical : IExternalCommand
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

            // Show parameter dialog
            var dialog = new BeamTypicalWindow();
            // Any result other than true, including a closed window, cancels before a transaction
            // starts.
            if (DialogExtensions.ShowDialogSafe(dialog) != true) return Result.Cancelled;

            using var trans = new Transaction(doc, Localization.Lang.Get("Tx_BeamTypical"));
            trans.Start();

            var gen = new DraftingViewFactory(doc);
            var drafting = gen.CreateDraftingView($"Beam Typical - {dialog.WidthMm}x{dialog.HeightMm}", null);

            // A null view rolls back the transaction, so nothing created so far is kept, and the
            // command reports Failed.
            if (drafting == null)
            {
                trans.RollBack();
                return Result.Failed;
            }

            gen.DrawDimensionedPlate(drafting, dialog.WidthMm, dialog.HeightMm,
                dialog.TopBars, dialog.BottomBars, dialog.StirrupSpacingMm, dialog.CoverMm);

            trans.Commit();

            // Switch to the drafting view
            if (drafting != null)
                uidoc.ActiveView = drafting;

            return Result.Succeeded;
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
        catch (Exception ex)
        {
            RebarLogger.LogExceptionWithContext("CmdBeamTypical failed", ex);
            message = ex.Message;
            return Result.Failed;
        }
    }
}
