/*
 * Runs the irregular-column rebar command. It checks the document and service, lets the user pick
 * structural or architectural columns, and opens a settings window that previews the first column
 * and, for a multi-column pick, its first stack. After confirmation the same
 * IrregularColumnRebarConfig is validated, saved and used for generation, and the column list is
 * narrowed to the ids left by recogida.Revisar. Inside one transaction, columns are generated
 * stack by stack when StackContinuous is on and more than one column remains, or else one at a
 * time, and each failing unit is counted and skipped. Afterwards, errors from the failure handler
 * are merged into the calculator's Issues and logged.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RalnoVan.Helpers;
using RalnoVan.Localization;
using RalnoVan.Models;
using RalnoVan.Services;
using RalnoVan.UI.Views;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalnoVan.Commands.GenerateRebar
{
    /// <summary>
    /// CmdIrregularColumnRebar — Rebar placement for irregular columns, either one
    /// column at a time or as continuous stacks of columns.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdIrregularColumnRebar : IExternalCommand
    {
        /// <summary>
        /// Column selection filter — structural columns (OST_StructuralColumns) and
        /// architectural columns (OST_Columns); other categories are rejected.
        /// </summary>
        private sealed class ColumnFilter : ISelectionFilter
        {
            public bool AllowElement(Element e)
            {
                // Elements are matched only by category id, compared as a long, so anything
                // without a category is rejected and both column categories pass whatever their
                // family.
                if (e?.Category == null) return false;
                long cid = IdCompat.Valor(e.Category.Id);
                return cid == (long)BuiltInCategory.OST_StructuralColumns
                    || cid == (long)BuiltInCategory.OST_Columns;
            }
            /// <summary>
            /// Returning false for every reference limits picking to whole elements, never faces or
            /// edges.
            /// </summary>
            public bool AllowReference(Reference r, XYZ p) => false;
        }

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            if (uidoc?.Document == null)
            {
                EvvilinDialog.Show("RalnoVan", Lang.Get("Common_NoDocument"));
                return Result.Cancelled;
            }

            Document doc = uidoc.Document;

            try
            {
                // ── Step 1: Service gate ──
                if (!App.IsServiceActive)
                {
                    App.ShowServicePortal();
                    if (!App.IsServiceActive) return Result.Cancelled;
                }

                // ── Step 2: Pre-selection OR manual pick ──
                var refs = Helpers.SeleccionPrevia.Pedir(uidoc, new ColumnFilter(), Lang.Get("Sel_IrregularColumns"));
                // Picking nothing ends the command as Cancelled.
                if (refs.Count == 0)
                    return Result.Cancelled;

                // ── Step 3: Collect and filter elements ──
                var columnIds = refs.Select(r => r.ElementId).ToList();
                // Ids that no longer resolve to an element are dropped; if none are left, the
                // command cancels before any window opens.
                var columns = columnIds.Select(doc.GetElement)
                                       .Where(e => e != null)
                                       .ToList();
                if (columns.Count == 0)
                    return Result.Cancelled;

                // ── Step 4: Read the window & validate ──
                using (var recogida = ColocacionDeAcero.Iniciar(doc, GrupoArmado.Columna))
                {
                    var barTypes = new FilteredElementCollector(doc)
                        .OfClass(typeof(RebarBarType))
                        .Cast<RebarBarType>()
                        .Select(bt => bt.Name)
                        .OrderBy(n => n)
                        .ToList();

                    var columnTypeNames = columns
                        .Select(e => e.Name)
                        .Distinct()
                        .OrderBy(n => n)
                        .ToList();

                    IrregularColumnRebarConfig cfg = EvvilinSettings.Load<IrregularColumnRebarConfig>();
                    // calc is created once and shared: the window receives it for its preview, and
                    // the same instance later generates the bars and collects Issues.
                    var calc = new RevitService.RebarGenerationService(doc);
                    // A multi-column selection is grouped into its first stack of
                    // overlapping columns; a single column passes no stack.
                    var pileCols = columns.Count > 1
                        ? (ColumnRebarSmart.GroupColumnsIntoStacks(doc, columnIds).FirstOrDefault() ?? columns)
                        : new List<Element>();
                    // The window always gets columns[0] as its main column; pileCols is empty for
                    // a single pick, and if grouping returns no stack the whole selection is
                    // passed as the stack.
                    var win = new IrregularColumnRebarWindow(cfg, calc, columns[0], pileCols, barTypes, columnTypeNames);
                    // Nulls were already removed when columns was built, so this filter leaves the
                    // list unchanged.
                    win.Elemento = VistaPreviaElemento.Obtener(doc, columns[0], TipoElementoPreview.Columna, columns);

                    // A dismissed window, including a null result, ends as Cancelled with nothing
                    // validated or saved.
                    if (!win.ShowRevitDialog().GetValueOrDefault())
                        return Result.Cancelled;

                    // Checking after the window and before ConfigStore.Save keeps invalid settings
                    // out of the store and out of generation.
                    var validationErrors = ConfigValidator.Validate(cfg);
                    if (validationErrors.Count > 0)
                    {
                        EvvilinDialog.Show(Lang.Get("Validation_Title"), Lang.Get("Validation_ErrorPrefix") + "\n" + ConfigValidator.FormatErrors(validationErrors));
                        return Result.Cancelled;
                    }

                    EvvilinSettings.Save(cfg);

                    // Revisar can shorten columnIds through ref; false cancels after the settings
                    // have already been saved.
                    if (!recogida.Revisar(ref columnIds))
                        return Result.Cancelled;

                    // Columns are filtered against the reviewed ids so that the stack test, the
                    // per-column loop and the counts use only the kept columns.
                    columns = columns.Where(c => columnIds.Contains(c.Id)).ToList();

                    Log.Info($"CmdIrregularColumnRebar: {columns.Count} columnas, recubrimiento {cfg.Cover} mm");

                    using (var trans = new Transaction(doc, Lang.Get("Tx_IrregularColumn")))
                    {
                        var failOpts = trans.GetFailureHandlingOptions();
                        // The handler is kept in a local because its Errors are read after the
                        // transaction is closed.
                        var failHandler = new RebarFailureHandler();
                        failOpts.SetFailuresPreprocessor(failHandler);
                        trans.SetFailureHandlingOptions(failOpts);

                        trans.Start();

                        using (BusyOverlay.Show(Lang.Get("Busy_Working")))
                        {
                            int procesadas = 0;
                            int fallidas = 0;

                            // Stacking needs at least two kept columns; with one column, or with
                            // StackContinuous off, each column is generated on its own. Stacks are
                            // rebuilt from the reviewed columnIds, so a column dropped by Revisar
                            // is not grouped.
                            if (cfg.StackContinuous && columns.Count > 1)
                            {
                                var stacks = ColumnRebarSmart.GroupColumnsIntoStacks(doc, columnIds);
                                Log.Info($"CmdIrregularColumnRebar: {columns.Count} columnas en {stacks.Count} pila(s)");
                                foreach (var stack in stacks)
                                {
                                    // The counts treat a stack as one unit: if GenerateStack
                                    // throws, every column in it is added to fallidas (a failed
                                    // stack of 4 adds 4), and the loop goes on to the next stack.
                                    try
                                    {
                                        calc.GenerateStack(stack, cfg);
                                        procesadas += stack.Count;
                                    }
                                    catch (Exception ex)
                                    {
                                        fallidas += stack.Count;
                                        Log.Warn($"CmdIrregularColumnRebar: pila de {stack.Count} columnas fallo — {ex.Message}");
                                    }
                                }
                            }
                            else
                            {
                                foreach (var column in columns)
                                {
                                    // In per-column mode each column is counted on its own and its
                                    // id is logged on failure, so one bad column never stops the
                                    // rest.
                                    try
                                    {
                                        calc.GenerateColumn(column, cfg);
                                        procesadas++;
                                    }
                                    catch (Exception ex)
                                    {
                                        fallidas++;
                                        Log.Warn($"CmdIrregularColumnRebar: la columna {column.Id} fallo — {ex.Message}");
                                    }
                                }
                            }

                            // If closing returns false, the command returns Failed before any
                            // issues are merged or logged.
                            if (!CierreDeTransaccion.Cerrar(trans, nameof(CmdIrregularColumnRebar), recogida))
                                return Result.Failed;

                            // Issues the failure handler captured but the generation pipeline
                            // did not surface itself (never double-reported).
                            foreach (var fe in failHandler.Errors)
                                if (!calc.Issues.Contains(fe)) calc.Issues.Add(fe);
                            // Every issue is logged as a warning, but the dialog below depends
                            // only on fallidas, so issues alone never show it.
                            foreach (var issue in calc.Issues)
                                Log.Warn("CmdIrregularColumnRebar: sin colocar — " + issue);

                            // IrrCol_Done is formatted with the ok count first and the failed
                            // count second.
                            if (fallidas > 0)
                                EvvilinDialog.Show(Lang.Get("IrrCol_Title"),
                                    string.Format(Lang.Get("IrrCol_Done"), procesadas, fallidas));

                            Log.Info($"CmdIrregularColumnRebar: completado — {procesadas} ok, {fallidas} con incidencias, " +
                                     $"{calc.Issues.Count} estribos a medida sin colocar");
                            return Result.Succeeded;
                        }
                    }
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // A user cancellation anywhere in the try ends as Cancelled, not as an error.
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                Log.Error("CmdIrregularColumnRebar failed", ex);
                // The exception text is copied to message so the host can show it with the Failed
                // result.
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
