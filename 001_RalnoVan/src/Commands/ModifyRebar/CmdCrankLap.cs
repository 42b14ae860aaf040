/*
 * Lets the user pick rebar and passes the picked bars, as one list, to CrankLapService inside a
 * single transaction. Fewer than two picks, or fewer than two that resolve to Rebar, cancels
 * before any transaction starts. If the user aborts the pick, the command returns Cancelled. Any
 * other exception is logged and returned as Failed with its message.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RalnoVan.Localization;
using Evvilin.Core.Services;
using RebarPlacement;
using System;
using System.Linq;

namespace RalnoVan.Commands.ModifyRebar
{
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdCrankLap : IExternalCommand
    {
        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            var uiDoc = commandData.Application.ActiveUIDocument;
            var doc = uiDoc.Document;

            try
            {
                // When activation is missing, the service portal opens once and activation is
                // checked again; only a second failure cancels the command.
                if (!App.IsActivated()) { App.ShowServicePortal(); if (!App.IsActivated()) return Result.Cancelled; }

                // Step 1: Pick rebar elements
                var refs = uiDoc.Selection.PickObjects(
                    ObjectType.Element,
                    new RebarSelectionFilter(),
                    Lang.Get("CrankLap_SelBars"));

                // Two bars is the smallest input this command passes on; a single pick ends it
                // with no change.
                if (refs.Count < 2) return Result.Cancelled;

                var rebars = refs
                    .Select(r => doc.GetElement(r.ElementId) as Rebar)
                    .Where(r => r != null)
                    .ToList();

                // The count is checked again after the cast, because a picked element may not
                // resolve to a Rebar.
                if (rebars.Count < 2) return Result.Cancelled;

                // Step 2: Log selected rebars
                RebarLogger.LogInfo($"CmdCrankLap: processing {rebars.Count} rebars");

                // Step 3: Apply crank lap
                using var tx = new Transaction(doc, Lang.Get("Tx_CrankLap"));
                // If ApplyCrankLap throws, the using declaration disposes the transaction without
                // Commit, which rolls its changes back, and the catch below reports the failure.
                tx.Start();

                var service = new CrankLapService(doc);
                service.ApplyCrankLap(rebars);

                tx.Commit();
                RebarLogger.LogInfo("CmdCrankLap: completed");
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                RebarLogger.LogExceptionWithContext("CmdCrankLap failed", ex);
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
