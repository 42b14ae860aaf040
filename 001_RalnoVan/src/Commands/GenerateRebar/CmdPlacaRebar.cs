/*
 * Reinforces walls the user picks in the view, opening one settings window for all of them.
 * Curtain walls can't be picked. The window previews the longest wall, and the confirmed settings
 * are validated, saved and applied to every wall inside one transaction. ColocacionDeAcero wraps
 * the whole run: it reviews the wall list before the transaction and is passed to the transaction
 * close. Walls the engine reports as already covered by an earlier wall are skipped. The final
 * dialog joins the counts, engine summaries, ArmaduraSegura notes and unplaced items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RalnoVan.Helpers;
using RalnoVan.Localization;
using RalnoVan.Models;
using RalnoVan.UI.Views;

namespace RalnoVan.Commands.GenerateRebar
{
    /// <summary>Refuerzo de placas (muros).</summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdPlacaRebar : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var uiDoc = commandData.Application.ActiveUIDocument;
            if (uiDoc?.Document == null)
            {
                UI.Views.EvvilinDialog.Show("RalnoVan", Lang.Get("Common_NoDocument")); return Result.Cancelled;
            }
            var doc = uiDoc.Document;
            try
            {
                // If the service is not active, the portal is shown once and the state is read
                // again; if it is still inactive, the command ends as Cancelled before any
                // picking.
                if (!App.IsServiceActive)
                {
                    App.ShowServicePortal();
                    if (!App.IsServiceActive) return Result.Cancelled;
                }

                // Hacerlo visual: se PICAN las placas en la vista (multi-selección, una o
                // varias) y se abre la UI una sola vez sobre las seleccionadas.
                IList<Reference> refs = SeleccionPrevia.Pedir(
                    uiDoc, new PlacaSelectionFilter(), Lang.Get("Sel_Placas"));
                // The `is Wall` test also drops any null from GetElement, so an empty result, such
                // as an empty pick, cancels before the window opens.
                List<Element> placas = refs.Select(r => doc.GetElement(r))
                                           .Where(e => e is Wall).ToList();
                if (placas.Count == 0) return Result.Cancelled;

                using (ColocacionDeAcero col = ColocacionDeAcero.Iniciar(doc, GrupoArmado.Muro))
                {
                var barTypeNames = new FilteredElementCollector(doc)
                    .OfClass(typeof(RebarBarType))
                    .Cast<RebarBarType>()
                    .Select(bt => bt.Name)
                    .OrderBy(n => n)
                    .ToList();
                var wallTypeNames = placas.Select(e => e.Name).Distinct().OrderBy(n => n).ToList();

                // The engine and the window get this same config instance, and Validate, Save and
                // Apply read it again after the dialog closes, so whatever the window writes into
                // it is what gets generated.
                var preview = EvvilinSettings.Load<PlacaRebarConfig>();

                // Una sola preview sobre la placa más larga.
                var engine = new PlacaRebarEngine(doc) { Preview = preview, Conjunto = placas };
                // Walls without a LocationCurve rank as length 0. With lengths 3.0 and 5.5, the
                // 5.5 wall is previewed; First() cannot throw because the list is non-empty here.
                Element target = placas.OrderByDescending(
                        m => (m.Location as LocationCurve)?.Curve?.Length ?? 0).First();

                var win = new PlacaRebarWindow(preview, barTypeNames, wallTypeNames);
                win.Elemento = VistaPreviaElemento.Obtener(doc, target, TipoElementoPreview.Placa, placas);
                win.EnablePreview(engine, target);

                if (RebarUtils.ShowRevitDialog(win) != true) return Result.Cancelled;

                var errors = ConfigValidator.Validate(preview);
                if (errors.Count > 0)
                {
                    UI.Views.EvvilinDialog.Show(Lang.Get("Validation_Title"),
                        Lang.Get("Validation_ErrorPrefix") + "\n" + ConfigValidator.FormatErrors(errors));
                    return Result.Cancelled;
                }
                // Settings are saved before the review and the transaction, so they persist even
                // if the run is cancelled or fails afterwards.
                EvvilinSettings.Save(preview);

                // Revisar may replace the wall list through ref, and the loop below uses whatever
                // list it leaves; false cancels before the transaction starts.
                if (!col.Revisar(ref placas)) return Result.Cancelled;

                using (var t = new Transaction(doc, Lang.Get("Tx_Placa")))
                {
                    // The preprocessor is set on the options before Start, and the Errors it
                    // collects are merged into the issue list after the close.
                    var opts = t.GetFailureHandlingOptions();
                    var failureHandler = new RebarFailureHandler();
                    opts.SetFailuresPreprocessor(failureHandler);
                    t.SetFailureHandlingOptions(opts);
                    t.Start();
                    using (BusyOverlay.Show(Lang.Get("Busy_Working")))
                    {
                        int ok = 0, failed = 0;
                        var hechos = new HashSet<ElementId>();
                        foreach (var placa in placas)
                        {
                            // hechos holds the walls already handled, including those the engine
                            // reports as covered by an earlier one, so each wall is applied at
                            // most once.
                            if (!hechos.Add(placa.Id)) continue;   // ya cubierta por una anterior
                            try
                            {
                                engine.Apply(placa, preview);
                                var cubiertas = engine.ElementosPlaca(placa);
                                foreach (var c in cubiertas) hechos.Add(c.Id);
                                // Covered elements count toward ok: a wall whose ElementosPlaca
                                // returns 3 elements adds 3, and an empty result still adds 1. If
                                // Apply throws, its covered walls are not marked and one failure
                                // is counted.
                                ok += Math.Max(1, cubiertas.Count);
                            }
                            catch (Exception ex) { failed++; Log.Warn($"CmdPlacaRebar: la placa {placa.Id} fallo — {ex.Message}"); }
                        }
                        // A false close returns Failed; if the transaction is left uncommitted,
                        // Revit rolls it back when the using block disposes it.
                        if (!CierreDeTransaccion.Cerrar(t, "CmdPlacaRebar", col)) return Result.Failed;

                        // The Contains check keeps handler messages the engine already reported
                        // from being listed twice.
                        foreach (string d in failureHandler.Errors)
                            if (!engine.Issues.Contains(d)) engine.Issues.Add(d);
                        foreach (string issue in engine.Issues)
                            Log.Warn("CmdPlacaRebar: sin colocar — " + issue);

                        string summary = string.Format(Lang.Get("Placa_Done"), ok, failed);
                        if (engine.Resumen.Count > 0) summary += "\n" + string.Join("\n", engine.Resumen);
                        if (ArmaduraSegura.HuboIncidencias)
                            summary += "\n" + ArmaduraSegura.Resumen(ok, failed);
                        if (ArmaduraSegura.Motivos.Count > 0)
                            summary += "\n" + string.Join("\n", ArmaduraSegura.Motivos);
                        if (engine.Issues.Count > 0)
                            summary += "\n" + string.Join("\n", engine.Issues.Distinct());
                        UI.Views.EvvilinDialog.Show(Lang.Get("Placa_Title"), summary);
                        // The logged count is the raw issue count, which can exceed the distinct
                        // lines shown in the summary.
                        Log.Info($"CmdPlacaRebar: completado — {ok} ok, {failed} con incidencias, " +
                            $"{engine.Issues.Count} sin colocar");
                        return Result.Succeeded;
                    }
                }
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
            catch (Exception ex) { Log.Error("CmdPlacaRebar", ex); message = ex.Message; return Result.Failed; }
        }
    }

    /// <summary>Solo se pueden picar muros que no sean muro cortina.</summary>
    internal sealed class PlacaSelectionFilter : ISelectionFilter
    {
        /// <summary>
        /// A wall whose WallType is null gives a null Kind, which is not Curtain, so that wall is
        /// still allowed.
        /// </summary>
        public bool AllowElement(Element e) => e is Wall w && w.WallType?.Kind != WallKind.Curtain;
        public bool AllowReference(Reference reference, XYZ position) => false;
    }
}
