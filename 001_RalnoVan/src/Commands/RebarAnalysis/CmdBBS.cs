using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RebarPlacement;

namespace RalnoVan.Commands.RebarAnalysis;

/// <summary>
/// Generates a Bar Bending Schedule (BBS) — a summary table showing every
/// rebar's type, shape, length, quantity, spacing, weight, and structural role.
/// The table is displayed in a grid window.
///
/// The user is prompted to pick the rebars to include.
/// </summary>
[Transaction(TransactionMode.ReadOnly)]
public sealed class CmdBBS : IExternalCommand
{
    /// <summary>
    /// The read-only transaction mode fits because the command only picks elements and builds a
    /// table.
    /// </summary>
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

            IList<Reference>? pickedRefs = null;

            try
            {
                // An Escape during picking is caught right here and does not cancel the command.
                pickedRefs = uidoc.Selection.PickObjects(
                    ObjectType.Element,
                    new RebarSelectionFilter(),
                    Localization.Lang.Get("BBS_SelectPrompt"));
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Picking was cancelled; continue without a selection
            }

            // Build the BBS
            var rows = BbsAnalyzer.BuildRows(doc, pickedRefs);

            // An empty result produces a message and Cancelled instead of an empty grid.
            if (rows.Count == 0)
            {
                TaskDialog.Show("RalnoVan", Localization.Lang.Get("BBS_NoRebar"));
                return Result.Cancelled;
            }

            // Show in grid window
            var win = new UI.Views.BBSWindow(rows);
            DialogExtensions.ShowDialogSafe(win);

            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            RebarLogger.LogExceptionWithContext("CmdBBS failed", ex);
            message = ex.Message;
            return Result.Failed;
        }
    }
}
