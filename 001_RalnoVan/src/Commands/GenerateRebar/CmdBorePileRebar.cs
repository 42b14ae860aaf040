/*
 * Runs the bore pile rebar command in a single Execute method. It checks activation and picks with
 * the bore pile filter. It then lists bar type and shape names and the distinct names of the
 * picked piles, and shows the bore pile window on a new BorePileRebarConfig. After validation, one
 * transaction places bars pile by pile. The steps and their order match the generic flows of the
 * beam and column commands, with the types, text keys and log prefix written in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalnoVan.Localization;
using RalnoVan.Models;
using RalnoVan.UI.Views;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RebarPlacement;

namespace RalnoVan.Commands.GenerateRebar
{
    /// <summary>
    /// Generate bore pile rebar on selected bore piles.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdBorePileRebar : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uiDoc = commandData.Application.ActiveUIDocument;
            Autodesk.Revit.DB.Document doc = uiDoc.Document;
            try
            {
                // If activation is missing, the service portal is shown once, and a second failed
                // check cancels before the pick.
                if (!App.IsActivated())
                {
                    RalnoVan.App.ShowServicePortal();
                    if (!App.IsActivated()) return Result.Cancelled;
                }
                // Escape during the pick throws OperationCanceledException, which is caught below
                // and returned as Cancelled.
                IList<Reference> refs = uiDoc.Selection.PickObjects(ObjectType.Element,
                    new BorePileSelectionFilter(), Lang.Get("Sel_BorePiles"));
                if (refs.Count == 0) return Result.Cancelled;

                var elementIds = refs.Select(r => r.ElementId).ToList();

                var rebarTypes = new FilteredElementCollector(doc).OfClass(typeof(RebarBarType))
                    .Cast<RebarBarType>()
                    .Select(bt => bt.Name)
                    .OrderBy(n => n)
                    .ToList();
                var rebarShapes = new FilteredElementCollector(doc).OfClass(typeof(RebarShape))
                    .Cast<RebarShape>()
                    .Select(s => s.Name)
                    .OrderBy(n => n)
                    .ToList();
                // These are the names of the picked piles, deduplicated and sorted, so two piles
                // with the same name yield one entry.
                var rebarCovers = elementIds
                    .Select(id => doc.GetElement(id).Name)
                    .Distinct()
                    .OrderBy(n => n)
                    .ToList();

                var config = new BorePileRebarConfig();
                var win = new BorePileRebarWindow(config, rebarTypes, rebarShapes, rebarCovers);
                // The window fills this config object; any result other than true ends the command
                // with no changes.
                if (DialogExtensions.ShowDialogSafe(win) != true) return Result.Cancelled;

                var errors = RebarConfigValidator.ValidateBorePile(config);
                // Validation errors cancel before the transaction starts, after listing every
                // message in one dialog.
                if (errors.Count > 0)
                {
                    TaskDialog.Show(Lang.Get("Validation_Title"),
                        Lang.Get("Validation_ErrorPrefix") + "\n" + RebarConfigValidator.JoinMessages(errors));
                    return Result.Cancelled;
                }

                RebarLogger.LogInfo($"CmdBorePileRebar: generating for {elementIds.Count} element(s)");
                // All piles are handled in one transaction, giving one undo step for the whole
                // batch.
                using var tx = new Transaction(doc, Lang.Get("Tx_BorePileRebar"));
                tx.Start();
                var svc = new BorePileRebarGenerator(doc);
                int ok = 0, fail = 0;
                // Hosts are processed in the order they were picked, each looked up again by id.
                foreach (ElementId id in elementIds)
                {
                    try
                    {
                        Element elem = doc.GetElement(id);
                        svc.PlaceBorePileRebar(elem, config);
                        ok++;
                    }
                    catch (Exception ex)
                    {
                        // One pile's exception is logged with its id and counted, and the
                        // remaining piles are still processed.
                        RebarLogger.LogWarning($"CmdBorePileRebar: element {id} failed — {ex.Message}");
                        fail++;
                    }
                }
                // Commit runs whatever the counts are, so piles that succeeded keep their bars
                // even when others failed.
                tx.Commit();
                RebarLogger.LogInfo($"CmdBorePileRebar: completed — {ok} ok, {fail} failed");
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex)
            {
                RebarLogger.LogExceptionWithContext("CmdBorePileRebar failed", ex);
                // The exception text becomes Revit's message, which Revit shows to the user when
                // Failed is returned.
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
