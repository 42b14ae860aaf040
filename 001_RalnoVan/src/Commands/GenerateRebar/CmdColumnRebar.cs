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
    /// Generate column rebar on selected columns.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdColumnRebar : IExternalCommand
    {
        /// <summary>
        /// Returns Succeeded even when some columns fail; per-column failures are only counted and
        /// logged.
        /// </summary>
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
                IList<Reference> refs = uiDoc.Selection.PickObjects(ObjectType.Element,
                    new ColumnSelectionFilter(), Lang.Get("Sel_Columns"));
                // An empty pick is treated as a cancel, so the dialog never opens with nothing to
                // act on.
                if (refs.Count == 0) return Result.Cancelled;

                var elementIds = refs.Select(r => r.ElementId).ToList();

                // Bar type and shape names are sorted so the dialog lists them in a stable
                // alphabetical order.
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
                // The cover list is built from the picked columns' names, with duplicates removed,
                // so two columns of the same name give one entry.
                var rebarCovers = elementIds
                    .Select(id => doc.GetElement(id).Name)
                    .Distinct()
                    .OrderBy(n => n)
                    .ToList();

                var config = new ColumnRebarConfig();
                var win = new ColumnRebarWindow(config, rebarTypes, rebarShapes, rebarCovers);
                if (DialogExtensions.ShowDialogSafe(win) != true) return Result.Cancelled;

                // Validation runs before the transaction starts, so rejected settings leave the
                // model unchanged.
                var errors = RebarConfigValidator.ValidateColumn(config);
                if (errors.Count > 0)
                {
                    TaskDialog.Show(Lang.Get("Validation_Title"),
                        Lang.Get("Validation_ErrorPrefix") + "\n" + RebarConfigValidator.JoinMessages(errors));
                    return Result.Cancelled;
                }

                RebarLogger.LogInfo($"CmdColumnRebar: generating for {elementIds.Count} element(s)");
                using var tx = new Transaction(doc, Lang.Get("Tx_ColumnRebar"));
                tx.Start();
                var svc = new ColumnRebarGenerator(doc);
                int ok = 0, fail = 0;
                // Each column is caught on its own, so one failure neither halts the loop nor
                // rolls back columns already done in this transaction.
                foreach (ElementId id in elementIds)
                {
                    try
                    {
                        Element elem = doc.GetElement(id);
                        svc.PlaceColumnRebar(elem, config);
                        ok++;
                    }
                    catch (Exception ex)
                    {
                        RebarLogger.LogWarning($"CmdColumnRebar: element {id} failed — {ex.Message}");
                        fail++;
                    }
                }
                // The commit happens even when every column failed; only the log counts record
                // that.
                tx.Commit();
                RebarLogger.LogInfo($"CmdColumnRebar: completed — {ok} ok, {fail} failed");
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex)
            {
                RebarLogger.LogExceptionWithContext("CmdColumnRebar failed", ex);
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
