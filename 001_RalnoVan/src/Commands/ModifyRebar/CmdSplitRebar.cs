/*
 * Splits an existing rebar set at a picked point. The user picks one rebar through the rebar
 * filter, and sets with two bars or fewer are refused. A point is then picked and
 * RebarSpacingAdjuster.SplitRebarAtPoint runs inside a transaction. That transaction commits only
 * when the split reports success and is rolled back otherwise, so a failed split leaves the model
 * unchanged.
 */
using System;
using RalnoVan.Localization;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RebarPlacement;

namespace RalnoVan.Commands.ModifyRebar
{
    /// <summary>
    /// Split a multi-bar rebar set at a user-picked point.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdSplitRebar : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uiDoc = commandData.Application.ActiveUIDocument;
            Autodesk.Revit.DB.Document doc = uiDoc.Document;
            try
            {
                if (!App.IsActivated())
                {
                    RalnoVan.App.ShowServicePortal();
                    if (!App.IsActivated()) return Result.Cancelled;
                }
                Reference reference = uiDoc.Selection.PickObject(ObjectType.Element, new RebarSelectionFilter(),
                    Lang.Get("SplitRebar_SelRebar"));
                // The as cast yields null when the picked element is not a Rebar, and that case
                // cancels without a message.
                Rebar rebar = doc.GetElement(reference.ElementId) as Rebar;
                if (rebar == null) return Result.Cancelled;

                // A Quantity of 1 or 2 is refused with a dialog, and a set of 3 or more bars goes
                // on to the point pick.
                if (rebar.Quantity <= 2)
                {
                    TaskDialog.Show("Split Rebar", Lang.Get("SplitRebar_NeedMultiple"));
                    return Result.Cancelled;
                }

                // Escape during the point pick throws OperationCanceledException, handled below as
                // Cancelled before any transaction starts.
                XYZ splitPt = uiDoc.Selection.PickPoint(Lang.Get("SplitRebar_PickPoint"));
                RebarLogger.LogInfo("CmdSplitRebar: splitting rebar");
                using var tx = new Transaction(doc, Lang.Get("Tx_SplitRebar"));
                tx.Start();
                var svc = new RebarSpacingAdjuster(doc);
                bool ok = svc.SplitRebarAtPoint(rebar, splitPt);
                if (ok) { tx.Commit(); RebarLogger.LogInfo("CmdSplitRebar: completed"); }
                else { tx.RollBack(); TaskDialog.Show("Split Rebar", Lang.Get("SplitRebar_Failed")); }
                // A rolled-back split returns Cancelled rather than Failed, so Revit adds no error
                // message of its own after the dialog.
                return ok ? Result.Succeeded : Result.Cancelled;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex)
            {
                RebarLogger.LogExceptionWithContext("CmdSplitRebar failed", ex);
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
