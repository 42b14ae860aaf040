/*
 * Creates a typical rectangular column detail in a new drafting view from the values entered in
 * ColumnTypicalWindow. Once the dialog returns true, a single transaction creates a view named
 * from width and depth. It then calls DrawHoleGrid with those sizes, the total bar count, the
 * stirrup spacing and the cover, and commits before the view is activated.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalnoVan.UI.Views;
using RebarPlacement;

namespace RalnoVan.Commands.TypicalGenerator;

[Transaction(TransactionMode.Manual)]
public sealed class CmdColumnTypical : IExternalCommand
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

            var dialog = new ColumnTypicalWindow();
            if (DialogExtensions.ShowDialogSafe(dialog) != true) return Result.Cancelled;

            using var trans = new Transaction(doc, Localization.Lang.Get("Tx_ColumnTypical"));
            trans.Start();

            var gen = new DraftingViewFactory(doc);
            var drafting = gen.CreateDraftingView($"Column Typical - {dialog.WidthMm}x{dialog.DepthMm}", null);

            // Without a view there is nothing to draw on, so the transaction is rolled back and
            // Failed is returned.
            if (drafting == null)
            {
                trans.RollBack();
                return Result.Failed;
            }

            gen.DrawHoleGrid(drafting, dialog.WidthMm, dialog.DepthMm,
                dialog.TotalBars, dialog.StirrupSpacingMm, dialog.CoverMm);

            trans.Commit();

            // The view is activated only after Commit, outside the transaction.
            if (drafting != null) uidoc.ActiveView = drafting;
            return Result.Succeeded;
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
        catch (Exception ex)
        {
            RebarLogger.LogExceptionWithContext("CmdColumnTypical failed", ex);
            message = ex.Message;
            return Result.Failed;
        }
    }
}
