/*
 * Runs the sloped-beam rebar command from start to finish. It checks for an open document and an
 * active service, then asks for beams through a selection filter. A settings window opens with the
 * last saved BeamRebarConfig and a live preview of one beam group. Once the window is confirmed,
 * the same config object is validated and saved, and the picked ids go through recogida.Revisar.
 * Every beam group is then generated inside one transaction whose failures go to
 * RebarFailureHandler. A group that throws is counted as failed and the loop moves on, so one bad
 * group does not stop the others.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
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
    /// CmdInclinedBeamRebar - Rebar placement for structural beams on any slope.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdInclinedBeamRebar : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            // With no active document there is nothing to select from, so the command ends as
            // cancelled rather than failed.
            if (uidoc?.Document == null)
            {
                EvvilinDialog.Show("RalnoVan", Lang.Get("Common_NoDocument"));
                return Result.Cancelled;
            }

            Document doc = uidoc.Document;

            try
            {
                // The portal gives the user one chance to activate the service; if it is still
                // inactive afterwards the command ends without touching the model.
                if (!App.IsServiceActive)
                {
                    App.ShowServicePortal();
                    if (!App.IsServiceActive) return Result.Cancelled;
                }

                var refs = Helpers.SeleccionPrevia.Pedir(uidoc, new InclinedBeamSelectionFilter(), Lang.Get("Sel_Beams"));

                // An empty reference list, from picking nothing or abandoning the selection, is
                // treated as a cancel.
                if (refs.Count == 0)
                    return Result.Cancelled;

                // Collect element IDs
                List<ElementId> beamIds = refs.Select(r => r.ElementId).ToList();

                // recogida stays open for the whole run because it reviews the id list before the
                // transaction and is handed to the closing step at the end.
                using (var recogida = ColocacionDeAcero.Iniciar(doc, GrupoArmado.Viga))
                {
                    // ===========================================================
                    // LOAD REBAR BAR TYPES & BEAM TYPES
                    // ===========================================================
                    var barTypes = new FilteredElementCollector(doc)
                        .OfClass(typeof(RebarBarType))
                        .Cast<RebarBarType>()
                        .Select(bt => bt.Name)
                        .OrderBy(n => n)
                        .ToList();

                    // Element names are deduplicated and sorted for the window, so five beams of
                    // two types give two entries.
                    var beamTypeNames = beamIds
                        .Select(id => doc.GetElement(id))
                        .Where(e => e != null)
                        .Select(e => e.Name)
                        .Distinct()
                        .OrderBy(n => n)
                        .ToList();

                    // This one instance serves the whole run: the window, ConfigValidator,
                    // ConfigStore.Save and GenerateGroup all receive it, so whatever the window
                    // leaves in it is what gets checked and used.
                    BeamRebarConfig c = EvvilinSettings.Load<BeamRebarConfig>();

                    // ===========================================================
                    // SHOW WPF WINDOW
                    // ===========================================================
                    // Auto-calculate minimum spacing from the first selected beam
                    double autoMinSpacing = 0;
                    // The minimum spacing is only a suggested value for the window; if the
                    // calculation throws, it is logged at debug level and the window gets 0
                    // instead of the command aborting.
                    try
                    {
                        var firstBeam = doc.GetElement(beamIds[0]);
                        if (firstBeam != null)
                        {
                            var calcTemp = new RebarCalcEngine(doc, false);
                            autoMinSpacing = calcTemp.CalcularEspaciadoMinimo(firstBeam, c);
                        }
                    }
                    catch (System.Exception ex)
                    {
                        RalnoVan.Helpers.Log.Debug("CmdInclinedBeamRebar: " + ex.GetType().Name + ": " + ex.Message);
                    }

                    var win = new BeamRebarWindow(
                        c,
                        barTypes,
                        beamTypeNames,
                        autoMinSpacing)
                    {
                        Elemento = VistaPreviaElemento.Obtener(doc, doc.GetElement(beamIds[0]), TipoElementoPreview.Viga)
                    };
                    // Live 3-D preview of the bar cage over the beam group.
                    var beamForPreview = doc.GetElement(beamIds[0]);
                    if (beamForPreview != null)
                    {
                        var selectedBeams = beamIds
                            .Select(id => doc.GetElement(id))
                            .Where(e => e != null)
                            .ToList();
                        // The preview draws the whole group that holds the first selected beam; if
                        // no group contains it, a one-beam list is used so the preview still has
                        // something to show.
                        var groupForPreview = RebarCalcEngine.GroupBeams(selectedBeams)
                                                  .FirstOrDefault(g => g.Any(b => b.Id == beamForPreview.Id))
                                              ?? new List<Element> { beamForPreview };
                        win.EnablePreview(new RebarCalcEngine(doc, false), groupForPreview);
                    }
                    // A dismissed window yields false or null, and GetValueOrDefault turns null
                    // into false, so both end as Cancelled before anything is validated or saved.
                    if (!win.ShowRevitDialog().GetValueOrDefault())
                        return Result.Cancelled;

                    // Validation runs after the window closes and before saving, so invalid
                    // settings are never written to the store and nothing is generated.
                    var validationErrors = ConfigValidator.Validate(c);
                    if (validationErrors.Count > 0)
                    {
                        EvvilinDialog.Show(Lang.Get("Validation_Title"), Lang.Get("Validation_ErrorPrefix") + "\n" + ConfigValidator.FormatErrors(validationErrors));
                        return Result.Cancelled;
                    }

                    EvvilinSettings.Save(c);

                    // Revisar can replace beamIds through ref, so the count logged and the beams
                    // generated below come from the reviewed list; false ends the command after
                    // the settings were already saved.
                    if (!recogida.Revisar(ref beamIds))
                        return Result.Cancelled;

                    Log.Info($"CmdInclinedBeamRebar: generating for {beamIds.Count} element(s)");

                    using (var trans = new Transaction(doc, Lang.Get("Tx_BeamRebar")))
                    {
                        // The preprocessor is attached before Start so that failures raised while
                        // bars are created in this transaction reach RebarFailureHandler.
                        var failOpts = trans.GetFailureHandlingOptions();
                        failOpts.SetFailuresPreprocessor(new RebarFailureHandler());
                        trans.SetFailureHandlingOptions(failOpts);

                        trans.Start();

                        // Busy/spinner overlay while the beams are processed, so the screen
                        // never looks frozen during a long batch.
                        using (BusyOverlay.Show(Lang.Get("Busy_Working")))
                        {
                            var calc = new RebarCalcEngine(doc, false);

                            int procesadas = 0; int fallidas = 0;
                            var beams = beamIds
                                .Select(id => doc.GetElement(id))
                                .Where(e => e != null)
                                .ToList();
                            // Groups are rebuilt from the reviewed list, so what is generated can
                            // differ from the group shown in the preview.
                            var groups = RebarCalcEngine.GroupBeams(beams);
                            Log.Info($"CmdInclinedBeamRebar: {groups.Count} group(s) from {beams.Count} beam(s)");

                            foreach (var group in groups)
                            {
                                // Counts are per beam, not per group: a failing group of three
                                // beams adds 3 to fallidas, and the exception is logged, not
                                // rethrown, so the remaining groups still run.
                                try
                                {
                                    calc.GenerateGroup(group, c);
                                    procesadas += group.Count;
                                }
                                catch (Exception ex)
                                {
                                    Log.Warn($"CmdInclinedBeamRebar: group of {group.Count} beams failed — {ex.Message}");
                                    fallidas += group.Count;
                                }
                            }

                            // Closing goes through CierreDeTransaccion together with recogida; a
                            // false result returns Failed and skips the summary.
                            if (!CierreDeTransaccion.Cerrar(trans, nameof(CmdInclinedBeamRebar), recogida))
                                return Result.Failed;

                            // The summary dialog appears only when a group failed or
                            // ArmaduraSegura reports issues; a clean run only logs the counts.
                            if (fallidas > 0 || ArmaduraSegura.HuboIncidencias)
                                EvvilinDialog.Show("RalnoVan",
                                    ArmaduraSegura.Resumen(procesadas, fallidas));

                            Log.Info($"CmdInclinedBeamRebar: completed — {procesadas} ok, {fallidas} failed");

                            return Result.Succeeded;
                        }
                    }
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // A user cancellation anywhere in the try ends as Cancelled rather than as an
                // error.
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                Log.Error("CmdInclinedBeamRebar failed", ex);
                // The exception text is copied to message so the host can show it with the Failed
                // result as well as logging it.
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
