/*
 * Reinforces picked T-shaped columns. After the service check, the selection is kept as element
 * ids, and a settings window previews the largest column stack. The validated, saved settings are
 * then applied in one transaction. With StackContinuous, columns are grouped into stacks and
 * reinforced tramo by tramo through ApplyToStack; otherwise each column goes through Apply.
 * ColocacionDeAcero wraps the run and is passed to the close, and a dialog appears only when
 * something failed or ArmaduraSegura reports incidents.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using RalnoVan.Helpers;
using RalnoVan.Models;
using RalnoVan.UI.Views;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalnoVan.Commands.GenerateRebar
{
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdTColumnRebar : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var uiDoc = commandData.Application.ActiveUIDocument;
            if (uiDoc?.Document == null)
            {
                UI.Views.EvvilinDialog.Show("RalnoVan", Localization.Lang.Get("Common_NoDocument"));
                return Result.Cancelled;
            }
            var doc = uiDoc.Document;
            try
            {
                if (!App.IsServiceActive)
                {
                    App.ShowServicePortal();
                    if (!App.IsServiceActive) return Result.Cancelled;
                }

                IList<Reference> refs = SeleccionPrevia.Pedir(
                    uiDoc, new TColumnFilter(), Localization.Lang.Get("Sel_TColumns"));
                // An empty pick cancels before any window or ColocacionDeAcero is created.
                if (refs.Count == 0) return Result.Cancelled;
                // The selection is carried as ids; Revisar below may rewrite this list, and the
                // generation loops read the rewritten one.
                var idsSeleccionadas = refs.Select(r => r.ElementId).ToList();

                using (ColocacionDeAcero col = ColocacionDeAcero.Iniciar(doc, GrupoArmado.Columna))
                {
                var barTypeNames = new FilteredElementCollector(doc)
                    .OfClass(typeof(RebarBarType))
                    .Cast<RebarBarType>()
                    .Select(bt => bt.Name)
                    .OrderBy(n => n)
                    .ToList();
                // Ids whose element does not resolve are skipped, and duplicate names collapse
                // into one entry.
                var hostTypeNames = idsSeleccionadas
                    .Select(id => doc.GetElement(id))
                    .Where(e => e != null)
                    .Select(e => e.Name)
                    .Distinct()
                    .OrderBy(n => n)
                    .ToList();
                var preview = EvvilinSettings.Load<TColumnRebarConfig>();

                var win = new TColumnRebarWindow(preview, barTypeNames, hostTypeNames);
                win.Elemento = VistaPreviaElemento.Obtener(doc, doc.GetElement(idsSeleccionadas[0]), TipoElementoPreview.Columna,
                    idsSeleccionadas.Select(id => doc.GetElement(id)));
                // This engine only drives the preview; generation uses a separate engine, created
                // inside the transaction, with the same config.
                var engine = new Emisores.EmisorColumna(doc);
                engine.Preview = preview;

                // Smart-stack detection mirrors Apply so the preview geometry
                // matches what will be generated (continuous stack).
                var stacks = Helpers.ColumnRebarSmart.GroupColumnsIntoStacks(doc, idsSeleccionadas);
                var previewStack = stacks.OrderByDescending(s => s.Count).FirstOrDefault() ?? new List<Element>();
                Element previewCol = previewStack.FirstOrDefault()
                                  ?? refs.Select(r => doc.GetElement(r.ElementId)).FirstOrDefault(e => e != null);
                if (previewCol != null)
                    win.EnablePreview(engine, previewCol, previewStack);

                // Anything but true, including null, cancels.
                if (RebarUtils.ShowRevitDialog(win) != true) return Result.Cancelled;

                // Validation errors are shown and the command cancels before the settings are
                // saved.
                var errors = ConfigValidator.Validate(preview);
                if (errors.Count > 0)
                {
                    UI.Views.EvvilinDialog.Show(Localization.Lang.Get("Validation_Title"),
                        Localization.Lang.Get("Validation_ErrorPrefix") + "\n" + ConfigValidator.FormatErrors(errors));
                    return Result.Cancelled;
                }

                EvvilinSettings.Save(preview);

                // Revisar may change the ids through ref, and false cancels before the
                // transaction; the log below reports the count it leaves.
                if (!col.Revisar(ref idsSeleccionadas)) return Result.Cancelled;

                Log.Info($"CmdTColumnRebar: generating for {idsSeleccionadas.Count} element(s)");

                using (var t = new Transaction(doc, Localization.Lang.Get("Tx_TColumnRebar")))
                {
                    var opts = t.GetFailureHandlingOptions();
                    opts.SetFailuresPreprocessor(new RebarFailureHandler());
                    t.SetFailureHandlingOptions(opts);
                    t.Start();
                    using (BusyOverlay.Show(Localization.Lang.Get("Busy_Working")))
                    {
                        var gen = new Emisores.EmisorColumna(doc) { Preview = preview };
                        int success = 0, failed = 0;

                        // The stack path needs StackContinuous and at least two ids, so a single
                        // column always goes through Apply. Stacks are regrouped from the reviewed
                        // ids and can differ from the preview grouping.
                        if (preview.StackContinuous && idsSeleccionadas.Count > 1)
                        {
                            foreach (var stackList in Helpers.ColumnRebarSmart.GroupColumnsIntoStacks(doc, idsSeleccionadas))
                            {
                                try
                                {
                                    // Counting is per stack: if any tramo throws, the whole
                                    // stack's column count goes to failed, while tramos already
                                    // applied stay in the open transaction.
                                    foreach (var (tramo, cfg) in PilasDeColumnas.Tramos(doc, stackList, preview))
                                        gen.Draw(tramo, cfg);

                                    success += stackList.Count;
                                }
                                catch (Exception ex)
                                {
                                    failed += stackList.Count;
                                    Log.Warn($"CmdTColumnRebar: pila de {stackList.Count} columnas fallo — {ex.Message}");
                                }
                            }
                        }
                        else
                        {
                            foreach (var id in idsSeleccionadas)
                            {
                                try
                                {
                                    var fs = doc.GetElement(id);
                                    // An id that no longer resolves counts as one failure without
                                    // throwing.
                                    if (fs == null) { failed++; continue; }
                                    gen.Draw(fs, preview);
                                    success++;
                                }
                                catch (Exception ex)
                                {
                                    Log.Warn($"CmdTColumnRebar: element {id} failed — {ex.Message}");
                                    failed++;
                                }
                            }
                        }

                        // A false close returns Failed; an uncommitted transaction is rolled back
                        // when the using block disposes it.
                        if (!CierreDeTransaccion.Cerrar(t, "CmdTColumnRebar", col)) return Result.Failed;
                        // On a clean run no dialog is shown and the outcome is only logged.
                        if (failed > 0 || ArmaduraSegura.HuboIncidencias)
                            UI.Views.EvvilinDialog.Show("RalnoVan",
                                ArmaduraSegura.Resumen(success, failed));
                        Log.Info($"CmdTColumnRebar: completed — {success} ok, {failed} failed");
                        return Result.Succeeded;
                    }
                }
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Revit throws this when the user cancels picking, for example with Esc, so the
                // run ends as Cancelled instead of Failed.
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                // Any other exception is logged, and its text goes back to Revit through message.
                Log.Error("CmdTColumnRebar failed", ex);
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
