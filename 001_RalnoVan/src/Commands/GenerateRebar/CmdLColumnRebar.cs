/*
 * Places reinforcing steel in the selected L-shaped columns. After the document and service
 * checks, it builds a settings dialog with a live preview on the largest column stack. It then
 * validates and stores the chosen configuration, and lets the ColocacionDeAcero session trim the
 * id list. The steel is drawn inside one transaction, either as whole vertical stacks or column by
 * column, and each failure is counted and logged instead of stopping the run. The same session
 * instance is later passed to the transaction close, so it spans the run from dialog to commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using RalnoVan.Helpers;
using RalnoVan.Localization;
using RalnoVan.Models;
using RalnoVan.Services;
using RalnoVan.UI.Views;

namespace RalnoVan.Commands.GenerateRebar
{
    /// <summary>
    /// Manual mode means Revit opens no transaction for the command, so the one started below is
    /// where all model changes happen.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdLColumnRebar : IExternalCommand
    {
        [Evvilin.VCheck(Evvilin.ErrorLevel.Fatal)]
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var uiDoc = commandData.Application.ActiveUIDocument;
            if (uiDoc?.Document == null)
            {
                EvvilinDialog.Show("RalnoVan", Lang.Get("Common_NoDocument"));
                return Result.Cancelled;
            }

            var doc = uiDoc.Document;

            try
            {
                // When the service is inactive, the portal is shown once and the state is read
                // again; the command goes on only if it became active.
                if (!App.IsServiceActive)
                {
                    App.ShowServicePortal();
                    if (!App.IsServiceActive) return Result.Cancelled;
                }

                IList<Reference> refs = SeleccionPrevia.Pedir(uiDoc, new LColumnFilter(), Lang.Get("Sel_LColumns"));
                if (refs.Count == 0) return Result.Cancelled;
                var ids = refs.Select(r => r.ElementId).ToList();

                // The session is disposed on every return below, including the cancellations after
                // the dialog.
                using (ColocacionDeAcero colocacion = ColocacionDeAcero.Iniciar(doc, GrupoArmado.Columna))
                {
                var barTypeNames = new FilteredElementCollector(doc).OfClass(typeof(RebarBarType))
                    .Cast<RebarBarType>().Select(bt => bt.Name).OrderBy(n => n).ToList();

                var typeNames = ids.Select(id => doc.GetElement(id))
                    .Where(e => e != null)
                    .Select(e => e.Name).Distinct().OrderBy(n => n).ToList();

                // The dialog receives this instance and nothing is read back from the window, so
                // validation, storage and drawing all see whatever the dialog left on this same
                // object.
                var config = EvvilinSettings.Load<LColumnRebarConfig>();
                var window = new LColumnRebarWindow(config, barTypeNames, typeNames);
                window.Elemento = VistaPreviaElemento.Obtener(doc, doc.GetElement(ids[0]), TipoElementoPreview.Columna,
                    ids.Select(id => doc.GetElement(id)));
                var emisor = new Emisores.EmisorColumna(doc);
                emisor.Preview = config;
                // The preview uses the stack with the most columns: with stacks of 3, 2 and 1
                // columns, the 3-column stack is chosen; no stacks gives an empty list.
                var referencia = ColumnRebarSmart.GroupColumnsIntoStacks(doc, ids)
                    .OrderByDescending(s => s.Count).FirstOrDefault()
                    ?? new List<Element>();

                // Without a stack, the first selected id that still resolves is used; if none
                // resolves, the dialog opens without a preview.
                Element col = referencia.FirstOrDefault()
                          ?? ids.Select(id => doc.GetElement(id)).FirstOrDefault(e => e != null);

                if (col != null) window.EnablePreview(emisor, col, referencia);

                // A false or null dialog result cancels the command.
                if (!RebarUtils.ShowRevitDialog(window).GetValueOrDefault())
                    return Result.Cancelled;

                var errores = ConfigValidator.Validate(config);
                if (errores.Count > 0)
                {
                    EvvilinDialog.Show(Lang.Get("Validation_Title"), Lang.Get("Validation_ErrorPrefix") + "\n" + ConfigValidator.FormatErrors(errores));
                    return Result.Cancelled;
                }
                // Settings are stored only after they pass validation, so an invalid edit never
                // becomes the next run's starting point.
                EvvilinSettings.Save(config);

                // Revisar may change the id list through ref, and everything below uses the list
                // it leaves; false cancels.
                if (!colocacion.Revisar(ref ids)) return Result.Cancelled;

                Log.Info($"CmdLColumnRebar: generating for {ids.Count} element(s)");

                using (Transaction tx = new Transaction(doc, Lang.Get("Tx_LColumnRebar")))
                {
                    // The preprocessor is attached before Start so that it handles failures raised
                    // while this transaction commits.
                    var failureOptions = tx.GetFailureHandlingOptions();
                    failureOptions.SetFailuresPreprocessor(new RebarFailureHandler());
                    tx.SetFailureHandlingOptions(failureOptions);

                    tx.Start();

                    using (BusyOverlay.Show(Lang.Get("Busy_Working")))
                    {
                    // This emitter is separate from the preview one and draws into the transaction
                    // with the validated config.
                    var engine = new Emisores.EmisorColumna(doc) { Preview = config };

                    int ok = 0, failed = 0;

                    // Stack mode needs at least two ids; a single column always takes the
                    // per-element path.
                    if (config.StackContinuous && ids.Count > 1)
                    {
                        var stacks = ColumnRebarSmart.GroupColumnsIntoStacks(doc, ids);
                        foreach (var stackGroup in stacks)
                        {
                            try
                            {
                                // Each stack is split into segments, each with its own config; if
                                // one throws, the rest of that stack is skipped, segments already
                                // drawn stay in the transaction, and every column of the stack
                                // counts as failed.
                                foreach (var (tramo, cfg) in PilasDeColumnas.Tramos(doc, stackGroup, config))
                                    engine.Draw(tramo, cfg);
                                // Counts are per column: a 4-column stack adds 4 to ok or to
                                // failed.
                                ok += stackGroup.Count;
                            }
                            catch (Exception ex)
                            {
                                failed += stackGroup.Count;
                                Log.Warn($"CmdLColumnRebar: pila de {stackGroup.Count} columnas fallo — {ex.Message}");
                            }
                        }
                    }
                    else
                    {
                        foreach (var id in ids)
                        {
                            try
                            {
                                Element columna = doc.GetElement(id);
                                // An id that no longer resolves counts as a failure without
                                // throwing.
                                if (columna == null) { failed++; continue; }
                                engine.Draw(columna, config);
                                ok++;
                            }
                            catch (Exception ex)
                            {
                                Log.Warn($"CmdLColumnRebar: element {id} failed — {ex.Message}");
                                failed++;
                            }
                        }
                    }

                    if (!CierreDeTransaccion.Cerrar(tx, "CmdLColumnRebar", colocacion)) return Result.Failed;

                    // The summary appears only when something failed or ArmaduraSegura recorded
                    // incidences; a clean run shows no dialog.
                    if (failed > 0 || ArmaduraSegura.HuboIncidencias)
                        EvvilinDialog.Show("RalnoVan",
                            ArmaduraSegura.Resumen(ok, failed));

                    Log.Info($"CmdLColumnRebar: completed — {ok} ok, {failed} failed");
                    return Result.Succeeded;
                }   // BusyOverlay.Dispose
                }
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Cancelling a pick with Esc raises this exception, and it is reported as a cancel
                // rather than an error.
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                Log.Error("CmdLColumnRebar failed", ex);
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
