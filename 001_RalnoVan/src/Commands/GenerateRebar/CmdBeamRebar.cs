/*
 * Runs the beam rebar command, where Execute hands off to OpenFromUiApp, which gives the beam
 * filter, the text keys and the command name to the generic Abrir flow. Abrir checks activation
 * and lets the user pick hosts. It then gathers the document's bar type and shape names plus the
 * distinct names of the picked elements, and shows the beam window on a new settings object. After
 * validating that object it places bars on each host inside a single transaction. A failure on one
 * host is logged and counted without stopping the loop, while any other exception ends the command
 * as Failed and passes its text back.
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
    /// Generate beam rebar on selected structural framing.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdBeamRebar : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            Result resultado = OpenFromUiApp(commandData.Application, out string error);
            // Revit's message is overwritten only when Abrir reports an error text, so a cancelled
            // or successful run leaves it as Revit passed it in.
            if (!string.IsNullOrEmpty(error)) message = error;
            return resultado;
        }

        public static Result OpenFromUiApp(UIApplication uiApp, out string message)
            => Abrir<BeamRebarConfig>(uiApp, new BeamSelectionFilter(), "Sel_Beams", "Tx_BeamRebar", nameof(CmdBeamRebar), out message);

        /// <summary>
        /// The whole beam flow for a beam settings class: pick with the filter, fill the settings
        /// in the beam window, validate and place the bars. <paramref name="error"/> carries the
        /// exception text when the command fails.
        /// </summary>
        internal static Result Abrir<TCfg>(UIApplication uiApp, ISelectionFilter filtro, string claveSeleccion,
            string claveTransaccion, string nombre, out string error) where TCfg : BeamRebarConfig, new()
        {
            // The out parameter must be set on every path, and the empty string is what Execute
            // reads as no error.
            error = string.Empty;
            try
            {
                // When the first check fails, the service portal gets one chance to activate, and
                // a second failed check cancels before any picking.
                if (!App.IsActivated())
                {
                    RalnoVan.App.ShowServicePortal();
                    if (!App.IsActivated()) return Result.Cancelled;
                }
                UIDocument uiDoc = uiApp.ActiveUIDocument;
                Autodesk.Revit.DB.Document doc = uiDoc.Document;
                // Only elements the filter admits can be picked; pressing Escape throws
                // OperationCanceledException, which the handler below turns into Cancelled.
                IList<Reference> refs = uiDoc.Selection.PickObjects(ObjectType.Element,
                    filtro, Lang.Get(claveSeleccion));
                // Finishing the pick with nothing selected cancels without opening the window.
                if (refs.Count == 0) return Result.Cancelled;

                var elementIds = refs.Select(r => r.ElementId).ToList();

                // Bar type and shape names come from the whole document and reach the window as
                // sorted lists of names only.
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
                // The third list holds the picked elements' own names with duplicates removed, so
                // three picked beams sharing one name give a single entry.
                var rebarCovers = elementIds
                    .Select(id => doc.GetElement(id).Name)
                    .Distinct()
                    .OrderBy(n => n)
                    .ToList();

                var config = new TCfg();
                var win = new BeamRebarWindow(config, rebarTypes, rebarShapes, rebarCovers);
                // Any dialog result other than true, including null, cancels before anything is
                // validated or written.
                if (DialogExtensions.ShowDialogSafe(win) != true) return Result.Cancelled;

                var errors = RebarConfigValidator.ValidateBeam(config);
                // All validation messages are shown together in one dialog, and the command
                // cancels before a transaction opens, so the model is not touched.
                if (errors.Count > 0)
                {
                    TaskDialog.Show(Lang.Get("Validation_Title"),
                        Lang.Get("Validation_ErrorPrefix") + "\n" + RebarConfigValidator.JoinMessages(errors));
                    return Result.Cancelled;
                }

                RebarLogger.LogInfo($"{nombre}: generating for {elementIds.Count} element(s)");
                // One transaction covers every host, so the whole batch becomes a single undo
                // step; using disposes it when the method exits.
                using var tx = new Transaction(doc, Lang.Get(claveTransaccion));
                tx.Start();
                var svc = new BeamRebarGenerator(doc);
                int ok = 0, fail = 0;
                foreach (ElementId id in elementIds)
                {
                    try
                    {
                        Element elem = doc.GetElement(id);
                        svc.PlaceBeamRebar(elem, config);
                        ok++;
                    }
                    catch (Exception ex)
                    {
                        // A failing host is only logged and counted, and the loop moves on to the
                        // next id.
                        RebarLogger.LogWarning($"{nombre}: element {id} failed — {ex.Message}");
                        fail++;
                    }
                }
                // The transaction commits and Succeeded is returned even if every host failed; the
                // ok and failed counts appear only in the log.
                tx.Commit();
                RebarLogger.LogInfo($"{nombre}: completed — {ok} ok, {fail} failed");
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex)
            {
                RebarLogger.LogExceptionWithContext($"{nombre} failed", ex);
                // Any other exception, including one thrown by Commit, returns Failed with its
                // message for Execute to hand to Revit.
                error = ex.Message;
                return Result.Failed;
            }
        }
    }
}
